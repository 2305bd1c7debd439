using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DtUplink;

namespace DeepThought.Tests {
	/// <summary>
	/// The built program started on a tree file of its own, with an uplink on a free port
	/// </summary>
	public class RunningProgram : IDisposable {

		public RunningProgram() {
			ProcessStartInfo startInfo = null;

			// Chosen before the tree is written, since the tree carries the port for the uplink.
			port = freePort();
			treeFile = Path.GetTempFileName();
			File.WriteAllText(treeFile,
				"<Neuron name=\"root\">"+
				"<UplinkFacade name=\"uplink\" port=\""+port+"\" />"+
				"<Neuron name=\"config\" mode=\"fast\">"+
				"<Neuron name=\"speed\">42</Neuron>"+
				"<Neuron name=\"enabled\">true</Neuron>"+
				"</Neuron>"+
				"</Neuron>");

			startInfo = new ProcessStartInfo("dotnet");
			startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DeepThought.dll"));
			startInfo.ArgumentList.Add(treeFile);
			startInfo.RedirectStandardInput = true;
			startInfo.RedirectStandardOutput = true;
			process = Process.Start(startInfo);
			// Reading output asynchronously keeps the program from blocking on a full output pipe.
			process.BeginOutputReadLine();
		}

		/// <summary>
		/// Connect a client, waiting for the program to listen
		/// </summary>
		/// <returns>the connected client</returns>
		public Uplink connect() {
			// The program needs time to load its tree and listen; this retries every 50 ms, up to
			// 201 tries or about 10 s, then rethrows.
			for (int a = 0; ; a++) {
				try {
					return new Uplink("127.0.0.1", port);
				} catch (SocketException) {
					if (a >= 200) throw;
					Thread.Sleep(50);
				}
			}
		}

		/// <summary>
		/// The uplink's command port
		/// </summary>
		/// <returns>the port</returns>
		public int getPort() {
			return port;
		}

		/// <summary>
		/// Type a line on the program's standard input
		/// </summary>
		/// <param name="line">the line</param>
		public void type(string line) {
			process.StandardInput.WriteLine(line);
			process.StandardInput.Flush();
		}

		public void Dispose() {
			// Kill(true) ends the whole process tree; waiting for exit comes before the tree file
			// is deleted.
			process.Kill(true);
			process.WaitForExit();
			File.Delete(treeFile);
		}

		/// <summary>
		/// Find a port that is free, with the next one free too
		/// </summary>
		/// <returns>the port</returns>
		private static int freePort() {
			TcpListener listener = null;
			TcpListener next = null;
			int port = 0;

			while (true) {
				listener = new TcpListener(IPAddress.Loopback, 0);
				// Port 0 lets the system choose; the listener holds that port while port+1 is
				// probed, so the probe cannot land on it.
				listener.Start();
				port = ((IPEndPoint)listener.LocalEndpoint).Port;
				try {
					next = new TcpListener(IPAddress.Loopback, port+1);
					next.Start();
					next.Stop();
					return port;
				} catch (SocketException) {
				} finally {
					// Stopped in every case so the program can bind the port later; a busy port+1
					// restarts the search.
					listener.Stop();
				}
			}
		}


		// private members
		// ---------------
		private int port;
		private string treeFile;
		private Process process;
	}
}
