/*
 * Carries one Mitra result set as key-value pairs and converts it to the shared
 * ExternalDeviceResults form. The driver receives an instance through RunFeature and packs it to
 * XML as the raw copy. It then calls GetExternalDeviceResults with its options, which reads each
 * value through GetRateValue. Pack and Unpack follow the options class, including its handling of
 * NUL characters.
 */
using System.Xml.Serialization;
using SimplexAnalyzerDriver_Common;
using SimplexAnalyzersCommon;

namespace SimplexAnalyzerDriver_Mitra
{
    [Serializable]
    [XmlRoot(ElementName = "BloodAnalizerMitraResults")]
    public class AnalyzerDriver_Mitra_Results : AnalyzerDriver_BaseResults
    {
        /// <summary>
        /// A public field, which XmlSerializer serializes like a property. Keys are device rate
        /// codes, and lookups take the first pair with a matching key.
        /// </summary>
        public List<ExternalDeviceComboBoxModel> Values = new();

        /// <summary>
        /// Упаковка данных
        /// </summary>
        public string Pack()
        {
            var stream = new MemoryStream();
            var formatter = new XmlSerializer(typeof(AnalyzerDriver_Mitra_Results));

            formatter.Serialize(stream, this);
            stream.Position = 0;

            // Decodes the whole stream buffer, which may hold zero bytes after the written XML;
            // Unpack removes the resulting NUL characters.
            var res = System.Text.Encoding.UTF8.GetString(stream.GetBuffer());
            return res;
        }

        /// <summary>
        /// Распаковка данных
        /// </summary>
        public AnalyzerDriver_BaseResults? Unpack(string _SerializedResults)
        {
            try
            {
                // > Убираем все спец символы, чтоб не мешались
                var data = _SerializedResults;
                data = data.Replace("\0", "");

                // > Десериализуем
                var formatter = new XmlSerializer(typeof(AnalyzerDriver_Mitra_Results));
                var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(data));

                return (AnalyzerDriver_Mitra_Results?)formatter.Deserialize(stream);
            }
            catch (System.Exception)
            {
                return default;
            }
        }

        /// <summary>
        /// Получение межсистемного представления результата
        /// </summary>
        public ExternalDeviceResults GetExternalDeviceResults(AnalyzerDriver_BaseOptions _Options)
        {
            // An exact type check, so even a subclass of the Mitra options is rejected, with a
            // message naming both types.
            if (_Options.GetType() != typeof(AnalyzerDriver_Mitra_Options))
                throw new System.Exception($"Переданы настройки '{_Options.GetType().Name}' вместо '{typeof(AnalyzerDriver_Mitra_Options).Name}'");

            var options = (AnalyzerDriver_Mitra_Options)_Options;

            var results = new ExternalDeviceResults();
            // Identifier and Text are first read straight from Values and are empty strings when
            // their codes are absent.
            results.Identifier = GetRateValue(options.EDRateId);
            results.Text = GetRateValue(options.EDRateTextId);

            // Each configured rate is looked up by its device code. For example, with Values
            // holding WBC=5.2 and rates configured for WBC and RBC, only the WBC result is kept,
            // because RBC reads as empty.
            foreach (var rateInfo in options.DeviceRates)
            {
                // > Получаем значение полученного из драйвера показателя показателя
                var value = GetRateValue(rateInfo.ExternalDeviceRateCode);

                // > Записываем результат
                var rateResult = new ExternalDeviceRateResult()
                {
                    ExternalDeviceRateCode = rateInfo.ExternalDeviceRateCode,
                    ExternalDeviceRateValue = value,
                    RateId = rateInfo.rateId
                };

                // > Добавляем только непустые показатели (чтоб не спамилось в логи)
                if (string.IsNullOrEmpty(rateResult.ExternalDeviceRateValue) == false)
                {
                    results.ExternalDeviceRateValues.Add(rateResult);
                }
            }


            // > Идентифицируем кэрритекст и идентификатор из показателей (заменяем пустой показатель данными из обозначенных показателей) - перестраховка если не получилось определить из показателя по всем показателям
            var rateIdentifierResult = results.ExternalDeviceRateValues.Find(x => x.ExternalDeviceRateCode == options.EDRateId);
            // Replaces the identifier only when EDRateId is also listed among DeviceRates with a
            // non-empty value; otherwise the direct lookup above stands.
            if (rateIdentifierResult != default)
            {
                results.Identifier = rateIdentifierResult.ExternalDeviceRateValue;
            }

            // The same rule applies to the text, driven by EDRateTextId.
            var rateTextResult = results.ExternalDeviceRateValues.Find(x => x.ExternalDeviceRateCode == options.EDRateTextId);
            if (rateTextResult != default)
            {
                results.Text = rateTextResult.ExternalDeviceRateValue;
            }

            return results;
        }

        /// <summary>
        /// Returns the value of the first pair whose key equals the code exactly, or an empty
        /// string when none matches; a stored null value is returned as null.
        /// </summary>
        public string GetRateValue(string _RateCode)
        {
            var rate = Values.Find(x => x.Key == _RateCode);
            if (rate == default)
                return "";
            return rate.Value;
        }
    }
}
