/*
 * Carries one set of A25 readings as public fields named by rate code and turns them into the
 * shared ExternalDeviceResults using the driver options. GetRateValue maps a code to its field.
 * GetExternalDeviceResults walks the configured DeviceRates and keeps only non-empty values. Pack
 * and Unpack convert the object to and from XML text.
 */
using SimplexAnalyzerDriver_Common;
using SimplexAnalyzersCommon;
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace SimplexAnalyzerDriver_Biochemical_A25;

public class AnalyzerDriver_Biochemical_A25_Results : AnalyzerDriver_BaseResults
{
	/// <summary>
	/// MinValue marks an unset time, but it still formats to a non-empty string in GetRateValue.
	/// </summary>
	public DateTime DATETIME = DateTime.MinValue;

	/// <summary>
	/// Readings are held as strings, with null meaning the reading is absent.
	/// </summary>
	public string PATIENT;

	public string ALT;

	public string AST;

	public string CREATININE;

	public string GLUCOSE;

	public string CHOLESTEROL;

	public string ALP_DEA;

	public string MAGNESIUM;

	public string UREA_UV;

	public string g_GT;

	public string AMYLASE_DIRECT;

	public string CALCIUM_ARSENAZO;

	public string TRIGLYCERIDES;

	public string ASO;

	public string ADA;

	public string BILIRUBIN_TOTAL;

	public string ALP_AMP;

	public string CHOL_HDL_DIRECT;

	public string BILIRUBIN_DIRECT;

	public string CRP;

	public string FERRITIN;

	public string IRON_FERROZINE;

	public string PROTEIN_TOTAL;

	public string CHOL_LDL_DIRECT;

	public string URIC_ACID;

	public string BILI_DIRECT_DPD;

	public string RF;

	public string? HbA1C;

	public string? HbA1C_DIR;

	public string? HbA1C_ENZ;

	public string ALBUMIN;

	public string ALBUMIN_MICROALB;

	public string PHOSPHORUS;

	public ExternalDeviceResults GetExternalDeviceResults(AnalyzerDriver_BaseOptions _Options)
	{
		// Requires an exact type match: any other options type, including a subclass, throws.
		if (_Options.GetType() != typeof(AnalyzerDriver_Biochemical_A25_Options))
		{
			throw new Exception($"Переданы настройки '{_Options.GetType().Name}' вместо '{typeof(AnalyzerDriver_Biochemical_A25_Options).Name}'");
		}
		AnalyzerDriver_Biochemical_A25_Options options = (AnalyzerDriver_Biochemical_A25_Options)_Options;
		ExternalDeviceResults externalDeviceResults = new ExternalDeviceResults();
		// A code that GetRateValue does not know, or a null code, yields an empty string here.
		externalDeviceResults.Identifier = GetRateValue(options.EDRateId);
		externalDeviceResults.Text = GetRateValue(options.EDRateTextId);
		foreach (ExternalDeviceRateBaseModel deviceRate in options.DeviceRates)
		{
			ExternalDeviceRateResult externalDeviceRateResult = new ExternalDeviceRateResult();
			externalDeviceRateResult.ExternalDeviceRateCode = deviceRate.ExternalDeviceRateCode;
			externalDeviceRateResult.ExternalDeviceRateValue = GetRateValue(deviceRate.ExternalDeviceRateCode);
			externalDeviceRateResult.RateId = deviceRate.rateId;
			ExternalDeviceRateResult item = externalDeviceRateResult;
			// Entries whose value is null or empty are left out, so a rate missing from this
			// result set does not appear at all. Duplicate codes in DeviceRates give duplicate
			// entries.
			if (!string.IsNullOrEmpty(item.ExternalDeviceRateValue))
				externalDeviceResults.ExternalDeviceRateValues.Add(item);
		}
		// Identifier and text are taken again from the collected entries when one carries the same
		// code. That value comes from the same GetRateValue lookup, so for a found code it equals
		// the value set above.
		ExternalDeviceRateResult? externalDeviceRateResult2 = externalDeviceResults.ExternalDeviceRateValues.Find((ExternalDeviceRateResult x) => x.ExternalDeviceRateCode == options.EDRateId);
		if (externalDeviceRateResult2 != null)
			externalDeviceResults.Identifier = externalDeviceRateResult2.ExternalDeviceRateValue;

		externalDeviceRateResult2 = externalDeviceResults.ExternalDeviceRateValues.Find((ExternalDeviceRateResult x) => x.ExternalDeviceRateCode == options.EDRateTextId);
		if (externalDeviceRateResult2 != null)
			externalDeviceResults.Text = externalDeviceRateResult2.ExternalDeviceRateValue;
		return externalDeviceResults;
	}

	public string GetRateValue(string _RateCode)
	{
		return _RateCode switch
		{
			"DATETIME" => DATETIME.ToString("dd.MM.yyyy HH:mm:ss"), 
			"PATIENT" => PATIENT, 
			"ALT" => ALT, 
			"AST" => AST, 
			"CREATININE" => CREATININE, 
			"GLUCOSE" => GLUCOSE, 
			"CHOLESTEROL" => CHOLESTEROL, 
			"ALP_DEA" => ALP_DEA, 
			"MAGNESIUM" => MAGNESIUM, 
			"UREA_UV" => UREA_UV, 
			"g_GT" => g_GT, 
			"AMYLASE_DIRECT" => AMYLASE_DIRECT, 
			"CALCIUM_ARSENAZO" => CALCIUM_ARSENAZO, 
			"TRIGLYCERIDES" => TRIGLYCERIDES, 
			"ASO" => ASO, 
			"ADA" => ADA, 
			"BILIRUBIN_TOTAL" => BILIRUBIN_TOTAL, 
			"ALP_AMP" => ALP_AMP, 
			"CHOL_HDL_DIRECT" => CHOL_HDL_DIRECT, 
			"BILIRUBIN_DIRECT" => BILIRUBIN_DIRECT, 
			"CRP" => CRP, 
			"FERRITIN" => FERRITIN, 
			"IRON_FERROZINE" => IRON_FERROZINE, 
			"PROTEIN_TOTAL" => PROTEIN_TOTAL, 
			"CHOL_LDL_DIRECT" => CHOL_LDL_DIRECT, 
			"URIC_ACID" => URIC_ACID, 
			"BILI_DIRECT_DPD" => BILI_DIRECT_DPD, 
			"RF" => RF, 
			"HbA1C" => HbA1C, 
			"HbA1C_DIR" => HbA1C_DIR, 
			"HbA1C_ENZ" => HbA1C_ENZ, 
			"ALBUMIN" => ALBUMIN, 
			"ALBUMIN_MICROALB" => ALBUMIN_MICROALB, 
			"PHOSPHORUS" => PHOSPHORUS, 
			_ => "", 
		};
	}

	public string Pack()
	{
		using MemoryStream memoryStream = new MemoryStream();
		new XmlSerializer(typeof(AnalyzerDriver_Biochemical_A25_Results)).Serialize(memoryStream, this);
		memoryStream.Position = 0L;
		// As in the options Pack, GetBuffer can leave NUL characters at the end of the text, and
		// Unpack strips them.
		return Encoding.UTF8.GetString(memoryStream.GetBuffer());
	}

	public AnalyzerDriver_BaseResults? Unpack(string _SerializedResults)
	{
		try
		{
			string text = _SerializedResults;
			// Returns null on any failure, including null input or XML that does not match this
			// type.
			text = text.Replace("\0", "");
			XmlSerializer xmlSerializer = new XmlSerializer(typeof(AnalyzerDriver_Biochemical_A25_Results));
			MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(text));
			return (AnalyzerDriver_Biochemical_A25_Results?)xmlSerializer.Deserialize(stream);
		}
		catch (Exception)
		{
			return null;
		}
	}
}
