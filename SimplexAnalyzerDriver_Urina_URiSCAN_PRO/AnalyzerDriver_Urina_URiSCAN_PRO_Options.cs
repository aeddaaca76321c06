/*
 * Holds the driver's settings and converts them to and from XML with XmlSerializer under the root
 * element UrinaAnalizer_URiSCAN_PRO_Options. StartRead reads the port name, speed, parity, data
 * bits and stop bits. DeviceRates, EDRateId and EDRateTextId decide which parsed values the
 * results class copies out and which of them become the identifier and the text. The rate-code
 * methods list the 17 codes the parser fills and give a Russian description and unit for each.
 */
using SimplexAnalyzerDriver_Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.IO.Ports;
using System.Text;

namespace SimplexAnalyzerDriver_Urina_URiSCAN_PRO
{
    [Serializable]
    [XmlRoot(ElementName = "UrinaAnalizer_URiSCAN_PRO_Options")]
	public class AnalyzerDriver_Urina_URiSCAN_PRO_Options : AnalyzerDriver_BaseOptions
	{
        /// <summary>
        /// Each entry maps a parser rate code to a rateId. The results class copies only the codes
        /// listed here, and only when their value is non-empty.
        /// </summary>
        public List<ExternalDeviceRateBaseModel> DeviceRates { get; set; } = new List<ExternalDeviceRateBaseModel>();

        public string? PortName { get; set; }
        public int BaudRate { get; set; }
        public Parity Parity { get; set; }
        public int DataBits { get; set; }
        public StopBits StopBits { get; set; }
        public Handshake Handshake { get; set; }
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }

        /// <summary>
        /// Rate codes whose parsed values become the Identifier and the Text of the result.
        /// </summary>
        public string? EDRateId { get; set; }
        public string? EDRateTextId { get; set; }
        public bool NeedStartImmediatelly { get; set; }

        public string Pack()
        {
            MemoryStream memoryStream = new MemoryStream();
            XmlSerializer xmlFormat = new XmlSerializer(typeof(AnalyzerDriver_Urina_URiSCAN_PRO_Options));
            xmlFormat.Serialize(memoryStream, this);
            memoryStream.Position = 0;
            // GetBuffer returns the whole internal buffer, which can be longer than the written
            // XML, so the string may end in NUL characters. Unpack removes them before parsing.
            return Encoding.UTF8.GetString(memoryStream.GetBuffer());
        }

        public AnalyzerDriver_BaseOptions? Unpack(string _SerializedOptions)
        {
            try
            {
                string _serializedOptions = _SerializedOptions;
                _serializedOptions = _serializedOptions.Replace("\0", "");
                XmlSerializer xmlFormat = new XmlSerializer(typeof(AnalyzerDriver_Urina_URiSCAN_PRO_Options));
                MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(_serializedOptions));
                return (AnalyzerDriver_Urina_URiSCAN_PRO_Options)(xmlFormat.Deserialize(memoryStream));
            }
            catch (Exception)
            {
                // Any failure, including malformed XML, yields null instead of an exception.
                return null;
            }
        }

        /// <summary>
        /// These are the same codes handled by the parser's switch and by GetRateValue, so a code
        /// added in one place needs adding in the others before it can be mapped.
        /// </summary>
        public string[] GetRateCodes()
        {
            return new List<string>()
            {
                "Date",
                "ID_NO",
                "Ward",
                "Name",
                "BLD",
                "BIL",
                "URO",
                "KET",
                "PRO",
                "NIT",
                "GLU",
                "pH",
                "SG",
                "LEU",
                "VTC",
                "COL",
                "CLA"
            }.ToArray();
        }

        public string GetRateDescription(string _RateCode)
        {
            switch (_RateCode)
            {
                case "Date": return "Дата";
                case "ID_NO": return "Идентификатор - номер";
                case "Ward": return "Отделение";
                case "Name": return "Наименование";
                case "LEU": return "Лейкоциты";
                case "KET": return "Кетон";
                case "NIT": return "Нитрит";
                case "URO": return "Уробилиноген";
                case "BIL": return "Билирубин";
                case "PRO": return "Белок";
                case "GLU": return "Глюкоза";
                case "SG": return "Плотность";
                case "BLD": return "Эритроциты";
                case "pH": return "Показатель кислотности";
                case "VTC": return "Клетки эпителия мочевого пузыря";
                case "COL": return "Цвет";
                case "CLA": return "Прозрачность";
                default: return "Описание не задано";
            }
        }

        /// <summary>
        /// Date, ID_NO, Ward and Name have no case here, so they fall through to the default text
        /// instead of an empty unit.
        /// </summary>
        public string GetRateMeasure(string _RateCode)
        {
            switch (_RateCode)
            {
                case "LEU": return "клеток/мкл";
                case "KET": return "ммоль/л";
                case "NIT": return "";
                case "URO": return "";
                case "BIL": return "мкмоль/л";
                case "PRO": return "г/л";
                case "GLU": return "ммоль/л";
                case "SG": return "";
                case "BLD": return "клеток/мкл";
                case "pH": return "";
                case "VTC": return "ммоль/л";
                case "COL": return "";
                case "CLA": return "";
                default: return "Единица измерения не задана";
            }
        }
    }
}
