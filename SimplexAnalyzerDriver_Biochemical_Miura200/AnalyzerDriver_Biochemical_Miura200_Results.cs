/*
 * Carries one set of Miura 200 results, one public field per rate code, and converts it to XML
 * text and back with Pack and Unpack in the same way as the options class.
 * GetExternalDeviceResults turns it into the common ExternalDeviceResults form: GetRateValue maps
 * a rate code string to the matching field, the options pick which codes become identifier and
 * text, and only rates listed in DeviceRates with a non-empty value are added. Field names and
 * codes must keep the same spelling, since the mapping is a switch on the code string.
 */
using SimplexAnalyzerDriver_Common;
using SimplexAnalyzersCommon;
using System.Text;
using System.Xml.Serialization;

namespace SimplexAnalyzerDriver_Biochemical_Miura200
{
    /// <summary>
    /// As with the options, the XML root name is fixed, so results packed here must keep it to be
    /// read back by Unpack.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "BloodAnalizer_Miura200_Results")]
    public class AnalyzerDriver_Biochemical_Miura200_Results : AnalyzerDriver_BaseResults
    {
        /// <summary>
        /// Each public field is written by XmlSerializer under its own name; all start null except
        /// DATETIME, which starts at MinValue and so always formats to a non-empty date.
        /// </summary>
        public DateTime DATETIME = DateTime.MinValue;
public string? BARCODE = null;
public string? PATIENT = null;
public string? ALBUMIN_BCG = null;
public string? ALT_GPT_SL = null;
public string? AMYLASE = null;
public string? AST_GPT_SL = null;
public string? URIC_ACID = null;
public string? DIRECT_BILIRUBIN = null;
public string? TOTAL_BILIRUBIN = null;
public string? CALCIUM_ARSENAZO = null;
public string? CHLORIDE = null;
public string? CHOLESTEROL_PAP = null;
public string? CK_NAC_SL = null;
public string? CK_MB_SL = null;
public string? CREATININE = null;
public string? GAMMA_GT_SL = null;
public string? GLUCOSE_PAP = null;
public string? HDL_CHOLESTEROL = null;
public string? LDL_CHOLESTEROL = null;
public string? LDH_P_SL = null;
public string? MAGNESIUM = null;
public string? ALP_DEA_SL = null;
public string? PHOSPHORUS_UV = null;
public string? TOTAL_PROTEIN = null;
public string? TRIGLYCERIDES = null;
public string? UREA_UV_SL = null;
public string? IRON = null;
public string? IRON_TIBC = null;
public string? CHOLINESTERASE = null;
public string? LIPASE = null;
public string? MULTICALIBRATOR = null;
public string? NORMAL_CONTROL_SERUM = null;
public string? PATHOLOGICAL_CONTROL_SERUM = null;
public string? TRANSFERRIN = null;
public string? CRP = null;
public string? ALBUMIN = null;
public string? COMPLEMENT_C3 = null;
public string? COMPLEMENT_C4 = null;
public string? CERULOPLASMIN = null;
public string? HAPTOGLOBIN = null;
public string? PREALBUMIN = null;
public string? APOLIPO_PROTEIN_A1 = null;
public string? APOLIPO_PROTEIN_B = null;
public string? PHEUMATOID_FACTOR = null;
public string? LgA_KIT = null;
public string? LgG_KIT = null;
public string? LgM_KIT = null;
public string? KAPPA_LIGHT_CHAIN = null;
public string? LAMBDA_LIGHT_CHAIN = null;
public string? MICRALBUMIN = null;
public string? ALFA_1_ACID_GLYCOPROTEIN = null;
public string? ALFA_1_ANTITRYOSIN = null;
public string? ALFA_2_MICRALBUMIN = null;
public string? FIBRINOGEN = null;
public string? C1_ESTERASE_INHIBITOR = null;
public string? ANTITHROMBIN_III = null;
public string? FERRITIN = null;
public string? LIPOPROTEIN_A = null;
public string? BETA_2_MICROALBUMIN = null;
public string? ANTI_STREPTOLYSIN_O = null;
public string? HBA1C = null;

        public string Pack()
        {
            MemoryStream memStream = new MemoryStream();
            XmlSerializer x = new XmlSerializer(typeof(AnalyzerDriver_Biochemical_Miura200_Results));
            x.Serialize(memStream, this);
            memStream.Position = 0;
            // As in the options class, GetBuffer can leave '\0' padding after the XML, which
            // Unpack strips.
            return Encoding.UTF8.GetString(memStream.GetBuffer());
        }

        public AnalyzerDriver_BaseResults? Unpack(string _SerializedResults)
        {
            try
            {
                // Removes padding left by Pack; any failure, including a null argument, returns
                // null.
                _SerializedResults = _SerializedResults.Replace("\0", "");
                XmlSerializer x = new XmlSerializer(typeof(AnalyzerDriver_Biochemical_Miura200_Results));
                MemoryStream memStream = new MemoryStream(Encoding.UTF8.GetBytes(_SerializedResults));
                AnalyzerDriver_Biochemical_Miura200_Results? result = x.Deserialize(memStream) as AnalyzerDriver_Biochemical_Miura200_Results;
                return result;
            }
            catch
            {
                return null;
            }
        }

        //===============================================================
        //Получение результатов
        public ExternalDeviceResults GetExternalDeviceResults(AnalyzerDriver_BaseOptions _Options)
        {
            // An exact type match is required, so a subclass of the Miura options is rejected as
            // well as other drivers' options.
            if (_Options.GetType() != typeof(AnalyzerDriver_Biochemical_Miura200_Options))
            {
                throw new Exception($"Переданы настройки '{_Options.GetType().Name}' вместо '{typeof(AnalyzerDriver_Biochemical_Miura200_Options).Name}'");
            }

            AnalyzerDriver_Biochemical_Miura200_Options options = (AnalyzerDriver_Biochemical_Miura200_Options)_Options;

            ExternalDeviceResults externalDeviceResults = new ExternalDeviceResults();
            // Identifier and text are filled even if their codes are not in DeviceRates; a null
            // EDRateId or EDRateTextId matches no case in GetRateValue and gives an empty string,
            // not an exception.
            externalDeviceResults.Identifier = GetRateValue(options.EDRateId!);
            externalDeviceResults.Text = GetRateValue(options.EDRateTextId!);

            // Only rates listed in the options are reported, each tagged with its rateId; null
            // values (unset fields) and empty ones (unknown codes) are skipped. E.g. with
            // GLUCOSE_PAP holding "5.4" and CRP still null, both listed, only the GLUCOSE_PAP
            // entry is added.
            foreach (ExternalDeviceRateBaseModel externalDeviceRate in options.DeviceRates)
            {
                ExternalDeviceRateResult externalDeviceRateResult = new ExternalDeviceRateResult()
                {
                    ExternalDeviceRateCode = externalDeviceRate.ExternalDeviceRateCode,
                    ExternalDeviceRateValue = GetRateValue(externalDeviceRate.ExternalDeviceRateCode),
                    RateId = externalDeviceRate.rateId,
                };

                if (!string.IsNullOrEmpty(externalDeviceRateResult.ExternalDeviceRateValue))
                {
                    externalDeviceResults.ExternalDeviceRateValues.Add(externalDeviceRateResult);
                }
            }
            ExternalDeviceRateResult? edr;
            // If the identifier code is among the added rates, the identifier takes that entry's
            // value, otherwise the value set above stays; with duplicate codes in DeviceRates the
            // first added entry is used.
            edr = externalDeviceResults.ExternalDeviceRateValues.Find(x => x.ExternalDeviceRateCode == options.EDRateId!);
            if (edr != null)
            {
                externalDeviceResults.Identifier = edr.ExternalDeviceRateValue;
            }

            // The same lookup for the text code.
            edr = externalDeviceResults.ExternalDeviceRateValues.Find(x => x.ExternalDeviceRateCode == options.EDRateTextId!);
            if (edr != null)
            {
                externalDeviceResults.Text = edr.ExternalDeviceRateValue;
            }
            return externalDeviceResults;
        }

        /// <summary>
        /// Returns null for a known code whose field is unset and an empty string for an unknown
        /// code; GetExternalDeviceResults treats both as no value.
        /// </summary>
        public string? GetRateValue(string _RateCode)
        {
            switch (_RateCode)
            {
                // The date is formatted day first, so an unset DATETIME still yields a date of
                // 01.01.0001 and is never skipped as empty.
                case "DATETIME": return DATETIME.ToString("dd.MM.yyyy HH:mm:ss");
case "BARCODE": return BARCODE;
case "PATIENT": return PATIENT;
case "ALBUMIN_BCG": return ALBUMIN_BCG;
case "ALT_GPT_SL": return ALT_GPT_SL;
case "AMYLASE": return AMYLASE;
case "AST_GPT_SL": return AST_GPT_SL;
case "URIC_ACID": return URIC_ACID;
case "DIRECT_BILIRUBIN": return DIRECT_BILIRUBIN;
case "TOTAL_BILIRUBIN": return TOTAL_BILIRUBIN;
case "CALCIUM_ARSENAZO": return CALCIUM_ARSENAZO;
case "CHLORIDE": return CHLORIDE;
case "CHOLESTEROL_PAP": return CHOLESTEROL_PAP;
case "CK_NAC_SL": return CK_NAC_SL;
case "CK_MB_SL": return CK_MB_SL;
case "CREATININE": return CREATININE;
case "GAMMA_GT_SL": return GAMMA_GT_SL;
case "GLUCOSE_PAP": return GLUCOSE_PAP;
case "HDL_CHOLESTEROL": return HDL_CHOLESTEROL;
case "LDL_CHOLESTEROL": return LDL_CHOLESTEROL;
case "LDH_P_SL": return LDH_P_SL;
case "MAGNESIUM": return MAGNESIUM;
case "ALP_DEA_SL": return ALP_DEA_SL;
case "PHOSPHORUS_UV": return PHOSPHORUS_UV;
case "TOTAL_PROTEIN": return TOTAL_PROTEIN;
case "TRIGLYCERIDES": return TRIGLYCERIDES;
case "UREA_UV_SL": return UREA_UV_SL;
case "IRON": return IRON;
case "IRON_TIBC": return IRON_TIBC;
case "CHOLINESTERASE": return CHOLINESTERASE;
case "LIPASE": return LIPASE;
case "MULTICALIBRATOR": return MULTICALIBRATOR;
case "NORMAL_CONTROL_SERUM": return NORMAL_CONTROL_SERUM;
case "PATHOLOGICAL_CONTROL_SERUM": return PATHOLOGICAL_CONTROL_SERUM;
case "TRANSFERRIN": return TRANSFERRIN;
case "CRP": return CRP;
case "ALBUMIN": return ALBUMIN;
case "COMPLEMENT_C3": return COMPLEMENT_C3;
case "COMPLEMENT_C4": return COMPLEMENT_C4;
case "CERULOPLASMIN": return CERULOPLASMIN;
case "HAPTOGLOBIN": return HAPTOGLOBIN;
case "PREALBUMIN": return PREALBUMIN;
case "APOLIPO_PROTEIN_A1": return APOLIPO_PROTEIN_A1;
case "APOLIPO_PROTEIN_B": return APOLIPO_PROTEIN_B;
case "PHEUMATOID_FACTOR": return PHEUMATOID_FACTOR;
case "LgA_KIT": return LgA_KIT;
case "LgG_KIT": return LgG_KIT;
case "LgM_KIT": return LgM_KIT;
case "KAPPA_LIGHT_CHAIN": return KAPPA_LIGHT_CHAIN;
case "LAMBDA_LIGHT_CHAIN": return LAMBDA_LIGHT_CHAIN;
case "MICRALBUMIN": return MICRALBUMIN;
case "ALFA_1_ACID_GLYCOPROTEIN": return ALFA_1_ACID_GLYCOPROTEIN;
case "ALFA_1_ANTITRYOSIN": return ALFA_1_ANTITRYOSIN;
case "ALFA_2_MICRALBUMIN": return ALFA_2_MICRALBUMIN;
case "FIBRINOGEN": return FIBRINOGEN;
case "C1_ESTERASE_INHIBITOR": return C1_ESTERASE_INHIBITOR;
case "ANTITHROMBIN_III": return ANTITHROMBIN_III;
case "FERRITIN": return FERRITIN;
case "LIPOPROTEIN_A": return LIPOPROTEIN_A;
case "BETA_2_MICROALBUMIN": return BETA_2_MICROALBUMIN;
case "ANTI_STREPTOLYSIN_O": return ANTI_STREPTOLYSIN_O;
case "HBA1C": return HBA1C;
                default: return "";
            }
        }
    }
}
