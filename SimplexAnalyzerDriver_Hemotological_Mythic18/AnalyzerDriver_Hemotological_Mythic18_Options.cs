/*
 * Settings of the Mythic 18 driver, stored as XML: the UDP port, the rate codes whose values
 * become a result's Identifier and Text, the autostart flag and the list of configured device
 * rates. Pack and Unpack round-trip the object through XmlSerializer and UTF-8 text, and Unpack
 * reports any failure as null. GetRateCodes and GetRateDescription describe the fixed set of codes
 * that the results class can resolve through its GetRateValue.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;

using SimplexAnalyzerDriver_Common;

namespace SimplexAnalyzerDriver_Hemotological_Mythic18
{
    /// <summary>
    /// Настройки драйвера гематологического анализатора Mythic 18
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "BloodAnalizer_Mythic18_Options")]
    public class AnalyzerDriver_Hemotological_Mythic18_Options: AnalyzerDriver_BaseOptions
    {
        //порт
        public int Port { get; set; }

        //id ответа "Идентификатор"
        public string? EDRateId { get; set; }

        //id ответа "Текст"
        public string? EDRateTextId { get; set; }

        //флаг запуска считывателя при старте программы
        public bool NeedStartImmediatelly { get; set; }

        /// <summary>
        /// Сериализация настроек
        /// </summary>
        /// <returns></returns>
        public string Pack()
        {
            // XmlSerializer writes the public properties under the root element name given by
            // XmlRoot, so Unpack expects that element name rather than the class name.
            var stream = new System.IO.MemoryStream();
            var serializer = new XmlSerializer(typeof(AnalyzerDriver_Hemotological_Mythic18_Options));
            serializer.Serialize(stream, this);

            stream.Position = 0;
            // The serialized bytes are decoded as UTF-8, so the settings travel as a plain string
            // that Unpack turns back into bytes the same way.
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>
        /// Десериализация настроек
        /// </summary>
        /// <param name="_SerializedOptions">Настройки в сериализованном формате</param>
        /// <returns>Десериализованные настройки</returns>
        public AnalyzerDriver_BaseOptions? Unpack(string _SerializedOptions)
        {
            try
            {
                string data = _SerializedOptions;
                // NUL characters are removed before parsing because XML text cannot contain them,
                // and the parser would reject the whole document.
                data = data.Replace("\0", "");


                // Unpack does not change this instance: it returns a new object, and any parse or
                // cast failure is caught and turned into null, which the driver reports as
                // unrecognised settings.
                var serializer = new XmlSerializer(typeof(AnalyzerDriver_Hemotological_Mythic18_Options));
                var stream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(data));
                return (AnalyzerDriver_Hemotological_Mythic18_Options)serializer.Deserialize(stream);
            }
            catch (Exception) { return null; }
        }

        //Предустановленный список параметров
        public List<ExternalDeviceRateBaseModel> DeviceRates { get; set; }
            = new List<ExternalDeviceRateBaseModel>();


        /// <summary>
        /// Получить список кодов всех доступных параметров
        /// </summary>
        /// <returns></returns>
        public string[] GetRateCodes()
        {
            // The 27 codes match the cases in GetRateDescription here and in GetRateValue of the
            // results class; a code added here without those cases gets the fallback description
            // and an empty value, so it would never appear in a result.
            var rateCodes = new List<string>()
            {
                "DATETIME", "SEQ", "SID", "PID", "ID", "TYPE", "OPERATOR", "COMMENT", 
                "WBC", "LYM", "LYM%", "GRA", "GRA%", "RBC", "HGB", "HCT", "MCV", 
                "MCH", "MCHC", "RDW", "PLT", "MPV", "PDW", "PCT", "MON", "MON%", "RDW_SD"
            };

            // A new array is built on each call, so callers may change it without affecting later
            // calls.
            return rateCodes.ToArray();
        }

        /// <summary>
        /// Получить описание по параметру
        /// </summary>
        /// <param name="_RateCode"></param>
        /// <returns></returns>
        public string GetRateDescription(string _RateCode)
        {
            // Matching is exact and case-sensitive; percentage codes keep their "%" here, unlike
            // the field names of the results class.
            switch (_RateCode)
            {
                case "DATETIME":
                    return "дата и время проведения анализа";
                case "SEQ":
                    return "последовательный номер";
                case "SID":
                    return "идентификатор образца";
                case "PID":
                    return "идентификатор пациента";
                case "ID":
                    return "идентификатор";
                case "TYPE":
                    return "тип крови";
                case "OPERATOR":
                    return "оператор, производивший анализ";
                case "COMMENT":
                    return "комментарий";
                case "WBC":
                    return "лейкоциты";
                case "LYM":
                    return "абсолютное содержание лимфоцитов";
                case "LYM%":
                    return "относительное содержание лимфоцитов";
                case "GRA":
                    return "абсолютное содержание гранулоцитов";
                case "GRA%":
                    return "относительное содержание гранулоцитов";
                case "RBC":
                    return "эритроциты";
                case "HGB":
                    return "гемоглобин";
                case "HCT":
                    return "гематокрит";
                case "MCV":
                    return "средний объем эритроцитов";
                case "MCH":
                    return "среднее содержание гемоглобина в эритроците";
                case "MCHC":
                    return "средняя концентрация гемоглобина в эритроците";
                case "RDW":
                    return "абсолютная ширина распределения эритроцитов";
                case "PLT":
                    return "тромбоциты";
                case "MPV":
                    return "средний объем тромбоцитов";
                case "PDW":
                    return "ширина распределения тромбоцитов";
                case "PCT":
                    return "тромбокрит";
                case "MON":
                    return "абсолютное содержание моноцитов";
                case "MON%":
                    return "относительное содержание моноцитов";
                case "RDW_SD":
                    return "ширина распределения эритроцитов по объёму";
            }

            // Any unknown code, including null, gets this fallback text instead of an exception.
            return "Описание не задано";
        }

        /// <summary>
        /// Получить описание единицы измерения
        /// </summary>
        /// <param name="_RateCode">код параметра</param>
        /// <returns></returns>
        public string GetRateMeasure(string _RateCode)
        {
            // The same placeholder is returned for every code, so no unit is known for any rate.
            return "Единица измерения не задана";
        }
    }
}
