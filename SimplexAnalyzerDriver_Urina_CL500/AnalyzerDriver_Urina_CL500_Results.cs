/*
 * Holds the values parsed from one analyzer record as public string fields, stored as XML under
 * the root name UrinaAnalizer_CL500_Results. The driver fills the fields, calls Pack for the
 * serialized copy, and calls GetExternalDeviceResults to build the host's result set. GetRateValue
 * turns a rate code into a field value, and both the identifier and the per-rate list are built
 * through it. Unpack reverses Pack and returns null on malformed input.
 */
using SimplexAnalyzerDriver_Common;
using SimplexAnalyzersCommon;
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;


namespace SimplexAnalyzerDriver_Urina_CL500
{
    [Serializable()]
    [System.Xml.Serialization.XmlRoot(ElementName = "UrinaAnalizer_CL500_Results")]
    public class AnalyzerDriver_Urina_CL500_Results : AnalyzerDriver_BaseResults
    {
        public string ParsingTime;
        /// <summary>
        /// The driver has already removed leading zeros from this value.
        /// </summary>
        public string ID;
        public string Date;
        /// <summary>
        /// Set by the driver after parsing as "ID - Date".
        /// </summary>
        public string ID_Date;

        /// <summary>
        /// Analyte fields hold raw text tokens, such as numbers, "+1" or words, with units removed.
        /// A field stays null when its line was missing.
        /// </summary>
        public string pH;
        public string NIT;
        public string GLU;
        public string PRO;
        public string BLD;
        public string KET;
        public string BIL;
        public string UBG_URO;
        public string SG;
        public string LEU;
        public string Vc;
        public string ALB;
        public string WBC;
        public string Color;
        public string Clarity;

        /// <summary>
        /// Like the options' Pack, the text can end with NUL characters from the unused buffer,
        /// which Unpack removes.
        /// </summary>
        public string Pack()
        {
            MemoryStream _memoryStream = new MemoryStream();
            XmlSerializer _xmlSerializer = new XmlSerializer(typeof(AnalyzerDriver_Urina_CL500_Results));
            _xmlSerializer.Serialize(_memoryStream, this);
            _memoryStream.Position = 0;
            return Encoding.UTF8.GetString(_memoryStream.GetBuffer());
        }

        public AnalyzerDriver_BaseResults Unpack(string _SerializedResults)
        {
            try
            {
                string _serializedResults = _SerializedResults;
                _serializedResults = _serializedResults.Replace("\0", "");
                XmlSerializer _xmlSerializer = new XmlSerializer(typeof(AnalyzerDriver_Urina_CL500_Results));
                MemoryStream _memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(_serializedResults));
                return (AnalyzerDriver_Urina_CL500_Results)_xmlSerializer.Deserialize(_memoryStream);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Unknown codes, including "-", give an empty string. Known codes can give null when the
        /// field was never filled, and the caller treats both the same way.
        /// </summary>
        public string GetRateValue(string _RateCode)
        {
            switch (_RateCode)
            {
                case ("ID"): return ID;
                case ("Date"): return Date;
                case ("ID_Date"): return ID_Date;
                case ("pH"): return pH;
                case ("NIT"): return NIT;
                case ("GLU"): return GLU;
                case ("PRO"): return PRO;
                case ("BLD"): return BLD;
                case ("KET"): return KET;
                case ("BIL"): return BIL;
                case ("UBG_URO"): return UBG_URO;
                case ("SG"): return SG;
                case ("LEU"): return LEU;
                case ("Vc"): return Vc;
                case ("ALB"):  return ALB;
                case ("WBC"): return WBC;
                case ("Color"): return Color;
                case ("Clarity"): return Clarity;
                default: return "";
            }
        }

        /// <summary>
        /// The options must be exactly AnalyzerDriver_Urina_CL500_Options; any other type,
        /// including a subclass, throws.
        /// </summary>
        public ExternalDeviceResults GetExternalDeviceResults(AnalyzerDriver_BaseOptions _Options)
        {
            if (_Options.GetType() != typeof(AnalyzerDriver_Urina_CL500_Options))
                throw new Exception($"Переданы настройки '{_Options.GetType().Name}' вместо '{typeof(AnalyzerDriver_Urina_CL500_Options).Name}'");

            AnalyzerDriver_Urina_CL500_Options options = (AnalyzerDriver_Urina_CL500_Options)_Options;

            ExternalDeviceResults externalDeviceResults = new ExternalDeviceResults();

            // First fills Identifier and Text straight from the configured codes, so they have
            // values even when those codes are not in DeviceRates.
            externalDeviceResults.Identifier = GetRateValue(options.EDRateId);
            externalDeviceResults.Text = GetRateValue(options.EDRateTextId);

            // For example, a DeviceRates entry for "GLU" with GLU = "5.5" adds {GLU, "5.5", its
            // rateId}. If GLU was not reported, the entry is left out.
            foreach (ExternalDeviceRateBaseModel rateSetting in options.DeviceRates)
            {
                ExternalDeviceRateResult externalDeviceRateResult = new ExternalDeviceRateResult()
                {
                    ExternalDeviceRateCode = rateSetting.ExternalDeviceRateCode,
                    ExternalDeviceRateValue = GetRateValue(rateSetting.ExternalDeviceRateCode),
                    RateId = rateSetting.rateId
                };

                if (!string.IsNullOrEmpty(externalDeviceRateResult.ExternalDeviceRateValue))
                    externalDeviceResults.ExternalDeviceRateValues.Add(externalDeviceRateResult);
            }

            // If the identifier or text code is also one of the configured rates with a value,
            // that entry's value is used again, which gives the same text as the direct lookup
            // above.
            ExternalDeviceRateResult erResult = externalDeviceResults.ExternalDeviceRateValues.Find(x => x.ExternalDeviceRateCode == options.EDRateId);
            if (erResult != null)
                externalDeviceResults.Identifier = erResult.ExternalDeviceRateValue;
            erResult = externalDeviceResults.ExternalDeviceRateValues.Find(x => x.ExternalDeviceRateCode == options.EDRateTextId);
            if (erResult != null)
                externalDeviceResults.Text = erResult.ExternalDeviceRateValue;

            return externalDeviceResults;
        }
    }
}
