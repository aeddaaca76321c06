/*
 * Holds one hematology analysis as a DateTime plus one string field per rate code, named exactly
 * as in the options catalog. Pack and Unpack turn it to and from XML in the same way as the
 * options class. GetExternalDeviceResults uses the options' DeviceRates, EDRateId and EDRateTextId
 * to build the generic result the driver hands to subscribers. GetRateValue links a code string to
 * its field, so its cases must follow the field list.
 */
using System;
using SimplexAnalyzerDriver_Common;
using SimplexAnalyzersCommon;
using System.Xml.Serialization;
using System.IO;
using System.Text;

namespace SimplexAnalyzerDriver_Hemotological_BC5380
{
    /// <summary>
    /// Класс содержит сведения об итогах гематологического исследования
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "BloodAnalizer_BC5380_Results")]
    public class AnalyzerDriver_Hemotological_BC5380_Results : AnalyzerDriver_BaseResults
    {
        /*0*/	public DateTime DATETIME = DateTime.MinValue; //дата и время проведения анализа
        /*1*/	public string BARCODE; //код контейнера
        /*2*/	public string PATIENT; //информация о пациенте
        /*3*/	public string BARCODE_PATIENT; //информация о баркоде и пациенте
        /*4*/	public string WBC; //лейкоциты
        /*5*/	public string Neu_proc; //относительное содержание нейтрофилов
        /*6*/	public string Lym_proc; //относительное содержание лимфоцитов
        /*7*/	public string Mon_proc; //относительное содержание моноцитов
        /*8*/	public string Eos_proc; //относительное содержание эозинофилов
        /*9*/	public string Bas_proc; //относительное содержание базофилов
        /*10*/	public string Neu; //абсолютное содержание нейтрофилов
        /*11*/	public string Lym; //абсолютное содержание лимфоцитов
        /*12*/	public string Mon; //абсолютное содержание моноцитов
        /*13*/	public string Eos; //абсолютное содержание эозинофилов
        /*14*/	public string Bas; //абсолютное содержание базофилов
        /*15*/	public string ALY_proc; //относительное содержание атипичных лимфоцитов
        /*16*/	public string LIC_proc; //относительное содержание больших незрелых клеток
        /*17*/	public string ALY; //абсолютное содержание атипичных лимфоцитов
        /*18*/	public string LIC; //абсолютное содержание больших незрелых клеток
        /*19*/	public string NLR; //показатель соотношения нейтрофилов к лимфоцитам
        /*20*/	public string PLR; //показатель соотношения тромбоцитов к лимфоцитам
        /*21*/	public string RBC; //эритроциты
        /*22*/	public string HGB; //гемоглобин
        /*23*/	public string HCT; //гематокрит
        /*24*/	public string MCV; //средний объем одного эритроцита
        /*25*/	public string MCH; //количество гемоглобина в одном эритроците
        /*26*/	public string MCHC; //показатель насыщения эритроцита гемоглобином
        /*27*/	public string RDW_CV; //распределение эритроцитов по объему
        /*28*/	public string RDW_SD; //разница в размерах между большими и малыми телами
        /*29*/	public string PLT; //тромбоциты
        /*30*/	public string MPV; //средний объем тромбоцитов
        /*31*/	public string PDW; //степень разброса эритроцитов по объему
        /*32*/	public string PCT; //тромбокрит
        
        /// <summary>
        /// The string can carry trailing NUL characters from the unused part of the stream buffer,
        /// and Unpack strips them.
        /// </summary>
        public string Pack()
        {
            // Сериализация объекта "Результаты исследований"
            MemoryStream _MemoryStream = new MemoryStream();
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(AnalyzerDriver_Hemotological_BC5380_Results));
            xmlSerializer.Serialize(_MemoryStream, this);
            _MemoryStream.Position = 0;
            return Encoding.UTF8.GetString(_MemoryStream.GetBuffer());
        }
        
        /// <summary>
        /// Any failure, including malformed XML or null input, returns null instead of throwing.
        /// </summary>
        public AnalyzerDriver_BaseResults Unpack(string _SerializedResults)
        {
            try
            {
                // Получаем сведения о результате из формы
                string _Str = _SerializedResults;
                _Str = _Str.Replace("\0", "");
                // Десериализуем сведения о результате
                XmlSerializer serializer = new XmlSerializer(typeof(AnalyzerDriver_Hemotological_BC5380_Results));
                MemoryStream _MemoryStream = new MemoryStream(Encoding.UTF8.GetBytes(_Str));
                // Десериализуем полученный объект
                return (AnalyzerDriver_Hemotological_BC5380_Results)serializer.Deserialize(_MemoryStream);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public ExternalDeviceResults GetExternalDeviceResults(AnalyzerDriver_BaseOptions _Options)
        {
            // The type check is exact, so a subclass of the BC5380 options is rejected too. Null
            // options throw a NullReferenceException here.
            if (_Options.GetType() != typeof(AnalyzerDriver_Hemotological_BC5380_Options))
                throw new Exception($"Переданы настройки '{_Options.GetType().Name}' вместо '{typeof(AnalyzerDriver_Hemotological_BC5380_Options).Name}'");

            AnalyzerDriver_Hemotological_BC5380_Options? _Options_Current = (AnalyzerDriver_Hemotological_BC5380_Options?)_Options;
            ExternalDeviceResults _ExternalDeviceResults = new ExternalDeviceResults();
            // Identifier and Text are filled first from the direct field lookup. A null or unknown
            // code gives an empty string.
            _ExternalDeviceResults.Identifier = GetRateValue(_Options_Current.EDRateId);
            _ExternalDeviceResults.Text = GetRateValue(_Options_Current.EDRateTextId);
            // Output entries keep the order of DeviceRates. Duplicate codes produce duplicate
            // entries. For example, if DeviceRates holds WBC with rateId 10 and an unknown code
            // with rateId 11, and WBC is "6.2", there is one entry: WBC, "6.2", 10.
            foreach (ExternalDeviceRateBaseModel _Rate in _Options_Current.DeviceRates)
            {
                ExternalDeviceRateResult _RateResult = new ExternalDeviceRateResult
                {
                    ExternalDeviceRateCode = _Rate.ExternalDeviceRateCode,
                    ExternalDeviceRateValue = GetRateValue(_Rate.ExternalDeviceRateCode),
                    RateId = _Rate.rateId
                };
                // Null and empty values are skipped, so rates the analyzer did not report never
                // reach the output.
                if (!string.IsNullOrEmpty(_RateResult.ExternalDeviceRateValue))
                    _ExternalDeviceResults.ExternalDeviceRateValues.Add(_RateResult);
            }

            // Find returns the first matching entry, or null when EDRateId is not among the
            // collected entries. In that case Identifier keeps its earlier value.
            ExternalDeviceRateResult _Found;
            _Found = 
                _ExternalDeviceResults.ExternalDeviceRateValues.Find(
                    delegate (ExternalDeviceRateResult _Result)
                    {
                        return _Result.ExternalDeviceRateCode == _Options_Current.EDRateId;
                    }
                );
            if (_Found != null)
                _ExternalDeviceResults.Identifier = _Found.ExternalDeviceRateValue;

            // The same lookup for Text, matched against EDRateTextId.
            _Found =
                _ExternalDeviceResults.ExternalDeviceRateValues.Find(
                    delegate (ExternalDeviceRateResult _Result)
                    {
                        return _Result.ExternalDeviceRateCode == _Options_Current.EDRateTextId;
                    }
                );
            if (_Found != null)
                _ExternalDeviceResults.Text = _Found.ExternalDeviceRateValue;


            return _ExternalDeviceResults;
        }

        /// <summary>
        /// Returns null for string fields that were never set, and an empty string for unknown or
        /// null codes. Callers treat both as empty.
        /// </summary>
        public string GetRateValue(string _RateCode)
        {
            switch (_RateCode)
            {
                // An unset DATETIME formats as "01.01.0001 00:00:00". The ':' in the format is
                // replaced by the current culture's time separator.
                case "DATETIME": return DATETIME.ToString("dd.MM.yyyy HH:mm:ss");
                case "BARCODE": return BARCODE;
                case "PATIENT": return PATIENT;
                case "BARCODE_PATIENT": return BARCODE_PATIENT;
                case "WBC": return WBC;
                case "Neu_proc": return Neu_proc;
                case "Lym_proc": return Lym_proc;
                case "Mon_proc": return Mon_proc;
                case "Eos_proc": return Eos_proc;
                case "Bas_proc": return Bas_proc;
                case "Neu": return Neu;
                case "Lym": return Lym;
                case "Mon": return Mon;
                case "Eos": return Eos;
                case "Bas": return Bas;
                case "ALY_proc": return ALY_proc;
                case "LIC_proc": return LIC_proc;
                case "ALY": return ALY;
                case "LIC": return LIC;
                case "NLR": return NLR;
                case "PLR": return PLR;
                case "RBC": return RBC;
                case "HGB": return HGB;
                case "HCT": return HCT;
                case "MCV": return MCV;
                case "MCH": return MCH;
                case "MCHC": return MCHC;
                case "RDW_CV": return RDW_CV;
                case "RDW_SD": return RDW_SD;
                case "PLT": return PLT;
                case "MPV": return MPV;
                case "PDW": return PDW;
                case "PCT": return PCT;
                default: return "";
            }
        }
    }
}
