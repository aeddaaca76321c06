/*
 * Defines the JSON payload shapes for counter POSTs: a base ClientRequestCounter with the fields
 * every counter shares, and one subclass per counter type that adds that type's value.
 * ClientCounter.SendRequestAsync picks the subclass from the template's TypeCounter, fills it and
 * serializes it with Newtonsoft.Json, so the property names here become the JSON keys. Ratio
 * requests carry a bool instead of a number, and simple requests carry no value at all.
 */
using System;

namespace StatisticsCollectionSystemClient
{
	public class ClientRequestAverageCounter : ClientRequestCounter
	{
		/// <summary>
		/// Average, instant, max, min and sum requests have the same shape (base fields plus Term),
		/// so in JSON they differ only by the Type value the sender copies from the template.
		/// </summary>
		public ClientRequestAverageCounter(string name, Period period, int numberOfPeriods, string computerName, TypeCounter type, Client client, Product product, Module module, double term) :
			base(name, period, numberOfPeriods, computerName, type, client, product, module)
		{
			Term = term;
		}

		public double Term { get; set; }
	}
    public class ClientRequestCounter
    {
        public string Name { get; set; }
        public Period Period { get; set; }
        /// <summary>
        /// The initializer value 1 is always overwritten by the constructor, so the count sent is
        /// the template's NumberOfPeriods.
        /// </summary>
        public int NumberOfPeriods { get; set; } = 1;
		public string ComputerName { get; set; }
        public TypeCounter Type { get; set; }
        /// <summary>
        /// May be null: when the template's UseStaticClient is false the sender passes
        /// clientForRequest, which the shorter SendRequestAsync overload sets to null, and Json.NET
        /// then writes the key with a null value.
        /// </summary>
        public Client Client { get; set; }
        public Product Product { get; set; }
		public Module Module { get; set; } = null;

		public ClientRequestCounter(string name, Period period, int numberOfPeriods, string computerName, TypeCounter type, Client client, Product product, Module module)
        {
            Name = name;
            Period = period;
            NumberOfPeriods = numberOfPeriods;
			ComputerName = computerName;
            Type = type;
            Client = client;
            Product = product;
			Module = module;
		}
    }
	public class ClientRequestInstantCounter : ClientRequestCounter
	{
		public double Term { get; set; }
		public ClientRequestInstantCounter(string name, Period period, int numberOfPeriods, string computerName, TypeCounter type, Client client, Product product, Module module, double term) :
			base(name, period, numberOfPeriods, computerName, type, client, product, module)
		{
			Term = term;
		}
	}
	public class ClientRequestMaxCounter : ClientRequestCounter
	{
		public ClientRequestMaxCounter(string name, Period period, int numberOfPeriods, string computerName, TypeCounter type, Client client, Product product, Module module, double term) :
			base(name, period, numberOfPeriods, computerName, type, client, product, module)
		{
			Term = term;
		}
		public double Term { get; set; }
	}

	public class ClientRequestMinCounter : ClientRequestCounter
	{
		public ClientRequestMinCounter(string name, Period period, int numberOfPeriods, string computerName, TypeCounter type, Client client, Product product, Module module, double term) :
			base(name, period, numberOfPeriods, computerName, type, client, product, module)
		{
			Term = term;
		}
		public double Term { get; set; }
	}
	public class ClientRequestRatioCounter : ClientRequestCounter
	{
		/// <summary>
		/// Set by the sender from term != 0, so a term of 0 gives false, while 0.5 or -3 give true.
		/// </summary>
		public bool Positive { get; set; }
		public ClientRequestRatioCounter(string name, Period period, int numberOfPeriods, string computerName, TypeCounter type, Client client, Product product, Module module, bool positive) :
			base(name, period, numberOfPeriods, computerName, type, client, product, module)
		{
			Positive = positive;
		}
	}
	/// <summary>
	/// Carries no value; the term passed to SendRequestAsync is dropped for this type, and only the
	/// identifying base fields are serialized.
	/// </summary>
	public class ClientRequestSimpleCounter : ClientRequestCounter
	{
		public ClientRequestSimpleCounter(string name, Period period, int numberOfPeriods, string computerName, TypeCounter type, Client client, Product product, Module module) :
			base(name, period, numberOfPeriods, computerName, type, client, product, module)
		{
		}
	}
	public class ClientRequestSumCounter : ClientRequestCounter
	{
		public double Term { get; set; }
		public ClientRequestSumCounter(string name, Period period, int numberOfPeriods, string computerName, TypeCounter type, Client client, Product product, Module module, double term) :
			base(name, period, numberOfPeriods, computerName, type, client, product, module)
		{
			Term = term;
		}
	}
}
