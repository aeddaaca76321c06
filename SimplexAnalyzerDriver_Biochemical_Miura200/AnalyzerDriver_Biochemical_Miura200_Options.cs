/*
 * Holds the Miura 200 driver settings and converts them to and from XML text: Pack serializes the
 * whole object, and Unpack parses such text back, returning null on any failure. The driver keeps
 * what Unpack returns and hands the packed text back through GetOptions. The class also lists the
 * rate codes the device results can carry, with descriptions for part of them; DeviceRates chooses
 * which codes are copied into results, and EDRateId and EDRateTextId choose the codes used as
 * identifier and text.
 */
using SimplexAnalyzerDriver_Common;
using System.Text;
using System.Xml.Serialization;

namespace SimplexAnalyzerDriver_Biochemical_Miura200
{
    /// <summary>
    /// The XML root element name is fixed here, so stored option text must use it or Unpack returns
    /// null.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "BloodAnalizer_Miura200_Options")]
    public class AnalyzerDriver_Biochemical_Miura200_Options : AnalyzerDriver_BaseOptions
    {
        public bool SaveAllMessages { get; set; }
        public string? EDRateId { get; set; }
        public string? EDRateTextId { get; set; }
        public bool NeedStartImmediatelly { get; set; } = false;
        /// <summary>
        /// These defaults apply when the XML lacks the elements, since XmlSerializer keeps the
        /// values set at construction.
        /// </summary>
        public string IpAddress { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 4001;

        public string Pack()
        {
            MemoryStream memStream = new MemoryStream();
            XmlSerializer x = new XmlSerializer(typeof(AnalyzerDriver_Biochemical_Miura200_Options));
            x.Serialize(memStream, this);
            memStream.Position = 0;
            // GetBuffer returns the whole backing array, including unused capacity past the
            // written length, so the text may end with '\0' characters; Unpack removes them before
            // parsing.
            return Encoding.UTF8.GetString(memStream.GetBuffer());
        }

        public AnalyzerDriver_BaseOptions? Unpack(string _SerializedOptions)
        {
            try
            {
                // Strips the '\0' padding that Pack can leave, which the XML reader would not
                // accept after the root element.
                _SerializedOptions = _SerializedOptions.Replace("\0", "");
                XmlSerializer x = new XmlSerializer(typeof(AnalyzerDriver_Biochemical_Miura200_Options));
                MemoryStream memStream = new MemoryStream(Encoding.UTF8.GetBytes(_SerializedOptions));
                AnalyzerDriver_Biochemical_Miura200_Options? result = x.Deserialize(memStream) as AnalyzerDriver_Biochemical_Miura200_Options;
                return result;
            }
            catch
            {
                // Any parse error, wrong root or null input ends here as null, and the cause is
                // not kept.
                return null;
            }
        }

        //===============================================================
        //Коды передаваемых тестов
        public List<ExternalDeviceRateBaseModel> DeviceRates { get; set; } = new List<ExternalDeviceRateBaseModel>();

        //Ассоциации
        public List<RateDeviceResultAssociation> DeviceRatesCodes { get; set; } = new List<RateDeviceResultAssociation>();
        /// <summary>
        /// Each code matches a field name of the results class and a case in its GetRateValue; a
        /// new array is built on each call.
        /// </summary>
        public string[] GetRateCodes()
        {
            return new List<string>
            {"DATETIME",
"BARCODE",
"PATIENT",
"ALBUMIN_BCG",
"ALT_GPT_SL",
"AMYLASE",
"AST_GPT_SL",
"URIC_ACID",
"DIRECT_BILIRUBIN",
"TOTAL_BILIRUBIN",
"CALCIUM_ARSENAZO",
"CHLORIDE",
"CHOLESTEROL_PAP",
"CK_NAC_SL",
"CK_MB_SL",
"CREATININE",
"GAMMA_GT_SL",
"GLUCOSE_PAP",
"HDL_CHOLESTEROL",
"LDL_CHOLESTEROL",
"LDH_P_SL",
"MAGNESIUM",
"ALP_DEA_SL",
"PHOSPHORUS_UV",
"TOTAL_PROTEIN",
"TRIGLYCERIDES",
"UREA_UV_SL",
"IRON",
"IRON_TIBC",
"CHOLINESTERASE",
"LIPASE",
"MULTICALIBRATOR",
"NORMAL_CONTROL_SERUM",
"PATHOLOGICAL_CONTROL_SERUM",
"TRANSFERRIN",
"CRP",
"ALBUMIN",
"COMPLEMENT_C3",
"COMPLEMENT_C4",
"CERULOPLASMIN",
"HAPTOGLOBIN",
"PREALBUMIN",
"APOLIPO_PROTEIN_A1",
"APOLIPO_PROTEIN_B",
"PHEUMATOID_FACTOR",
"LgA_KIT",
"LgG_KIT",
"LgM_KIT",
"KAPPA_LIGHT_CHAIN",
"LAMBDA_LIGHT_CHAIN",
"MICRALBUMIN",
"ALFA_1_ACID_GLYCOPROTEIN",
"ALFA_1_ANTITRYOSIN",
"ALFA_2_MICRALBUMIN",
"FIBRINOGEN",
"C1_ESTERASE_INHIBITOR",
"ANTITHROMBIN_III",
"FERRITIN",
"LIPOPROTEIN_A",
"BETA_2_MICROALBUMIN",
"ANTI_STREPTOLYSIN_O",
"HBA1C"
            }.ToArray();
        }

        /// <summary>
        /// Only part of the codes have a description; any other string, including unknown codes,
        /// gets the default text.
        /// </summary>
        public string GetRateDescription(string _RateCode)
        {
            switch (_RateCode)
            {
                case "DATETIME": return "дата и время проведения анализа";
case "BARCODE": return "код контейнера";
case "PATIENT": return "информация о пациенте";
case "IRON": return "железо в сыворотке крови";
case "TOTAL_BILIRUBIN": return "билирубин (общий)";
case "ALBUMIN": return "альбумин";
case "MICRALBUMIN": return "микроальбумин";
case "ALT_GPT_SL": return "АЛТ";
case "AST_GPT_SL": return "АСТ";
case "GLUCOSE_PAP": return "глюкоза";
case "AMYLASE": return "амилаза";
case "UREA_UV_SL": return "мочевина в сыворотке крови";
case "URIC_ACID": return "мочевая кислота в сыворотке крови";
case "TOTAL_PROTEIN": return "белок (общий)";
case "GAMMA_GT_SL": return "ГГТ";
case "CALCIUM_ARSENAZO": return "кальций (общий)";
case "CREATININE": return "креатинин";
case "LDH_P_SL": return "ЛДГ";
case "MAGNESIUM": return "магний";
case "CRP": return "С-РБ";
case "TRIGLYCERIDES": return "триглицериды";
case "PHOSPHORUS_UV": return "фосфор";
case "CHOLESTEROL_PAP": return "холестерин";
case "ALP_DEA_SL": return "ЩВ";
case "HDL_CHOLESTEROL": return "ЛПВП холетерин высокой плотности";
case "LDL_CHOLESTEROL": return "ЛПНП холетерин низкой плотности";
case "CHLORIDE": return "хлориды";
 default: return "Описание не задано";
            }
        }

        /// <summary>
        /// No code has a unit, so every input returns the default text.
        /// </summary>
        public string GetRateMeasure(string _RateCode)
        {
            switch (_RateCode)
            {

                default: return "Единица измерения не задана";
            }
        }

        /// <summary>
        /// Serialized as items of DeviceRatesCodes; its string properties start empty rather than
        /// null.
        /// </summary>
        public class RateDeviceResultAssociation
        {
            public int RateId { get; set; }
            public string RateDeviceCode { get; set; } = string.Empty;
            public string RateResultCode { get; set; } = string.Empty;
        }



    }
}
