/*
 * Defines the XML-serializable settings of the BA400 driver: listen address and port, start and
 * logging flags, the list of rates to report, and the two rate codes that pick a result's
 * identifier and text. Pack and Unpack carry the settings as an XML string. The driver stores them
 * through SetOptions and passes them to the results class, which reads DeviceRates, EDRateId and
 * EDRateTextId to build its output. GetRateCodes, GetRateDescription and GetRateMeasure describe
 * the same codes the results class can read, so a new code has to be added to all of them and to
 * the results fields.
 */
using SimplexAnalyzerDriver_Common;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace ElbeZo
{
    /// <summary>
    /// The XmlRoot name is written into every packed string and must match on Unpack, so changing
    /// it makes previously stored settings fail to load.
    /// </summary>
    [Serializable()]
    [XmlRoot(ElementName = "BloodAnalizer_BA400_Options")]
    public class AnalyzerDriver_Biochemical_BA400_Options : AnalyzerDriver_BaseOptions
    {
        // IP адрес компьютера
        public string IpAddress { get; set; } = "127.0.0.1";

        // Порт
        public int Port { get; set; } = 15000;

        // Сохранять перечень всех происходящий на устройстве событий
        public bool SaveAllMessages { get; set; }

        // Нужно ли запускать драйвер сразу при старте системы
        public bool NeedStartImmediatelly { get; set; }

        // Список пар показатель ДР - показатель во внешней системе
        public List<ExternalDeviceRateBaseModel> DeviceRates { get; set; } = new List<ExternalDeviceRateBaseModel>();

        // Список связок между кодами показателей устройства и системы
        public List<RateDeviceResultAssociation> DeviceRatesCodes { get; set; } = new List<RateDeviceResultAssociation>();

        /// <summary>
        /// Rate code whose value becomes the result identifier used to match a result to its order;
        /// a null or unknown code gives an empty identifier.
        /// </summary>
        public string EDRateId { get; set; }
        /// <summary>
        /// Rate code whose value becomes the result text, with the same rules as EDRateId.
        /// </summary>
        public string EDRateTextId { get; set; }

        /// <summary>
        /// Serializes every public property, including both rate lists, to XML text.
        /// </summary>
        public string Pack()
        {
            MemoryStream stream = new MemoryStream();

            XmlSerializer x = new XmlSerializer(typeof(AnalyzerDriver_Biochemical_BA400_Options));
            x.Serialize(stream, this);

            stream.Position = 0;
            // GetBuffer returns the stream's whole internal array, which can be longer than the
            // bytes written, so the string may end in NUL characters; Unpack removes them before
            // parsing.
            byte[] bytes = stream.GetBuffer();
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Ignores the current instance and returns a new object parsed from the string, or null on
        /// any failure, including a null argument or a different root element.
        /// </summary>
        public AnalyzerDriver_BaseOptions Unpack(string _SerializedOptions)
        {
            try
            {
                string resultString = _SerializedOptions;
                // NUL is not a valid XML character, so the padding left by Pack would make parsing
                // fail.
                resultString = resultString.Replace("\0", "");
                XmlSerializer x = new XmlSerializer(typeof(AnalyzerDriver_Biochemical_BA400_Options));
                MemoryStream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(resultString));
                // Elements missing from the XML keep the property initializers, for example Port
                // stays 15000 when the XML has no Port element.
                return (AnalyzerDriver_Biochemical_BA400_Options)x.Deserialize(stream);
            }
            catch (Exception)
            {
                // The driver's SetOptions turns this null into a "settings not recognized" error.
                return null;
            }
        }

        /// <summary>
        /// Returns a Russian label for a rate code; the first four cases are identification fields,
        /// the rest are measurements. Any other code, including null, gets the fixed fallback text.
        /// </summary>
        public string GetRateDescription(string _RateCode)
        {
            switch (_RateCode)
            {
                case "DATETIME":
                    return "дата и время проведения анализа";
                case "BARCODE":
                    return "код контейнера";
                case "PATIENT":
                    return "информация о пациенте";
                case "BARCODE_PATIENT":
                    return "информация о баркоде и пациенте";

                case "ALP_DEA":
                    return "щелочная фосфотаза";
                case "ALT_GPT":
                    return "АЛТ";
                case "AMYLASE_D":
                    return "амилаза в сыворотке крови";
                case "AMYLASE_P":
                    return "амилаза панкреат в сыворотке крови";
                case "ASO":
                    return "АСЛО в сыворотке крови";
                case "AST_GOT":
                    return "АСТ";
                case "BILIRUBIN_T":
                    return "билирубин(общий)";
                case "CALCIUM_A":
                    return "кальций (общий)";
                case "CHOL_HDL_D":
                    return "уровень ЛПВП";
                case "CHOL_LDL_D":
                    return "уровень ЛПНП";
                case "CHOLESTEROL":
                    return "холестерин";
                case "CREATININE":
                    return "креатинин";
                case "CRP":
                    return "СРБ в сыворотке крови";
                case "GAMMA_GT":
                    return "уровень ГГТ";
                case "GLUCOSE":
                    return "глюкоза";
                case "IRON_F":
                    return "железо в сыворотке крови";
                case "MAGNESIUM":
                    return "магний";
                case "PHOSPHORUS":
                    return "фосфор неорганический";
                case "PROTEIN_T":
                    return "белок(общий) в сыворотке крови";
                case "RF":
                    return "ревмофактор в сыворотке крови";
                case "TRIGLYCERIDES":
                    return "триглицериды в сыворотке крови";
                case "UREA_BUN_UV":
                    return "мочевина в сыворотке крови";
                case "URIC_ACID":
                    return "мочевая кислота в сыворотке крови";
                default:
                    return "Описание не задано";
            };
        }

        /// <summary>
        /// Returns the unit for a measurement code. ASO and RF give an empty string, while the four
        /// identification codes and CREATININE are not listed and get the fallback text, so an
        /// empty result does not mean an unknown code.
        /// </summary>
        public string GetRateMeasure(string _RateCode)
        {
            switch (_RateCode)
            {
                case "ALP_DEA":
                    return "Ед/л";
                case "ALT_GPT":
                    return "Ед/л";
                case "AMYLASE_D":
                    return "Ед/л";
                case "AMYLASE_P":
                    return "Ед/л";
                case "ASO":
                    return "";
                case "AST_GOT":
                    return "Ед/л";
                case "BILIRUBIN_T":
                    return "мкмоль/л";
                case "CALCIUM_A":
                    return "ммоль/л";
                case "CHOL_HDL_D":
                    return "ммоль/л";
                case "CHOL_LDL_D":
                    return "ммоль/л";
                case "CHOLESTEROL":
                    return "ммоль/л";
                case "CRP":
                    return "мг/л";
                case "GAMMA_GT":
                    return "Ед/л";
                case "GLUCOSE":
                    return "ммоль/л";
                case "IRON_F":
                    return "мкмоль/л";
                case "MAGNESIUM":
                    return "ммоль/л";
                case "PHOSPHORUS":
                    return "ммоль/л";
                case "PROTEIN_T":
                    return "г/л";
                case "RF":
                    return "";
                case "TRIGLYCERIDES":
                    return "ммоль/л";
                case "UREA_BUN_UV":
                    return "ммоль/л";
                case "URIC_ACID":
                    return "мкмоль/л";
                default:
                    return "Единица измерения не задана";
            };
        }

        /// <summary>
        /// Lists all 27 codes in the same order as GetRateDescription, four identification fields
        /// followed by 23 measurements; each call builds a new array.
        /// </summary>
        public string[] GetRateCodes()
        {
            List<string> Codes = new List<string>
            {
                "DATETIME"
                ,"BARCODE"
                ,"PATIENT"
                ,"BARCODE_PATIENT"

                ,"ALP_DEA"
                ,"ALT_GPT"
                ,"AMYLASE_D"
                ,"AMYLASE_P"
                ,"ASO"
                ,"AST_GOT"
                ,"BILIRUBIN_T"
                ,"CALCIUM_A"
                ,"CHOL_HDL_D"
                ,"CHOL_LDL_D"
                ,"CHOLESTEROL"
                ,"CREATININE"
                ,"CRP"
                ,"GAMMA_GT"
                ,"GLUCOSE"
                ,"IRON_F"
                ,"MAGNESIUM"
                ,"PHOSPHORUS"
                ,"PROTEIN_T"
                ,"RF"
                ,"TRIGLYCERIDES"
                ,"UREA_BUN_UV"
                ,"URIC_ACID"
            };
            return Codes.ToArray();
        }

        // Класс связки значения внутренней БД и результата исследования AnalyzerDriver_Biochemical_BA400
        public class RateDeviceResultAssociation
        {
            // Значение внутренней БД
            public int RateId { get; set; }

            // Код показателя в устройстве
            public string RateDeviceCode { get; set; }

            // Код переменной в результатах полученных с устройства
            public string RateResultCode { get; set; }
        }
    }
}
