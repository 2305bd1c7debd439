using System;
using System.Collections.Generic;
using System.Xml;

namespace DeepThought {
	/// <summary>
	/// A node of the DT tree. Neurons are made from XML through the NeuronFactoryStore
	/// and talk to each other by messages, which are neurons themselves.
	/// </summary>
	public class Neuron {

		/// <summary>
		/// Create a neuron with its own value and its children from the parameters' XML element:
		/// every attribute but "name" and every child element becomes a child, the element's text its value
		/// </summary>
		/// <param name="parent">parent neuron, null for the root</param>
		/// <param name="parameters">parameters of the new neuron</param>
		public Neuron(Neuron parent, CreationParameters parameters) {
			XmlElement element = null;
			XmlElement attributeElement = null;
			string text = "";

			this.parent = parent;
			name = parameters.getName();
			type = parameters.getType();
			value = null;
			children = new List<Neuron>();

			element = parameters.getElement();
			// Attributes become children before child elements, in document order; "name" is
			// skipped because it names this neuron. Each is rebuilt as a "Neuron" element, so it
			// always goes through that factory and its value is typed like element text.
			for (int a = 0; a < element.Attributes.Count; a++) {
				if (element.Attributes[a].Name == "name") continue;
				attributeElement = element.OwnerDocument.CreateElement("Neuron");
				attributeElement.SetAttribute("name", element.Attributes[a].Name);
				attributeElement.InnerText = element.Attributes[a].Value;
				addChild(attributeElement);
			}
			// Text and CDATA pieces are joined in order, even when child elements split them.
			// Whitespace-only runs between elements are not text nodes under default parsing, so
			// they add nothing.
			for (int a = 0; a < element.ChildNodes.Count; a++) {
				if (element.ChildNodes[a] is XmlElement) {
					addChild((XmlElement)element.ChildNodes[a]);
				} else if (element.ChildNodes[a] is XmlText || element.ChildNodes[a] is XmlCDataSection) {
					text += element.ChildNodes[a].Value;
				}
			}
			// An element without text keeps a null value rather than an empty text.
			if (text != "") {
				value = new Value(text);
			}
		}

		/// <summary>
		/// Create a new root neuron from XML
		/// </summary>
		/// <param name="xml">the XML of the neuron</param>
		/// <returns>the new neuron</returns>
		public static Neuron generate(string xml) {
			return NeuronFactoryStore.create(null, new CreationParameters(parse(xml)));
		}

		/// <summary>
		/// Create a new child of this neuron from XML
		/// </summary>
		/// <param name="xml">the XML of the child</param>
		public void add(string xml) {
			addChild(parse(xml));
		}

		/// <summary>
		/// Deliver a message to this neuron
		/// </summary>
		/// <param name="messageItem">the message</param>
		public void message(Neuron messageItem) {
			onMessage(messageItem, null);
		}

		/// <summary>
		/// Handle a message: a "setAlive" with "alive" false removes this neuron from its parent,
		/// any other message is passed on to every child
		/// </summary>
		/// <param name="messageItem">the message</param>
		/// <param name="resultItem">where a result goes, if any</param>
		public virtual void onMessage(Neuron messageItem, Neuron resultItem) {
			List<Neuron> receivers = null;

			// A setAlive with alive false stops here and reaches none of this neuron's children.
			if (messageItem.getName() == "setAlive" && messageItem.getChild("alive").getValue().getText() == "false") {
				if (parent == null) {
					throw new Exception("The root can not be removed");
				}
				parent.children.Remove(this);
				return;
			}

			// pass it on over a copy, handlers may change the children meanwhile
			receivers = new List<Neuron>(children);
			for (int a = 0; a < receivers.Count; a++) {
				receivers[a].onMessage(messageItem, resultItem);
			}
		}

		/// <summary>
		/// Retrieve the name of this neuron
		/// </summary>
		/// <returns>the name</returns>
		public string getName() {
			return name;
		}

		/// <summary>
		/// Retrieve the name of the factory that made this neuron
		/// </summary>
		/// <returns>the type</returns>
		public string getType() {
			return type;
		}

		/// <summary>
		/// Retrieve the parent of this neuron
		/// </summary>
		/// <returns>the parent, null for the root</returns>
		public Neuron getParent() {
			return parent;
		}

		/// <summary>
		/// Retrieve the root of the tree this neuron is in
		/// </summary>
		/// <returns>the root</returns>
		public Neuron getRoot() {
			if (parent == null) {
				return this;
			}
			return parent.getRoot();
		}

		/// <summary>
		/// Retrieve the absolute path of this neuron
		/// </summary>
		/// <returns>"/" for the root, else like "/uplink/port"</returns>
		public string getFullName() {
			if (parent == null) {
				return "/";
			}
			// Children of the root get "/name", not "//name", because the root's full name is "/".
			// Example: root > a > b gives "/a/b".
			if (parent.parent == null) {
				return "/"+name;
			}
			return parent.getFullName()+"/"+name;
		}

		/// <summary>
		/// Retrieve a child by name
		/// </summary>
		/// <param name="name">name of the child</param>
		/// <returns>the child, null if there is none</returns>
		public Neuron getChild(string name) {
			for (int a = 0; a < children.Count; a++) {
				if (children[a].getName() == name) {
					return children[a];
				}
			}
			return null;
		}

		/// <summary>
		/// Retrieve all children
		/// </summary>
		/// <param name="children">the list to be filled with the children</param>
		public void getChildren(List<Neuron> children) {
			children.AddRange(this.children);
		}

		/// <summary>
		/// Retrieve the value of this neuron
		/// </summary>
		/// <returns>the value, null if the neuron has none</returns>
		public Value getValue() {
			return value;
		}

		/// <summary>
		/// Create a child from an XML element through the factory named by it
		/// </summary>
		/// <param name="element">the XML element of the child</param>
		private void addChild(XmlElement element) {
			// The child is built completely before it is added, so a failing factory leaves this
			// neuron's children unchanged.
			children.Add(NeuronFactoryStore.create(this, new CreationParameters(element)));
		}

		/// <summary>
		/// Parse XML text into its top element
		/// </summary>
		/// <param name="xml">the XML text</param>
		/// <returns>the top element</returns>
		private static XmlElement parse(string xml) {
			XmlDocument document = new XmlDocument();
			// LoadXml throws on malformed text before anything in the tree is touched.
			document.LoadXml(xml);
			return document.DocumentElement;
		}


		// private members
		// ---------------
		private string name;
		private string type;
		private Neuron parent;
		private List<Neuron> children;
		private Value value;
	}
}
