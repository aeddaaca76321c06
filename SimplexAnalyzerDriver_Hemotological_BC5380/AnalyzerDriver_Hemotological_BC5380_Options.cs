/*
 * Holds the analyzer's connection settings and the mapping from analyzer rate codes to rate ids,
 * and turns them to and from an XML string with Pack and Unpack. GetRateCodes, GetRateDescription
 * and GetRateMeasure share one catalog of 33 codes, in the same order as the fields of the results
 * class and the cases of its GetRateValue switch. A code added to one of these needs adding to all
 * of them, or lookups for it fall to defaults. The nested RefGroup and AnalizerTestMode classes
 * are serialized as list elements inside the same XML.
 */
using System;
using SimplexAnalyzerDriver_Common;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using System.Text;

namespace SimplexAnalyzerDriver_Hemotological_BC5380
{
    /// <summary>
    /// Класс содержит настройки подключения к анализатору
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "BloodAnalizer_BC5380_Options")]
    public class AnalyzerDriver_Hemotological_BC5380_Options : AnalyzerDriver_BaseOptions
    {
        /// <summary>
        /// XmlSerializer starts from a new instance, so these defaults stay when the XML lacks the
        /// element.
        /// </summary>
        public string IpAddress { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 15001;

        /// <summary>
        /// A rate code whose value becomes the result Identifier in GetExternalDeviceResults. A
        /// code missing from the catalog yields an empty string there, and so does a null one.
        /// </summary>
        public string EDRateId { get; set; }

        /// <summary>
        /// A rate code whose value becomes the result Text, resolved in the same way as EDRateId.
        /// </summary>
        public string EDRateTextId { get; set; }

        /// <summary>
        /// Read by the driver's IsNeedStartImmediatelly, which returns false while no options are
        /// set.
        /// </summary>
        public bool NeedStartImmediatelly { get; set; } = false;

        public List<RefGroup> RefGroups { set; get; } = new List<RefGroup>();

        public List<AnalizerTestMode> TestModes { set; get; } = new List<AnalizerTestMode>();

        /// <summary>
        /// Сопоставление полей возвращаемых анализатором полям iSimplex
        /// </summary>
        public List<ExternalDeviceRateBaseModel> DeviceRates { set; get; } = new List<ExternalDeviceRateBaseModel>();

        /// <summary>
        /// GetBuffer returns the whole internal buffer, not just the written bytes. If 300 bytes
        /// were written into a 512-byte buffer, the string ends with 212 NUL characters, which
        /// Unpack removes before parsing.
        /// </summary>
        public string Pack()
        {
            // Сериализация объекта "Настройки"
            MemoryStream _MemoryStream = new MemoryStream();
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(AnalyzerDriver_Hemotological_BC5380_Options));
            xmlSerializer.Serialize(_MemoryStream, this);
            _MemoryStream.Position = 0;
            return Encoding.UTF8.GetString(_MemoryStream.GetBuffer());
        }

        /// <summary>
        /// The instance's own values are ignored: a new object is built from the string, and the
        /// caller casts it. Malformed XML, an empty string and null input each end in the catch and
        /// return null. For null input, the exception comes from Replace.
        /// </summary>
        public AnalyzerDriver_BaseOptions? Unpack(string _SerializedOptions)
        {
            try
            {
                // Получаем настройки модуля из формы
                string _Str = _SerializedOptions;
                // Removes the NUL padding that Pack leaves at the end of the string.
                _Str = _Str.Replace("\0", "");
                // Десериализуем настройки
                XmlSerializer serializer = new XmlSerializer(typeof(AnalyzerDriver_Hemotological_BC5380_Options));
                MemoryStream _MemoryStream = new MemoryStream(Encoding.UTF8.GetBytes(_Str));
                // Десериализуем полученный объект
                return (AnalyzerDriver_Hemotological_BC5380_Options?)serializer.Deserialize(_MemoryStream);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a new 33-element array on each call. The index in each comment matches the field
        /// order in the results class.
        /// </summary>
        public string[] GetRateCodes()
        {
            return new List<string>()
            {
                /*0*/	"DATETIME", //дата и время проведения анализа
                /*1*/	"BARCODE", //код контейнера
                /*2*/	"PATIENT", //информация о пациенте
                /*3*/	"BARCODE_PATIENT", //информация о баркоде и пациенте
                /*4*/	"WBC", //лейкоциты
                /*5*/	"Neu_proc", //относительное содержание нейтрофилов
                /*6*/	"Lym_proc", //относительное содержание лимфоцитов
                /*7*/	"Mon_proc", //относительное содержание моноцитов
                /*8*/	"Eos_proc", //относительное содержание эозинофилов
                /*9*/	"Bas_proc", //относительное содержание базофилов
                /*10*/	"Neu", //абсолютное содержание нейтрофилов
                /*11*/	"Lym", //абсолютное содержание лимфоцитов
                /*12*/	"Mon", //абсолютное содержание моноцитов
                /*13*/	"Eos", //абсолютное содержание эозинофилов
                /*14*/	"Bas", //абсолютное содержание базофилов
                /*15*/	"ALY_proc", //относительное содержание атипичных лимфоцитов
                /*16*/	"LIC_proc", //относительное содержание больших незрелых клеток
                /*17*/	"ALY", //абсолютное содержание атипичных лимфоцитов
                /*18*/	"LIC", //абсолютное содержание больших незрелых клеток
                /*19*/	"NLR", //показатель соотношения нейтрофилов к лимфоцитам
                /*20*/	"PLR", //показатель соотношения тромбоцитов к лимфоцитам
                /*21*/	"RBC", //эритроциты
                /*22*/	"HGB", //гемоглобин
                /*23*/	"HCT", //гематокрит
                /*24*/	"MCV", //средний объем одного эритроцита
                /*25*/	"MCH", //количество гемоглобина в одном эритроците
                /*26*/	"MCHC", //показатель насыщения эритроцита гемоглобином
                /*27*/	"RDW_CV", //распределение эритроцитов по объему
                /*28*/	"RDW_SD", //разница в размерах между большими и малыми телами
                /*29*/	"PLT", //тромбоциты
                /*30*/	"MPV", //средний объем тромбоцитов
                /*31*/	"PDW", //степень разброса эритроцитов по объему
                /*32*/	"PCT" //тромбокрит
            }.ToArray();
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "wbc" or a null code gets the default text.
        /// </summary>
        public string GetRateDescription(string _RateCode)
        {
            return _RateCode switch
            {
                /*0*/	"DATETIME" => "дата и время проведения анализа",
                /*1*/	"BARCODE" => "код контейнера",
                /*2*/	"PATIENT" => "информация о пациенте",
                /*3*/	"BARCODE_PATIENT" => "информация о баркоде и пациенте",
                /*4*/	"WBC" => "лейкоциты",
                /*5*/	"Neu_proc" => "относительное содержание нейтрофилов",
                /*6*/	"Lym_proc" => "относительное содержание лимфоцитов",
                /*7*/	"Mon_proc" => "относительное содержание моноцитов",
                /*8*/	"Eos_proc" => "относительное содержание эозинофилов",
                /*9*/	"Bas_proc" => "относительное содержание базофилов",
                /*10*/	"Neu" => "абсолютное содержание нейтрофилов",
                /*11*/	"Lym" => "абсолютное содержание лимфоцитов",
                /*12*/	"Mon" => "абсолютное содержание моноцитов",
                /*13*/	"Eos" => "абсолютное содержание эозинофилов",
                /*14*/	"Bas" => "абсолютное содержание базофилов",
                /*15*/	"ALY_proc" => "относительное содержание атипичных лимфоцитов",
                /*16*/	"LIC_proc" => "относительное содержание больших незрелых клеток",
                /*17*/	"ALY" => "абсолютное содержание атипичных лимфоцитов",
                /*18*/	"LIC" => "абсолютное содержание больших незрелых клеток",
                /*19*/	"NLR" => "показатель соотношения нейтрофилов к лимфоцитам",
                /*20*/	"PLR" => "показатель соотношения тромбоцитов к лимфоцитам",
                /*21*/	"RBC" => "эритроциты",
                /*22*/	"HGB" => "гемоглобин",
                /*23*/	"HCT" => "гематокрит",
                /*24*/	"MCV" => "средний объем одного эритроцита",
                /*25*/	"MCH" => "количество гемоглобина в одном эритроците",
                /*26*/	"MCHC" => "показатель насыщения эритроцита гемоглобином",
                /*27*/	"RDW_CV" => "распределение эритроцитов по объему",
                /*28*/	"RDW_SD" => "разница в размерах между большими и малыми телами",
                /*29*/	"PLT" => "тромбоциты",
                /*30*/	"MPV" => "средний объем тромбоцитов",
                /*31*/	"PDW" => "степень разброса эритроцитов по объему",
                /*32*/	"PCT" => "тромбокрит",
                _ => "Описание не задано",
            };
        }

        /// <summary>
        /// Codes 0 to 3 have no unit and fall to the default text. Dimensionless rates such as NLR,
        /// PLR, HCT, RDW_CV and PDW return an empty string instead, which keeps "no unit" apart
        /// from "unknown code".
        /// </summary>
        public string GetRateMeasure(string _RateCode)
        {
            return _RateCode switch
            {
                /*4*/	"WBC" => "10^9/л",
                /*5*/	"Neu_proc" => "%",
                /*6*/	"Lym_proc" => "%",
                /*7*/	"Mon_proc" => "%",
                /*8*/	"Eos_proc" => "%",
                /*9*/	"Bas_proc" => "%",
                /*10*/	"Neu" => "10^9/л",
                /*11*/	"Lym" => "10^9/л",
                /*12*/	"Mon" => "10^9/л",
                /*13*/	"Eos" => "10^9/л",
                /*14*/	"Bas" => "10^9/л",
                /*15*/	"ALY_proc" => "%",
                /*16*/	"LIC_proc" => "%",
                /*17*/	"ALY" => "10^9/л",
                /*18*/	"LIC" => "10^9/л",
                /*19*/	"NLR" => "",
                /*20*/	"PLR" => "",
                /*21*/	"RBC" => "10^12/л",
                /*22*/	"HGB" => "г/л",
                /*23*/	"HCT" => "",
                /*24*/	"MCV" => "фл",
                /*25*/	"MCH" => "пг",
                /*26*/	"MCHC" => "г/л",
                /*27*/	"RDW_CV" => "",
                /*28*/	"RDW_SD" => "фл",
                /*29*/	"PLT" => "10^9/л",
                /*30*/	"MPV" => "фл",
                /*31*/	"PDW" => "",
                /*32*/	"PCT" => "мл/л",
                _ => "Единица измерения не задана",
            };
        }

        /// <summary>
        /// Группы норм
        /// </summary>
        public class RefGroup
        {
            /// <summary>
            /// Ages are nullable so that a missing bound can be stored, each with its own units
            /// string.
            /// </summary>
            public string Code { get; set; }
            public string Name { get; set; }
            public string Sex { get; set; }
            public int? AgeFrom { get; set; }
            public string AgeFromUnits { get; set; }
            public int? AgeTill { get; set; }
            public string AgeTillUnits { get; set; }
        }

        /// <summary>
        /// Serialized as one element of TestModes, with each property written as a child element.
        /// </summary>
        public class AnalizerTestMode
        {
            public int ProdId { get; set; }
            public int BiomId { get; set; }
            public int ContId { get; set; }
            public string TakeMode { get; set; }
            public string BloodMode { get; set; }
            public string TestMode { get; set; }

            /// <summary>
            /// XmlSerializer needs a public parameterless constructor, and this one keeps it
            /// available even if other constructors are added.
            /// </summary>
            public AnalizerTestMode()
            {
            }
        }
    }
}
