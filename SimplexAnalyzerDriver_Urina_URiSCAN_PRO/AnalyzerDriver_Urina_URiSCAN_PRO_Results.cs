/*
 * Carries one parsed report as nullable string fields, one per rate code, and round-trips it
 * through XML the same way the options class does. GetRateValue maps a rate code to its field.
 * GetExternalDeviceResults uses GetRateValue together with the options' DeviceRates, EDRateId and
 * EDRateTextId to build the ExternalDeviceResults passed to DataReceived. Values stay as the
 * device text left after label and unit stripping, with no numeric conversion.
 */
using SimplexAnalyzersCommon;
using SimplexAnalyzerDriver_Common;
using System;
using System.IO;
using System.Xml.Serialization;
using System.Text;

namespace SimplexAnalyzerDriver_Urina_URiSCAN_PRO
{
    [Serializable]
    [XmlRoot(ElementName = "UrinaAnalizer_URiSCAN_PRO_Results")]
    public class AnalyzerDriver_Urina_URiSCAN_PRO_Results : AnalyzerDriver_BaseResults
    {
        public string? ParsingTime;
        /// <summary>
        /// Public fields are written by XmlSerializer as elements, and null ones are left out of
        /// the XML.
        /// </summary>
        public string? Date;
        public string? ID_NO;
        public string? Ward;
        public string? Name;
        public string? LEU;
        public string? KET;
        public string? NIT;
        public string? URO;
        public string? BIL;
        public string? PRO;
        public string? GLU;
        public string? SG;
        public string? BLD;
        public string? pH;
        public string? VTC;
        public string? COL;
        public string? CLA;


        public string Pack()
        {
            MemoryStream memoryStream = new MemoryStream();
            XmlSerializer xmlFormat = new XmlSerializer(typeof(AnalyzerDriver_Urina_URiSCAN_PRO_Results));
            xmlFormat.Serialize(memoryStream, this);
            memoryStream.Position = 0;
            // The string may carry the same trailing NUL padding from GetBuffer, which is why
            // Unpack strips NUL characters first.
            return Encoding.UTF8.GetString(memoryStream.GetBuffer());
        }

        public AnalyzerDriver_BaseResults? Unpack(string _SerializedResults)
        {
            try
            {
                string _serializedResults = _SerializedResults;
                _serializedResults = _serializedResults.Replace("\0", "");
                XmlSerializer xmlFormat = new XmlSerializer(typeof(AnalyzerDriver_Urina_URiSCAN_PRO_Results));
                MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(_serializedResults));
                return (AnalyzerDriver_Urina_URiSCAN_PRO_Results)(xmlFormat.Deserialize(memoryStream));
            }
            catch (Exception)
            {
                return null;
            }
        }

        public ExternalDeviceResults GetExternalDeviceResults(AnalyzerDriver_BaseOptions _Options)
        {
            // The exact runtime type is compared, so even a subclass of the options class is
            // rejected with an exception naming both types.
            if (_Options.GetType() != typeof(AnalyzerDriver_Urina_URiSCAN_PRO_Options))
                throw new Exception($"Переданы настройки '{_Options.GetType().Name}' вместо '{typeof(AnalyzerDriver_Urina_URiSCAN_PRO_Options).Name}'");

            AnalyzerDriver_Urina_URiSCAN_PRO_Options opt = (AnalyzerDriver_Urina_URiSCAN_PRO_Options)_Options;

            ExternalDeviceResults result = new ExternalDeviceResults();

            // Identifier and Text start from the chosen codes directly, so they are set even when
            // those codes are missing from DeviceRates. An unknown or null code gives an empty
            // string.
            result.Identifier = GetRateValue(opt.EDRateId);
            result.Text = GetRateValue(opt.EDRateTextId);

            foreach (ExternalDeviceRateBaseModel _Rate in opt.DeviceRates)
            {
                ExternalDeviceRateResult rate = new ExternalDeviceRateResult()
                {
                    ExternalDeviceRateCode = _Rate.ExternalDeviceRateCode,
                    ExternalDeviceRateValue = GetRateValue(_Rate.ExternalDeviceRateCode),
                    RateId = _Rate.rateId
                };
                // Rates with a null or empty value are left out, so the list holds only codes that
                // had a value in the report.
                if (!string.IsNullOrEmpty(rate.ExternalDeviceRateValue))
                {
                    result.ExternalDeviceRateValues.Add(rate);
                }
            }
            ExternalDeviceRateResult? resultRate = result.ExternalDeviceRateValues.Find(x => x.ExternalDeviceRateCode == opt.EDRateId);
            if (resultRate != null)
            {
                result.Identifier = resultRate.ExternalDeviceRateValue;
            }
            resultRate = result.ExternalDeviceRateValues.Find(x => x.ExternalDeviceRateCode == opt.EDRateTextId);
            if (resultRate != null)
            {
                result.Text = resultRate.ExternalDeviceRateValue;
            }

            return result;
        }

        /// <summary>
        /// Unknown and null codes return an empty string, while known codes with no parsed value
        /// return null. Both count as empty for the filter in GetExternalDeviceResults.
        /// </summary>
        public string? GetRateValue(string? _RateCode)
        {
            switch (_RateCode)
            {
                case "Date": return Date;
                case "ID_NO": return ID_NO;
                case "Ward": return Ward;
                case "Name": return Name;
                case "LEU": return LEU;
                case "KET": return KET;
                case "NIT": return NIT;
                case "URO": return URO;
                case "BIL": return BIL;
                case "PRO": return PRO;
                case "GLU": return GLU;
                case "SG": return SG;
                case "BLD": return BLD;
                case "pH": return pH;
                case "VTC": return VTC;
                case "COL": return COL;
                case "CLA": return CLA;
                default: return "";
            }
        }
    }
}
