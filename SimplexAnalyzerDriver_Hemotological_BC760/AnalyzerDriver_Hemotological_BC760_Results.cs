/*
 * Carries one analyzer result as public string fields named after the rate codes, plus a
 * timestamp, and converts it to and from XML in the same way as the options class. GetRateValue
 * reads a field by its code. GetExternalDeviceResults uses GetRateValue with the driver's options
 * to build the host-facing result. That result holds the configured rates that have non-empty
 * values, plus the identifier and text chosen by the options.
 */
using System;
using System.IO;
using SimplexAnalyzerDriver_Common;
using SimplexAnalyzersCommon;
using System.Text;
using System.Xml.Serialization;

namespace SimplexAnalyzerDriver_Hemotological_BC760
{
    [Serializable]
    [XmlRoot(ElementName = "BloodAnalizer_BC760_Results")]
    public class AnalyzerDriver_Hemotological_BC760_Results : AnalyzerDriver_BaseResults
    {
        /// <summary>
        /// Stays at MinValue when no time was set, but GetRateValue still formats it, so a
        /// configured DATETIME rate is never empty and always kept.
        /// </summary>
        public DateTime DATETIME = DateTime.MinValue;

        /// <summary>
        /// Values are kept as strings with no numeric parsing here; a null field produces no rate
        /// entry in GetExternalDeviceResults.
        /// </summary>
        public string BARCODE;
        public string PATIENT;
        public string BARCODE_PATIENT;
        public string WBC;
        public string LYM;
        public string LYM_PROC;
        public string RBC;
        public string HGB;
        public string MCV;
        public string MCH;
        public string MCHC;
        public string RDW_CV;
        public string RDW_SD;
        public string HCT;
        public string PLT;
        public string MPV;
        public string PDW;
        public string PCT;
        public string MID;
        public string MID_PROC;
        public string GRAN;
        public string GRAN_PROC;
        public string PLCC;
        public string PLCR;
        public string NEU;
        public string NEU_PROC;
        public string MON;
        public string MON_PROC;
        public string EOS;
        public string EOS_PROC;
        public string BAS;
        public string BAS_PROC;
        public string IPF;
        public string NRBC;
        public string NRBC_PROC;
        public string PLT_H;
        public string PLT_I;
        public string ESR;

        public string Pack()
        {
            var memoryStream = new MemoryStream();
            var serializer = new XmlSerializer(typeof(AnalyzerDriver_Hemotological_BC760_Results));
            serializer.Serialize(memoryStream, this);
            memoryStream.Position = 0;
            // As in the options class, the string may end in NUL characters from the unused part
            // of the buffer, which Unpack removes.
            return Encoding.UTF8.GetString(memoryStream.GetBuffer());
        }

        public AnalyzerDriver_BaseResults Unpack(string _SerializedResults)
        {
            try
            {
                var str = _SerializedResults;
                str = str.Replace("\0", "");
                var deserializer = new XmlSerializer(typeof(AnalyzerDriver_Hemotological_BC760_Results));
                var reader = new MemoryStream(Encoding.UTF8.GetBytes(str));
                return (AnalyzerDriver_Hemotological_BC760_Results)deserializer.Deserialize(reader);
            }
            catch (Exception)
            {
                // Any failure, including a null input, yields null rather than an exception.
                return null;
            }
        }

        public ExternalDeviceResults GetExternalDeviceResults(AnalyzerDriver_BaseOptions _Options)
        {
            // The type must match exactly, so a subclass of the options type is also rejected.
            if (_Options.GetType() != typeof(AnalyzerDriver_Hemotological_BC760_Options))
            {
                throw new Exception($"Переданы настройки '{_Options.GetType().Name}' " +
                    $"вместо '{typeof(AnalyzerDriver_Hemotological_BC760_Options).Name}'");
            }

            var options = (AnalyzerDriver_Hemotological_BC760_Options)_Options;
            var results = new ExternalDeviceResults();
            // Identifier and Text are read directly first, so they are set even when their codes
            // are not among DeviceRates.
            results.Identifier = GetRateValue(options.EDRateId);
            results.Text = GetRateValue(options.EDRateTextId);

            foreach (var item in options.DeviceRates)
            {
                var rateResult = new ExternalDeviceRateResult
                {
                    ExternalDeviceRateCode = item.ExternalDeviceRateCode,
                    ExternalDeviceRateValue = GetRateValue(item.ExternalDeviceRateCode),
                    RateId = item.rateId
                };
                // Null or empty values are skipped, so an unknown code or unfilled field adds
                // nothing. For example, with HGB = "135" and WBC null, a list of HGB and WBC
                // yields one entry, for HGB.
                if (string.IsNullOrEmpty(rateResult.ExternalDeviceRateValue) == false)
                {
                    results.ExternalDeviceRateValues.Add(rateResult);
                }
            }

            // Find returns the first entry with the code, so when codes are duplicated the first
            // one listed wins. Its value is the same one GetRateValue gave for that code.
            var foundRateResult = results.ExternalDeviceRateValues.Find(x => x.ExternalDeviceRateCode == options.EDRateId);
            if (foundRateResult != null)
            {
                results.Identifier = foundRateResult.ExternalDeviceRateValue;
            }
            foundRateResult = results.ExternalDeviceRateValues.Find(x => x.ExternalDeviceRateCode == options.EDRateTextId);
            if (foundRateResult != null)
            {
                results.Text = foundRateResult.ExternalDeviceRateValue;
            }
            return results;
        }

        public string GetRateValue(string _RateCode)
        {
            // Codes must match the field names exactly, case included; an unknown or null code
            // gives an empty string, which GetExternalDeviceResults treats as no value.
            return _RateCode switch
            {
                "DATETIME" => DATETIME.ToString("dd.MM.yyyy HH:mm:ss"),
                "BARCODE" => BARCODE,
                "PATIENT" => PATIENT,
                "BARCODE_PATIENT" => BARCODE_PATIENT,
                "WBC" => WBC,
                "LYM" => LYM,
                "LYM_PROC" => LYM_PROC,
                "RBC" => RBC,
                "HGB" => HGB,
                "MCV" => MCV,
                "MCH" => MCH,
                "MCHC" => MCHC,
                "RDW_CV" => RDW_CV,
                "RDW_SD" => RDW_SD,
                "HCT" => HCT,
                "PLT" => PLT,
                "MPV" => MPV,
                "PDW" => PDW,
                "PCT" => PCT,
                "MID" => MID,
                "MID_PROC" => MID_PROC,
                "GRAN" => GRAN,
                "GRAN_PROC" => GRAN_PROC,
                "PLCC" => PLCC,
                "PLCR" => PLCR,
                "NEU" => NEU,
                "NEU_PROC" => NEU_PROC,
                "MON" => MON,
                "MON_PROC" => MON_PROC,
                "EOS" => EOS,
                "EOS_PROC" => EOS_PROC,
                "BAS" => BAS,
                "BAS_PROC" => BAS_PROC,
                "IPF" => IPF,
                "NRBC" => NRBC,
                "NRBC_PROC" => NRBC_PROC,
                "PLT_H" => PLT_H,
                "PLT_I" => PLT_I,
                "ESR" => ESR,
                _ => ""
            };
        }
    }
}
