using System;
using System.Collections.Generic;
using System.Globalization;
using DeepThought;
using System.Net.Sockets;

namespace DtUplink {
	/// <summary>
	/// This Neuron acts as an IPC layer to the rest of DT. It allows remote clients to
	/// set and retrieve data using simple text commands and lets the remote clients
	/// retrieve data updates as they happen.
	///
	/// This Neuron runs as a part of the DT process and is receiving and sending data
	/// with the help of two listening sockets. The remote processing is done within the message loop.
	/// </summary>
	public class UplinkFacade : Neuron {

		/// <summary>
		/// Both listeners take the number in the "port" child. The cast truncates, so 5000.7 gives
		/// 5000. The poll listener is always on port+1, which the Uplink client expects.
		/// </summary>
		public UplinkFacade(Neuron parent, CreationParameters parameters): 
			base(parent, parameters) {
			clients = new List<SocketStream>();

			// wait for incomming connections
			socketStream = new SocketStream();
			socketStream.listen((int)getChild("port").getValue().getNumber());

			// create a list to keep poll clients
			pollClients = new List<SocketStream>();

			// wait for incomming connections
			pollSocketStream = new SocketStream();
			pollSocketStream.listen((int)getChild("port").getValue().getNumber()+1);
		}

		public override void onMessage(Neuron messageItem, Neuron resultItem) {
			base.onMessage(messageItem, resultItem);

			// retrieve messages
			if (messageItem.getName() == "tick") {
				retrieveMessages();
			}

			// send polling messages
			if (messageItem.getName() == "sendMessage") {
				sendMessage(messageItem);
			}
			
		}

		/// <summary>
		/// Send a polling message to all connected polling clients
		/// </summary>
		/// <param name="messageNeuron">neuron containing the message to send</param>
		public void sendMessage(Neuron messageNeuron) {
			for (int a = 0; a < pollClients.Count; a++) {
				// The message child is read for every poll client. With no poll clients, nothing
				// is read or sent.
				pollClients[a].sendMessage(messageNeuron.getChild("message").getValue().getText());
			}
		}

		/// <summary>
		/// Retrieve messages from clients and process them
		/// </summary>
		private void retrieveMessages() {
			// Runs on every "tick". It accepts new command clients, answers each queued command,
			// and drops closed clients. It then does the same for poll clients, without answering
			// them.
			if (!socketStream.isOpen()) {
				throw new Exception("Listener died for some reason");
			}
			while (socketStream.hasClient()) {
				Console.WriteLine("client added");
				clients.Add(socketStream.getClient());
			}

			for (int a = 0; a < clients.Count; a++) {
				while (clients[a].hasMessage()) {
					try {
						// Any exception, such as a missing field or an unknown path segment,
						// becomes an "error" reply. This way the loop goes on and every command
						// gets exactly one reply.
						handleMessage(clients[a]);
					} catch (Exception) {
						// if there was an exception, pass it to the client
						clients[a].sendMessage("error");
					}
				}

				// check if this client is still alive
				if (!clients[a].isOpen()) {
					Console.WriteLine("socket closed");
					clients.RemoveAt(a);
					// Steps back after removal so the client shifted into slot a is not skipped.
					a--;
				}
			}


			if (!pollSocketStream.isOpen()) {
				throw new Exception("Poll listener died for some reason");
			}

			// don't process messages from polling clients, just check for new connections
			while (pollSocketStream.hasClient()) {
				Console.WriteLine("poll client added");
				pollClients.Add(pollSocketStream.getClient());
			}

			// chech if polling clients are alive
			for (int a = 0; a < pollClients.Count; a++) {
				// Input from poll clients is drained so their queues do not grow, and so the read
				// detects a closed connection.
				while (pollClients[a].hasMessage()) {
					// discard the message
					pollClients[a].getMessage();
				}

				// check if this client is still alive
				if (!pollClients[a].isOpen()) {
					Console.WriteLine("poll socket closed");
					pollClients.RemoveAt(a);
					a--;
				}
			}
		}

		/// <summary>
		/// Respond to a message from a client
		/// </summary>
		/// <param name="client">message from this client</param>
		private void handleMessage(SocketStream client) {
			string message = "";

			// retrieve message
			message = client.getMessage();
			
			// separate message into fields
			string[] fields = message.Split(',');

			// process message based on first word
			if (fields[0] == "hello") {
				// Fields are split on every comma. Commands with a free-form last argument rejoin
				// fields 2 onward, so "set_text_value,/a,x,y" sets "x,y". A missing field throws
				// and is answered with "error".
				client.sendMessage("world");
			}
			else if (fields[0] == "get_child_names") {
				getChildNames(client, fields[1]);
			}
			else if (fields[0] == "get_children_info") {
				getChildrenInfo(client, fields[1]);
			}
			else if (fields[0] == "has_value") {
				hasValue(client, fields[1]);
			}
			else if (fields[0] == "get_value") {
				getValue(client, fields[1]);
			}
			else if (fields[0] == "set_text_value") {
				setTextValue(client, fields[1], string.Join(",", fields, 2, fields.Length-2));
			}
			else if (fields[0] == "set_number_value") {
				setNumberValue(client, fields[1], fields[2]);
			}
			else if (fields[0] == "set_boolean_value") {
				setBooleanValue(client, fields[1], fields[2]);
			}
			else if (fields[0] == "add") {
				addNewChild(client, fields[1], string.Join(",", fields, 2, fields.Length-2));
			}
			else if (fields[0] == "get_name") {
				getName(client, fields[1]);
			}
			else if (fields[0] == "get_type") {
				getType(client, fields[1]);
			}
			else if (fields[0] == "get_value_type") {
				getValueType(client, fields[1]);
			} 
			else if (fields[0] == "remove") {
				remove(client, fields[1]);
			}
			else if (fields[0] == "remove_children") {
				removeChildren(client, fields[1]);
			}
			else if (fields[0] == "get_parent") {
				getParent(client, fields[1]);
			}
			else if (fields[0] == "get_factory_names") {
				getFactoryNames(client);
			}
			else if (fields[0] == "get_value_types") {
				getValueTypes(client);
			}
			
			// if we did not process a message, confirm an unknown message was received
			else {
				Console.WriteLine("Unknown message received");
				// The exception is turned into an "error" reply by retrieveMessages.
				throw new Exception("Unknown message");
			}
		}


		private void getName(SocketStream client, string absolutePath) {
			Neuron neuron = null;

			// find the neuron on the path requested
			neuron = getNeuron(absolutePath);
			// return the name
			client.sendMessage(neuron.getName());
		}


		private void getParent(SocketStream client, string absolutePath) {
			Neuron neuron = null;

			// find the neuron on the path requested
			neuron = getNeuron(absolutePath);
			// return the full name of the parent
			client.sendMessage(neuron.getParent().getFullName());
		}


		private void getValueType(SocketStream client, string absolutePath) {
			Neuron neuron = null;

			// find the neuron on the path requested
			neuron = getNeuron(absolutePath);
			// return the type
			if (neuron.getValue() == null) {
				// An empty string means the node has no value, so the client cannot tell this from
				// an empty type name.
				client.sendMessage("");
			} else {
				client.sendMessage(neuron.getValue().getType());
			}
		}


		private void addNewChild(SocketStream client, string absolutePath, string xml) {
			Neuron neuron = null;

			// find the neuron on the path requested
			neuron = getNeuron(absolutePath);
			neuron.add(xml);

			client.sendMessage("done");
		}


		private void setTextValue(SocketStream client, string absolutePath, string newValue) {
			Neuron neuron = null;

			// find the neuron on the path requested
			neuron = getNeuron(absolutePath);
			// change its value
			neuron.getValue().setText(newValue);

			client.sendMessage("done");
		}


		private void setNumberValue(SocketStream client, string absolutePath, string newValue) {
			Neuron neuron = null;

			// find the neuron on the path requested
			neuron = getNeuron(absolutePath);
			// change its value
			neuron.getValue().setNumber(Convert.ToDouble(newValue, CultureInfo.InvariantCulture));

			client.sendMessage("done");
		}


		private void setBooleanValue(SocketStream client, string absolutePath, string newValue) {
			Neuron neuron = null;

			// find the neuron on the path requested
			neuron = getNeuron(absolutePath);
			// change its value
			neuron.getValue().setBoolean(Convert.ToBoolean(newValue));

			client.sendMessage("done");
		}


		private void getType(SocketStream client, string absolutePath) {
			Neuron neuron = null;

			// find the neuron on the path requested
			neuron = getNeuron(absolutePath);
			// return the type
			client.sendMessage(neuron.getType());
		}


		private void removeChildren(SocketStream client, string absolutePath) {
			Neuron neuron = null;

			// find the neuron on the path requested
			neuron = getNeuron(absolutePath);
			// find all the children
			List<Neuron> children = new List<Neuron>();
			neuron.getChildren(children);
			// send a message to remove all children
			for (int a = 0; a < children.Count; a++) {
				// Children are removed by sending each one a setAlive false message. "done" is
				// sent once these message calls return.
				children[a].message(Neuron.generate("<Neuron name=\"setAlive\" alive=\"false\" />"));
			}
			// return a reply
			client.sendMessage("done");
		}


		private void remove(SocketStream client, string absolutePath) {
			Neuron neuron = null;

			// find the neuron on the path requested
			neuron = getNeuron(absolutePath);
			// send the message to remove the item
			neuron.message(Neuron.generate("<Neuron name=\"setAlive\" alive=\"false\" />"));
			// return a reply
			client.sendMessage("done");
		}


		private void hasValue(SocketStream client, string absolutePath) {
			Neuron neuron = null;

			// find the neuron on the path requested
			neuron = getNeuron(absolutePath);
			if (neuron.getValue() != null) {
				client.sendMessage("true");
			} else {
				client.sendMessage("false");
			}
		}


		private void getValue(SocketStream client, string absolutePath) {
			Neuron neuron = null;

			// find the neuron on the path requested
			neuron = getNeuron(absolutePath);

			// send back the value
			client.sendMessage(neuron.getValue().getText());
		}


		/// <summary>
		/// Retrieve the neuron at a specified absolute path
		/// </summary>
		/// <param name="absolutePath">absolute path of the desired neuron</param>
		/// <returns></returns>
		private Neuron getNeuron(string absolutePath) {
			Neuron neuron = null;

			// "/" is the root. "/a/b" splits into ["", "a", "b"], so starting at index 1 skips the
			// empty leading segment. A trailing slash leaves an empty last segment for getChild.
			neuron = getRoot();

			// if the path is not just the root node
			if (absolutePath != "/") {
				// break up the message by the slashes
				string[] paths = absolutePath.Split('/');
				for (int a = 1; a < paths.Length; a++) {
					neuron = neuron.getChild(paths[a]);
				}
			}
			return neuron;
		}


		private void getFactoryNames(SocketStream client) {
			string message = "";
			string delim = "";
			List<string> names = null;

			// get a list of names of all known factories
			names = new List<string>();
			NeuronFactoryStore.getNames(names);
			// Joined with commas, so an empty list gives "", which the client reads as no entries.
			for (int a = 0; a < names.Count; a++) {
				message = message+delim+names[a];
				delim = ",";
			}

			// reply with the factory names
			client.sendMessage(message);
		}


		private void getValueTypes(SocketStream client) {
			string message = "";
			string delim = "";
			List<string> names = null;

			// get a list of all known value types
			names = new List<string>();
			Value.getTypes(names);
			for (int a = 0; a < names.Count; a++) {
				message = message+delim+names[a];
				delim = ",";
			}

			// reply with the value types
			client.sendMessage(message);
		}


		private void getChildNames(SocketStream client, string absolutePath) {
			Neuron neuron = null;
			string message = "";
			List<Neuron> children = null;
			string delim = "";

			// find the neuron on the path requested
			neuron = getNeuron(absolutePath);

			// make a list of all of the children encoded in a comma separated list
			children = new List<Neuron>();
			neuron.getChildren(children);
			for (int a = 0; a < children.Count; a++) {
				message = message+delim+children[a].getName();
				delim = ",";
			}

			// send back the list as a comma separated list
			client.sendMessage(message);
		}


		private void getChildrenInfo(SocketStream client, string absolutePath) {
			Neuron neuron = null;
			string message = "";
			List<Neuron> children = null;
			string delim = "";

			// find the neuron on the path requested
			neuron = getNeuron(absolutePath);

			// make a list of all of the children encoded in a comma separated list
			children = new List<Neuron>();
			neuron.getChildren(children);
			// Writes name,type pairs, for example "a,T1,b,T2", which the client reads two fields
			// at a time.
			for (int a = 0; a < children.Count; a++) {
				message = message+delim+children[a].getName();
				delim = ",";
				message = message+delim+children[a].getType();
			}

			// send back the list as a comma separated list
			client.sendMessage(message);
		}


		private SocketStream socketStream;
		private List<SocketStream> clients;
		private SocketStream pollSocketStream;
		private List<SocketStream> pollClients;
	}
}
