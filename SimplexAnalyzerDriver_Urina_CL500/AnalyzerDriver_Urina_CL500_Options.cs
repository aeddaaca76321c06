/*
 * Holds the driver's serial-port settings and its mapping of result codes to host rates, and
 * stores them as XML under the root name UrinaAnalizer_CL500_Options. Pack writes the settings to
 * an XML string and Unpack reads it back, returning null on failure. GetRateCodes lists the codes
 * that the results class understands. GetRateDescription and GetRateMeasure give the display name
 * and unit for a code.
 */
using SimplexAnalyzerDriver_Common;
using SimplexAnalyzersCommon;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Xml.Serialization;

namespace SimplexAnalyzerDriver_Urina_CL500
{
    [Serializable()]
    [System.Xml.Serialization.XmlRoot(ElementName = "UrinaAnalizer_CL500_Options")]
    public class AnalyzerDriver_Urina_CL500_Options : AnalyzerDriver_BaseOptions
    {
        /// <summary>
        /// Each entry links a result code to a host rate id. Only codes listed here are copied into
        /// the results passed to the host, and only when they have a value.
        /// </summary>
        public List<ExternalDeviceRateBaseModel> DeviceRates { get; set; } = new List<ExternalDeviceRateBaseModel>();

        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public Parity Parity { get; set; }
        public int DataBits { get; set; }
        public StopBits StopBits { get; set; }
        public Handshake Handshake { get; set; }

        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }

        public bool SaveAllMessages { get; set; }

        /// <summary>
        /// Read by the driver's IsNeedStartImmediatelly to decide whether the host starts reading
        /// right after setup.
        /// </summary>
        public bool NeedStartImmediatelly { get; set; }

        /// <summary>
        /// These two hold result codes, such as "ID_Date" or "ID", whose values become the
        /// Identifier and Text of each result set.
        /// </summary>
        public string EDRateId { get;set; }

        public string EDRateTextId { get; set; }


        /// <summary>
        /// Serializes to memory and decodes GetBuffer, which returns the whole internal buffer
        /// including unused capacity, so the text can end with NUL characters; Unpack removes them.
        /// </summary>
        public string Pack()
        {
            MemoryStream _memoryStream = new MemoryStream();
            XmlSerializer _xmlSerializer = new XmlSerializer(typeof(AnalyzerDriver_Urina_CL500_Options));
            _xmlSerializer.Serialize(_memoryStream, this);
            _memoryStream.Position = 0;
            return Encoding.UTF8.GetString(_memoryStream.GetBuffer());
        }

        /// <summary>
        /// Strips the NUL characters left by Pack and returns null instead of throwing on malformed
        /// input. Callers must check for null.
        /// </summary>
        public AnalyzerDriver_BaseOptions Unpack(string _SerializedOptions)
        {
            try
            {
                string _serializedOptions = _SerializedOptions;
                _serializedOptions = _serializedOptions.Replace("\0", "");
                XmlSerializer _xmlSerializer = new XmlSerializer(typeof(AnalyzerDriver_Urina_CL500_Options));
                MemoryStream _memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(_serializedOptions));
                return (AnalyzerDriver_Urina_CL500_Options)_xmlSerializer.Deserialize(_memoryStream);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Kept in step with the results class's GetRateValue. "-" is an empty placeholder for
        /// which GetRateValue returns an empty string.
        /// </summary>
        public string[] GetRateCodes()
        {
            return new List<string>()
            {
                "ID",
                "Date",
                "ID_Date",
                "pH",
                "NIT",
                "GLU",
                "PRO",
                "BLD",
                "KET",
                "BIL",
                "UBG_URO",
                "SG",
                "LEU",
                "Vc",
                "ALB",
                "WBC",
                "Color",
                "Clarity",
                "-"
            }.ToArray();
        }

        public string GetRateDescription(string _RateCode)
        {
            switch (_RateCode)
            {
                case ("ID"): return "Идентификатор";
                case ("Date"): return "Дата";
                case ("ID_Date"): return "Идентификатор - Дата";
                case ("pH"): return "Показатель кислотности";
                case ("NIT"): return "Нитрит";
                case ("GLU"): return "Глюкоза";
                case ("PRO"): return "Белок";
                case ("BLD"): return "Эритроциты";
                case ("KET"): return "Кетон";
                case ("BIL"): return "Билирубин";
                case ("UBG_URO"): return "Уробилиноген";
                case ("SG"): return "Плотность";
                case ("LEU"): return "Лейкоциты";
                case ("Vc"): return "Аскорбиновая кислота";
                case ("ALB"): return "Альбумин";
                case ("WBC"): return "Лейкоциты";
                case ("Color"): return "Цвет";
                case ("Clarity"): return "Прозрачность";
                case ("-"): return "Пусто";
                default: return "Описание не задано";
            }
        }

        /// <summary>
        /// Units are the ones the driver strips from the analyzer's text: mmol/L for GLU and KET,
        /// g/L for PRO and ALB, umol/L for BIL, and cells/uL for BLD, LEU and WBC. ID, Date,
        /// ID_Date and "-" fall through to the "unit not set" text.
        /// </summary>
        public string GetRateMeasure(string _RateName)
        {
            switch (_RateName)
            {
                case ("pH"): return "";
                case ("NIT"): return "";
                case ("GLU"): return "ммоль/л";
                case ("PRO"): return "г/л";
                case ("BLD"): return "клеток/мкл";
                case ("KET"): return "ммоль/л";
                case ("BIL"): return "мкмоль/л";
                case ("UBG_URO"): return "";
                case ("SG"): return "";
                case ("LEU"): return "клеток/мкл";
                case ("Vc"): return "";
                case ("ALB"): return "г/л";
                case ("WBC"): return "клеток/мкл";
                case ("Color"): return "";
                case ("Clarity"): return "";
                default: return "Единица измерения не задана";
            }
        }

    }
}
