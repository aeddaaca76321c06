/*
 * Carries one analyzer result record, with one public field per result code, and converts it to
 * and from XML in the same way as the options class. The listener raises a filled record; the
 * driver packs it to XML and calls GetExternalDeviceResults, which uses the options to pick the
 * identifier, the text and the rate values the host receives. GetRateValue is the single map from
 * a result code to a field, shared by all three selections.
 */
using SimplexAnalyzerDriver_Common;
using SimplexAnalyzersCommon;
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace SimplexAnalyzerDriver_Biochemical_EOS_BRAVO
{
    /// <summary>
    /// The root element name fixes the stored format; XML packed under any other name gives null
    /// from Unpack.
    /// </summary>
    [Serializable, XmlRoot(ElementName = "BloodAnalizer_EOS_BRAVO_Results")]
    public class AnalyzerDriver_Biochemical_EOS_BRAVO_Results : AnalyzerDriver_BaseResults
    {
        /// <summary>
        /// Stays MinValue unless set, and GetRateValue still formats it, so DATETIME is never empty
        /// and is always reported when listed in DeviceRates. MinValue gives 01.01.0001 00:00:00
        /// where the time separator is a colon.
        /// </summary>
        public DateTime DATETIME = DateTime.MinValue;
        public string BARCODE;
        public string PATIENT;
        public string BARCODE_PATIENT;
        public string ALB;
        public string TB;
        public string DB;
        public string CRE;
        public string GLU;
        public string CHOL;
        public string UREA;
        public string ALP;
        public string ALT;
        public string AST;
        public string GGT;
        public string Ca;
        public string Cl;
        public string K;
        public string Na;
        public string P;
        public string TP;
        public string AMY;
        public string Fe;
        public string Mg;
        public string CK;
        public string LDH;
        public string TG;
        public string MgUV;
        public string CaArs;
        public string CRP;
        public string UA;
        public string AMM;
        public string HbA1;
        public string RF;
        public string HDL;
        public string LDL;
        public string TBB;


        /// <summary>
        /// Pads with NUL characters in the same way as the options Pack; this string is what
        /// DataReceivedEvent subscribers receive as the serialized result.
        /// </summary>
        public string Pack()
        {
            MemoryStream memoryStream = new MemoryStream();
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(AnalyzerDriver_Biochemical_EOS_BRAVO_Results));
            xmlSerializer.Serialize(memoryStream, this);
            memoryStream.Position = 0;
            return Encoding.UTF8.GetString(memoryStream.GetBuffer());
        }

        /// <summary>
        /// Null or unparsable input, including XML with a different root, gives null.
        /// </summary>
        public AnalyzerDriver_BaseResults Unpack(string _SerializedResults)
        {
            try
            {
                string tmpString = _SerializedResults;
                tmpString = tmpString.Replace("\0", "");

                XmlSerializer xmlSerializer = new XmlSerializer(typeof(AnalyzerDriver_Biochemical_EOS_BRAVO_Results));
                MemoryStream MemoryStream = new MemoryStream(Encoding.UTF8.GetBytes(tmpString));
                return (AnalyzerDriver_Biochemical_EOS_BRAVO_Results)xmlSerializer.Deserialize(MemoryStream);
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        public ExternalDeviceResults GetExternalDeviceResults(AnalyzerDriver_BaseOptions _Options)
        {
            // The type comparison is exact, so a subclass of the options type is rejected too; a
            // null argument throws on GetType.
            if (_Options.GetType() != typeof(AnalyzerDriver_Biochemical_EOS_BRAVO_Options))
                throw new Exception($"Переданы настройки '{_Options.GetType().Name}' вместо '{nameof(AnalyzerDriver_Biochemical_EOS_BRAVO_Options)}'");

            var options = (AnalyzerDriver_Biochemical_EOS_BRAVO_Options)_Options;
            var externalDeviceResults = new ExternalDeviceResults();

            // Identifier and Text are first filled straight from the chosen codes; a null or
            // unknown code leaves them empty.
            externalDeviceResults.Identifier = GetRateValue(options.EDRateId);

            externalDeviceResults.Text = GetRateValue(options.EDRateTextId);

            // Example: DeviceRates with codes GLU and CRE, where only GLU is set, yields one
            // entry. Duplicate codes in DeviceRates produce duplicate entries.
            foreach (var rate in options.DeviceRates)
            {
                var edValue = new ExternalDeviceRateResult()
                {
                    ExternalDeviceRateCode = rate.ExternalDeviceRateCode,
                    ExternalDeviceRateValue = GetRateValue(rate.ExternalDeviceRateCode),
                    RateId = rate.rateId
                };

                if (!String.IsNullOrEmpty(edValue.ExternalDeviceRateValue))
                    externalDeviceResults.ExternalDeviceRateValues.Add(edValue);
            }

            // Find takes the first entry with the identifier code; its value came from a
            // GetRateValue call on the same code, so it matches what was set above.
            var rateResult = externalDeviceResults.ExternalDeviceRateValues.Find(x => x.ExternalDeviceRateCode == options.EDRateId);
            if (rateResult != null)
                externalDeviceResults.Identifier = rateResult.ExternalDeviceRateValue;

            rateResult = externalDeviceResults.ExternalDeviceRateValues.Find(x => x.ExternalDeviceRateCode == options.EDRateTextId);
            if (rateResult != null)
                externalDeviceResults.Text = rateResult.ExternalDeviceRateValue;


            return externalDeviceResults;
        }

        /// <summary>
        /// Matching is ordinal and case-sensitive. Null and unknown codes fall to the default and
        /// give an empty string, while analyte fields that were never set give null.
        /// </summary>
        public string GetRateValue(string _RateCode)
        {
            switch (_RateCode)
            {
                case "DATETIME": return DATETIME.ToString("dd.MM.yyyy HH:mm:ss");
                case "BARCODE": return BARCODE;
                case "PATIENT": return PATIENT;
                case "BARCODE_PATIENT": return BARCODE_PATIENT;

                case "ALB": return ALB;
                case "TB": return TB;
                case "TBB": return TBB;
                case "DB": return DB;
                case "CRE": return CRE;
                case "GLU": return GLU;
                case "CHOL": return CHOL;
                case "UREA": return UREA;
                case "ALP": return ALP;
                case "ALT": return ALT;
                case "AST": return AST;
                case "GGT": return GGT;
                case "Ca": return Ca;
                case "Cl": return Cl;
                case "K": return K;
                case "Na": return Na;
                case "P": return P;
                case "TP": return TP;
                case "AMY": return AMY;
                case "Fe": return Fe;
                case "Mg": return Mg;
                case "CK": return CK;
                case "LDH": return LDH;
                case "TG": return TG;
                case "MgUV": return MgUV;
                case "CaArs": return CaArs;
                case "CRP": return CRP;
                case "UA": return UA;
                case "AMM": return AMM;
                case "HbA1": return HbA1;
                case "RF": return RF;
                case "HDL": return HDL;
                case "LDL": return LDL;

                default: return string.Empty;
            }
        }
    }
}
