/*
 * Drives AnalyzersConnector end to end against the PostgreSQL test database. Each test inserts
 * device rows for this machine with XML options, then calls Init so the connector builds and
 * starts its drivers. It then checks starting, stopping, sending orders, status listing, list
 * refresh, container lookup and result saving. Results and containers pass through the database,
 * so the checks read tables back with Scalar. Rows must exist before Init, and SetOptions must
 * come before Init; the last test fails precisely because it skips SetOptions.
 */
using System.Net.Sockets;
using SimplexAnalyzerDriver_Mitra;
using SimplexAnalyzersCommon;
using SimplexAnalyzersConnector;
using static Database;
using static Support;

public class ConnectorTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so the constructor's cleanup and SetOptions run
    /// again before each test.
    /// </summary>
    readonly AnalyzersConnector connector = new AnalyzersConnector();

    public ConnectorTests()
    {
        // Removes every device row of this machine, so that Init sees only the rows the current
        // test adds.
        Scalar("delete from external_devices where computer_name = @computer", ("@computer", Environment.MachineName));
        // The third argument is the author login; DatabaseConnectorTests shows that the same value
        // lands in results.author_login.
        connector.SetOptions(DatabaseType.PostgreSQL, ConnectionString, "lab_author");
    }

    /// <summary>
    /// Builds the options XML of a Mitra device. _StartAtOnce decides whether Init starts it: true
    /// gives Started and false gives Stopped in GetAnalyzersInfo. Rates 11 and 12 map to HGB and
    /// WBC. EDRateId names the value key SampleId, whose value becomes the stored identifier.
    /// </summary>
    static string MitraOptions(string _DeviceSysName, bool _StartAtOnce) =>
        $"<BloodAnalizerMitraOptions><NeedStartImmediatelly>{(_StartAtOnce ? "true" : "false")}</NeedStartImmediatelly>"
        + DeviceRates((11, "HGB"), (12, "WBC")) + $"<DeviceSysName>{_DeviceSysName}</DeviceSysName><EDRateId>SampleId</EDRateId><EDRateTextId>SampleText</EDRateTextId></BloodAnalizerMitraOptions>";

    /// <summary>
    /// Builds the A25 options XML. The driver writes orders into import.txt inside _Import, rate
    /// 101 maps to GLUCOSE, and the device always starts on Init.
    /// </summary>
    static string A25Options(string _Import) =>
        $"<BloodAnalizer_A25_Options><FoulderExport>{TempFolder()}</FoulderExport><FoulderImport>{_Import}</FoulderImport><NeedStartImmediatelly>true</NeedStartImmediatelly>"
        + DeviceRates((101, "GLUCOSE")) + "<EDRateId>PATIENT</EDRateId><EDRateTextId>DATETIME</EDRateTextId></BloodAnalizer_A25_Options>";

    /// <summary>
    /// Inserts a device for this machine under a fresh id. With no name given it is called "Device
    /// " plus the id, so id 4321001 gives "Device 4321001".
    /// </summary>
    static int AddDevice(ExternalDeviceType _Type, string _Options, string _Name = "")
    {
        int id = NewId();
        Database.AddDevice(id, _Name == "" ? "Device " + id : _Name, (int)_Type, Environment.MachineName, _Options);
        return id;
    }

    [Fact]
    public void Init_StartsDeviceAndItsResultIsSaved()
    {
        // The EOS BRAVO driver listens on this port, and the test connects to it in the analyzer's
        // place.
        int port = FreePort();
        int id = AddDevice(ExternalDeviceType.Biochemical_EOS_BRAVO,
            $"<BloodAnalizer_EOS_BRAVO_Options><IpAddress>127.0.0.1</IpAddress><Port>{port}</Port><NeedStartImmediatelly>true</NeedStartImmediatelly>"
            + DeviceRates((101, "GLU"), (102, "CHOL")) + "<EDRateId>BARCODE</EDRateId><EDRateTextId>PATIENT</EDRateTextId></BloodAnalizer_EOS_BRAVO_Options>");
        // Init starts the device because its options ask for an immediate start.
        Assert.True(connector.Init());

        using (var client = Connect(port))
        {
            var stream = client.GetStream();
            // OBR-2 carries the barcode and PID-5 the patient name. EDRateId BARCODE and
            // EDRateTextId PATIENT turn these into the identifier 12345 and the result text.
            stream.Send(Hl7("MSH|^~\\&|ANALYZER||||20240305140709||ORU^R01|7|P|2.3.1||||0||UTF-8\nPID|1||||Ivanov^Ivan\nOBR|1|12345\nOBX|1|NM|1|GLU|5.4|mmol/L\nOBX|2|NM|2|CHOL|4.2|mmol/L"));
            // The acknowledgement is read up to FS followed by CR, which ends the reply frame.
            Assert.Contains("|ACK^R01|", stream.ReadUntil(FS + "\r"));
        }
        // Builds one line per stored result: identifier, text, then code=value pairs ordered by
        // rate_id, so GLU (101) comes before CHOL (102).
        string sql = "select r.identifier || ' ' || r.result_text || ': ' || string_agg(v.code || '=' || v.value, ' ' order by v.rate_id) "
            + "from results r join result_values v on v.result_id = r.id where r.external_device_id = @device group by r.id";
        // The driver saves the result after sending the ACK. The query is therefore polled up to
        // 50 times at 100 ms, about five seconds, until a row appears; ExecuteScalar gives null
        // while there is none.
        for (int i = 0; i < 50 && Scalar(sql, ("@device", id)) == null; i++)
            Thread.Sleep(100);
        Assert.Equal("12345 Ivanov Ivan: GLU=5.4 CHOL=4.2", Scalar(sql, ("@device", id)));
        // Stopping succeeds because Init left this device running.
        Assert.True(connector.StopAnalyzer(id, out _));
    }

    [Fact]
    public void StartAndStopAnalyzer_WithTheirErrors()
    {
        // Immediate start is off, so Init leaves this device stopped.
        int id = AddDevice(ExternalDeviceType.Mitra, MitraOptions("MITRA_" + NewId(), false));
        Assert.True(connector.Init());

        // A fresh id matches no device, so starting fails with the not-found message.
        Assert.False(connector.StartAnalyzer(NewId(), out var unknown));
        Assert.Equal("Анализатор не найден", unknown.Message);
        // Stopping a device that was never started fails instead of passing silently.
        Assert.False(connector.StopAnalyzer(id, out var notRunning));
        Assert.Equal("Анализатор до команды уже не работал", notRunning.Message);
        // Starting works once; a second start fails with the already-running message.
        Assert.True(connector.StartAnalyzer(id, out _));
        Assert.False(connector.StartAnalyzer(id, out var running));
        Assert.Equal("Анализатор уже запущен", running.Message);
        Assert.True(connector.StopAnalyzer(id, out _));
    }

    [Fact]
    public void SendContainerToAnalyzer_WritesA25ImportFileAndRefusesOtherDevices()
    {
        string import = TempFolder();
        int a25 = AddDevice(ExternalDeviceType.Biochemical_A25, A25Options(import));
        int mitra = AddDevice(ExternalDeviceType.Mitra, MitraOptions("MITRA_" + NewId(), true));
        Assert.True(connector.Init());
        // One container with barcode 777 that orders rate 101.
        var orders = new AnalyzerDriverFeature_OrdersFromLIS { Containers = new() { new() { Barcode = "777", RateIdList = new() { 101 } } } };

        Assert.True(connector.SendContainerToAnalyzer(a25, orders, out _));
        // The A25 driver writes one tab-separated line holding the barcode and GLUCOSE, the device
        // code that rate 101 maps to, between fixed fields.
        Assert.Equal("N\tSER\t777\tGLUCOSE\tT15", File.ReadAllText(Path.Combine(import, "import.txt")));
        // The Mitra driver does not accept orders, so the same call fails with the refusal
        // message.
        Assert.False(connector.SendContainerToAnalyzer(mitra, orders, out var refused));
        Assert.Equal("Анализатор не обладает возможностью принимать задания от ЛИС", refused.Message);
    }

    [Fact]
    public void GetAnalyzersInfo_ListsStateLastEventAndStatistics()
    {
        string sysName = "MITRA_" + NewId();
        int started = AddDevice(ExternalDeviceType.Mitra, MitraOptions(sysName, true));
        int stopped = AddDevice(ExternalDeviceType.Mitra, MitraOptions("MITRA_" + NewId(), false));
        Assert.True(connector.Init());
        // Saving an empty result through the started device counts as one result and records a
        // last event, which the assertions below read.
        connector.GetAnalyzerByName(sysName)!.RunFeature(AnalyzerDriverFeature.SaveResultsByExternalCommand, new AnalyzerDriver_Mitra_Results(), out _);

        Assert.True(connector.GetAnalyzersInfo(out var devices, true, out _));
        // Devices come back in the order they were added, with the started one first. The stopped
        // device has no last event.
        Assert.Equal(new[] { (started, AnalyzerState.Started), (stopped, AnalyzerState.Stopped) },
            devices.Select(x => (x.ExternalDeviceId, x.ExternalDeviceState)));
        Assert.StartsWith("Получены результаты", devices[0].LastEventInfo!.Text);
        Assert.Equal(1, devices[0].Statistics!.ResultsCount);
        Assert.Null(devices[1].LastEventInfo);
    }

    [Fact]
    public void UpdateExternalDeviceList_PicksUpNewDeviceAndRebuildsChangedType()
    {
        // This device gets an explicit name so that it can still be looked up by name after its
        // type changes.
        int id = AddDevice(ExternalDeviceType.Mitra, MitraOptions("MITRA_" + NewId(), true), "Lab device " + NewId());
        int refused = AddDevice(ExternalDeviceType.Mitra, MitraOptions("MITRA_" + NewId(), false));
        Assert.True(connector.Init());
        // This device is added after Init, so only UpdateExternalDeviceList can pick it up.
        int added = AddDevice(ExternalDeviceType.Mitra, MitraOptions("MITRA_" + NewId(), true));
        // Turns the first device into an A25 with matching options while the connector still holds
        // it as a Mitra.
        Scalar("update external_devices set device_type = @type, options = @options where id = @id",
            ("@type", (int)ExternalDeviceType.Biochemical_A25), ("@options", A25Options(TempFolder())), ("@id", id));
        // Renames the second, never-started device and replaces its options without changing its
        // type.
        Scalar("update external_devices set name = 'Renamed', options = @options where id = @id", ("@options", A25Options(TempFolder())), ("@id", refused));

        Assert.True(connector.UpdateExternalDeviceList(out _));
        Assert.True(connector.GetAnalyzersInfo(out var devices, false, out _));
        Assert.Equal(new[] { id, refused, added }, devices.Select(x => x.ExternalDeviceId).OrderBy(x => x));
        // After the update the connector still reports the renamed device under its old name.
        Assert.Equal("Device " + refused, devices.Single(x => x.ExternalDeviceId == refused).ExternalDeviceName);
        // The first device is found by its name and now reports the A25 type, so its driver was
        // rebuilt.
        Assert.Equal(ExternalDeviceType.Biochemical_A25, connector.GetAnalyzerByName(devices.Single(x => x.ExternalDeviceId == id).ExternalDeviceName)!.ExternalDeviceType);
    }

    [Fact]
    public void ContainerRequestOfADevice_IsAnsweredFromTheDatabase()
    {
        string sysName = "MITRA_" + NewId(), number = "C" + NewId();
        AddDevice(ExternalDeviceType.Mitra, MitraOptions(sysName, true));
        // Adds a container ordered for the Mitra device type with rates 11 and 12; AddContainer
        // fills in the patient data.
        AddContainer(number, (int)ExternalDeviceType.Mitra, 11, 12);
        Assert.True(connector.Init());
        var device = connector.GetAnalyzerByName(sysName)!;

        // The driver's feature answers the barcode lookup through the connector's database access.
        Assert.True(device.RunFeature(AnalyzerDriverFeature.GetOrderContainerInfoByBarcodeOverDriver, number, out object? container));
        Assert.Equal("Ivanov", ((OrderContainerInfo)container!).PatientSName);
        Assert.Equal(new[] { 11, 12 }, ((OrderContainerInfo)container).RateIdList);
        // An unknown number fails and leaves the not-found message in the device's LastException.
        Assert.False(device.RunFeature(AnalyzerDriverFeature.GetOrderContainerInfoByBarcodeOverDriver, "missing-" + number, out _));
        Assert.Equal($"Контейнер с номером 'missing-{number}' не найден", device.LastException!.Message);
    }

    [Fact]
    public void MitraDevices_AreFoundByDeviceSysNameAndTheirResultsSaved()
    {
        string sysName = "MITRA_" + NewId(), a25Name = "A25 " + NewId();
        int mitra = AddDevice(ExternalDeviceType.Mitra, MitraOptions(sysName, true));
        AddDevice(ExternalDeviceType.Mitra, MitraOptions("MITRA_" + NewId(), false));
        int a25 = AddDevice(ExternalDeviceType.Biochemical_A25, A25Options(TempFolder()), a25Name);
        Assert.True(connector.Init());

        // Only the started Mitra device counts as active; the stopped one and the A25 are left
        // out.
        Assert.Equal(new[] { mitra }, connector.GetActiveMitraAnalyzers().Select(x => x.ExternalDeviceId));
        Assert.Equal(a25, connector.GetAnalyzerByName(a25Name)!.ExternalDeviceId);
        // A Mitra device is not found by its row name, only by its DeviceSysName, as the next
        // lookup shows.
        Assert.Null(connector.GetAnalyzerByName("Device " + mitra));
        var device = connector.GetAnalyzerByName(sysName)!;
        Assert.Equal(mitra, device.ExternalDeviceId);

        var results = new AnalyzerDriver_Mitra_Results();
        // SampleId is the EDRateId key, so 000777 becomes the identifier and is stored as text
        // with its leading zeros; HGB maps to rate 11 through the options.
        results.Values.Add(new ExternalDeviceComboBoxModel { Key = "SampleId", Value = "000777" });
        results.Values.Add(new ExternalDeviceComboBoxModel { Key = "HGB", Value = "135" });
        Assert.True(device.RunFeature(AnalyzerDriverFeature.SaveResultsByExternalCommand, results, out _));
        Assert.Equal("000777 HGB=135", Scalar("select r.identifier || ' ' || v.code || '=' || v.value from results r join result_values v on v.result_id = r.id where r.external_device_id = @device",
            ("@device", mitra)));
    }

    [Fact]
    public void Init_BeforeSetOptionsFailsWithTheConnectorsMessage()
    {
        // A connector without SetOptions has no database access. Init therefore fails, and the
        // list update reports the connector's prefix followed by the database module's
        // not-initialized message.
        var fresh = new AnalyzersConnector();
        Assert.False(fresh.Init());
        Assert.False(fresh.UpdateExternalDeviceList(out var error));
        Assert.Equal("Ошибка обновления информации об устройствах: Не инициализирован модуль работы с базой данных", error.Message);
    }
}
