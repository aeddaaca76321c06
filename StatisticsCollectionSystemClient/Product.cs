/*
 * Product name and version sent with counter and DBMS requests; Version may be null.
 */
using System;

namespace StatisticsCollectionSystemClient
{
	public class Product
	{
		public string Name { get; set; }
		public string Version { get; set; } = null;
		public Product(string name, string version)
		{
			Name = name;
			Version = version;
		}
	}
}
