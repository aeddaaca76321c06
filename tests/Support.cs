using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SimplexAnalyzerDriver_Common;
using SimplexAnalyzersCommon;

/// <summary>
/// Drives an analyzer driver as the connector does and plays its device.
/// </summary>
static class Support
{
    public const char VT = '\x0B', FS = '\x1C', CR = '\r', STX = '\x02', ETX = '\x03', ENQ = '\x05', ACK = '\x06', EOT = '\x04';

    public static string DeviceRates(params (int Id, string Code)[] _Rates) =>
        "<DeviceRates>" + string.Concat(_Rates.Select(x =>
            $"<ExternalDeviceRateBaseModel><rateId>{x.Id}</rateId><ExternalDeviceRateCode>{x.Code}</ExternalDeviceRateCode></ExternalDeviceRateBaseModel>")) + "</DeviceRates>";

    /// <summary>
    /// SetOptions, Init and StartRead as the connector calls them; results are collected
    /// </summary>
    public static BlockingCollection<ExternalDeviceResults> Start(AnalyzerDriver_Base _Driver, string _Options)
    {
        var results = new BlockingCollection<ExternalDeviceResults>();
        _Driver.DataReceivedEvent += (s, r) => results.Add(r);
        Assert.True(_Driver.SetOptions(1, "Device 1", _Options), "SetOptions");
        Assert.True(_Driver.Init(), "Init: " + _Driver.GetLastException().Message);
        Assert.True(_Driver.StartRead(), "StartRead: " + _Driver.GetLastException().Message);
        return results;
    }

    public static ExternalDeviceResults Next(this BlockingCollection<ExternalDeviceResults> _Results, int _Seconds = 15)
    {
        Assert.True(_Results.TryTake(out var result, TimeSpan.FromSeconds(_Seconds)), "no result arrived");
        return result;
    }

    public static void AssertRates(ExternalDeviceResults _Results, params (string Code, string Value, int RateId)[] _Expected)
    {
        Assert.Equal(_Expected.OrderBy(x => x.RateId),
            _Results.ExternalDeviceRateValues.Select(x => (x.ExternalDeviceRateCode, x.ExternalDeviceRateValue, x.RateId)).OrderBy(x => x.RateId));
    }

    public static string Hl7(string _Message) => VT + _Message.Replace("\n", "\r") + CR + FS + CR;

    /// <summary>
    /// Starts a serial driver on a new socat pty pair, writes the device's report to it and returns the result
    /// </summary>
    public static ExternalDeviceResults ReadOverSerialLine(AnalyzerDriver_Base _Driver, Func<string, string> _Options, string _Report)
    {
        using var pty = new Pty();
        var results = Start(_Driver, _Options(pty.Port));
        Thread.Sleep(1000);
        pty.Write(_Report);
        var result = results.Next();
        _Driver.StopRead();
        return result;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string TempFolder()
    {
        string path = Path.Combine(Path.GetTempPath(), "simplex-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Connects to a driver's listener, retrying while it starts
    /// </summary>
    public static TcpClient Connect(int _Port)
    {
        for (int i = 0; ; i++)
        {
            try { return new TcpClient("127.0.0.1", _Port); }
            catch (SocketException) when (i < 50) { Thread.Sleep(100); }
        }
    }

    public static void Send(this NetworkStream _Stream, string _Text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(_Text);
        _Stream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Sends the text in two bursts half a second apart, as a message split on its way
    /// </summary>
    public static void SendInTwoBursts(this NetworkStream _Stream, string _Text)
    {
        _Stream.Send(_Text.Substring(0, _Text.Length / 2));
        Thread.Sleep(500);
        _Stream.Send(_Text.Substring(_Text.Length / 2));
    }

    /// <summary>
    /// Reads until the text read so far ends with _End, or the time is up
    /// </summary>
    public static string ReadUntil(this NetworkStream _Stream, string _End, int _Seconds = 10, Encoding? _Encoding = null)
    {
        var text = new StringBuilder();
        var buffer = new byte[65536];
        var watch = Stopwatch.StartNew();
        while (!text.ToString().EndsWith(_End) && watch.Elapsed.TotalSeconds < _Seconds)
        {
            if (!_Stream.DataAvailable) { Thread.Sleep(20); continue; }
            int n = _Stream.Read(buffer, 0, buffer.Length);
            text.Append((_Encoding ?? Encoding.UTF8).GetString(buffer, 0, n));
        }
        return text.ToString();
    }

    /// <summary>
    /// A socat pty pair: the driver opens Port, the test writes the device's bytes to Device
    /// </summary>
    public sealed class Pty : IDisposable
    {
        readonly Process socat;
        public readonly string Port, Device;

        public Pty()
        {
            Port = Path.Combine(Path.GetTempPath(), "tty" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Device = Port + ".dev";
            socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={Port} pty,raw,echo=0,link={Device}") { UseShellExecute = false });
            for (int i = 0; i < 50 && !(File.Exists(Port) && File.Exists(Device)); i++)
                Thread.Sleep(100);
        }

        public void Write(string _Text)
        {
            using var device = new FileStream(Device, FileMode.Open, FileAccess.Write);
            byte[] bytes = Encoding.ASCII.GetBytes(_Text);
            device.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            try { socat.Kill(); } catch { }
        }
    }
}
