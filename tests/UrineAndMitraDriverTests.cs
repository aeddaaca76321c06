/*
 * Tests four analyzer drivers the way the connector drives them. The three urine drivers get
 * options built around a fresh pty path, and ReadOverSerialLine starts each driver, writes a
 * printed report framed by STX and ETX to the device end and returns the first result raised. The
 * Mitra driver has no port in its options, so its results are pushed through RunFeature. The last
 * test checks that drivers refuse options of another driver, a missing serial device and a feature
 * input of the wrong type.
 */
using SimplexAnalyzerDriver_Mitra;
using SimplexAnalyzerDriver_Urina_CL500;
using SimplexAnalyzerDriver_Urina_UriLit500;
using SimplexAnalyzerDriver_Urina_URiSCAN_PRO;
using SimplexAnalyzersCommon;
using static Support;

public class UrineAndMitraDriverTests
{
    /// <summary>
    /// Shared by the three serial option builders and placed right after PortName.
    /// </summary>
    const string SerialSettings = "<BaudRate>9600</BaudRate><Parity>None</Parity><DataBits>8</DataBits><StopBits>One</StopBits>";

    /// <summary>
    /// Only GLU and pH have rate ids, so the report's PRO and LEU lines must not appear among the
    /// result's rate values.
    /// </summary>
    static string CL500Options(string _Port) =>
        "<UrinaAnalizer_CL500_Options>" + DeviceRates((101, "GLU"), (102, "pH")) + $"<PortName>{_Port}</PortName>{SerialSettings}"
        + "<EDRateId>ID</EDRateId><EDRateTextId>ID_Date</EDRateTextId></UrinaAnalizer_CL500_Options>";

    /// <summary>
    /// LEU and GLU get rates here, while the report's pH line has none and is expected to be left
    /// out.
    /// </summary>
    static string UriLitOptions(string _Port) =>
        $"<UrinaAnalizer_UriLit500_Options><PortName>{_Port}</PortName>{SerialSettings}<EDRateId>Barcode</EDRateId><EDRateTextId>ProbeNo_Date</EDRateTextId>"
        + DeviceRates((201, "LEU"), (202, "GLU")) + "</UrinaAnalizer_UriLit500_Options>";

    static string URiSCANOptions(string _Port) =>
        "<UrinaAnalizer_URiSCAN_PRO_Options>" + DeviceRates((301, "GLU"), (302, "PRO")) + $"<PortName>{_Port}</PortName>{SerialSettings}"
        + "<EDRateId>ID_NO</EDRateId><EDRateTextId>Date</EDRateTextId></UrinaAnalizer_URiSCAN_PRO_Options>";

    /// <summary>
    /// DeviceSysName MITRA_LAB1 is the name later compared by CheckEqualDeviceNameFromOptions;
    /// EDRateId and EDRateTextId name the keys that carry the identifier and text.
    /// </summary>
    const string MitraOptions = "<BloodAnalizerMitraOptions>" + "<DeviceRates><ExternalDeviceRateBaseModel><rateId>11</rateId><ExternalDeviceRateCode>HGB</ExternalDeviceRateCode></ExternalDeviceRateBaseModel>"
        + "<ExternalDeviceRateBaseModel><rateId>12</rateId><ExternalDeviceRateCode>WBC</ExternalDeviceRateCode></ExternalDeviceRateBaseModel></DeviceRates>"
        + "<DriverSysName>Mitra</DriverSysName><DeviceSysName>MITRA_LAB1</DeviceSysName><DeviceName>Mitra lab 1</DeviceName><EDRateId>SampleId</EDRateId><EDRateTextId>SampleText</EDRateTextId></BloodAnalizerMitraOptions>";

    [Fact]
    public void CL500_ReadsPrintedReport()
    {
        var result = ReadOverSerialLine(new AnalyzerDriver_Urina_CL500(), CL500Options, $"{STX}\r\nNO.000123 2024-01-15\r\n10:15:30\r\nGLU   +1  5.5 mmol/L\r\nPRO   -   0 g/L\r\npH        6.0\r\nLEU   +2  125 CELL/uL\r\n{ETX}");
        // The test expects the NO.000123 field without its leading zeros.
        Assert.Equal("123", result.Identifier);
        Assert.Equal("123 - 2024-01-15 10:15:30", result.Text);
        AssertRates(result, ("GLU", "5.5", 101), ("pH", "6.0", 102));
    }

    [Fact]
    public void UriLit500_ReadsPrintedReport()
    {
        var result = ReadOverSerialLine(new AnalyzerDriver_Urina_UriLit500(), UriLitOptions, $"{STX}\r\nNO.0005 2024-01-15\r\n10:15:30\r\nID:000123\r\nLEU  +1  25 CELL/uL\r\nGLU  +1  5.5 mmol/L\r\npH       6.5\r\n{ETX}");
        Assert.Equal("123", result.Identifier);
        // The text takes the probe number from the NO. line (0005 becomes 5), while the identifier
        // comes from the ID line.
        Assert.Equal("5 - 2024-01-15 10:15:30", result.Text);
        AssertRates(result, ("LEU", "25", 201), ("GLU", "5.5", 202));
    }

    [Fact]
    public void URiSCAN_PRO_ReadsPrintedReport()
    {
        var result = ReadOverSerialLine(new AnalyzerDriver_Urina_URiSCAN_PRO(), URiSCANOptions, $"{STX}\r\nDate : 2024-01-15 10:15:30\r\nID_NO: 000123\r\nName : IVANOV\r\nGLU  ++  5.5 mmol/L\r\nPRO  -  Neg\r\np.H      6.0\r\nS.G      1.015\r\n{ETX}");
        // Unlike the other two drivers, this one is expected to keep the leading zeros of ID_NO.
        Assert.Equal("000123", result.Identifier);
        Assert.Equal("2024-01-15 10:15:30", result.Text);
        // A non-numeric value such as Neg is expected as is; the p.H and S.G lines have no rate
        // and are left out.
        AssertRates(result, ("GLU", "5.5", 301), ("PRO", "Neg", 302));
    }

    [Fact]
    public void Mitra_SavesExternalResultsChecksNameAndLooksUpContainer()
    {
        var driver = new AnalyzerDriver_Mitra();
        // Answers any barcode with a container carrying that same number, so the lookup test can
        // check that the barcode comes back.
        driver.OrderContainerRequestEvent += (string _Number, out OrderContainerInfo _Info, out string _Error) =>
        {
            _Info = new OrderContainerInfo { OrderConNum = _Number, PatientSName = "Ivanov" };
            _Error = null;
            return true;
        };
        var results = Start(driver, MitraOptions);
        Assert.Equal(AnalyzerState.Started, driver.GetState());

        var mitraResults = new AnalyzerDriver_Mitra_Results();
        // SampleId and SampleText match the EDRateId and EDRateTextId keys in the options; HGB and
        // WBC match the rate codes 11 and 12.
        foreach (var (key, value) in new[] { ("SampleId", "000777"), ("SampleText", "000777 2024-01-15"), ("HGB", "135"), ("WBC", "6.4") })
            mitraResults.Values.Add(new ExternalDeviceComboBoxModel { Key = key, Value = value });
        Assert.True(driver.RunFeature(AnalyzerDriverFeature.SaveResultsByExternalCommand, mitraResults, out _));
        var result = results.Next();
        Assert.Equal("000777", result.Identifier);
        Assert.Equal("000777 2024-01-15", result.Text);
        AssertRates(result, ("HGB", "135", 11), ("WBC", "6.4", 12));

        // The return value only says that the feature ran; the comparison itself comes back in the
        // out value.
        Assert.True(driver.RunFeature(AnalyzerDriverFeature.CheckEqualDeviceNameFromOptions, "MITRA_LAB1", out object? same));
        Assert.Equal(true, same);
        Assert.True(driver.RunFeature(AnalyzerDriverFeature.CheckEqualDeviceNameFromOptions, "OTHER", out object? other));
        Assert.Equal(false, other);

        Assert.True(driver.IsAllowFeature(AnalyzerDriverFeature.GetOrderContainerInfoByBarcodeOverDriver));
        Assert.True(driver.RunFeature(AnalyzerDriverFeature.GetOrderContainerInfoByBarcodeOverDriver, "12345", out object? container));
        Assert.Equal("12345", ((OrderContainerInfo)container!).OrderConNum);
        driver.StopRead();
    }

    [Fact]
    public void Drivers_RefuseForeignOptionsMissingSerialDeviceAndWrongFeatureInput()
    {
        // The CL500 driver is handed options under the UriLit root element, and SetOptions is
        // expected to refuse them.
        Assert.False(new AnalyzerDriver_Urina_CL500().SetOptions(1, "CL500", UriLitOptions("/tmp/x")));
        Assert.False(new AnalyzerDriver_Mitra().SetOptions(1, "Mitra", "not xml"));

        var cl500 = new AnalyzerDriver_Urina_CL500();
        // Setting options and Init succeed with a path that does not exist; the missing device
        // shows up only when StartRead opens the port.
        Assert.True(cl500.SetOptions(1, "CL500", CL500Options("/tmp/no-such-tty")) && cl500.Init());
        Assert.False(cl500.StartRead());
        Assert.StartsWith("Ошибка открытия COM порта", cl500.GetLastException().Message);

        var mitra = new AnalyzerDriver_Mitra();
        Assert.True(mitra.SetOptions(1, "Mitra", MitraOptions) && mitra.Init());
        // A wrong input type makes RunFeature return false with a null output and leaves an
        // explaining exception behind.
        Assert.False(mitra.RunFeature(AnalyzerDriverFeature.SaveResultsByExternalCommand, "not results", out object? output));
        Assert.Null(output);
        Assert.Equal("Для реализации фичи 'SaveResultsByExternalCommand' передаваемый объект должен быть типа 'AnalyzerDriver_Mitra_Results'", mitra.GetLastException().Message);
    }
}
