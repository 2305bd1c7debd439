using System;
using System.Collections.Generic;
using System.Globalization;

namespace DeepThought {
	/// <summary>
	/// The value of a neuron: a text, a number or a boolean
	/// </summary>
	public class Value {

		/// <summary>
		/// Create a value from text, typed as a boolean or a number where the text reads as one
		/// </summary>
		/// <param name="text">the text of the value</param>
		public Value(string text) {
			bool boolean = false;
			double number = 0;

			// Booleans are tried first; bool.TryParse ignores case and surrounding whitespace, so
			// "False" is stored as "false".
			if (bool.TryParse(text, out boolean)) {
				setBoolean(boolean);
			} else if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) {
				setNumber(number);
			} else {
				setText(text);
			}
		}

		/// <summary>
		/// Retrieve the names of all value types
		/// </summary>
		/// <param name="types">the list to be filled with the type names</param>
		public static void getTypes(List<string> types) {
			types.Add("text");
			types.Add("number");
			types.Add("boolean");
		}

		/// <summary>
		/// Retrieve the type of the value
		/// </summary>
		/// <returns>"text", "number" or "boolean"</returns>
		public string getType() {
			return type;
		}

		/// <summary>
		/// Retrieve the value as text
		/// </summary>
		/// <returns>the text</returns>
		public string getText() {
			return text;
		}

		/// <summary>
		/// Retrieve the value as a number
		/// </summary>
		/// <returns>the number</returns>
		public double getNumber() {
			// Converts the stored text whatever the type, so a text "42" reads as 42 and boolean
			// text throws a FormatException.
			return Convert.ToDouble(text, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Store a text value
		/// </summary>
		/// <param name="text">the new value</param>
		public void setText(string text) {
			this.text = text;
			type = "text";
		}

		/// <summary>
		/// Store a number value
		/// </summary>
		/// <param name="number">the new value</param>
		public void setNumber(double number) {
			// Kept in invariant form, e.g. 1e3 as "1000", so getNumber reads it back under any
			// culture.
			text = number.ToString(CultureInfo.InvariantCulture);
			type = "number";
		}

		/// <summary>
		/// Store a boolean value
		/// </summary>
		/// <param name="boolean">the new value</param>
		public void setBoolean(bool boolean) {
			text = boolean ? "true" : "false";
			type = "boolean";
		}


		// private members
		// ---------------
		private string text;
		private string type;
	}
}
