using Newtonsoft.Json;

namespace StatisticsCollectionSystemClient
{
	/// <summary>
	/// The property names are the JSON keys that Pack and Unpack use and that defaultOptionsString
	/// mirrors.
	/// </summary>
	public class Options
	{
		public string URL { get; set; } = null;
		public string Token { get; set; } = null;

		public Options(){}
		/// <summary>
		/// Copies the field values, so later changes to otherOptions do not affect the new
		/// instance. A null argument throws.
		/// </summary>
		public Options(Options otherOptions)
		{
			URL = otherOptions.URL;
			Token = otherOptions.Token;
		}
        /// <summary>
        /// Пытается преобразовать строку в Options. 
        /// Если не удастся, то будет выброшено исключение
        /// </summary>
		public static Options Unpack(string stringJsonObject)
		{
			return JsonConvert.DeserializeObject<Options>(stringJsonObject);
		}
		public string Pack()
		{
			return JsonConvert.SerializeObject(this);
		}
    }
}
