/*
 * Module name and version; SendRequestAsync creates one for each counter request.
 */
using System;

namespace StatisticsCollectionSystemClient
{
	public class Module
	{
		public string Name { get; set; }
		public string Version { get; set; }

		public Module(string name, string version)
		{
			Name = name;
			Version = version;
		}
	}
}
