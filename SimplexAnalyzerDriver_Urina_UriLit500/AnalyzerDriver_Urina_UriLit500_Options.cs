/*
 * Holds the driver's serial port settings, the rate codes used for a result's identifier and text,
 * the configured list of device rates and the auto-start flag, and converts all of them to and
 * from XML text with XmlSerializer. The driver returns the output of Pack from GetOptions and
 * rebuilds the object with Unpack in SetOptions; Unpack returns null instead of throwing, so
 * callers test its result. GetRateCodes lists the names of the result fields, and
 * GetRateDescription and GetRateMeasure map those same names to Russian display labels and units,
 * so the codes agree with the result class's own lookup.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using SimplexAnalyzerDriver_Common;

namespace SimplexAnalyzerDriver_Urina_UriLit500
{
    /// <summary>
    /// The XmlRoot name fixes the outer element, so stored XML must use it for Unpack to accept it;
    /// the public read-write properties become child elements.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "UrinaAnalizer_UriLit500_Options")]
    public class AnalyzerDriver_Urina_UriLit500_Options : AnalyzerDriver_BaseOptions
    {
        #region Public Properties

        /// <summary>
        /// PortName, BaudRate, Parity, DataBits and StopBits are the values StartRead hands to the
        /// listener.
        /// </summary>
        public string PortName { get; set; }

        public int BaudRate { get; set; }
        public Parity Parity { get; set; }
        public int DataBits { get; set; }
        public StopBits StopBits { get; set; }
        public Handshake Handshake { get; set; }
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }

        /// <summary>
        /// Each holds a rate code, one of the names from GetRateCodes, whose value becomes the
        /// identifier or the text of every mapped result; a missing or unknown code yields an empty
        /// string.
        /// </summary>
        public string EDRateId { get; set; }
        public string EDRateTextId { get; set; }

        /// <summary>
        /// Starts as an empty list so result mapping can iterate it even when the stored XML has no
        /// entries; each entry's code selects a result field, and its rateId is copied to the
        /// output.
        /// </summary>
        public List<ExternalDeviceRateBaseModel> DeviceRates { get; set; } = new List<ExternalDeviceRateBaseModel>();

        /// <summary>
        /// Read by the driver's IsNeedStartImmediatelly, which reports false while no options are
        /// set.
        /// </summary>
        public bool NeedStartImmediatelly { get; set; }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// GetBuffer returns the stream's whole internal array, not just the written bytes, so the
        /// decoded text can end in NUL characters from unused capacity; Unpack removes them before
        /// parsing.
        /// </summary>
        public string Pack()
        {
            MemoryStream ms = new MemoryStream();
            XmlSerializer xs = new XmlSerializer(typeof(AnalyzerDriver_Urina_UriLit500_Options));
            xs.Serialize(ms, this);
            ms.Position = 0;
            return Encoding.UTF8.GetString(ms.GetBuffer());
        }

        /// <summary>
        /// NUL characters are stripped first, so zero-padded text such as Pack's output still
        /// parses. Any failure, including null input or XML with a different root element, gives
        /// null instead of an exception.
        /// </summary>
        public AnalyzerDriver_BaseOptions Unpack(string _SerializedOptions)
        {
            try
            {
                string cleanSerializedOptions = _SerializedOptions;
                cleanSerializedOptions = cleanSerializedOptions.Replace("\0", "");

                XmlSerializer xs = new XmlSerializer(typeof(AnalyzerDriver_Urina_UriLit500_Options));
                MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(cleanSerializedOptions));
                return (AnalyzerDriver_Urina_UriLit500_Options)xs.Deserialize(ms);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Uses nameof on the result fields so each code matches the result class's GetRateValue
        /// switch; callers get the codes in the order listed here.
        /// </summary>
        public string[] GetRateCodes()
        {
            List<string> codes = new List<string>()
            {
                nameof(AnalyzerDriver_Urina_UriLit500_Results.Barcode),
                nameof(AnalyzerDriver_Urina_UriLit500_Results.ProbeNo),
                nameof(AnalyzerDriver_Urina_UriLit500_Results.Date),
                nameof(AnalyzerDriver_Urina_UriLit500_Results.ProbeNo_Date),

                nameof(AnalyzerDriver_Urina_UriLit500_Results.LEU),
                nameof(AnalyzerDriver_Urina_UriLit500_Results.KET),
                nameof(AnalyzerDriver_Urina_UriLit500_Results.NIT),
                nameof(AnalyzerDriver_Urina_UriLit500_Results.URO),
                nameof(AnalyzerDriver_Urina_UriLit500_Results.BIL),
                nameof(AnalyzerDriver_Urina_UriLit500_Results.PRO),
                nameof(AnalyzerDriver_Urina_UriLit500_Results.GLU),
                nameof(AnalyzerDriver_Urina_UriLit500_Results.SG),
                nameof(AnalyzerDriver_Urina_UriLit500_Results.BLD),
                nameof(AnalyzerDriver_Urina_UriLit500_Results.pH),
                nameof(AnalyzerDriver_Urina_UriLit500_Results.VitC),
                nameof(AnalyzerDriver_Urina_UriLit500_Results.CR),
                nameof(AnalyzerDriver_Urina_UriLit500_Results.MA),
                nameof(AnalyzerDriver_Urina_UriLit500_Results.Ca),
                nameof(AnalyzerDriver_Urina_UriLit500_Results.ACR),
                nameof(AnalyzerDriver_Urina_UriLit500_Results.Color),
                nameof(AnalyzerDriver_Urina_UriLit500_Results.Clarity)
            };

            return codes.ToArray();
        }

        /// <summary>
        /// Unknown codes get a fixed fallback text rather than an exception.
        /// </summary>
        public string GetRateDescription(string _RateCode) => _RateCode switch
        {
            nameof(AnalyzerDriver_Urina_UriLit500_Results.Barcode) => "Баркод",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.ProbeNo) => "Номер пробы",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.Date) => "Дата",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.ProbeNo_Date) => "Номер пробы - дата",

            nameof(AnalyzerDriver_Urina_UriLit500_Results.LEU) => "Лейкоциты",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.KET) => "Кетон",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.NIT) => "Нитрит",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.URO) => "Уробилиноген",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.BIL) => "Билирубин",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.PRO) => "Белок",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.GLU) => "Глюкоза",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.SG) => "Плотность",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.BLD) => "Эритроциты",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.pH) => "Показатель кислотности",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.VitC) => "Аскорбиновая кислота",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.CR) => "Креатинин",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.MA) => "Микроальбумин",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.Ca) => "Кальций",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.ACR) => "Соотношение микроальбумина к креатинину",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.Color) => "Цвет",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.Clarity) => "Прозрачность",
            _ => "Описание не задано"
        };

        /// <summary>
        /// Only some test fields plus Color and Clarity have entries, and an empty entry means the
        /// value has no unit; the identity fields and CR, MA, Ca and ACR get the fallback text.
        /// </summary>
        public string GetRateMeasure(string _RateCode) => _RateCode switch
        {
            nameof(AnalyzerDriver_Urina_UriLit500_Results.LEU) => "клеток/мкл",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.KET) => "ммоль/л",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.NIT) => "",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.URO) => "",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.BIL) => "мкмоль/л",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.PRO) => "г/л",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.GLU) => "ммоль/л",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.SG) => "",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.BLD) => "клеток/мкл",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.pH) => "",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.VitC) => "ммоль/л",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.Color) => "",
            nameof(AnalyzerDriver_Urina_UriLit500_Results.Clarity) => "",
            _ => "Единица измерения не задана"
        };
        #endregion Public Methods
        
    }
}
