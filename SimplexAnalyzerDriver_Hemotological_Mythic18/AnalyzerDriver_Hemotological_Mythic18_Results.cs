/*
 * One Mythic 18 analysis held as public string fields, one per rate code, filled by the UDP
 * listener's parser and handed on in two forms. Pack turns it into XML text and Unpack reads such
 * text back, returning null on any failure. GetExternalDeviceResults maps the fields to the common
 * ExternalDeviceResults, using the options to choose which codes become Identifier and Text and
 * which configured rates are copied, with GetRateValue translating a code into its field.
 */
using System;
using System.Text;
using System.Xml.Serialization;

using SimplexAnalyzerDriver_Common;
using SimplexAnalyzersCommon;

namespace SimplexAnalyzerDriver_Hemotological_Mythic18
{
    /// <summary>
    /// Результаты драйвера гематологического анализатора Mythic 18
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "BloodAnalizer_Mythic18_Results")]
    public class AnalyzerDriver_Hemotological_Mythic18_Results : AnalyzerDriver_BaseResults
    {


        //Дата и время получения
        public DateTime DATETIME = DateTime.MinValue;

        /// <summary>
        /// Each field stays null until the parser sees its code; numeric values are stored with
        /// spaces removed but are not converted, so they keep the device's text.
        /// </summary>
        public string SEQ;

        public string SID;

        public string PID;

        public string ID;

        public string TYPE;

        public string OPERATOR;

        public string COMMENT;

        public string WBC;

        public string LYM;

        /// <summary>
        /// Holds code "LYM%"; the _proc fields stand for the '%' codes, which cannot be written in
        /// a C# identifier, and GetRateValue maps between the two names.
        /// </summary>
        public string LYM_proc;

        public string GRA;

        public string GRA_proc;

        public string RBC;

        public string HGB;

        public string HCT;

        public string MCV;

        public string MCH;

        public string MCHC;

        public string RDW;

        public string PLT;

        public string MPV;

        public string PDW;

        public string PCT;

        public string MON;

        public string MON_proc;

        /// <summary>
        /// Filled from the device's "RDW-SD" line but looked up under the code "RDW_SD".
        /// </summary>
        public string RDW_SD;




        /// <summary>
        /// Сериализация
        /// </summary>
        /// <returns></returns>
        public string Pack()
        {
            var stream = new System.IO.MemoryStream();
            // The XML root element is named by XmlRoot and the public fields become its child
            // elements.
            var serializer = new XmlSerializer(typeof(AnalyzerDriver_Hemotological_Mythic18_Results));
            serializer.Serialize(stream, this);

            stream.Position = 0;
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>
        /// Десериализация
        /// </summary>
        /// <param name="_SerializedResults"></param>
        /// <returns></returns>
        public AnalyzerDriver_BaseResults? Unpack(string _SerializedResults)
        {
            try
            {
                string data = _SerializedResults;
                // NUL characters are stripped first, as in the options class, since XML text
                // cannot contain them.
                data = data.Replace("\0", "");


                var serializer = new XmlSerializer(typeof(AnalyzerDriver_Hemotological_Mythic18_Results));
                var stream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(data));
                // Any parse or cast failure is swallowed and null is returned, so a caller has to
                // check for null.
                return (AnalyzerDriver_Hemotological_Mythic18_Results)serializer.Deserialize(stream);
            }
            catch (Exception) { return null; }
        }

    /// <summary>
    /// Получить типизированный результат драйвера
    /// </summary>
    /// <param name="_Options">опции драйвера</param>
    /// <returns></returns>
    public ExternalDeviceResults GetExternalDeviceResults(AnalyzerDriver_BaseOptions _Options)
        {
            // The check is on the exact runtime type, so even a subclass of the options class is
            // rejected with an exception.
            if (_Options.GetType() != typeof(AnalyzerDriver_Hemotological_Mythic18_Options)) throw new Exception($"Переданы настройки '{_Options.GetType().Name}' вместо '{typeof(AnalyzerDriver_Hemotological_Mythic18_Options).Name}'");

            var options = (AnalyzerDriver_Hemotological_Mythic18_Options)_Options;

            ExternalDeviceResults result = new ExternalDeviceResults();

            // Identifier and Text are looked up directly from the configured codes; a null or
            // unknown code matches no case in GetRateValue and gives an empty string, while a
            // known code whose field was never filled gives null.
            result.Identifier = GetRateValue(options.EDRateId!);
            result.Text = GetRateValue(options.EDRateTextId!);

            // Only rates listed in the options are copied, each carrying its configured rateId, so
            // a field the device sent but no rate configured never leaves this object.
            foreach (ExternalDeviceRateBaseModel deviceRateBaseModel in options.DeviceRates)
            {
                var rateResult = new ExternalDeviceRateResult()
                {
                    ExternalDeviceRateCode = deviceRateBaseModel.ExternalDeviceRateCode,
                    ExternalDeviceRateValue = GetRateValue(deviceRateBaseModel.ExternalDeviceRateCode),
                    RateId = deviceRateBaseModel.rateId
                };

                // Rates with a null or empty value are left out; DATETIME is always non-empty,
                // because even an unset DateTime.MinValue formats to a string.
                if (!string.IsNullOrEmpty(rateResult.ExternalDeviceRateValue)) result.ExternalDeviceRateValues.Add(rateResult);
            }

            // When the identifier or text code is also among the copied rates, Identifier and Text
            // are taken from that entry.
            var foundRate = result.ExternalDeviceRateValues.Find(x => x.ExternalDeviceRateCode == options.EDRateId);
            if (foundRate != null) result.Identifier = foundRate.ExternalDeviceRateValue!;
            foundRate = result.ExternalDeviceRateValues.Find(x => x.ExternalDeviceRateCode == options.EDRateTextId);
            if (foundRate != null) result.Text = foundRate.ExternalDeviceRateValue!;

            return result;
        }

        /// <summary>
        /// Получить значение по его коду в виде строки
        /// </summary>
        /// <param name="_RateCode"></param>
        /// <returns></returns>
        public string GetRateValue(string _RateCode)
        {
            switch (_RateCode)
            {
                case "DATETIME":
                    // The value is written as day.month.year followed by the time of day in
                    // 24-hour form.
                    return DATETIME.ToString("dd.MM.yyyy HH:mm:ss");
                case "SEQ":
                    return SEQ;
                case "SID":
                    return SID;
                case "PID":
                    return PID;
                case "ID":
                    return ID;
                case "TYPE":
                    return TYPE;
                case "OPERATOR":
                    return OPERATOR;
                case "COMMENT":
                    return COMMENT;
                case "WBC":
                    return WBC;
                case "LYM":
                    return LYM;
                case "LYM%":
                    return LYM_proc;
                case "GRA":
                    return GRA;
                case "GRA%":
                    return GRA_proc;
                case "RBC":
                    return RBC;
                case "HGB":
                    return HGB;
                case "HCT":
                    return HCT;
                case "MCV":
                    return MCV;
                case "MCH":
                    return MCH;
                case "MCHC":
                    return MCHC;
                case "RDW":
                    return RDW;
                case "PLT":
                    return PLT;
                case "MPV":
                    return MPV;
                case "PDW":
                    return PDW;
                case "PCT":
                    return PCT;
                case "MON":
                    return MON;
                case "MON%":
                    return MON_proc;
                case "RDW_SD":
                    return RDW_SD;
            }

            // Codes outside the list give an empty string, which GetExternalDeviceResults treats
            // as no value.
            return "";
        }
    }
}
