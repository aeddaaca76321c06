/*
 * Tests four biochemical analyzer drivers end to end. Each test configures a driver with one of
 * the options XML builders below, starts it through the Support helpers, and then plays the
 * analyzer's side. For A25 that side is a pair of temp folders; for the others it is a loopback
 * TCP connection. The results the driver hands on are taken in order and checked for identifier,
 * text, values and rate ids. Order queries reach the Container callback, which knows only
 * container 12345, so every other number tests the not-found path. The last test covers refused
 * options, a missing folder, a taken port and an unknown container.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ElbeZo;
using SimplexAnalyzerDriver_Biochemical_A25;
using SimplexAnalyzerDriver_Biochemical_EOS_BRAVO;
using SimplexAnalyzerDriver_Biochemical_Miura200;
using SimplexAnalyzerDriver_Common;
using SimplexAnalyzersCommon;
using static Support;

public class BiochemicalDriverTests
{
    /// <summary>
    /// The driver reads result files from _Export and writes order files into _Import. Rate 101
    /// maps to result code GLUCOSE and 102 to CHOLESTEROL, and these are the pairs the A25 test
    /// expects back.
    /// </summary>
    static string A25Options(string _Export, string _Import) =>
        $"<BloodAnalizer_A25_Options><FoulderExport>{_Export}</FoulderExport><FoulderImport>{_Import}</FoulderImport>"
        + DeviceRates((101, "GLUCOSE"), (102, "CHOLESTEROL")) + "<EDRateId>PATIENT</EDRateId><EDRateTextId>DATETIME</EDRateTextId></BloodAnalizer_A25_Options>";

    /// <summary>
    /// Rate 101's device code GLU-X differs from its result code GLUCOSE, so the BA400 test checks
    /// the mapping both ways. GLU-X in an incoming OBX becomes GLUCOSE with rate 101 in the result,
    /// and rate 101 goes out as GLU-X in the order.
    /// </summary>
    static string BA400Options(int _Port) =>
        $"<BloodAnalizer_BA400_Options><IpAddress>127.0.0.1</IpAddress><Port>{_Port}</Port>" + DeviceRates((101, "GLUCOSE"), (102, "CHOLESTEROL"))
        + "<DeviceRatesCodes><RateDeviceResultAssociation><RateId>101</RateId><RateDeviceCode>GLU-X</RateDeviceCode><RateResultCode>GLUCOSE</RateResultCode></RateDeviceResultAssociation>"
        + "<RateDeviceResultAssociation><RateId>102</RateId><RateDeviceCode>CHOLESTEROL</RateDeviceCode><RateResultCode>CHOLESTEROL</RateResultCode></RateDeviceResultAssociation></DeviceRatesCodes>"
        + "<EDRateId>BARCODE</EDRateId><EDRateTextId>BARCODE_PATIENT</EDRateTextId></BloodAnalizer_BA400_Options>";

    /// <summary>
    /// Here test codes equal result codes, so GLU and CHOL appear unchanged both in results and in
    /// the DSP segments of query replies.
    /// </summary>
    static string EosOptions(int _Port) =>
        $"<BloodAnalizer_EOS_BRAVO_Options><IpAddress>127.0.0.1</IpAddress><Port>{_Port}</Port>" + DeviceRates((101, "GLU"), (102, "CHOL"))
        + "<DeviceTestsCodes><RateDeviceTestAssociation><RateId>101</RateId><RateTestCode>GLU</RateTestCode><RateResultCode>GLU</RateResultCode></RateDeviceTestAssociation>"
        + "<RateDeviceTestAssociation><RateId>102</RateId><RateTestCode>CHOL</RateTestCode><RateResultCode>CHOL</RateResultCode></RateDeviceTestAssociation></DeviceTestsCodes>"
        + "<EDRateId>BARCODE</EDRateId><EDRateTextId>PATIENT</EDRateTextId></BloodAnalizer_EOS_BRAVO_Options>";

    /// <summary>
    /// Device codes ALT and GLU map to result codes ALT_GPT_SL and GLUCOSE_PAP. Results carry the
    /// result codes, while order records sent to the analyzer carry the device codes.
    /// </summary>
    static string MiuraOptions(int _Port) =>
        $"<BloodAnalizer_Miura200_Options><IpAddress>127.0.0.1</IpAddress><Port>{_Port}</Port><EDRateId>BARCODE</EDRateId><EDRateTextId>PATIENT</EDRateTextId>"
        + DeviceRates((101, "ALT_GPT_SL"), (102, "GLUCOSE_PAP"))
        + "<DeviceRatesCodes><RateDeviceResultAssociation><RateId>101</RateId><RateDeviceCode>ALT</RateDeviceCode><RateResultCode>ALT_GPT_SL</RateResultCode></RateDeviceResultAssociation>"
        + "<RateDeviceResultAssociation><RateId>102</RateId><RateDeviceCode>GLU</RateDeviceCode><RateResultCode>GLUCOSE_PAP</RateResultCode></RateDeviceResultAssociation></DeviceRatesCodes></BloodAnalizer_Miura200_Options>";

    /// <summary>
    /// The host's answer to a container request: 12345 is known, every other number is not
    /// </summary>
    static bool Container(string _Number, out OrderContainerInfo _Info, out string _Error)
    {
        // _Info is filled with the same patient and rates 101 and 102 for any number, even an
        // unknown one. Only the return value and _Error mark 00000 as unknown, so the not-found
        // checks show that the drivers go by the return value.
        _Info = new OrderContainerInfo
        {
            PatientId = 555, PatientSName = "Ivanov", PatientName = "Ivan", PatientSex = "Ж", PatientBirthdate = new DateTime(1980, 1, 2),
            OrderContId = 9001, OrderConNum = _Number, OrderDate = new DateTime(2024, 3, 5, 9, 0, 0), RateIdList = new() { 101, 102 }
        };
        _Error = _Number == "12345" ? null : "Контейнер не найден";
        return _Number == "12345";
    }

    [Fact]
    public void A25_ReadsResultFileAndWritesOrders()
    {
        // The result file is written only after Start, so the driver must notice a file that
        // appears while it is running.
        string export = TempFolder(), import = TempFolder();
        var driver = new AnalyzerDriver_Biochemical_A25();
        var results = Start(driver, A25Options(export, import));

        // Both lines carry barcode 12345 and come back as a single result. Its identifier is the
        // first column and its Text the date-time column. Each line's value is tied to a rate id
        // through its code column, so GLUCOSE gives 101.
        File.WriteAllText(Path.Combine(export, "result.txt"),
            "12345\tGLUCOSE\tSER\t5.4\tmmol/L\t05.03.2024 14:07:09\r\n12345\tCHOLESTEROL\tSER\t4.2\tmmol/L\t05.03.2024 14:07:09\r\n");
        var result = results.Next();
        Assert.Equal("12345", result.Identifier);
        Assert.Equal("05.03.2024 14:07:09", result.Text);
        AssertRates(result, ("GLUCOSE", "5.4", 101), ("CHOLESTEROL", "4.2", 102));

        var orders = new AnalyzerDriverFeature_OrdersFromLIS
        {
            Containers = new() { new() { Barcode = "12345", RateIdList = new() { 101, 102 } } }
        };
        // Orders for rates 101 and 102 of barcode 12345 go to import.txt, one line per rate,
        // holding the rate's result code. The lines are joined by CR LF with none after the last.
        Assert.True(driver.RunFeature(AnalyzerDriverFeature.AllowManualReceiveOrdersFromLIS, orders, out _));
        Assert.Equal("N\tSER\t12345\tGLUCOSE\tT15\r\nN\tSER\t12345\tCHOLESTEROL\tT15", File.ReadAllText(Path.Combine(import, "import.txt")));
        Assert.True(driver.StopRead());
        // A fresh options object with no SetOptions call still knows the unit of ALT.
        Assert.Equal("Ед/л", new AnalyzerDriver_Biochemical_A25_Options().GetRateMeasure("ALT"));
    }

    [Fact]
    public void BA400_AcknowledgesResultsAndAnswersQueryWithOrder()
    {
        int port = FreePort();
        var driver = new AnalyzerDriver_Biochemical_BA400();
        driver.OrderContainerRequestEvent += Container;
        var results = Start(driver, BA400Options(port));
        using (var client = Connect(port))
        {
            var stream = client.GetStream();
            stream.SendInTwoBursts(Hl7("MSH|^~\\&|ANALYZER||||20240305||OUL^R22^OUL_R22|MSG00001|P|2.5.1|||ER|NE||UNICODE UTF-8|||LAB-29^IHE\nSPM|1|12345||SER\n"
                + "OBX|1|NM|GLU-X^GLU-X^BA400||5.4|mmol/L|||||F\nOBX|2|NM|CHOLESTEROL^CHOLESTEROL^BA400||4.2|mmol/L|||||F"));
            // The driver's ACK^R22 for the result message is read up to FS followed by CR, which
            // closes one framed message.
            Assert.Contains("|ACK^R22^ACK|", stream.ReadUntil(FS + "\r"));
            var result = results.Next();
            Assert.Equal("12345", result.Identifier);
            // EDRateTextId is BARCODE_PATIENT and the message has no patient data, so Text is the
            // barcode, a dash and nothing after it.
            Assert.Equal("12345 - ", result.Text);
            AssertRates(result, ("GLUCOSE", "5.4", 101), ("CHOLESTEROL", "4.2", 102));

            // A work-order query for 12345 gets an RSP^K11 that acknowledges control id Q-0001. A
            // separate OML^O33 message follows, with one OBR per rate carrying the quoted order id
            // 9001 from Container and the rate's device code.
            stream.Send(Hl7("MSH|^~\\&|ANALYZER||||20240305140710||QBP^Q11^QBP_Q11|Q-0001|P|2.5.1|||ER|AL||UNICODE UTF-8|||LAB-27^IHE\n"
                + "QPD|WOS^Work Order Step^IHE_LABTF|Q0001|12345\nRCP|I||R"));
            string reply = stream.ReadUntil(FS + "\r");
            Assert.Contains("|RSP^K11", reply);
            Assert.Contains("MSA|AA|Q-0001", reply);
            string order = stream.ReadUntil(FS + "\r");
            Assert.Contains("|OML^O33", order);
            Assert.Contains("OBR||\"9001\"||GLU-X^GLU-X^BA400", order);
            Assert.Contains("OBR||\"9001\"||CHOLESTEROL^CHOLESTEROL^BA400", order);

            // The query for unknown 00000 is still acknowledged, but the message after it carries
            // ORC|DC instead of an order.
            stream.Send(Hl7("MSH|^~\\&|ANALYZER||||20240305140711||QBP^Q11^QBP_Q11|Q-0002|P|2.5.1|||ER|AL||UNICODE UTF-8|||LAB-27^IHE\n"
                + "QPD|WOS^Work Order Step^IHE_LABTF|Q0002|00000\nRCP|I||R"));
            Assert.Contains("MSA|AA|Q-0002", stream.ReadUntil(FS + "\r"));
            Assert.Contains("ORC|DC", stream.ReadUntil(FS + "\r"));
        }
        driver.StopRead();
    }

    [Fact]
    public void EosBravo_AcknowledgesResultsAndAnswersQuery()
    {
        int port = FreePort();
        var driver = new AnalyzerDriver_Biochemical_EOS_BRAVO();
        driver.OrderContainerRequestEvent += Container;
        var results = Start(driver, EosOptions(port));
        using (var client = Connect(port))
        {
            var stream = client.GetStream();
            // The sample id 20231105 sits in OBR-2 and the patient name in PID. With EDRateId
            // BARCODE and EDRateTextId PATIENT, they become the identifier and a Text of name
            // parts joined by a space.
            stream.Send(Hl7("MSH|^~\\&|ANALYZER||||20240305140709||ORU^R01|7|P|2.3.1||||0||UTF-8\nPID|1||||Ivanov^Ivan\nOBR|1|20231105\n"
                + "OBX|1|NM|1|GLU|5.4|mmol/L\nOBX|2|NM|2|CHOL|4.2|mmol/L"));
            string ack = stream.ReadUntil(FS + "\r");
            Assert.Contains("|ACK^R01|", ack);
            Assert.Contains("MSA|AA|7|||0", ack);
            var result = results.Next();
            Assert.Equal("20231105", result.Identifier);
            Assert.Equal("Ivanov Ivan", result.Text);
            AssertRates(result, ("GLU", "5.4", 101), ("CHOL", "4.2", 102));

            // The query asks for sample 12345 in QRD-8. Reading up to DSC followed by CR, FS, CR
            // takes in both the QCK acknowledgment and the whole DSR^Q03 data message.
            stream.Send(Hl7("MSH|^~\\&|ANALYZER||||20240305140710||QRY^Q02|8|P|2.3.1||||||UTF-8\nQRD|20240305140710|R|D|1|||RD|12345|OTH|||T\nQRF|ANALYZER|||||RCT|COR|ALL"));
            string reply = stream.ReadUntil("DSC|" + CR + FS + CR);
            Assert.Contains("|QCK^Q02|", reply);
            Assert.Contains("MSA|AA|8|Message Accepted|||0", reply);
            Assert.Contains("QAK|SR|OK", reply);
            Assert.Contains("|DSR^Q03|", reply);
            // Each requested rate gets one DSP segment with its test code as the first component,
            // numbered 29 and 30 here.
            Assert.Contains("DSP|29||GLU^^^\rDSP|30||CHOL^^^\rDSC|", reply);
        }
        driver.StopRead();
        // These units also come from an options object that was never given options XML.
        Assert.Equal(("Ед./л", "г/л"), (new AnalyzerDriver_Biochemical_EOS_BRAVO_Options().GetRateMeasure("AMY"), new AnalyzerDriver_Biochemical_EOS_BRAVO_Options().GetRateMeasure("TP")));
    }

    // one ASTM frame as the analyzer sends it: STX, frame number, record, CR, ETX, checksum, CR LF
    static string Frame(int _Number, string _Record)
    {
        // For frame 1 of record "L|1|N", body is "1L|1|N" plus CR and ETX. The checksum is the
        // byte sum of that body mod 256, written as two upper-case hex digits. STX is sent but not
        // summed.
        string body = $"{_Number}{_Record}\r{ETX}";
        return $"{STX}{body}{Encoding.ASCII.GetBytes(body).Sum(b => b) % 256:X2}\r\n";
    }

    // the analyzer's side of a session: ENQ, then each frame, each answered with ACK
    static void SendSession(NetworkStream _Stream, params string[] _Records)
    {
        // ENQ opens the session. The driver must answer ACK to it and to every frame, or the
        // assertion stops the test.
        _Stream.Send(ENQ.ToString());
        Assert.EndsWith(ACK.ToString(), _Stream.ReadUntil(ACK.ToString()));
        for (int i = 0; i < _Records.Length; i++)
        {
            _Stream.Send(Frame(i + 1, _Records[i]));
            Assert.EndsWith(ACK.ToString(), _Stream.ReadUntil(ACK.ToString()));
        }
    }

    // the driver's reply session, after the analyzer has closed its own with EOT: each frame is ACKed
    static string ReceiveReply(NetworkStream _Stream)
    {
        // EOT ends the analyzer's session and hands the line to the driver. Each frame it sends is
        // read up to LF, decoded as Windows-1251, and answered with ACK. The loop ends at the
        // driver's EOT, which gets no ACK, and an empty read fails the test instead of looping
        // forever.
        _Stream.Send(EOT.ToString());
        var reply = new StringBuilder();
        while (!reply.ToString().EndsWith(EOT.ToString()))
        {
            string frame = _Stream.ReadUntil("\n", 3, Encoding.GetEncoding("Windows-1251"));
            Assert.NotEqual("", frame);
            reply.Append(frame);
            if (!frame.EndsWith(EOT.ToString()))
                _Stream.Send(ACK.ToString());
        }
        return reply.ToString();
    }

    [Fact]
    public void Miura200_ReadsResultsAndAnswersQueries()
    {
        int port = FreePort();
        var driver = new AnalyzerDriver_Biochemical_Miura200();
        driver.OrderContainerRequestEvent += Container;
        // The ALL query is answered by this handler. It returns two containers built by Container,
        // the second renumbered 67890, and the reply is expected to hold orders for both numbers.
        driver.AllOrderContainersRequestEvent += (out List<OrderContainerInfo> _List, out string _Error) =>
        {
            Container("12345", out var first, out _Error);
            Container("12345", out var second, out _Error);
            second.OrderConNum = "67890";
            _List = new() { first, second };
            return true;
        };
        var results = Start(driver, MiuraOptions(port));
        using (var client = Connect(port))
        {
            var stream = client.GetStream();
            SendSession(stream, "H|\\^&|||ANALYZER|||||||P|LIS2-A2|20240305140709", "P|1", "O|1|12345",
                "R|1|^^^ALT|25.34|U/L||N||F||||20240305140709", "R|2|^^^GLU|5.62|mmol/L||N||F||||20240305140709", "L|1|N");
            // SendSession sends only ENQ and the frames; this EOT closes the session, and the
            // driver's result is only taken after it.
            stream.Send(EOT.ToString());
            var result = results.Next();
            Assert.Equal("12345", result.Identifier);
            Assert.Equal("-", result.Text);
            // 25.34 and 5.62 come back as 25.3 and 5.6, one decimal place, under the result codes
            // mapped from ALT and GLU.
            AssertRates(result, ("ALT_GPT_SL", "25.3", 101), ("GLUCOSE_PAP", "5.6", 102));

            // A Q record for 12345 brings back a header, then a patient record with PatientId 555,
            // the name, the birthdate in digits and sex Ж sent as F. One O record per rate
            // follows, with its device code and the order date, and then the terminator.
            SendSession(stream, "H|\\^&|||ANALYZER|||||||P|LIS2-A2|20240305140710", "Q|1|12345", "L|1|N");
            string reply = ReceiveReply(stream);
            Assert.Contains(STX + "1H|", reply);
            Assert.Contains("2P|1||555||Ivanov^Ivan||19800102|F|", reply);
            Assert.Contains("3O|1|12345||^^^ALT|R|20240305090000|", reply);
            Assert.Contains("4O|2|12345||^^^GLU|", reply);
            Assert.Contains("5L|1|N", reply);

            SendSession(stream, "H|\\^&|||ANALYZER|||||||P|LIS2-A2|20240305140711", "Q|1|ALL", "L|1|N");
            reply = ReceiveReply(stream);
            Assert.Contains("|12345||^^^ALT|", reply);
            Assert.Contains("|67890||^^^GLU|", reply);

            // For an unknown container the reply has only the header and, as frame 2, a terminator
            // record with code I.
            SendSession(stream, "H|\\^&|||ANALYZER|||||||P|LIS2-A2|20240305140712", "Q|1|00000", "L|1|N");
            reply = ReceiveReply(stream);
            Assert.Contains("2L|1|I", reply);
        }
        driver.StopRead();
    }

    [Fact]
    public void Drivers_RefuseForeignOptionsMissingFolderBusyPortAndUnknownContainer()
    {
        // Options rooted in another driver's element, or text that is not XML, make SetOptions
        // return false.
        Assert.False(new AnalyzerDriver_Biochemical_EOS_BRAVO().SetOptions(1, "EOS", A25Options("/tmp", "/tmp")));
        Assert.False(new AnalyzerDriver_Biochemical_A25().SetOptions(1, "A25", "not xml"));

        var a25 = new AnalyzerDriver_Biochemical_A25();
        // SetOptions and Init both accept an export folder that does not exist. Only StartRead
        // fails, with the same message prefix the taken port gives below.
        Assert.True(a25.SetOptions(1, "A25", A25Options("/nonexistent/export", "/tmp")) && a25.Init());
        Assert.False(a25.StartRead());
        Assert.StartsWith("Ошибка открытия сокета", a25.GetLastException().Message);

        // Port 0 lets the system pick a free port, which this listener then holds. The Miura
        // driver cannot open it, so StartRead fails and the driver stays Stopped.
        var busy = new TcpListener(IPAddress.Loopback, 0);
        busy.Start();
        var miura = new AnalyzerDriver_Biochemical_Miura200();
        Assert.True(miura.SetOptions(1, "Miura", MiuraOptions(((IPEndPoint)busy.LocalEndpoint).Port)) && miura.Init());
        Assert.False(miura.StartRead());
        Assert.StartsWith("Ошибка открытия сокета", miura.GetLastException().Message);
        Assert.Equal(AnalyzerState.Stopped, miura.GetState());
        busy.Stop();

        int port = FreePort();
        var eos = new AnalyzerDriver_Biochemical_EOS_BRAVO();
        eos.OrderContainerRequestEvent += Container;
        Start(eos, EosOptions(port));
        using (var client = Connect(port))
        {
            var stream = client.GetStream();
            // For unknown 00000 the QAK reports NF. After 300 ms nothing more has arrived, so no
            // DSR data message follows the not-found reply.
            stream.Send(Hl7("MSH|^~\\&|ANALYZER||||20240305140710||QRY^Q02|9|P|2.3.1||||||UTF-8\nQRD|20240305140710|R|D|1|||RD|00000|OTH|||T\nQRF|ANALYZER|||||RCT|COR|ALL"));
            string reply = stream.ReadUntil(FS + "\r");
            Assert.Contains("QAK|SR|NF", reply);
            Thread.Sleep(300);
            Assert.False(stream.DataAvailable);
        }
        eos.StopRead();
    }
}
