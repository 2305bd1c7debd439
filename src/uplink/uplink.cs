using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;

namespace DtUplink {
	/// <summary>
	/// Client for UplinkFacade. Commands go over one connection on port, and broadcast data arrives
	/// on a second connection on port+1. Each command is one line of comma-separated fields and
	/// waits up to 3 s for a one-line reply. A reply of "error" means failure.
	/// </summary>
	public class Uplink {

		/// <summary>
		/// Connect to an uplink server at a particular host and port
		/// </summary>
		/// <param name="host">the hostname to connect to</param>
		/// <param name="port">the port to connect to</param>
		/// <returns>an Uplink instance</returns>
		public Uplink(string host, int port) {
			socketStream = new SocketStream();
			socketStream.connect(host, port);
			// The handshake must answer "world" before the poll connection is opened. On any other
			// reply the constructor throws.
			if (socketStream.sendReceiveMessage("hello", 3) != "world") {
				throw new Exception("Invalid response received");
			}

			pollSocketStream = new SocketStream();
			// The poll port is always port+1, matching the listener the facade opens.
			pollSocketStream.connect(host, port+1);
		}

		/// <summary>
		/// Close the polling connection
		/// </summary>
		public void pollClose() {
			pollSocketStream.close();
		}

		/// <summary>
		/// Determine if the polling connection is connected
		/// </summary>
		/// <returns>true if connected</returns>
		public bool isPollConnected() {
			return pollSocketStream.isOpen();
		}

		/// <summary>
		/// Check if there are any polling data messages
		/// </summary>
		/// <returns>true if there are messages</returns>
		public bool hasPollMessage() {
			return pollSocketStream.hasMessage();
		}

		/// <summary>
		/// Obtain a received polling data message
		/// </summary>
		/// <returns>the message</returns>
		public string getPollMessage() {
			return pollSocketStream.getMessage();
		}

		/// <summary>
		/// Close the connection
		/// </summary>
		public void close() {
			socketStream.close();
		}

		/// <summary>
		/// Check if the connection is currently alive
		/// </summary>
		/// <returns></returns>
		public bool isConnected() {
			// Polling here also reads pending reply lines into the queue.
			return socketStream.isOpen();
		}


		/// <summary>
		/// Retrieve the name of an object
		/// </summary>
		/// <param name="absolutePath">absolute path of the object to query</param>
		/// <returns>the name of the object</returns>
		public string getName(string absolutePath) {
			string reply = "";
			
			// The path must hold no comma or line break. The server takes only the field up to the
			// next comma as the path.
			reply = socketStream.sendReceiveMessage("get_name,"+absolutePath, 3);
			if (reply == "error") {
				throw new Exception("Failed to query \""+absolutePath+"\"");
			}

			return reply;
		}



		/// <summary>
		/// Retrieve the type of an object
		/// </summary>
		/// <param name="absolutePath">absolute path of the object to query</param>
		/// <returns>the type of the object</returns>
		public string getType(string absolutePath) {
			string reply = "";
			
			reply = socketStream.sendReceiveMessage("get_type,"+absolutePath, 3);
			if (reply == "error") {
				throw new Exception("Failed to query \""+absolutePath+"\"");
			}

			return reply;
		}


		/// <summary>
		/// Retrieve the value type of a node
		/// </summary>
		/// <param name="absolutePath">absolute path of the node to query</param>
		/// <returns>the value type</returns>
		public string getValueType(string absolutePath) {
			string reply = "";
			
			reply = socketStream.sendReceiveMessage("get_value_type,"+absolutePath, 3);
			if (reply == "error") {
				throw new Exception("Failed to query \""+absolutePath+"\"");
			}

			return reply;
		}


		/// <summary>
		/// Retrieve the parent object of an object
		/// </summary>
		/// <param name="absolutePath">absolute path of the object to query</param>
		/// <returns>the full path of the object's parent</returns>
		public string getParent(string absolutePath) {
			string reply = "";
			
			reply = socketStream.sendReceiveMessage("get_parent,"+absolutePath, 3);
			if (reply == "error") {
				throw new Exception("Failed to query \""+absolutePath+"\"");
			}

			return reply;
		}


		/// <summary>
		/// Remove all children of a node
		/// </summary>
		/// <param name="absolutePath">absolute path of the node to remove children from</param>
		public void removeChildren(string absolutePath) {
			string reply = "";
			
			reply = socketStream.sendReceiveMessage("remove_children,"+absolutePath, 3);
			if (reply == "error") {
				throw new Exception("Failed to remove children for \""+absolutePath+"\"");
			}
		}


		/// <summary>
		/// Remove a node
		/// </summary>
		/// <param name="absolutePath">absolute path of the node to remove</param>
		public void remove(string absolutePath) {
			string reply = "";
			
			reply = socketStream.sendReceiveMessage("remove,"+absolutePath, 3);
			if (reply == "error") {
				throw new Exception("Failed to remove \""+absolutePath+"\"");
			}
		}


		/// <summary>
		/// Check if a node has a value
		/// </summary>
		/// <param name="absolutePath">absolute path of the node to check</param>
		/// <returns></returns>
		public bool hasValue(string absolutePath) {
			string reply = "";
			
			reply = socketStream.sendReceiveMessage("has_value,"+absolutePath, 3);
			if (reply == "error") {
				throw new Exception("Failed to query \""+absolutePath+"\"");
			}

			// Any reply other than "true" gives false.
			if (reply == "true") {
				return true;
			}
			return false;
		}


		/// <summary>
		/// Set the value of an existing object
		/// </summary>
		/// <param name="absolutePath">absolute path to the node to set the value of</param>
		/// <param name="value">new value of this node</param>
		/// <returns></returns>
		public void setTextValue(string absolutePath, string value) {
			// Commas in value are allowed, because the server rejoins every field after the path.
			// "a,b" arrives as "a,b".
			string reply = "";
			
			// a line break would end the command early
			if (value.IndexOf('\n') >= 0) {
				throw new Exception("A value can not hold a line break");
			}

			// this should stay in sync with the matching processing on the server
			reply = socketStream.sendReceiveMessage("set_text_value,"+absolutePath+","+value, 3);
			if (reply == "error") {
				throw new Exception("Failed to set value for \""+absolutePath+"\"");
			}
		}


		/// <summary>
		/// Set the value of an existing object
		/// </summary>
		/// <param name="absolutePath">absolute path to the node to set the value of</param>
		/// <param name="value">new value of this node</param>
		/// <returns></returns>
		public void setNumberValue(string absolutePath, double value) {
			// InvariantCulture always uses '.' as the decimal separator, so 1.5 is sent as "1.5"
			// under any local culture. The server parses it with the same culture.
			string reply = "";
			
			// this should stay in sync with the matching processing on the server
			reply = socketStream.sendReceiveMessage("set_number_value,"+absolutePath+","+value.ToString(CultureInfo.InvariantCulture), 3);
			if (reply == "error") {
				throw new Exception("Failed to set value for \""+absolutePath+"\"");
			}
		}


		/// <summary>
		/// Set the value of an existing object
		/// </summary>
		/// <param name="absolutePath">absolute path to the node to set the value of</param>
		/// <param name="value">new value of this node</param>
		/// <returns></returns>
		public void setBooleanValue(string absolutePath, bool value) {
			// Concatenating a bool gives "True" or "False", which the server reads with
			// Convert.ToBoolean.
			string reply = "";
			
			// this should stay in sync with the matching processing on the server
			reply = socketStream.sendReceiveMessage("set_boolean_value,"+absolutePath+","+value, 3);
			if (reply == "error") {
				throw new Exception("Failed to set value for \""+absolutePath+"\"");
			}
		}


		/// <summary>
		/// Set the value of an existing object
		/// </summary>
		/// <param name="absolutePath">absolute path to the node to set the value of</param>
		/// <param name="value">xml formatted string with all child items</param>
		/// <returns></returns>
		public void setTreeItemValue(string absolutePath, string value) {
			throw new Exception("Not yet implemented");
		}


		/// <summary>
		/// Add a child object to an existing object
		/// </summary>
		/// <param name="absolutePath">absolute path to the node (the parent node of the new child)</param>
		/// <param name="xml">XML formatted string containing name and value of the new child</param>
		/// <returns></returns>
		public void add(string absolutePath, string xml) {
			string reply = "";

			// pass xml as a single line
			string xmlOneLine = "";

			// CR and LF are dropped so the XML fits on one command line. Line breaks inside text
			// content are dropped too.
			for (int a = 0; a < xml.Length; a++) {
				if ((xml[a] == '\r') || (xml[a] == '\n')) continue;
				xmlOneLine += xml[a];
			}

			// pass the xml as a string since it will be generated by the factory stored on the server
			reply = socketStream.sendReceiveMessage("add,"+absolutePath+","+xmlOneLine, 3);
			if (reply == "error") {
				throw new Exception("Failed to add child at \""+absolutePath+"\"");
			}
		}


		/// <summary>
		/// Retrieve the value of an object
		/// </summary>
		/// <param name="absolutePath">absolute path of the object to query</param>
		/// <returns>the value of the object</returns>
		public string getValue(string absolutePath) {
			string reply = "";
			
			// this should stay in sync with the matching processing on the server
			reply = socketStream.sendReceiveMessage("get_value,"+absolutePath, 3);
			if (reply == "error") {
				throw new Exception("Failed to query \""+absolutePath+"\"");
			}

			return reply;
		}


		/// <summary>
		/// Retrieve a list of all neuron factories available
		/// </summary>
		/// <param name="factoryNames">the list to be filled with names</param>
		/// <returns></returns>
		public void getFactoryNames(List<string> factoryNames) {
			// Names are appended; the list is not cleared first.
			string reply = "";
			
			reply = socketStream.sendReceiveMessage("get_factory_names", 3);
			if (reply == "error") {
				throw new Exception("Failed to obtain a list of available factories");
			}

			// Without this check, Split would turn an empty reply into one empty name.
			if (reply == "") {
				return;
			}

			// split the comma delimited results list
			string[] results = reply.Split(',');
			for (int a = 0; a < results.Length; a++) {
				factoryNames.Add(results[a]);
			}
		}


		/// <summary>
		/// Retrieve a list of all known value types
		/// </summary>
		/// <param name="valueTypes">the list to be filled with value types</param>
		/// <returns></returns>
		public void getValueTypes(List<string> valueTypes) {
			string reply = "";
			
			reply = socketStream.sendReceiveMessage("get_value_types", 3);
			if (reply == "error") {
				throw new Exception("Failed to obtain a list of available value types");
			}

			if (reply == "") {
				return;
			}

			// split the comma delimited results list
			string[] results = reply.Split(',');
			for (int a = 0; a < results.Length; a++) {
				valueTypes.Add(results[a]);
			}
		}



		/// <summary>
		/// Retrieve a list of children of an object
		/// </summary>
		/// <param name="absolutePath">absolute path of the object to query</param>
		/// <param name="childNames">the list to be filled with children</param>
		/// <returns></returns>
		public void getChildNames(string absolutePath, List<string> childNames) {
			string reply = "";
			
			// this should stay in sync with the matching processing on the server
			reply = socketStream.sendReceiveMessage("get_child_names,"+absolutePath, 3);
			if (reply == "error") {
				throw new Exception("Failed to obtain children from \""+absolutePath+"\"");
			}

			if (reply == "") {
				return;
			}

			// split the comma delimited results list
			string[] results = reply.Split(',');
			for (int a = 0; a < results.Length; a++) {
				childNames.Add(results[a]);
			}
		}


		/// <summary>
		/// Retrieve a list of children of an object
		/// </summary>
		/// <param name="absolutePath">absolute path of the object to query</param>
		/// <param name="childNames">the list to be filled with children names</param>
		/// <param name="childTypes">the list to be filled with children types</param>
		/// <returns></returns>
		public void getChildrenInfo(string absolutePath, List<string> childNames, List<string> childTypes) {
			string reply = "";
			
			reply = socketStream.sendReceiveMessage("get_children_info,"+absolutePath, 3);
			if (reply == "error") {
				throw new Exception("Failed to obtain children from \""+absolutePath+"\"");
			}

			if (reply == "") {
				return;
			}

			// split the comma delimited results list
			string[] results = reply.Split(',');
			// The reply alternates name and type. For example, "a,T1,b,T2" gives names [a, b] and
			// types [T1, T2].
			for (int a = 0; a < results.Length; a += 2) {
				childNames.Add(results[a]);
				childTypes.Add(results[a+1]);
			}
		}



		// private members
		// ---------------
		private SocketStream socketStream;

		/// <summary>
		/// Only receives lines broadcast by the server's sendMessage.
		/// </summary>
		private SocketStream pollSocketStream;
	}
}
