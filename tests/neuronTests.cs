/*
 * Checks the tree rules on Neuron and Value directly, with no running program: how an XML element
 * maps to a neuron's name, type, children and value, how text is typed when a Value is made or
 * changed, and how full names and the root are derived.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace DeepThought.Tests {
	/// <summary>
	/// The rules of the tree: its XML form, value types and full names
	/// </summary>
	public class NeuronTests {

		[Fact]
		public void xmlForm() {
			Neuron root = Neuron.generate("<Neuron name=\"a\" x=\"1\"> 5 <Neuron name=\"b\">hi</Neuron><Neuron name=\"c\" /></Neuron>");
			List<Neuron> children = new List<Neuron>();

			root.getChildren(children);
			Assert.Equal("a", root.getName());
			Assert.Equal("Neuron", root.getType());
			// Attribute children come before element children, so x precedes b and c, and the name
			// attribute makes no child at all.
			Assert.Equal(new[] { "x", "b", "c" }, children.ConvertAll(child => child.getName()));
			Assert.Equal("1", root.getChild("x").getValue().getText());
			// The text " 5 " still reads as a number because the float number style allows
			// surrounding white space.
			Assert.Equal(5, root.getValue().getNumber());
			Assert.Equal("hi", root.getChild("b").getValue().getText());
			Assert.Null(root.getChild("c").getValue());
			Assert.Null(root.getChild("name"));
			// An element name with no entry in the factory store throws.
			Assert.Throws<Exception>(() => root.add("<Nothing name=\"d\" />"));
		}

		[Fact]
		public void valueTypes() {
			Value value = null;

			// Boolean parsing ignores case, and the stored text is rewritten in lower case.
			Assert.Equal("boolean", new Value("False").getType());
			Assert.Equal("false", new Value("False").getText());
			Assert.Equal("number", new Value("-2.50").getType());
			Assert.Equal("-2.5", new Value("-2.50").getText());
			// With the invariant culture and the float style, a comma is not accepted, so "1,5"
			// stays text.
			Assert.Equal("text", new Value("1,5").getType());
			Assert.Equal("text", new Value("abc").getType());

			value = new Value("abc");
			value.setNumber(1e3);
			Assert.Equal("number", value.getType());
			Assert.Equal("1000", value.getText());
			value.setText("42");
			Assert.Equal("text", value.getType());
			Assert.Equal(42, value.getNumber());
			value.setBoolean(true);
			Assert.Equal("true", value.getText());
		}

		[Fact]
		public void fullNames() {
			Neuron root = Neuron.generate("<Neuron name=\"root\"><Neuron name=\"a\"><Neuron name=\"b\" /></Neuron></Neuron>");
			Neuron b = root.getChild("a").getChild("b");

			// The root's full name is "/" whatever its own name, and its children sit directly
			// below "/" without that name.
			Assert.Equal("/", root.getFullName());
			Assert.Equal("/a", root.getChild("a").getFullName());
			Assert.Equal("/a/b", b.getFullName());
			Assert.Same(root, b.getRoot());
			Assert.Null(root.getParent());
		}
	}
}
