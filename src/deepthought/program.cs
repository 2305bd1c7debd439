using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace DeepThought {
	/// <summary>
	/// Loads a tree of neurons and runs its message loop
	/// </summary>
	public class Program {

		/// <summary>
		/// Load the tree file named on the command line, then about every 50 ms send a "tick"
		/// to the root and pass each line typed on standard input on as a "sendMessage"
		/// </summary>
		/// <param name="args">the tree file</param>
		public static void Main(string[] args) {
			Neuron root = null;
			Neuron tick = null;
			Neuron sendMessage = null;
			Thread reader = null;

			if (args.Length < 1) {
				Console.WriteLine("usage: DeepThought TREE_FILE");
				return;
			}

			root = Neuron.generate(File.ReadAllText(args[0]));
			// One tick message is built once and sent every round.
			tick = Neuron.generate("<Neuron name=\"tick\" />");

			// read standard input on its own thread, the messages are delivered on this one
			reader = new Thread(readLines);
			// A background thread does not keep the process running by itself.
			reader.IsBackground = true;
			reader.Start();

			while (true) {
				root.message(tick);
				// The lock is held while queued lines are delivered, so the reader waits until the
				// batch is done.
				lock (lines) {
					while (lines.Count > 0) {
						// The placeholder text "line" gives the "message" child a value to
						// overwrite; an empty attribute would leave it null.
						sendMessage = Neuron.generate("<Neuron name=\"sendMessage\" message=\"line\" />");
						sendMessage.getChild("message").getValue().setText(lines.Dequeue());
						root.message(sendMessage);
					}
				}
				Thread.Sleep(50);
			}
		}

		/// <summary>
		/// Queue the lines of standard input until it ends
		/// </summary>
		private static void readLines() {
			string line = "";

			while ((line = Console.ReadLine()) != null) {
				lock (lines) {
					lines.Enqueue(line);
				}
			}
		}


		// private members
		// ---------------
		private static Queue<string> lines = new Queue<string>();
	}
}
