/*
 * Holds the A25 driver settings and converts them to and from XML text for storage. They cover the
 * two exchange folders, the start flag, the mapping from system rate ids to analyzer rate codes,
 * and the codes chosen for a result's identifier and text. GetRateCodes lists the codes a rate can
 * map to, and GetRateDescription and GetRateMeasure give a label and a unit for a code.
 */
using SimplexAnalyzerDriver_Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace SimplexAnalyzerDriver_Biochemical_A25;

[Serializable]
[XmlRoot(ElementName = "BloodAnalizer_A25_Options")]
public class AnalyzerDriver_Biochemical_A25_Options : AnalyzerDriver_BaseOptions
{
	/// <summary>
	/// These defaults stay in place whenever the deserialized XML has no element for the property.
	/// </summary>
	public string FoulderExport { get; set; } = "C:\\Program files\\A25\\Export";


	/// <summary>
	/// RunFeature writes import.txt into this folder.
	/// </summary>
	public string FoulderImport { get; set; } = "C:\\Program files\\A25\\Import";


	public bool NeedStartImmediatelly { get; set; }


	/// <summary>
	/// Each entry pairs a system rateId with an analyzer code. RunFeature uses it to translate
	/// order rates, and the results class uses it to choose which values to report.
	/// </summary>
	public List<ExternalDeviceRateBaseModel> DeviceRates { get; set; } = new List<ExternalDeviceRateBaseModel>();


	/// <summary>
	/// Both hold rate codes: the results class puts the value for EDRateId into the identifier and
	/// the value for EDRateTextId into the text.
	/// </summary>
	public string EDRateId { get; set; }


	public string EDRateTextId { get; set; }

	public string Pack()
	{
		using MemoryStream memoryStream = new MemoryStream();
		new XmlSerializer(typeof(AnalyzerDriver_Biochemical_A25_Options)).Serialize(memoryStream, this);
		memoryStream.Position = 0L;
		// GetBuffer returns the whole backing array, whose unused tail past the written length is
		// zero bytes. The string can therefore end in NUL characters, which Unpack removes.
		return Encoding.UTF8.GetString(memoryStream.GetBuffer());
	}

	public AnalyzerDriver_BaseOptions? Unpack(string _SerializedOptions)
	{
		try
		{
			string text = _SerializedOptions;
			// Any failure, including null input or malformed XML, makes the method return null
			// instead of throwing.
			text = text.Replace("\0", "");
			XmlSerializer xmlSerializer = new XmlSerializer(typeof(AnalyzerDriver_Biochemical_A25_Options));
			MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(text));
			return (AnalyzerDriver_Biochemical_A25_Options?)xmlSerializer.Deserialize(stream);
		}
		catch (Exception)
		{
			return null;
		}
	}

	public string[] GetRateCodes()
	{
		// The codes match the field names of the results class and the cases of its GetRateValue.
		List<string> list = new List<string>
		{
			"DATETIME",
			"PATIENT",
			"ALT",
			"AST",
			"CREATININE",
			"GLUCOSE",
			"CHOLESTEROL",
			"ALP_DEA",
			"MAGNESIUM",
			"UREA_UV",
			"g_GT",
			"AMYLASE_DIRECT",
			"CALCIUM_ARSENAZO",
			"TRIGLYCERIDES",
			"ASO",
			"ADA",
			"BILIRUBIN_TOTAL",
			"ALP_AMP",
			"CHOL_HDL_DIRECT",
			"BILIRUBIN_DIRECT",
			"CRP",
			"FERRITIN",
			"IRON_FERROZINE",
			"PROTEIN_TOTAL",
			"CHOL_LDL_DIRECT",
			"URIC_ACID",
			"BILI_DIRECT_DPD",
			"RF",
			"HbA1C",
			"HbA1C_DIR",
			"HbA1C_ENZ",
			"ALBUMIN",
			"ALBUMIN_MICROALB",
			"PHOSPHORUS"
		};
		return list.ToArray();
	}

	public string GetRateDescription(string _RateCode)
	{
		// Unknown codes get a fixed placeholder text rather than an empty string.
		return _RateCode switch
		{
			"DATETIME" => "дата и время проведения анализа", 
			"PATIENT" => "информация о пациенте", 
			"ALT" => "аланин-аминотрансфераза", 
			"AST" => "аспартат-аминотрансфераза", 
			"CREATININE" => "креатинин", 
			"GLUCOSE" => "глюкоза", 
			"CHOLESTEROL" => "холестерин", 
			"ALP_DEA" => "щелочная фосфатаза", 
			"MAGNESIUM" => "магний", 
			"UREA_UV" => "мочевина", 
			"g_GT" => "гамма-глютамилтрансфераза", 
			"AMYLASE_DIRECT" => "альфа амилаза прямая", 
			"CALCIUM_ARSENAZO" => "кальций ионизированный", 
			"TRIGLYCERIDES" => "триглицериды", 
			"ASO" => "антистрептолизин", 
			"ADA" => "аденозиндезаминаза", 
			"BILIRUBIN_TOTAL" => "билирубин общий", 
			"ALP_AMP" => "щелочная фосфотаза", 
			"CHOL_HDL_DIRECT" => "липопротеины высокой плотности", 
			"BILIRUBIN_DIRECT" => "билирубин прямой", 
			"CRP" => "C-реактивный белок", 
			"FERRITIN" => "ферритин", 
			"IRON_FERROZINE" => "железо сывороточное", 
			"PROTEIN_TOTAL" => "белок общий", 
			"CHOL_LDL_DIRECT" => "липопротеины низкой плотности", 
			"URIC_ACID" => "мочевая кислота", 
			"BILI_DIRECT_DPD" => "билирубин связанный", 
			"RF" => "ревматоидный фактор", 
			"HbA1C" => "Гликозилированный гемоглобин", 
			"HbA1C_DIR" => "Гликозилированный гемоглобин", 
			"HbA1C_ENZ" => "Гликозилированный гемоглобин", 
			"ALBUMIN" => "Альбумин", 
			"ALBUMIN_MICROALB" => "Альбумин", 
			"PHOSPHORUS" => "Фосфор", 
			_ => "Описание не задано", 
		};
	}

	/// <summary>
	/// Keys are the codes of GetRateCodes; a code without a unit here falls through to the
	/// default text.
	/// </summary>
	public string GetRateMeasure(string _RateCode)
	{
		// ASO and RF return an empty unit, while a code such as CREATININE gets the default text.
		// AMYLASE_P has a unit although it is not in GetRateCodes.
		return _RateCode switch
		{
			"ALP_DEA" => "Ед/л", 
			"ALT" => "Ед/л", 
			"AMYLASE_DIRECT" => "Ед/л", 
			"AMYLASE_P" => "Ед/л", 
			"ASO" => "", 
			"AST" => "Ед/л", 
			"BILIRUBIN_TOTAL" => "мкмоль/л", 
			"CALCIUM_ARSENAZO" => "ммоль/л", 
			"CHOL_HDL_DIRECT" => "ммоль/л", 
			"CHOL_LDL_DIRECT" => "ммоль/л", 
			"CHOLESTEROL" => "ммоль/л", 
			"CRP" => "мг/л", 
			"g_GT" => "Ед/л", 
			"GLUCOSE" => "ммоль/л", 
			"IRON_FERROZINE" => "мкмоль/л", 
			"MAGNESIUM" => "ммоль/л", 
			"PHOSPHORUS" => "ммоль/л", 
			"PROTEIN_TOTAL" => "г/л", 
			"RF" => "", 
			"TRIGLYCERIDES" => "ммоль/л", 
			"UREA_UV" => "ммоль/л", 
			"URIC_ACID" => "мкмоль/л", 
			_ => "Единица измерения не задана", 
		};
	}
}
