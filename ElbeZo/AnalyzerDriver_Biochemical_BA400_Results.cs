/*
 * Holds one BA400 analysis as public fields named after the rate codes, each value kept as text,
 * with DATETIME as a timestamp. The driver calls Pack to keep the raw result and
 * GetExternalDeviceResults to convert it to the common model: each rate in the options'
 * DeviceRates is looked up through GetRateValue and empty values are dropped. Identifier and Text
 * come from the codes in EDRateId and EDRateTextId. Pack and Unpack use the same XML round trip as
 * the options class.
 */
using SimplexAnalyzerDriver_Common;

using SimplexAnalyzersCommon;

using System;
using System.IO;
using System.Xml.Serialization;

namespace ElbeZo
{
    /// <summary>
    /// Field names become XML element names, so renaming one breaks reading of previously packed
    /// results.
    /// </summary>
    [Serializable()]
    [XmlRoot(ElementName = "BloodAnalizer_BA400_Results")] public class AnalyzerDriver_Biochemical_BA400_Results : AnalyzerDriver_BaseResults
    {
        /// <summary>
        /// MinValue marks a missing date, yet it still formats to a non-empty string, so a
        /// configured DATETIME rate is always reported.
        /// </summary>
        public DateTime DATETIME = DateTime.MinValue;

        public string BARCODE;
        public string PATIENT;
        public string BARCODE_PATIENT;
        public string ALP_DEA;
        public string ALT_GPT;
        public string AMYLASE_D;
        public string AMYLASE_P;
        public string ASO;
        public string AST_GOT;
        public string BILIRUBIN_T;
        public string CALCIUM_A;
        public string CHOL_HDL_D;
        public string CHOL_LDL_D;
        public string CHOLESTEROL;
        public string CREATININE;
        public string CRP;
        public string GAMMA_GT;
        public string GLUCOSE;
        public string IRON_F;
        public string MAGNESIUM;
        public string PHOSPHORUS;
        public string PROTEIN_T;
        public string RF;
        public string TRIGLYCERIDES;
        public string UREA_BUN_UV;
        public string URIC_ACID;
        
        // Получить результаты исследований в единой модели
        public ExternalDeviceResults GetExternalDeviceResults(AnalyzerDriver_BaseOptions _Options)
        {
            // Проверить тип настроек
            if (_Options.GetType() != typeof(AnalyzerDriver_Biochemical_BA400_Options))
                throw new Exception($"Переданы настройки '{_Options.GetType().Name}' вместо '{typeof(AnalyzerDriver_Biochemical_BA400_Options).Name}'");

            // Преобразовать настройки в конкретный тип
            AnalyzerDriver_Biochemical_BA400_Options Options = (AnalyzerDriver_Biochemical_BA400_Options)_Options;

            // Получить родительский класс
            ExternalDeviceResults ret = new ExternalDeviceResults();

            // Параметр идентификации результата - по нему система определяет в рамках какой заявки следует его обработать
            ret.Identifier = GetRateValue(Options.EDRateId);

            // Текст ответа
            ret.Text = GetRateValue(Options.EDRateTextId);

            // Результаты
            foreach (var deviceRate in Options.DeviceRates)
            {
                // One entry per configured rate, carrying the configured code, the current field
                // value and the internal rate id from the options.
                ExternalDeviceRateResult _ExternalDeviceRateResult = new ExternalDeviceRateResult
                {
                    ExternalDeviceRateCode = deviceRate.ExternalDeviceRateCode,
                    ExternalDeviceRateValue = GetRateValue(deviceRate.ExternalDeviceRateCode),
                    RateId = deviceRate.rateId
                };

                // Unset fields and codes GetRateValue does not know give null or empty and are
                // skipped; a rate configured twice is reported twice.
                if (!string.IsNullOrEmpty(_ExternalDeviceRateResult.ExternalDeviceRateValue))
                {
                    ret.ExternalDeviceRateValues.Add(_ExternalDeviceRateResult);
                }
            }

            // Поправить параметр идентификации заявки
            var _IdentifierDeviceRate = ret.ExternalDeviceRateValues.Find(x => x.ExternalDeviceRateCode == Options.EDRateId);
            // Takes effect only when EDRateId is also listed in DeviceRates and its value was not
            // empty.
            if (_IdentifierDeviceRate != null)
                ret.Identifier = _IdentifierDeviceRate.ExternalDeviceRateValue;

            // Поправить текст заявки
            var _TextDeviceRate = ret.ExternalDeviceRateValues.Find(x => x.ExternalDeviceRateCode == Options.EDRateTextId);
            // Same rule for EDRateTextId and the text.
            if (_TextDeviceRate != null)
                ret.Text = _TextDeviceRate.ExternalDeviceRateValue;

            // Вернуть результат
            return ret;
        }

        /// <summary>
        /// Maps a rate code to the field of the same name using case-sensitive matching. Null or
        /// unknown codes return an empty string, while a known but unset field returns null.
        /// </summary>
        public string GetRateValue(string _RateCode)
        {
            switch (_RateCode)
            {
                case "DATETIME":
                    // Fixed day-month-year pattern; the reported value is this string, not the
                    // DateTime.
                    return DATETIME.ToString("dd.MM.yyyy HH:mm:ss");
                case "BARCODE":
                    return BARCODE;
                case "PATIENT":
                    return PATIENT;
                case "BARCODE_PATIENT":
                    return BARCODE_PATIENT;

                case "ALP_DEA":
                    return ALP_DEA;
                case "ALT_GPT":
                    return ALT_GPT;
                case "AMYLASE_D":
                    return AMYLASE_D;
                case "AMYLASE_P":
                    return AMYLASE_P;
                case "ASO":
                    return ASO;
                case "AST_GOT":
                    return AST_GOT;
                case "BILIRUBIN_T":
                    return BILIRUBIN_T;
                case "CALCIUM_A":
                    return CALCIUM_A;
                case "CHOL_HDL_D":
                    return CHOL_HDL_D;
                case "CHOL_LDL_D":
                    return CHOL_LDL_D;
                case "CHOLESTEROL":
                    return CHOLESTEROL;
                case "CREATININE":
                    return CREATININE;
                case "CRP":
                    return CRP;
                case "GAMMA_GT":
                    return GAMMA_GT;
                case "GLUCOSE":
                    return GLUCOSE;
                case "IRON_F":
                    return IRON_F;
                case "MAGNESIUM":
                    return MAGNESIUM;
                case "PHOSPHORUS":
                    return PHOSPHORUS;
                case "PROTEIN_T":
                    return PROTEIN_T;
                case "RF":
                    return RF;
                case "TRIGLYCERIDES":
                    return TRIGLYCERIDES;
                case "UREA_BUN_UV":
                    return UREA_BUN_UV;
                case "URIC_ACID":
                    return URIC_ACID;
                default:
                    return "";
            };
        }

        /// <summary>
        /// GetBuffer can return more bytes than were written, so the string may carry trailing NUL
        /// characters that Unpack strips.
        /// </summary>
        public string Pack()
        {
            MemoryStream stream = new MemoryStream();

            XmlSerializer x = new XmlSerializer(typeof(AnalyzerDriver_Biochemical_BA400_Results));
            x.Serialize(stream, this);

            stream.Position = 0;
            byte[] bytes = stream.GetBuffer();
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Returns a new object parsed from the string and ignores the current one; any failure,
        /// including a null argument, gives null.
        /// </summary>
        public AnalyzerDriver_BaseResults Unpack(string _SerializedResults)
        {
            try
            {
                string resultString = _SerializedResults;
                // Removes the NUL padding Pack can leave, which the XML parser would reject.
                resultString = resultString.Replace("\0", "");
                XmlSerializer x = new XmlSerializer(typeof(AnalyzerDriver_Biochemical_BA400_Results));
                MemoryStream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(resultString));
                return (AnalyzerDriver_Biochemical_BA400_Results)x.Deserialize(stream);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
