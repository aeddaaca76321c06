/*
 * Holds one parsed analyzer frame as string fields, serializes it to XML, and maps it to
 * ExternalDeviceResults using the configured options. GetRateValue is the single lookup from a
 * rate code to a field, used for the identifier, the text and every configured device rate; the
 * codes are the field names, matching the options' GetRateCodes. Empty values are dropped from the
 * mapped list, so a rate the frame did not contain does not appear.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using SimplexAnalyzersCommon;
using SimplexAnalyzerDriver_Common;

namespace SimplexAnalyzerDriver_Urina_UriLit500
{
    /// <summary>
    /// XmlSerializer writes these public fields as elements under the given root name.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "UrinaAnalizer_UriLit500_Results")]
    public class AnalyzerDriver_Urina_UriLit500_Results : AnalyzerDriver_BaseResults
    {
        #region Public Variables

        public string ParsingTime;

        #endregion Public Variables

        #region Public Properties

        public string Barcode;

        public string ProbeNo;

        /// <summary>
        /// Filled by the driver from the third token of a NO line, with any time lines appended
        /// after a space.
        /// </summary>
        public string Date;

        /// <summary>
        /// Set by the driver to ProbeNo, " - " and Date once a frame is fully parsed.
        /// </summary>
        public string ProbeNo_Date;

        public string LEU;

        public string KET;

        public string NIT;

        public string URO;

        public string BIL;

        public string PRO;

        public string GLU;

        public string SG;

        public string BLD;

        public string pH;

        public string VitC;

        public string CR;

        public string MA;

        public string Ca;

        public string ACR;

        public string Color;

        public string Clarity;

        #endregion Public Properties

        #region Methods

        /// <summary>
        /// Unlike the options' Pack, ToArray copies only the written bytes, so no trailing NUL
        /// characters appear.
        /// </summary>
        public string Pack()
        {
            MemoryStream ms = new MemoryStream();
            XmlSerializer xs = new XmlSerializer(typeof(AnalyzerDriver_Urina_UriLit500_Results));
            xs.Serialize(ms, this);
            ms.Position = 0;
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// Returns null on any failure, including null input.
        /// </summary>
        public AnalyzerDriver_BaseResults Unpack(string _SerializedResults)
        {
            try
            {
                string cleanSerializedResults = _SerializedResults;
                cleanSerializedResults = cleanSerializedResults.Replace("\0", "");

                XmlSerializer xs = new XmlSerializer(typeof(AnalyzerDriver_Urina_UriLit500_Results));
                MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(cleanSerializedResults));
                return (AnalyzerDriver_Urina_UriLit500_Results)xs.Deserialize(ms);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The type check is exact, so a subclass of the options type is also rejected with an
        /// exception; a null argument fails at GetType.
        /// </summary>
        public ExternalDeviceResults GetExternalDeviceResults(AnalyzerDriver_BaseOptions _Options)
        {
            if (_Options.GetType() != typeof(AnalyzerDriver_Urina_UriLit500_Options))
                throw new Exception($"Переданы настройки '{_Options.GetType().Name}' вместо '{typeof(AnalyzerDriver_Urina_UriLit500_Options).Name}'");

            AnalyzerDriver_Urina_UriLit500_Options options = (AnalyzerDriver_Urina_UriLit500_Options)_Options;

            ExternalDeviceResults returnValue = new ExternalDeviceResults();

            returnValue.Identifier = GetRateValue(options.EDRateId);
            returnValue.Text = GetRateValue(options.EDRateTextId);

            // Each configured rate is looked up by its code, and entries whose value is null or
            // empty are left out; for example, with LEU and GLU configured but only GLU read, one
            // entry is added.
            foreach (ExternalDeviceRateBaseModel edRate in options.DeviceRates)
            {

                ExternalDeviceRateResult edRateResult = new ExternalDeviceRateResult()
                {
                    ExternalDeviceRateCode = edRate.ExternalDeviceRateCode,
                    ExternalDeviceRateValue = GetRateValue(edRate.ExternalDeviceRateCode),
                    RateId = edRate.rateId
                };

                if (!string.IsNullOrEmpty(edRateResult.ExternalDeviceRateValue))
                    returnValue.ExternalDeviceRateValues.Add(edRateResult);
            }

            
            // When the identity or text code is also among the configured rates, the matching list
            // entry supplies the value; both paths read the same field through GetRateValue.
            ExternalDeviceRateResult idResult = returnValue.ExternalDeviceRateValues.Find(x => x.ExternalDeviceRateCode == options.EDRateId);
            if (idResult != null)
                    returnValue.Identifier = idResult.ExternalDeviceRateValue;

            idResult = returnValue.ExternalDeviceRateValues.Find(x => x.ExternalDeviceRateCode == options.EDRateTextId);
            if (idResult != null)
                returnValue.Text = idResult.ExternalDeviceRateValue;

            return returnValue;
        }

        /// <summary>
        /// A null or unknown code falls to the default and returns an empty string, while a known
        /// field that the parser never set returns null.
        /// </summary>
        public string GetRateValue(string _RateCode) => _RateCode switch
        {
            nameof(Barcode) => Barcode,
            nameof(ProbeNo) => ProbeNo,
            nameof(Date) => Date,
            nameof(ProbeNo_Date) => ProbeNo_Date,

            nameof(LEU) => LEU,
            nameof(KET) => KET,
            nameof(NIT) => NIT,
            nameof(URO) => URO,
            nameof(BIL) => BIL,
            nameof(PRO) => PRO,
            nameof(GLU) => GLU,
            nameof(SG) => SG,
            nameof(BLD) => BLD,
            nameof(pH) => pH,
            nameof(VitC) => VitC,
            nameof(CR) => CR,
            nameof(MA) => MA,
            nameof(Ca) => Ca,
            nameof(ACR) => ACR,
            nameof(Color) => Color,
            nameof(Clarity) => Clarity,
            _ => ""
        };
        #endregion Methods

    }
}
