/*
 * Runs each test against a fresh DeepThought process started by RunningProgram on its own tree
 * file, with one Uplink client connected to it. Since xUnit makes a new instance per test, each
 * test starts from the unchanged tree and can edit it freely. The tests cover browsing, changing
 * values, adding and removing neurons, the factory and value type lists, a typed line arriving by
 * polling, and commands that fail.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DtUplink;
using Xunit;

namespace DeepThought.Tests {
	/// <summary>
	/// The commands of the uplink, through the running program
	/// </summary>
	public class UplinkTests : IDisposable {

		public UplinkTests() {
			program = new RunningProgram();
			// connect retries while the new process is still starting, so the constructor returns
			// only once the uplink listens.
			uplink = program.connect();
		}

		public void Dispose() {
			uplink.close();
			uplink.pollClose();
			program.Dispose();
		}

		[Fact]
		public void connect() {
			Assert.True(uplink.isConnected());
			Assert.True(uplink.isPollConnected());

			// a command that arrives in two reads is still one command
			using (TcpClient raw = new TcpClient("127.0.0.1", program.getPort())) {
				StreamReader reader = new StreamReader(raw.GetStream());
				raw.GetStream().Write(Encoding.ASCII.GetBytes("hel"));
				Thread.Sleep(200);
				raw.GetStream().Write(Encoding.ASCII.GetBytes("lo\n"));
				// The two halves must be joined into "hello" for the reply "world" to come back.
				Assert.Equal("world", reader.ReadLine());
			}
		}

		[Fact]
		public void browse() {
			List<string> names = new List<string>();
			List<string> types = new List<string>();

			uplink.getChildrenInfo("/", names, types);
			// Order follows the tree file: uplink before config, and inside config the mode
			// attribute before the speed and enabled elements.
			Assert.Equal(new[] { "uplink", "config" }, names);
			Assert.Equal(new[] { "UplinkFacade", "Neuron" }, types);
			names.Clear();
			uplink.getChildNames("/config", names);
			Assert.Equal(new[] { "mode", "speed", "enabled" }, names);

			Assert.Equal("root", uplink.getName("/"));
			Assert.Equal("speed", uplink.getName("/config/speed"));
			Assert.Equal("UplinkFacade", uplink.getType("/uplink"));
			Assert.Equal("/config", uplink.getParent("/config/speed"));
			Assert.Equal("/", uplink.getParent("/config"));
			Assert.False(uplink.hasValue("/config"));
			Assert.Equal("", uplink.getValueType("/config"));
			Assert.True(uplink.hasValue("/config/mode"));
			Assert.Equal("text", uplink.getValueType("/config/mode"));
			Assert.Equal("fast", uplink.getValue("/config/mode"));
			// The port attribute of the uplink element is expected back as a number value.
			Assert.Equal("number", uplink.getValueType("/uplink/port"));
			Assert.Equal("42", uplink.getValue("/config/speed"));
			Assert.Equal("boolean", uplink.getValueType("/config/enabled"));
			Assert.Equal("true", uplink.getValue("/config/enabled"));
		}

		[Fact]
		public void changeValues() {
			CultureInfo before = CultureInfo.CurrentCulture;
			// The invariant culture is read-only, so it is cloned to get a writable copy whose
			// decimal separator can be changed.
			CultureInfo commaDecimal = (CultureInfo)CultureInfo.InvariantCulture.Clone();

			uplink.setTextValue("/config/speed", "slow, then fast");
			Assert.Equal("text", uplink.getValueType("/config/speed"));
			Assert.Equal("slow, then fast", uplink.getValue("/config/speed"));
			// A value with a line break is refused and leaves the old text in place.
			Assert.Throws<Exception>(() => uplink.setTextValue("/config/speed", "two\nlines"));
			Assert.Equal("slow, then fast", uplink.getValue("/config/speed"));
			// a client whose culture writes a decimal comma
			commaDecimal.NumberFormat.NumberDecimalSeparator = ",";
			CultureInfo.CurrentCulture = commaDecimal;
			try {
				uplink.setNumberValue("/config/mode", 2.5);
			} finally {
				// Restored in finally so that a failing call does not leave the comma culture on
				// this test thread.
				CultureInfo.CurrentCulture = before;
			}
			Assert.Equal("number", uplink.getValueType("/config/mode"));
			// The stored text uses a decimal point even though the client's culture writes 2.5 as
			// "2,5".
			Assert.Equal("2.5", uplink.getValue("/config/mode"));
			uplink.setBooleanValue("/config/speed", false);
			Assert.Equal("boolean", uplink.getValueType("/config/speed"));
			Assert.Equal("false", uplink.getValue("/config/speed"));
		}

		[Fact]
		public void addChild() {
			List<string> names = new List<string>();

			// Multi-line XML is accepted by add, unlike a multi-line text value, and the rpm
			// attribute again comes first among the children.
			uplink.add("/config", "<Neuron name=\"motor\" rpm=\"1200\">\n<Neuron name=\"label\">left, front</Neuron>\n</Neuron>");
			uplink.getChildNames("/config/motor", names);
			Assert.Equal(new[] { "rpm", "label" }, names);
			Assert.Equal("1200", uplink.getValue("/config/motor/rpm"));
			Assert.Equal("left, front", uplink.getValue("/config/motor/label"));
			Assert.Equal("/config/motor", uplink.getParent("/config/motor/label"));
		}

		[Fact]
		public void remove() {
			List<string> names = new List<string>();

			uplink.remove("/config/speed");
			uplink.getChildNames("/config", names);
			Assert.Equal(new[] { "mode", "enabled" }, names);
			names.Clear();
			// removeChildren empties config but keeps config itself in the tree.
			uplink.removeChildren("/config");
			uplink.getChildNames("/config", names);
			Assert.Empty(names);
			Assert.Equal("config", uplink.getName("/config"));
		}

		[Fact]
		public void factoryNamesAndValueTypes() {
			List<string> names = new List<string>();
			List<string> types = new List<string>();

			uplink.getFactoryNames(names);
			// Factory names come in the order of the store's table, value types in the order
			// Value.getTypes adds them.
			Assert.Equal(new[] { "Neuron", "UplinkFacade" }, names);
			uplink.getValueTypes(types);
			Assert.Equal(new[] { "text", "number", "boolean" }, types);
		}

		[Fact]
		public void poll() {
			// the uplink takes the polling client on its next tick
			uplink.getName("/");
			// The program turns each typed line into a sendMessage for the tree, and the test
			// expects the same text back as a poll message.
			program.type("data update, 007");
			// Waits at most 100 times 50 ms, about five seconds.
			for (int a = 0; a < 100 && !uplink.hasPollMessage(); a++) {
				Thread.Sleep(50);
			}
			Assert.Equal("data update, 007", uplink.getPollMessage());
		}

		[Fact]
		public void errors() {
			Assert.Throws<Exception>(() => uplink.getValue("/config/nothing"));
			Assert.Throws<Exception>(() => uplink.getName("/nothing/deeper"));
			Assert.Throws<Exception>(() => uplink.add("/config", "<Neuron name=\"broken\""));
			Assert.Throws<Exception>(() => uplink.add("/config", "<Unknown name=\"x\" />"));
			// After a missing leaf, a missing intermediate neuron, malformed XML and an unknown
			// factory, the tree is unchanged and the command connection is still open.
			Assert.Equal("42", uplink.getValue("/config/speed"));
			Assert.True(uplink.isConnected());
		}


		// private members
		// ---------------
		private RunningProgram program;
		private Uplink uplink;
	}
}
