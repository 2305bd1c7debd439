using System;
using System.Collections.Generic;
using DtUplink;

namespace DeepThought {
	/// <summary>
	/// Creates neurons by the name of their factory
	/// </summary>
	public static class NeuronFactoryStore {

		/// <summary>
		/// Create a neuron with the factory named by the parameters
		/// </summary>
		/// <param name="parent">parent of the new neuron, null for a root</param>
		/// <param name="parameters">parameters of the new neuron</param>
		/// <returns>the new neuron</returns>
		public static Neuron create(Neuron parent, CreationParameters parameters) {
			Func<Neuron, CreationParameters, Neuron> factory = null;

			// Keys match exactly with the dictionary's default comparer, so "neuron" is unknown;
			// an unknown type throws before any neuron is created.
			if (!factories.TryGetValue(parameters.getType(), out factory)) {
				throw new Exception("Unknown neuron factory \""+parameters.getType()+"\"");
			}
			return factory(parent, parameters);
		}

		/// <summary>
		/// Retrieve the names of all known factories
		/// </summary>
		/// <param name="names">the list to be filled with names</param>
		public static void getNames(List<string> names) {
			// The tests expect the order of the entries below, "Neuron" before "UplinkFacade".
			names.AddRange(factories.Keys);
		}


		// private members
		// ---------------
		private static Dictionary<string, Func<Neuron, CreationParameters, Neuron>> factories =
			new Dictionary<string, Func<Neuron, CreationParameters, Neuron>> {
				{ "Neuron", (parent, parameters) => new Neuron(parent, parameters) },
				{ "UplinkFacade", (parent, parameters) => new UplinkFacade(parent, parameters) }
			};
	}
}
