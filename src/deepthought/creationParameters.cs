using System;
using System.Xml;

namespace DeepThought {
	/// <summary>
	/// What an XML element gives the constructor of a new neuron: the element's name is
	/// the factory (the neuron's type), its attribute "name" is the neuron's name.
	/// </summary>
	public class CreationParameters {

		public CreationParameters(XmlElement element) {
			this.element = element;
		}

		/// <summary>
		/// Retrieve the name of the neuron to create
		/// </summary>
		/// <returns>the name</returns>
		public string getName() {
			// GetAttribute returns an empty string, not null, when the element has no "name"
			// attribute.
			return element.GetAttribute("name");
		}

		/// <summary>
		/// Retrieve the name of the factory that creates the neuron
		/// </summary>
		/// <returns>the factory name</returns>
		public string getType() {
			// This is the qualified name, so a prefixed element keeps its prefix and must match a
			// factory key with it.
			return element.Name;
		}

		/// <summary>
		/// Retrieve the XML element the neuron is created from
		/// </summary>
		/// <returns>the element</returns>
		public XmlElement getElement() {
			return element;
		}


		// private members
		// ---------------
		private XmlElement element;
	}
}
