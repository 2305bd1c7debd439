using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;

namespace DtUplink {
	/// <summary>
	/// A line-oriented wrapper over one TCP socket. It acts either as a listener (clients set,
	/// messages null) or as a connection (messages set, clients null). Each poll method returns
	/// early when used in the other role.
	/// </summary>
	public class SocketStream {
		
		// Constructors
		// ------------

		public SocketStream() {
			socket   = null;
			messages = null;
			clients  = null;
			partial  = "";
		}

		/// <summary>
		/// Wraps a socket accepted by a listener, so it starts in the connection role with an empty
		/// message queue.
		/// </summary>
		private SocketStream(Socket socket) {
			this.socket = socket;
			messages = new List<string>();
			clients  = null;
			partial  = "";
		}


		// public/private methods
		// ----------------------

		private void pollSocketForClients() {
			if (socket == null) {
				// nothing to do
				return;
			}

			if (clients == null) {
				return;
			}

			// A zero timeout keeps Poll from blocking. A listening socket reads as readable while
			// a connection is pending, so Accept returns at once. The loop drains every pending
			// connection.
			while (socket.Poll(0, SelectMode.SelectRead)) {
				// accept the pending connection
				clients.Add(socket.Accept());
			}
		}

		private void pollSocketForMessages() {
			byte[] received = null;
			int count = 0;
			string data = null;
			string msg = null;

			if (socket == null) {
				// nothing to do
				return;
			}

			if (messages == null) {
				return;
			}

			msg = partial;
			// Reads 32-byte chunks until nothing is readable. A line may span several chunks, so
			// msg carries across reads and across calls through partial.
			while (socket.Poll(0, SelectMode.SelectRead)) {
				received = new byte[32];
				count = 0;

				// there is data available, but it may be zero bytes if the connection has been killed
				try {
					count = socket.Receive(received);
				} catch (Exception) {}
				// A readable socket that yields zero bytes, or throws, is treated as closed by the
				// peer. Nulling socket makes isOpen report false and makes later sends do nothing.
				if (count < 1) {
					try {
						// the connection has probably been closed
						socket.Shutdown(SocketShutdown.Both);
						socket.Close();
					} catch (Exception) {}
					socket = null;
					return;
				}

				// there is data, retrieve it
				data = Encoding.ASCII.GetString(received, 0, count);

				// split into invidual messages (delimited by newlines)
				for (int i = 0; i < data.Length; i++) {
					// Only '\n' ends a message. A sender using CRLF leaves a trailing '\r' on each
					// message.
					if (data[i] == '\n') {
						messages.Add(msg);
						msg = "";
					} else {
						msg += data[i];
					}
				}
			}
			// keep the start of a message whose end has not arrived yet
			partial = msg;
		}

		/// <summary>
		/// Start listening for a client connection on the local machine
		/// </summary>
		/// <param name="port">local machine port</param>
		public void listen(int port) {
			Socket listenSocket = null;
			// Binds to loopback only, so only local processes can connect. Up to 10 connections
			// may wait to be accepted.
			IPHostEntry hostEntry = Dns.Resolve("127.0.0.1");
			IPAddress ipAddress = hostEntry.AddressList[0];
			IPEndPoint endPoint = new IPEndPoint(ipAddress, port);
			listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			listenSocket.Bind(endPoint);
			listenSocket.Listen(10);

			clients  = new List<Socket>();
			socket = listenSocket;
		}

		/// <summary>
		/// Connect to a remote host and port
		/// </summary>
		/// <param name="host"></param>
		/// <param name="port"></param>
		public void connect(string host, int port) {
			Socket connectSocket = null;
			IPHostEntry hostEntry = Dns.Resolve(host);
			IPAddress ipAddress = hostEntry.AddressList[0];
			IPEndPoint endPoint = new IPEndPoint(ipAddress, port);
			connectSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			connectSocket.Connect(endPoint);

			messages = new List<string>();
			socket   = connectSocket;
		}

		/// <summary>
		/// Close the connection
		/// </summary>
		public void close() {
			if (socket == null) {
				return;
			}

			// Shutdown is sent only in the connection role, because a listening socket is not
			// connected.
			if (clients == null) {
				// send the shutdown signal
				socket.Shutdown(SocketShutdown.Both);
			}

			// block until the socket is closed by the OS and kill it
			socket.Close();
			socket = null;
		}

		/// <summary>
		/// Check if the connection is open
		/// </summary>
		/// <returns>true if open</returns>
		public bool isOpen() {
			// Polls first so that a peer close found by the read shows in the result.
			pollSocketForMessages();
			pollSocketForClients();
			try {
				if (socket != null) return true;
			} catch (Exception) {
			}
			return false;
		}

		/// <summary>
		/// Check if there are any received messages
		/// </summary>
		/// <returns>true if there are messages</returns>
		public bool hasMessage() {
			pollSocketForMessages();
			// Valid only in the connection role, since messages is null for a listener.
			if (messages.Count > 0) return true;
			return false;
		}

		/// <summary>
		/// Check if there is a client connnection waiting to connect
		/// </summary>
		/// <returns>true if there is a new client waiting</returns>
		public bool hasClient() {
			pollSocketForClients();
			// Valid only in the listener role, since clients is null for a connection.
			if (clients.Count > 0) return true;
			return false;
		}

		/// <summary>
		/// Obtain a received message
		/// </summary>
		/// <returns>the received message</returns>
		public string getMessage() {
			string message = null;

			pollSocketForMessages();
			if (messages.Count < 1) {
				// An empty queue and a received empty line both give "".
				return "";
			}
			message = messages[0];
			messages.RemoveAt(0);

			return message;
		}

		/// <summary>
		/// Return a socket stream for a connecting client
		/// </summary>
		/// <returns>a socket stream allowing communication with the new client</returns>
		public SocketStream getClient() {
			Socket client = null;

			pollSocketForClients();
			if (clients.Count < 1) {
				return null;
			}

			client = clients[0];
			clients.RemoveAt(0);
			return new SocketStream(client);
		}

		/// <summary>
		/// Send a message as a string
		/// </summary>
		/// <param name="message">the message to send</param>
		public void sendMessage(string message) {
			if (socket == null) {
				// ignore
			} else {
				// The newline is the delimiter, so a message containing '\n' arrives as several
				// messages.
				socket.Send(Encoding.ASCII.GetBytes(message+"\n"));
			}
		}


		/// <summary>
		/// Send a message as a string and block until a reply is received, or timeout occurrs
		/// </summary>
		/// <param name="message">the message to send</param>
		/// <param name="timeout">the timeout in seconds</param>
		/// <returns>the received reply</returns>
		public string sendReceiveMessage(string message, int timeout) {
			int count = 0;
			string reply = "";

			sendMessage(message);
			while (!hasMessage()) {
				count++;
				System.Threading.Thread.Sleep(50);
				// 20 polls of 50 ms make one second. A timeout of 3 allows 60 polls, about 3 s. A
				// timeout of zero or less throws after the first poll.
				if (count >= timeout * 20) {
					throw new Exception("The communication timed out");
				}
			}

			// All queued lines are joined with no separator into one reply.
			while (hasMessage()) {
				reply += getMessage();
			}

			return reply;
		}



		// private members
		// ---------------

		private List<string>   messages;
		private List<Socket>   clients;
		private Socket         socket;
		private string         partial;
	}
}
