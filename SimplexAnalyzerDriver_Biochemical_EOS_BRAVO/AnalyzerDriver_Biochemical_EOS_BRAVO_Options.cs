/*
 * Holds the driver settings for the EOS BRAVO analyzer and converts them to and from an XML
 * string, which the driver stores and returns as its options text. Besides the connection
 * settings, it names the result codes that feed the identifier, the text and the list of rate
 * values when results are mapped. The catalogue methods list the result codes the analyzer reports
 * and give each one a description and a unit. The same codes are the cases of GetRateValue in the
 * results class, so a code picked from GetRateCodes always resolves to a field there.
 */
using SimplexAnalyzerDriver_Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace SimplexAnalyzerDriver_Biochemical_EOS_BRAVO
{
    /// <summary>
    /// The XML root element name is part of the stored format: Unpack accepts only strings packed
    /// under this name, so renaming it makes previously saved options unreadable.
    /// </summary>
    [Serializable, XmlRoot(ElementName = "BloodAnalizer_EOS_BRAVO_Options")]
    public class AnalyzerDriver_Biochemical_EOS_BRAVO_Options : AnalyzerDriver_BaseOptions
    {
        /// <summary>
        /// These initial values stay in place when an element is missing from the XML, because the
        /// serializer creates the object through its constructor and keeps values it does not read.
        /// </summary>
        public string IpAddress { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 15000;

        /// <summary>
        /// Each entry's ExternalDeviceRateCode is looked up in the results and, if the value is
        /// non-empty, reported with the entry's rateId; entries whose codes the results do not know
        /// give empty values and are dropped.
        /// </summary>
        public List<ExternalDeviceRateBaseModel> DeviceRates { get; set; } = new List<ExternalDeviceRateBaseModel>();

        public List<RateDeviceTestAssociation> DeviceTestsCodes { get; set; } = new List<RateDeviceTestAssociation>();
        public bool SaveAllMessages { get; set; }
        /// <summary>
        /// Code whose result value becomes the Identifier of mapped results; EDRateTextId plays the
        /// same role for Text. A null or unknown code gives an empty string.
        /// </summary>
        public string EDRateId { get; set; }
        /// <summary>
        /// Идентификатор показателя, содержащего текстовый результат, для которого указаны настройки
        /// </summary>
        public string EDRateTextId { get; set; }

        /// <summary>
        /// Read by the driver's IsNeedStartImmediatelly.
        /// </summary>
        public bool NeedStartImmediatelly { get; set; } = false;

        /// <summary>
        /// GetBuffer returns the stream's whole internal array, whose unused tail is zero bytes, so
        /// the returned string can end in NUL characters; Unpack strips them before parsing.
        /// </summary>
        public string Pack()
        {
            MemoryStream memoryStream = new MemoryStream();
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(AnalyzerDriver_Biochemical_EOS_BRAVO_Options));
            xmlSerializer.Serialize(memoryStream, this);
            memoryStream.Position = 0;
            return Encoding.UTF8.GetString(memoryStream.GetBuffer());
        }

        /// <summary>
        /// Returns a new instance rather than filling this one. Null, empty or malformed input,
        /// including XML with a different root, gives null instead of throwing.
        /// </summary>
        public AnalyzerDriver_BaseOptions Unpack(string _SerializedOptions)
        {
            try
            {
                string tmpString = _SerializedOptions;
                // Removes the NUL padding that Pack can leave after the root element.
                tmpString = tmpString.Replace("\0", "");

                XmlSerializer xmlSerializer = new XmlSerializer(typeof(AnalyzerDriver_Biochemical_EOS_BRAVO_Options));
                MemoryStream MemoryStream = new MemoryStream(Encoding.UTF8.GetBytes(tmpString));
                return (AnalyzerDriver_Biochemical_EOS_BRAVO_Options)xmlSerializer.Deserialize(MemoryStream);
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Four identifying codes followed by 33 analyte codes. Codes are matched case-sensitively
        /// elsewhere, so "CA" is not the same as "Ca".
        /// </summary>
        public string[] GetRateCodes()
        {
            return new List<string>() {
                "DATETIME",
                "BARCODE",
                "PATIENT",
                "BARCODE_PATIENT",

                "ALB",
                "TB",
                "TBB",
                "DB",
                "CRE",
                "GLU",
                "CHOL",
                "UREA",
                "ALP",
                "ALT",
                "AST",
                "GGT",
                "Ca",
                "Cl",
                "K",
                "Na",
                "P",
                "TP",
                "AMY",
                "Fe",
                "Mg",
                "CK",
                "LDH",
                "TG",
                "MgUV",
                "CaArs",
                "CRP",
                "UA",
                "AMM",
                "HbA1",
                "RF",
                "HDL",
                "LDL"
            }.ToArray();
        }

        /// <summary>
        /// Unknown codes, including case variants such as "ca", fall to the default text; a few
        /// listed codes return a fixed no-description text instead of the default.
        /// </summary>
        public string GetRateDescription(string _RateCode)
        {
            switch (_RateCode)
            {
                case "DATETIME": return "дата и время проведения анализа";
                case "BARCODE": return "код контейнера";
                case "PATIENT": return "информация о пациенте";
                case "BARCODE_PATIENT": return "информация о баркоде и пациенте";

                case "ALB": return "альбумин";
                case "TB": return "общий биллирубин";
                case "TBB": return "общий биллирубин";
                case "DB": return "прямой биллирубин";
                case "CRE": return "креатинин";
                case "GLU": return "глюкоза";
                case "CHOL": return "холестерин";
                case "UREA": return "мочевина";
                case "ALP": return "щелочная фосфатаза";
                case "ALT": return "аланинаминотрансфераза";
                case "AST": return "аспартатаминотрансфераза";
                case "GGT": return "гамма‑глютамилтранспептидаза";
                case "Ca": return "кальций";
                case "Cl": return "хлор";
                case "K": return "калий";
                case "Na": return "натрий";
                case "P": return "фосфор";
                case "TP": return "общий белок";
                case "AMY": return "амилаза";
                case "Fe": return "железо";
                case "Mg": return "магний";
                case "CK": return "креатинкиназа";
                case "LDH": return "лактатдегидрогеназа";
                case "TG": return "триглицериды";
                case "MgUV": return "Нет описания для этого значения";
                case "CaArs": return "Нет описания для этого значения";
                case "CRP": return "С-реактивный белок";
                case "UA": return "мочевая кислота";
                case "AMM": return "Нет описания для этого значения";
                case "HbA1": return "гликированный гемоглобин";
                case "RF": return "ревматоидный фактор";
                case "HDL": return "липопротеины высокой плотности";
                case "LDL": return "липопротеины низкой плотности";

                default: return "Описание не задано";
            }
        }

        /// <summary>
        /// Unlike GetRateDescription, this switch has no case for the four identifying codes, so
        /// "DATETIME" gets the not-set text while an analyte such as "DB" gets an empty string.
        /// </summary>
        public string GetRateMeasure(string _RateCode)
        {
            switch (_RateCode)
            {
                case "ALB": return "г/л";
                case "TB": return "мкмоль/л";
                case "TBB": return "мкмоль/л";
                case "DB": return "";
                case "CRE": return "мкмоль/л";
                case "GLU": return "ммоль/л";
                case "CHOL": return "ммоль/л";
                case "UREA": return "ммоль/л";
                case "ALP": return "Ед./л";
                case "ALT": return "Ед./л";
                case "AST": return "Ед./л";
                case "GGT": return "";
                case "Ca": return "ммоль/л";
                case "Cl": return "";
                case "K": return "";
                case "Na": return "";
                case "P": return "";
                case "TP": return "г/л";
                case "AMY": return "Ед./л";
                case "Fe": return "мкмоль/л";
                case "Mg": return "";
                case "CK": return "";
                case "LDH": return "";
                case "TG": return "";
                case "MgUV": return "";
                case "CaArs": return "";
                case "CRP": return "";
                case "UA": return "";
                case "AMM": return "";
                case "HbA1": return "";
                case "RF": return "";
                case "HDL": return "";
                case "LDL": return "";

                default: return "Единица измерения не задана";
            }
        }

        /// <summary>
        /// Pairs a rate id with a test code and a result code; both codes start as empty strings
        /// rather than null.
        /// </summary>
        public class RateDeviceTestAssociation
        {
            public int RateId { get; set; }

            public string RateTestCode { get; set; } = string.Empty;
            public string RateResultCode { get; set; } = string.Empty;
        }
    }
}
