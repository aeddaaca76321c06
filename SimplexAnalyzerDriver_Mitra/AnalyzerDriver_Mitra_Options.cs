/*
 * Holds the Mitra driver settings and converts them to and from XML text with the root element
 * BloodAnalizerMitraOptions. DeviceRates drive result mapping by listing device rate codes and the
 * rate each maps to, while DeviceRateInfos serve the code, description and unit lookups. EDRateId
 * and EDRateTextId choose the codes used for the sample identifier and text. Unpack returns null
 * instead of throwing, and the driver relies on that null to reject new settings.
 */
using System.Xml.Serialization;
using SimplexAnalyzerDriver_Common;

namespace SimplexAnalyzerDriver_Mitra
{
    [Serializable]
    [XmlRoot(ElementName = "BloodAnalizerMitraOptions")]
    public class AnalyzerDriver_Mitra_Options : AnalyzerDriver_BaseOptions
    {
		public List<ExternalDeviceRateBaseModel> DeviceRates { get; set; } = new();

        /// <summary>
        /// Системное имя драйвера
        /// </summary>
        public string DriverSysName { get; set; } = null!;

		/// <summary>
		/// Системное имя устройства
		/// </summary>
		public string DeviceSysName { get; set; } = null!;

        /// <summary>
        /// Имя устройства
        /// </summary>
        public string DeviceName { get; set; } = null!;

        /// <summary>
        /// Код значения, соответствующего коду пробирки для всех показателей
        /// </summary>
        public string EDRateId { get; set; } = null!;

        /// <summary>
        /// Код значения, соответствующего тексту
        /// </summary>
        public string EDRateTextId { get; set; } = null!;

        /// <summary>
        /// Признак необходимости запуска сразу при старте
        /// </summary>
        public bool NeedStartImmediatelly { get; set; }

        /// <summary>
        /// An entry for the lookup methods below, matched by the decimal text of RateId.
        /// </summary>
        public class DeviceRateInfo
        {
			public int RateId { get; set; }

			public string? RateMU { get; set; }

			public double RateKoef { get; set; }

			public string? RateName { get; set; }

            public bool RateIsAvailable { get; set; }
        }

        public List<DeviceRateInfo> DeviceRateInfos { get; set; } = new();

		/// <summary>
		/// Serializes into a memory stream and decodes the stream's whole internal buffer as UTF-8.
		/// GetBuffer can return more bytes than were written, so the string may end in NUL
		/// characters, which Unpack strips.
		/// </summary>
		public string Pack()
		{
			var stream = new MemoryStream();
			var formatter = new XmlSerializer(typeof(AnalyzerDriver_Mitra_Options));

			formatter.Serialize(stream, this);
            stream.Position = 0;

			var res = System.Text.Encoding.UTF8.GetString(stream.GetBuffer());
			return res;
		}

		public AnalyzerDriver_BaseOptions? Unpack(string _SerializedOptions)
		{
			try
			{
                // > Убираем все спец символы, чтоб не мешались
                var data = _SerializedOptions;
                // Removes NUL characters, such as the padding Pack can leave, before parsing.
                data = data.Replace("\0", "");

                // > Десериализуем
                var formatter = new XmlSerializer(typeof(AnalyzerDriver_Mitra_Options));
                var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(data));

                return (AnalyzerDriver_Mitra_Options?)formatter.Deserialize(stream);
            }
			catch (System.Exception)
			{
				// Any parse error yields null, so callers cannot tell malformed XML apart from
				// other failures.
				return default;
			}
		}

		public string[] GetRateCodes()
		{
			return DeviceRateInfos.Select(x => x.RateId.ToString()).ToList().ToArray();
		}

		public string GetRateDescription(string _RateCode)
		{
            // The first entry whose RateId prints equal to the code wins; for example, code "7"
            // matches RateId 7, but "07" matches nothing.
            var rate = DeviceRateInfos.Find(x => x.RateId.ToString() == _RateCode);

            // A matched entry with no name gives an empty string, which differs from the fixed
            // text returned when no entry matches.
            if (rate != default)
				return rate.RateName ?? "";

			return "Описание не задано";
		}

		public string GetRateMeasure(string _RateCode)
		{
			var rate = DeviceRateInfos.Find(x => x.RateId.ToString() == _RateCode);

			// Uses the same lookup as GetRateDescription; a matched entry with no unit gives an
			// empty string.
			if (rate != default)
				return rate.RateMU ?? "";

			return "Единица измерения не задана";
		}
	}
}
