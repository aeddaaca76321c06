/*
 * Checks DatabaseConnector_PostgreSQL directly against rows the tests insert. It covers device
 * lookup by computer, options by id, containers by number and by device type, and saving results
 * with their values. Each test takes fresh ids, computer names and device types from NewId, so
 * rows from earlier runs or other tests do not match its queries. Failures come back as false,
 * with the message in GetLastException.
 */
using SimplexAnalyzersCommon;
using SimplexDatabaseConnector_PostgreSQL;
using static Database;

public class DatabaseConnectorTests
{
    /// <summary>
    /// lab_author is the author login written into every saved result.
    /// </summary>
    readonly DatabaseConnector_PostgreSQL connector = new DatabaseConnector_PostgreSQL(ConnectionString, "lab_author");

    [Fact]
    public void Devices_OfTheComputerComeBackAndAnotherComputersDoNot()
    {
        // Two fresh computer names; only the device of the first should come back.
        string computer = "PC-" + NewId(), other = "PC-" + NewId();
        int id = NewId(), otherId = NewId();
        AddDevice(id, "BA400 lab", (int)ExternalDeviceType.Biochemical_BA400, computer, "<options/>");
        AddDevice(otherId, "Mitra", (int)ExternalDeviceType.Mitra, other, null);

        Assert.True(connector.GetAvailableExternalDevices(computer, out var devices));
        var device = Assert.Single(devices);
        // The options text comes back unchanged in Base64Options.
        Assert.Equal((id, "BA400 lab", ExternalDeviceType.Biochemical_BA400, "<options/>"),
            (device.ExternalDeviceId, device.ExternalDeviceName, device.ExternalDeviceType, device.Base64Options));
    }

    [Fact]
    public void Options_ComeBackWithTheDeviceNameById()
    {
        int id = NewId();
        AddDevice(id, "EOS lab", (int)ExternalDeviceType.Biochemical_EOS_BRAVO, "PC-" + id, "<BloodAnalizer_EOS_BRAVO_Options />");

        Assert.True(connector.GetOptionsByExternalDeviceId(id, out string name, out string options));
        Assert.Equal(("EOS lab", "<BloodAnalizer_EOS_BRAVO_Options />"), (name, options));
        // An id with no row gives false.
        Assert.False(connector.GetOptionsByExternalDeviceId(NewId(), out _, out _));
    }

    [Fact]
    public void Container_ComesBackByNumberAndAnUnknownNumberGivesAMessage()
    {
        string number = "C" + NewId();
        // A container for device type BA400 with two rates; AddContainer fixes the patient and
        // order data checked below.
        int id = AddContainer(number, (int)ExternalDeviceType.Biochemical_BA400, 101, 102);

        Assert.True(connector.GetOrderContainerInfoByNumber(number, out var container));
        // Each column maps to one property. The birth date comes back as a midnight DateTime, and
        // the order date keeps its time of day.
        Assert.Equal((id, number, 555, "Ivanov", "Ivan", "Petrovich", new DateTime(1980, 1, 2), "Ж", new DateTime(2024, 3, 5, 9, 0, 0), 2, 3),
            (container.OrderContId, container.OrderConNum, container.PatientId, container.PatientSName, container.PatientName, container.PatientMName,
             container.PatientBirthdate, container.PatientSex, container.OrderDate, container.BioId, container.ContId));
        Assert.Equal(new[] { 101, 102 }, container.RateIdList);
        // AddContainer adds exactly one product, prod_id 1.
        Assert.Equal(1, Assert.Single(container.ProductContainers).ProdId);

        Assert.False(connector.GetOrderContainerInfoByNumber("missing-" + number, out _));
        Assert.Equal($"Контейнер с номером 'missing-{number}' не найден", connector.GetLastException().Message);
    }

    [Fact]
    public void AllContainers_OfOneDeviceTypeComeBack()
    {
        // A fresh number serves as the device type, so only the containers added here carry it;
        // type + 1 is a second type that must be excluded.
        int type = NewId();
        string first = "C" + NewId(), second = "C" + NewId();
        AddContainer(first, type, 101);
        AddContainer(second, type, 102);
        AddContainer("C" + NewId(), type + 1, 103);

        Assert.True(connector.GetAllOrderContainers(type, out var containers));
        // Both containers come back in the order they were added, each with its own rates.
        Assert.Equal(new[] { first, second }, containers.Select(x => x.OrderConNum));
        Assert.Equal(new[] { 102 }, containers[1].RateIdList);
    }

    [Fact]
    public void SaveResults_StoresTheResultAndItsValues()
    {
        // No device row is inserted; the results are keyed only by this fresh id.
        int device = NewId();
        var results = new ExternalDeviceResults { Identifier = "12345", Text = "Ivanov Ivan" };
        results.ExternalDeviceRateValues.Add(new ExternalDeviceRateResult { ExternalDeviceRateCode = "GLU", ExternalDeviceRateValue = "5.4", RateId = 101 });
        results.ExternalDeviceRateValues.Add(new ExternalDeviceRateResult { ExternalDeviceRateCode = "CHOL", ExternalDeviceRateValue = "4.2", RateId = 102 });

        // The trailing NUL characters of the serialized text are not stored, as the next assertion
        // shows.
        Assert.True(connector.SaveResults(device, "<Results>5.4</Results>\0\0", results));
        Assert.Equal("lab_author|<Results>5.4</Results>|12345|Ivanov Ivan", Scalar(
            "select author_login || '|' || serialized_result || '|' || identifier || '|' || result_text from results where external_device_id = @device", ("@device", device)));
        // Each value row keeps its rate id, device code and value.
        Assert.Equal("101 GLU 5.4; 102 CHOL 4.2", Scalar(
            "select string_agg(v.rate_id || ' ' || v.code || ' ' || v.value, '; ' order by v.rate_id) from result_values v join results r on r.id = v.result_id where r.external_device_id = @device",
            ("@device", device)));
    }
}
