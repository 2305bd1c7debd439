using System;
using System.Collections.Generic;
using System.Threading;
using DtUplink;

namespace UplinkExample {
	/// <summary>
	/// Connects to a running DT, prints its tree, factories and value types,
	/// then prints the polling messages as they arrive
	/// </summary>
	public class Program {

		/// <summary>
		/// Convert.ToInt32 throws on a port that is not a number, and the Uplink constructor throws
		/// a SocketException while nothing listens there.
		/// </summary>
		public static void Main(string[] args) {
			Uplink uplink = null;
			List<string> names = null;
			List<string> types = null;

			if (args.Length < 2) {
				Console.WriteLine("usage: UplinkExample HOST PORT");
				return;
			}

			uplink = new Uplink(args[0], Convert.ToInt32(args[1]));

			// walk the tree down from the root
			printChildren(uplink, "/");

			names = new List<string>();
			uplink.getFactoryNames(names);
			Console.WriteLine("factories: "+String.Join(", ", names));

			types = new List<string>();
			uplink.getValueTypes(types);
			Console.WriteLine("value types: "+String.Join(", ", types));

			// print data updates until the polling connection closes
			while (uplink.isPollConnected()) {
				// Drain every queued message before sleeping, so a burst is printed at once rather
				// than one per 50 ms.
				while (uplink.hasPollMessage()) {
					Console.WriteLine("message: "+uplink.getPollMessage());
				}
				Thread.Sleep(50);
			}
			uplink.close();
		}

		/// <summary>
		/// Print every neuron below a neuron with its full path, type and value
		/// </summary>
		/// <param name="uplink">the connected uplink</param>
		/// <param name="absolutePath">absolute path of the neuron to start at</param>
		private static void printChildren(Uplink uplink, string absolutePath) {
			List<string> names = new List<string>();
			List<string> types = new List<string>();
			string path = "";
			string line = "";

			uplink.getChildrenInfo(absolutePath, names, types);
			for (int a = 0; a < names.Count; a++) {
				// The root's path is "/" itself; without this check its children would print as
				// "//name".
				path = (absolutePath == "/" ? "" : absolutePath)+"/"+names[a];
				line = path+" ("+types[a]+")";
				// Neurons without a value print only their path and type.
				if (uplink.hasValue(path)) {
					line = line+" = "+uplink.getValue(path);
				}
				Console.WriteLine(line);
				printChildren(uplink, path);
			}
		}
	}
}
