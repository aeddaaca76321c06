/*
 * Runs each hematology driver against a simulated analyzer over that driver's own transport.
 * BC3600 and BC760 connect out to a TcpListener the test owns, BC5380 listens on a port the test
 * connects to, Mythic18 takes UDP datagrams and MicroCC20Plus reads a serial line. Each test
 * builds the driver's XML options and starts it with Start. It then plays the analyzer's messages,
 * takes parsed results one by one with Next from the returned sequence, and stops reading. The
 * checks cover the replies sent back, the identifier and text chosen by EDRateId and EDRateTextId,
 * and the mapping of device codes to rate ids.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using SimplexAnalyzerDriver_Hemotological_BC3600;
using SimplexAnalyzerDriver_Hemotological_BC5380;
using SimplexAnalyzerDriver_Hemotological_BC760;
using SimplexAnalyzerDriver_Hemotological_MicroCC20Plus;
using SimplexAnalyzerDriver_Hemotological_Mythic18;
using SimplexAnalyzersCommon;
using static Support;

public class HematologyDriverTests
{
    /// <summary>
    /// BC3600 options: the address and port of the analyzer to connect to; BARCODE and PATIENT
    /// choose identifier and text, and WBC and HGB map to rates 201 and 202.
    /// </summary>
    static string BC3600Options(int _Port) =>
        $"<BloodAnalizer_BC3600_Options><IpAddress>127.0.0.1</IpAddress><Port>{_Port}</Port><EDRateId>BARCODE</EDRateId><EDRateTextId>PATIENT</EDRateTextId>"
        + DeviceRates((201, "WBC"), (202, "HGB")) + "</BloodAnalizer_BC3600_Options>";

    /// <summary>
    /// BC5380 options also carry reference groups and test modes. The single test-mode row supplies
    /// the take mode, blood mode and test mode used in the container query reply.
    /// </summary>
    static string BC5380Options(int _Port) =>
        $"<BloodAnalizer_BC5380_Options><IpAddress>127.0.0.1</IpAddress><Port>{_Port}</Port><EDRateId>BARCODE</EDRateId><EDRateTextId>PATIENT</EDRateTextId>"
        + "<RefGroups><RefGroup><Code>1</Code><Name>General</Name><Sex>Any</Sex></RefGroup></RefGroups>"
        + "<TestModes><AnalizerTestMode><ProdId>1</ProdId><BiomId>2</BiomId><ContId>3</ContId><TakeMode>O</TakeMode><BloodMode>W</BloodMode><TestMode>CBC+5DIFF</TestMode></AnalizerTestMode></TestModes>"
        + DeviceRates((301, "WBC"), (302, "HGB")) + "</BloodAnalizer_BC5380_Options>";

    static string BC760Options(int _Port) =>
        $"<BloodAnalizer_BC760_Options><IpAddress>127.0.0.1</IpAddress><Port>{_Port}</Port>" + DeviceRates((101, "WBC"), (102, "HGB"))
        + "<EDRateId>BARCODE</EDRateId><EDRateTextId>PATIENT</EDRateTextId></BloodAnalizer_BC760_Options>";

    /// <summary>
    /// Serial port settings for MicroCC20Plus; No and Name select the report fields used as
    /// identifier and text.
    /// </summary>
    static string MicroCC20PlusOptions(string _Port) =>
        $"<BloodAnalizerMicroCC20PlusOptions><PortName>{_Port}</PortName><BaudRate>9600</BaudRate><Parity>None</Parity><DataBits>8</DataBits><StopBits>One</StopBits>"
        + "<MessageEncoding>us-ascii</MessageEncoding><EDRateId>No</EDRateId><EDRateTextId>Name</EDRateTextId>" + DeviceRates((101, "WBC"), (102, "HGB")) + "</BloodAnalizerMicroCC20PlusOptions>";

    /// <summary>
    /// Mythic18 needs only the UDP port to listen on; SID and PID choose identifier and text.
    /// </summary>
    static string Mythic18Options(int _Port) =>
        $"<BloodAnalizer_Mythic18_Options><Port>{_Port}</Port><EDRateId>SID</EDRateId><EDRateTextId>PID</EDRateTextId>" + DeviceRates((101, "WBC"), (102, "HGB")) + "</BloodAnalizer_Mythic18_Options>";

    /// <summary>
    /// An ORU^R01 with control ID 1. PID-5 holds surname, given and middle name, and OBR-3 becomes
    /// the identifier. The WBC and HGB codes sit in the second component of OBX-3.
    /// </summary>
    const string OruR01 = "MSH|^~\\&|ANALYZER||||20240305||ORU^R01|1|P|2.3.1||||||UNICODE\nPID|1||||Ivanov^Ivan^Ivanovich\nOBR|1||20240305\n"
        + "OBX|1|NM|6690-2^WBC^LN||7.5|10*9/L|||||F\nOBX|2|NM|718-7^HGB^LN||135|g/L|||||F";

    // the analyzer's side of a driver that connects out: accept, send the result, read the ACK
    static string PlayAnalyzer(TcpListener _Analyzer, string _Message)
    {
        // Blocks until the driver under test connects out to this listener.
        using var client = _Analyzer.AcceptTcpClient();
        var stream = client.GetStream();
        stream.SendInTwoBursts(Hl7(_Message));
        return stream.ReadUntil(FS + "\r");
    }

    [Fact]
    public void BC3600_ConnectsOutAndAcknowledgesResult()
    {
        var analyzer = new TcpListener(IPAddress.Loopback, 0);
        analyzer.Start();
        var driver = new AnalyzerDriver_Hemotological_BC3600();
        // The system picks the listener's port through port 0, and the driver is told to connect
        // to it.
        var results = Start(driver, BC3600Options(((IPEndPoint)analyzer.LocalEndpoint).Port));

        Assert.Contains("|ACK^R01|", PlayAnalyzer(analyzer, OruR01));
        var result = results.Next();
        Assert.Equal("20240305", result.Identifier);
        // BC3600 shortens the given and middle names to initials.
        Assert.Equal("Ivanov I. I.", result.Text);
        AssertRates(result, ("WBC", "7.5", 201), ("HGB", "135", 202));
        driver.StopRead();
        analyzer.Stop();
    }

    [Fact]
    public void BC760_ConnectsOutAndAcknowledgesResult()
    {
        var analyzer = new TcpListener(IPAddress.Loopback, 0);
        analyzer.Start();
        var driver = new AnalyzerDriver_Hemotological_BC760();
        var results = Start(driver, BC760Options(((IPEndPoint)analyzer.LocalEndpoint).Port));

        // OBR-3 becomes the identifier, and values keep their text as sent, such as 6.50.
        string message = Hl7("MSH|^~\\&|ANALYZER||||20240115103000+0300||ORU^R01|42|P|2.3.1\nPID|1||PAT001||Ivanov^Ivan^Petrovich\n"
            + "OBR|1||123456\nOBX|1|NM|6690-2^WBC^LN||6.50|10*9/L|||||F\nOBX|2|NM|718-7^HGB^LN||145|g/L|||||F");
        using (var client = analyzer.AcceptTcpClient())
        {
            var stream = client.GetStream();
            stream.SendInTwoBursts(message);
            Assert.Contains("|ACK^R01|", stream.ReadUntil(FS + "\r"));
            var result = results.Next();
            Assert.Equal("123456", result.Identifier);
            Assert.Equal("Ivanov I. P.", result.Text);
            AssertRates(result, ("WBC", "6.50", 101), ("HGB", "145", 102));

            // results 15 s and 22 s after connecting still go over the same link
            Thread.Sleep(14000);
            stream.Send(message);
            Assert.Contains("|ACK^R01|", stream.ReadUntil(FS + "\r"));
            Thread.Sleep(7000);
            stream.Send(message);
            Assert.Contains("|ACK^R01|", stream.ReadUntil(FS + "\r"));
            // No second connection is waiting, so the driver kept its first link instead of
            // reconnecting.
            Assert.False(analyzer.Pending());
        }
        driver.StopRead();
        analyzer.Stop();
    }

    [Fact]
    public void BC5380_AcknowledgesResultAndAnswersContainerQuery()
    {
        int port = FreePort();
        var driver = new AnalyzerDriver_Hemotological_BC5380();
        // Answers the driver's container query; only number 12345 is found. The birth date makes
        // the patient exactly 40 for the Age observation. Product 1, biomaterial 2 and container 3
        // match the test-mode row in the options.
        driver.OrderContainerRequestEvent += (string _Number, out OrderContainerInfo _Info, out string _Error) =>
        {
            _Info = new OrderContainerInfo
            {
                PatientSName = "Ivanov", PatientName = "Ivan", PatientSex = "M", PatientBirthdate = DateTime.Today.AddYears(-40),
                OrderDate = new DateTime(2024, 3, 5), BioId = 2, ContId = 3, ProductContainers = new() { new() { ProdId = 1 } }
            };
            _Error = null;
            return _Number == "12345";
        };
        var results = Start(driver, BC5380Options(port));
        using (var client = Connect(port))
        {
            var stream = client.GetStream();
            stream.SendInTwoBursts(Hl7(OruR01));
            // Compares the whole acknowledgement: VT start, MSH and MSA separated by CR, MSA
            // accepting control ID 1, then FS and CR.
            Assert.Equal(VT + "MSH|^~\\&|LIS||||20240305000000||ACK^R01|1|P|2.3.1||||||UNICODE\rMSA|AA|1" + CR + FS + CR, stream.ReadUntil(FS + "\r"));
            var result = results.Next();
            Assert.Equal("20240305", result.Identifier);
            // Unlike BC3600, BC5380 keeps the full name as the text.
            Assert.Equal("Ivanov Ivan Ivanovich", result.Text);
            AssertRates(result, ("WBC", "7.5", 301), ("HGB", "135", 302));

            // An ORM^O01 query with control ID 7 asks for container 12345 in ORC-3.
            stream.Send(Hl7("MSH|^~\\&|ANALYZER||||20240305140709||ORM^O01|7|P|2.3.1||||||UNICODE\nORC|RF||12345"));
            string reply = stream.ReadUntil(FS + "\r");
            // The ORR^O02 reply accepts control ID 7. It carries the container with the take mode,
            // blood mode, test mode and reference group from the options, and the age derived from
            // the birth date.
            Assert.Contains("|ORR^O02|", reply);
            Assert.Contains("MSA|AA|7", reply);
            Assert.Contains("ORC|AF|12345", reply);
            Assert.Contains("OBX|1|IS|08001^Take Mode^99MRC||O||||||F", reply);
            Assert.Contains("||W|", reply);
            Assert.Contains("||CBC+5DIFF|", reply);
            Assert.Contains("||General|", reply);
            Assert.Contains("OBX|5|NM|30525-0^Age^LN||40|yr|||||F", reply);
        }
        driver.StopRead();
    }

    [Fact]
    public void MicroCC20Plus_ReadsReportFromSerialLine()
    {
        // Two reports each end with TRANSFER FINISH. The checked result is report 15, whose WBC
        // and HGB are picked out of its long list of code, value and unit triples.
        var result = ReadOverSerialLine(new AnalyzerDriver_Hemotological_MicroCC20Plus(), MicroCC20PlusOptions, "R,14,2024-01-15,10:20:00,Petrov,M,35,Y,Whole Blood,General,1000,5,Lab,Petrov,Admin,Smith,WBC,5.5,10^9/L,1234,\r\nTRANSFER FINISH"
            + "R,15,2024-01-15,10:30:00,Ivanov,M,35,Y,Whole Blood,General,1001,5,Lab,Petrov,Admin,Smith,WBC,6.5,10^9/L,LYM#,2.1,10^9/L,MID#,0.5,10^9/L,"
            + "GRA#,3.9,10^9/L,LYM%,32.3,%,MID%,7.7,%,GRA%,60.0,%,RBC,4.50,10^12/L,HGB,140,g/L,MCHC,340,g/L,MCH,31.1,pg,MCV,91.5,fL,RDW-CV,13.0,%,"
            + "RDW-SD,45.0,fL,HCT,41.2,%,PLT,250,10^9/L,MPV,9.5,fL,PDW,16.0,%,PCT,0.24,%,P-LCR,25.0,%,1234,\r\nTRANSFER FINISH");
        Assert.Equal("15", result.Identifier);
        Assert.Equal("Ivanov", result.Text);
        AssertRates(result, ("WBC", "6.5", 101), ("HGB", "140", 102));
    }

    [Fact]
    public void Mythic18_ReceivesEveryResultSentInARow()
    {
        int port = FreePort();
        var driver = new AnalyzerDriver_Hemotological_Mythic18();
        var results = Start(driver, Mythic18Options(port));
        using var device = new UdpClient();
        for (int i = 1; i <= 3; i++)
        {
            // Each datagram carries a distinct SID and PID and a WBC value with a leading space; i
            // = 2 gives SID 123452 and WBC " 6.2".
            byte[] datagram = Encoding.ASCII.GetBytes($"MYTHIC 18;V1.0;RESULT\r\nDATE;15/01/2024\r\nTIME;10:30:00\r\nMODE;NORMAL\r\nSID;12345{i}\r\nPID;PAT00{i}\r\nWBC; 6.{i}\r\nHGB; 14.5\r\nEND_RESULT\r\n");
            device.Send(datagram, datagram.Length, "127.0.0.1", port);
        }
        // Datagrams may be handled in any order, so results are sorted by identifier before
        // checking.
        var received = Enumerable.Range(1, 3).Select(_ => results.Next()).OrderBy(x => x.Identifier).ToList();
        for (int i = 1; i <= 3; i++)
        {
            Assert.Equal($"12345{i}", received[i - 1].Identifier);
            Assert.Equal($"PAT00{i}", received[i - 1].Text);
            // The leading space of each value is dropped, so " 6.1" is stored as 6.1.
            AssertRates(received[i - 1], ("WBC", $"6.{i}", 101), ("HGB", "14.5", 102));
        }
        driver.StopRead();
    }

    [Fact]
    public void Drivers_RefuseForeignOptionsAndBusyPortAndIgnoreOtherMessages()
    {
        // Options with another driver's root element, or no options at all, make SetOptions fail.
        Assert.False(new AnalyzerDriver_Hemotological_BC5380().SetOptions(1, "BC5380", BC760Options(15760)));
        Assert.False(new AnalyzerDriver_Hemotological_Mythic18().SetOptions(1, "Mythic", "<wrong/>"));

        var busy = new TcpListener(IPAddress.Loopback, 0);
        // While this listener holds the port, BC5380's StartRead cannot open its listening socket
        // and reports the socket-open message.
        busy.Start();
        var bc5380 = new AnalyzerDriver_Hemotological_BC5380();
        Assert.True(bc5380.SetOptions(1, "BC5380", BC5380Options(((IPEndPoint)busy.LocalEndpoint).Port)) && bc5380.Init());
        Assert.False(bc5380.StartRead());
        Assert.StartsWith("Ошибка открытия сокета", bc5380.GetLastException().Message);
        busy.Stop();

        var analyzer = new TcpListener(IPAddress.Loopback, 0);
        analyzer.Start();
        var bc3600 = new AnalyzerDriver_Hemotological_BC3600();
        var results = Start(bc3600, BC3600Options(((IPEndPoint)analyzer.LocalEndpoint).Port));
        using (var client = analyzer.AcceptTcpClient())
        {
            var stream = client.GetStream();
            // An ADT^A01 is not a result message; the pause lets the driver handle it before the
            // ORU arrives.
            stream.Send(Hl7("MSH|^~\\&|ANALYZER||||20240305140709||ADT^A01|5|P|2.3.1\nPID|1||||Ivanov^Ivan"));
            Thread.Sleep(1000);
            stream.Send(Hl7(OruR01));
            Assert.Equal("20240305", results.Next().Identifier);
            // Nothing beyond that one result was produced.
            Assert.Empty(results);
        }
        bc3600.StopRead();
        analyzer.Stop();
    }
}
