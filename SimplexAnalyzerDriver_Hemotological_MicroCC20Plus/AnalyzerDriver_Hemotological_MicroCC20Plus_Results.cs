/*
 * Holds one parsed analyzer report as public string fields that XmlSerializer stores under the
 * root element BloodAnalizerMicroCC20PlusResults. The driver fills the fields and calls Pack to
 * get the XML text for the host. It then calls GetExternalDeviceResults to build the host's result
 * model, which selects values by rate code through GetRateValue. Unpack reverses Pack and returns
 * null on failure.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using SimplexAnalyzerDriver_Common;
using SimplexAnalyzersCommon;

namespace SimplexAnalyzerDriver_Hemotological_MicroCC20Plus
{
    /// <summary>
    /// Every field stays null until the driver assigns it; the unit tokens parsed from a report are
    /// not stored in this type.
    /// </summary>
    [Serializable, XmlRoot("BloodAnalizerMicroCC20PlusResults")]
    public class AnalyzerDriver_Hemotological_MicroCC20Plus_Results : AnalyzerDriver_BaseResults
    {
        // Результат анализа
        public string? ParsingTime;
        public string? No;
        public string? TestingDate;
        public string? TestingTime;
        public string? Name;
        public string? Gender;
        public string? Age;
        public string? AgeRecord;
        public string? SampleType;
        public string? ReferenceValue;
        public string? MedicalNo;
        public string? BedNo;
        public string? Department;
        public string? Sender;
        public string? Analyst;
        public string? Checker;
        public string? WBC;
        public string? LYMsharp;
        public string? MIDsharp;
        public string? GRAsharp;
        public string? LYMpercent;
        public string? MIDpercent;
        public string? GRApercent;
        public string? RBC;
        public string? HGB;
        public string? MCHC;
        public string? MCH;
        public string? MCV;
        public string? RDW_CV;
        public string? RDW_SD;
        public string? HCT;
        public string? PLT;
        public string? MPV;
        public string? PDW;
        public string? PCT;
        public string? P_LCR;
        /// <summary>
        /// Token after the last matched indicator's unit in the record, as ParsePackage picks it.
        /// </summary>
        public string? CheckSum;

        /// <summary>
        /// Same scheme as the options Pack: the whole stream buffer decoded as UTF-8, possibly
        /// followed by zero characters that Unpack removes.
        /// </summary>
        public string Pack()
        {
            MemoryStream stream = new MemoryStream();
            XmlSerializer xmlSlz = new XmlSerializer(typeof(AnalyzerDriver_Hemotological_MicroCC20Plus_Results));

            xmlSlz.Serialize(stream, this);

            stream.Position = 0;
            return System.Text.Encoding.UTF8.GetString(stream.GetBuffer());
        }
        /// <summary>
        /// Returns null on any failure instead of throwing.
        /// </summary>
        public AnalyzerDriver_BaseResults? Unpack(string _SerializedResults)
        {
            try
            {
                string serializedResults = _SerializedResults;
                serializedResults = serializedResults.Replace("\0", "");

                XmlSerializer xmlSlz = new XmlSerializer(typeof(AnalyzerDriver_Hemotological_MicroCC20Plus_Results));
                MemoryStream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(serializedResults));

                return xmlSlz.Deserialize(stream) as AnalyzerDriver_Hemotological_MicroCC20Plus_Results;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the host result: Identifier and Text come from the rate codes named in the
        /// options. Each configured device rate is then added with its looked-up value, but only if
        /// that value is non-null and non-empty. Finally Identifier and Text are set again from the
        /// collected list when their codes are among the configured rates. Example: EDRateId "No"
        /// with No = "15" gives Identifier "15".
        /// </summary>
        public ExternalDeviceResults GetExternalDeviceResults(AnalyzerDriver_BaseOptions _Options)
        {
            // Exact type check: any other options type, a subclass included, throws, and in the
            // driver that exception propagates out of Parse.
            if (_Options.GetType() != typeof(AnalyzerDriver_Hemotological_MicroCC20Plus_Options))
            {
                throw new Exception($"Переданы настройки '{_Options.GetType().Name}' вместо '{typeof(AnalyzerDriver_Hemotological_MicroCC20Plus_Options).Name}'");
            }

            AnalyzerDriver_Hemotological_MicroCC20Plus_Options options = (AnalyzerDriver_Hemotological_MicroCC20Plus_Options)_Options;
            ExternalDeviceResults externalDeviceResults = new ExternalDeviceResults();

            // Заполняем Identifier и Text
            externalDeviceResults.Identifier = GetRateValue(options.EDRateId);
            externalDeviceResults.Text = GetRateValue(options.EDRateTextId);

            // Заполняем ExternalDeviceRateValues
            foreach (var rate in options.DeviceRates)
            {
                var externalDeviceResultsRate = new ExternalDeviceRateResult()
                {
                    ExternalDeviceRateCode = rate.ExternalDeviceRateCode,
                    ExternalDeviceRateValue = GetRateValue(rate.ExternalDeviceRateCode),
                    RateId = rate.rateId
                };
                // A rate whose code is unknown yields "" and is left out here, as is a known field
                // that was never filled.
                if (!string.IsNullOrEmpty(externalDeviceResultsRate.ExternalDeviceRateValue))
                    externalDeviceResults.ExternalDeviceRateValues.Add(externalDeviceResultsRate);
            }

            // По идентификатору, найдем из сформированного результата по показателям нужный столбец и выставим его в Identifier
            var idRate = externalDeviceResults.ExternalDeviceRateValues.Find(x => x.ExternalDeviceRateCode == options.EDRateId);
            if (idRate != null)
            {
                externalDeviceResults.Identifier = idRate.ExternalDeviceRateValue;
            }

            // По текстовому идентификатору, найдем из сформированного результата по показателям нужный столбец и выставим его в Text
            var idTextRate = externalDeviceResults.ExternalDeviceRateValues.Find(x => x.ExternalDeviceRateCode == options.EDRateTextId);
            if (idTextRate != null)
            {
                externalDeviceResults.Text = idTextRate.ExternalDeviceRateValue;
            }

            return externalDeviceResults;
        }

        /// <summary>
        /// Switch over the 36 codes of GetRateCodes; a null or unknown code returns "", while a
        /// known code whose field was never set returns null.
        /// </summary>
        public string GetRateValue(string? _RateCode)
        {
            switch (_RateCode)
            {
                case "No": return No;
                case "WBC": return WBC;
                case "TestingDate": return TestingDate;
                case "LYMsharp": return LYMsharp;
                case "TestingTime": return TestingTime;
                case "Name": return Name;
                case "Gender": return Gender;
                case "Age": return Age;
                case "AgeRecord": return AgeRecord;
                case "SampleType": return SampleType;
                case "ReferenceValue": return ReferenceValue;
                case "MedicalNo": return MedicalNo;
                case "BedNo": return BedNo;
                case "Department": return Department;
                case "Sender": return Sender;
                case "Analyst": return Analyst;
                case "Checker": return Checker;
                case "MIDsharp": return MIDsharp;
                case "GRAsharp": return GRAsharp;
                case "LYMpercent": return LYMpercent;
                case "MIDpercent": return MIDpercent;
                case "GRApercent": return GRApercent;
                case "RBC": return RBC;
                case "HGB": return HGB;
                case "HCT": return HCT;
                case "MCHC": return MCHC;
                case "MCH": return MCH;
                case "MCV": return MCV;
                case "RDW_SD": return RDW_SD;
                case "RDW_CV": return RDW_CV;
                case "PLT": return PLT;
                case "MPV": return MPV;
                case "PDW": return PDW;
                case "PCT": return PCT;
                case "P_LCR": return P_LCR;
                case "CheckSum": return CheckSum;
                default: return "";
            }
        }
    }
}
