/*
 * Settings for the analyzer driver, kept as public properties so XmlSerializer can store them
 * under the root element BloodAnalizerMicroCC20PlusOptions. Pack and Unpack turn the object into
 * XML text and back. The driver copies the port fields onto its serial port and uses the encoding
 * to decode reports. The rate methods list and describe the 36 result codes that the results class
 * can look up by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Xml.Serialization;
using SimplexAnalyzerDriver_Common;

namespace SimplexAnalyzerDriver_Hemotological_MicroCC20Plus
{
    /// <summary>
    /// GetExternalDeviceResults accepts exactly this type; a subclass is rejected there with an
    /// exception.
    /// </summary>
    [Serializable, XmlRoot("BloodAnalizerMicroCC20PlusOptions")]
    public class AnalyzerDriver_Hemotological_MicroCC20Plus_Options : AnalyzerDriver_BaseOptions
    {
        // Настройки порта
        public string? PortName { get; set; }
        public int BaudRate { get; set; }
        public Parity Parity { get; set; }
        public int DataBits { get; set; }
        public StopBits StopBits { get; set; }
        public Handshake Handshake { get; set; }
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }

        // Настройки считывания
        public bool SaveAllMessages { get; set; }
        /// <summary>
        /// Name passed to Encoding.GetEncoding when a report is decoded; EUC-JP unless the stored
        /// XML gives another.
        /// </summary>
        public string MessageEncoding { get; set; } = "EUC-JP";
        /// <summary>
        /// Reported to the host through IsNeedStartImmediatelly.
        /// </summary>
        public bool NeedStartImmediatelly { get; set; }

        /// <summary>
        /// Rate codes from GetRateCodes whose values become the result's Identifier and Text; a
        /// null or unknown code gives an empty string.
        /// </summary>
        public string? EDRateId { get; set; }
        public string? EDRateTextId { get; set; }

        /// <summary>
        /// Rates offered to the host; for each result only entries with a non-empty value are
        /// passed on.
        /// </summary>
        public List<ExternalDeviceRateBaseModel> DeviceRates { get; set; } = new List<ExternalDeviceRateBaseModel>();

        /// <summary>
        /// Serializes into a MemoryStream and decodes its internal buffer as UTF-8. GetBuffer
        /// returns the whole allocated buffer, which can hold zero bytes past the written length,
        /// and Unpack strips those "\0" characters before parsing.
        /// </summary>
        public string Pack()
        {
            MemoryStream stream = new MemoryStream();
            XmlSerializer xmlSlz = new XmlSerializer(typeof(AnalyzerDriver_Hemotological_MicroCC20Plus_Options));

            xmlSlz.Serialize(stream, this);

            stream.Position = 0;
            return System.Text.Encoding.UTF8.GetString(stream.GetBuffer());
        }
        /// <summary>
        /// Returns null instead of throwing on malformed XML or a different root element, so
        /// SetOptions treats null as settings it could not recognize.
        /// </summary>
        public AnalyzerDriver_BaseOptions? Unpack(string _SerializedOptions)
        {
            try
            {
                string serializedOptions = _SerializedOptions;
                serializedOptions = serializedOptions.Replace("\0", "");

                XmlSerializer xmlSlz = new XmlSerializer(typeof(AnalyzerDriver_Hemotological_MicroCC20Plus_Options));
                MemoryStream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(serializedOptions));

                return xmlSlz.Deserialize(stream) as AnalyzerDriver_Hemotological_MicroCC20Plus_Options;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Codes are the results field names, not the device's own codes such as "LYM#"; header
        /// fields and CheckSum are included, "Head" and ParsingTime are not.
        /// </summary>
        public string[] GetRateCodes()
        {
            return new string[] { "No", "WBC", "TestingDate", "LYMsharp", "TestingTime",
                                            "Name", "Gender", "Age", "AgeRecord", "SampleType", "ReferenceValue",
                                            "MedicalNo", "BedNo", "Department", "Sender", "Analyst", "Checker",
                                            "MIDsharp", "GRAsharp", "LYMpercent", "MIDpercent", "GRApercent",
                                            "RBC", "HGB", "HCT", "MCHC", "MCH", "MCV", "RDW_SD", "RDW_CV",
                                            "PLT", "MPV", "PDW", "PCT", "P_LCR", "CheckSum" };
        }

        /// <summary>
        /// Header codes other than No, and any unknown code, fall to the default text.
        /// </summary>
        public string GetRateDescription(string _RateCode)
        {
            switch (_RateCode)
            {
                case "No": return "Номер";
                case "WBC": return "Уровень лейкоцитов в крови";
                case "LYMsharp": return "Уровень лимфоцитов в крови";
                case "MIDsharp": return "Уровень промежуточных клеток в крови";
                case "GRAsharp": return "Уровень гранулоцитов в крови";
                case "LYMpercent": return "Уровень лимфоцитов в крови";
                case "MIDpercent": return "Процентное содержимое промежуточных клеток";
                case "GRApercent": return "Процентное содержимое гранулоцитов";
                case "RBC": return "Уровень эритроцитов в крови";
                case "HGB": return "Уровень гемоглобина в крови";
                case "HCT": return "Гематокрит";
                case "MCHC": return "Средняя концентрация гемоглобина в эритроците";
                case "MCH": return "Средний эритроцитарный гемоглобин";
                case "MCV": return "Средний объем эритроцита";
                case "RDW_SD": return "Ширина распределения эритроцитов по объему, СКВ (среднеквадратичное отклонение)";
                case "RDW_CV": return "Ширина распределения эритроцитов по объему, КВ (коэффициент вариации)";
                case "PLT": return "Уровень тромбоцитов";
                case "MPV": return "Средний объем тромбоцита";
                case "PDW": return "Ширина распределения эритроцитов по объему";
                case "PCT": return "Тромбоцитокрит";
                case "P_LCR": return "Коэффициент больших тромбоцитов";
                case "CheckSum": return "Контрольная сумма пакета данных";
                default: return "Описание не задано";
            }
        }

        /// <summary>
        /// Fixed units per indicator; the unit token the device sends is not used, and header codes
        /// and CheckSum get the default text.
        /// </summary>
        public string GetRateMeasure(string _RateCode)
        {
            switch (_RateCode)
            {
                case "WBC": return "10^9/л";
                case "LYMsharp": return "10^9/л";
                case "MIDsharp": return "10^9/л";
                case "GRAsharp": return "10^9/л";
                case "LYMpercent": return "%";
                case "MIDpercent": return "%";
                case "GRApercent": return "%";
                case "RBC": return "10^12/л";
                case "HGB": return "г/л";
                case "HCT": return "%";
                case "MCHC": return "г/л";
                case "MCH": return "пг";
                case "MCV": return "фл";
                case "RDW_SD": return "фл";
                case "RDW_CV": return "%";
                case "PLT": return "10^9/л";
                case "MPV": return "фл";
                case "PDW": return "%";
                case "PCT": return "%";
                case "P_LCR": return "%";
                default: return "Единица измерения не задана";
            }
        }
    }
}
