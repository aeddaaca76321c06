/*
 * Holds the driver's settings and turns them to and from XML text with XmlSerializer. The settings
 * cover where the analyzer is reached, which analyzer rate codes map to which host rates, and
 * which codes supply a result's identifier and text. The driver reads settings through Unpack when
 * options are set and writes them through Pack on request. GetRateCodes lists the 39 rate codes
 * this driver knows, and GetRateDescription and GetRateMeasure describe them. The codes match the
 * field names of the results class and the cases of its GetRateValue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SimplexAnalyzerDriver_Common;
using System.Text;
using System.Xml.Serialization;

namespace SimplexAnalyzerDriver_Hemotological_BC760
{
    /// <summary>
    /// The XML root name is fixed here and differs from the class name. Stored option strings
    /// depend on it, so renaming it stops existing strings from parsing.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "BloodAnalizer_BC760_Options")]
    public class AnalyzerDriver_Hemotological_BC760_Options : AnalyzerDriver_BaseOptions
    {
        /// <summary>
        /// These defaults remain when the XML omits an element, because XmlSerializer starts from a
        /// newly constructed instance.
        /// </summary>
        public string IpAddress { get; set; } = "127.0.0.1";

        public int Port { get; set; } = 760;

        public bool SaveAllMessages { get; set; }

        /// <summary>
        /// Each entry pairs an analyzer rate code with a host rate id. Results carry only the rates
        /// listed here, in this order, and only when their value is non-empty.
        /// </summary>
        public List<ExternalDeviceRateBaseModel> DeviceRates { get; set; } = new List<ExternalDeviceRateBaseModel>();

        /// <summary>
        /// Rate codes whose values become a result's Identifier and Text; a null or unknown code
        /// gives an empty string.
        /// </summary>
        public string EDRateId { get; set; }

        public string EDRateTextId { get; set; }

        public bool NeedStartImmediatelly { get; set; }

        public string Pack()
        {
            // A new stream and serializer are created on each call, so Pack keeps no state between
            // calls.
            var memoryStream = new MemoryStream();
            var serializer = new XmlSerializer(typeof(AnalyzerDriver_Hemotological_BC760_Options));
            serializer.Serialize(memoryStream, this);
            memoryStream.Position = 0;
            // GetBuffer returns the stream's whole internal array, which can run past the written
            // length with zero bytes. Those bytes come through as NUL characters at the end of the
            // string, which Unpack strips.
            return Encoding.UTF8.GetString(memoryStream.GetBuffer());
        }

        public AnalyzerDriver_BaseOptions Unpack(string _SerializedOptions)
        {
            try
            {
                var str = _SerializedOptions;
                // Removes the NUL padding Pack can leave at the end; the XML parser would reject
                // those characters.
                str = str.Replace("\0", "");
                var deserializer = new XmlSerializer(typeof(AnalyzerDriver_Hemotological_BC760_Options));
                var reader = new MemoryStream(Encoding.UTF8.GetBytes(str));
                return (AnalyzerDriver_Hemotological_BC760_Options)deserializer.Deserialize(reader);
            }
            catch (Exception)
            {
                // Any parse failure, or a null input, turns into null. The caller treats null as
                // "options not applied" and records an error.
                return null;
            }
        }

        /// <summary>
        /// Builds a new array of 39 codes on each call, so a caller changing it affects no other
        /// caller.
        /// </summary>
        public string[] GetRateCodes()
        {
            return new string[]
            {
                "DATETIME",
                "BARCODE",
                "PATIENT",
                "BARCODE_PATIENT",
                "WBC",
                "LYM",
                "LYM_PROC",
                "RBC",
                "HGB",
                "MCV",
                "MCH",
                "MCHC",
                "RDW_CV",
                "RDW_SD",
                "HCT",
                "PLT",
                "MPV",
                "PDW",
                "PCT",
                "MID",
                "MID_PROC",
                "GRAN",
                "GRAN_PROC",
                "PLCC",
                "PLCR",
                "NEU",
                "NEU_PROC",
                "MON",
                "MON_PROC",
                "EOS",
                "EOS_PROC",
                "BAS",
                "BAS_PROC",
                "IPF",
                "NRBC",
                "NRBC_PROC",
                "PLT_H",
                "PLT_I",
                "ESR"
            };
        }

        public string GetRateDescription(string _RateCode)
        {
            // Matching is exact and case-sensitive; a null or unlisted code falls to the default
            // text.
            return _RateCode switch
            {
                "DATETIME" => "дата и время проведения анализа",
                "BARCODE" => "код контейнера",
                "PATIENT" => "информация о пациенте",
                "BARCODE_PATIENT" => "информация о баркоде и пациенте",
                "WBC" => "лейкоциты",
                "LYM" => "абсолютное содержание лимфоцитов",
                "LYM_PROC" => "относительное содержание лимфоцитов",
                "RBC" => "эритроциты",
                "HGB" => "гемоглобин",
                "MCV" => "средний объем одного эритроцита",
                "MCH" => "количество гемоглобина в одном эритроците",
                "MCHC" => "показатель насыщения эритроцита гемоглобином",
                "RDW_CV" => "распределение эритроцитов по объему",
                "RDW_SD" => "разница в размерах между большими и малыми телами",
                "HCT" => "гематокрит",
                "PLT" => "тромбоциты",
                "MPV" => "средний объем тромбоцитов",
                "PDW" => "степень разброса эритроцитов по объему",
                "PCT" => "тромбокрит",
                "MID" => "абсолютное содержание средних клеток",
                "MID_PROC" => "относительное содержание средних клеток",
                "GRAN" => "абсолютное содержание гранулоцитов",
                "GRAN_PROC" => "относительное содержание гранулоцитов",
                "PLCC" => "абсолютное содержание больших тромбоцитов",
                "PLCR" => "относительное содержание больших тромбоцитов",
                "NEU" => "абсолютное содержание нейтрофилов",
                "NEU_PROC" => "относительное содержание нейтрофилов",
                "MON" => "абсолютное содержание моноцитов",
                "MON_PROC" => "относительное содержание моноцитов",
                "EOS" => "абсолютное содержание эозинофилов",
                "EOS_PROC" => "относительное содержание эозинофилов",
                "BAS" => "абсолютное содержание базофилов",
                "BAS_PROC" => "относительное содержание базофилов",
                "IPF" => "фракция незрелых тромбоцитов (IPF)",
                "NRBC" => "число ядросодержащих эритроцитов (NRBC#)",
                "NRBC_PROC" => "процентное содержание ядросодержащих эритроцитов (NRBC%)",
                "PLT_H" => "число тромбоцитов гибрид (PLT-H)",
                "PLT_I" => "число тромбоцитов импеданс (PLT-I)",
                "ESR" => "СОЭ",
                _ => "Описание не задано"
            };
        }

        public string GetRateMeasure(string _RateCode)
        {
            // The four non-numeric codes (DATETIME, BARCODE, PATIENT, BARCODE_PATIENT) have no
            // case here and fall to the default text, while PDW returns an empty string rather
            // than the default.
            return _RateCode switch
            {
                "WBC" => "10^9/л",
                "LYM" => "10^9/л",
                "LYM_PROC" => "%",
                "RBC" => "10^12/л",
                "HGB" => "г/л",
                "MCV" => "фл",
                "MCH" => "пг",
                "MCHC" => "г/л",
                "RDW_CV" => "%",
                "RDW_SD" => "фл",
                "HCT" => "%",
                "PLT" => "10^9/л",
                "MPV" => "фл",
                "PDW" => "",
                "PCT" => "%",
                "MID" => "10^9/л",
                "MID_PROC" => "%",
                "GRAN" => "10^9/л",
                "GRAN_PROC" => "%",
                "PLCC" => "10^9/л",
                "PLCR" => "%",
                "NEU" => "10*9/л",
                "NEU_PROC" => "%",
                "MON" => "10*9/л",
                "MON_PROC" => "%",
                "EOS" => "10*9/л",
                "EOS_PROC" => "%",
                "BAS" => "10*9/л",
                "BAS_PROC" => "%",
                "IPF" => "%",
                "NRBC" => "10*9/л",
                "NRBC_PROC" => "%",
                "PLT_H" => "10*9/л",
                "PLT_I" => "10*9/л",
                "ESR" => "mm/h",
                _ => "Единица измерения не задана"
            };
        }
    }
}
