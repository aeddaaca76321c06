using System;

namespace StatisticsCollectionSystemClient
{
	public class CounterRequestTemplate
	{
		public string Name { get; set; }
		public TypeCounter Type { get; set; }
		public Period Period{ get; set; }
		public int NumberOfPeriods{ get; set; }
		public bool UseStaticClient { get; set; }
        /// <summary>
        /// Если true, будет отправлен ProductVersion с ClientCounter, иначе будет отправлено пустым.
        /// Внимание: ProductName - отправляется всегда
        /// </summary>
		public bool UseStaticProductVersion { get; set; }
		/// <summary>
		/// NumberOfPeriods and Period are passed through unchanged into every request built from
		/// this template.
		/// </summary>
		public CounterRequestTemplate(string name, TypeCounter counterType, Period periodType, int numberOfPeriods, bool useStaticClient, bool useStaticProductVersion)
		{
			Name = name;
			Type = counterType;
			Period = periodType;
			NumberOfPeriods = numberOfPeriods;
			UseStaticClient = useStaticClient;
			UseStaticProductVersion = useStaticProductVersion;
		}
	}
}
