/*
 * Tests the statistics client against an HttpListener that the test runs on a free local port. A
 * background thread records each request's method, path, ApiToken header and body into a blocking
 * queue. It answers with whatever status and text the test has set, so a test can inspect what
 * ClientCounter sent and also control what it gets back. ClientCounter keeps its options and
 * enabled flag in static state, so the constructor switches it on and points it at this server
 * before every test.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Windows.Forms;
using ClinicStatisticsCollectionSystemTitles;
using Newtonsoft.Json.Linq;
using StatisticsCollectionSystemClient;
using static Support;

public class StatisticsClientTests : IDisposable
{
    readonly HttpListener server = new HttpListener();
    /// <summary>
    /// The listener thread fills this queue and NextRequest drains it, handing requests across
    /// threads in arrival order.
    /// </summary>
    readonly BlockingCollection<(string Method, string Path, string Token, string Body)> requests = new();
    readonly string url;
    /// <summary>
    /// The listener thread reads these fields for every request, so a test sets them before the
    /// call whose answer they should shape.
    /// </summary>
    int status = 200;
    string answer = "OK";

    // the test's own statistics server on 127.0.0.1
    public StatisticsClientTests()
    {
        url = $"http://127.0.0.1:{FreePort()}/";
        server.Prefixes.Add(url);
        server.Start();
        new Thread(() =>
        {
            // Loops until Dispose closes the listener. The exception GetContext throws at that
            // point is swallowed, and the IsListening check then ends the loop.
            while (server.IsListening)
            {
                try
                {
                    var context = server.GetContext();
                    using (var reader = new StreamReader(context.Request.InputStream))
                        requests.Add((context.Request.HttpMethod, context.Request.Url.AbsolutePath, context.Request.Headers["ApiToken"], reader.ReadToEnd()));
                    byte[] bytes = Encoding.UTF8.GetBytes(answer);
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
                catch (HttpListenerException) { }
            }
        }) { IsBackground = true }.Start();
        ClientCounter.IsEnabled = true;
        // Requests go to the counters path on this server, with the token sent in the ApiToken
        // header.
        ClientCounter.SetOptions(new Options { URL = url + "api/Counters", Token = "secret" });
    }

    public void Dispose() => server.Close();

    (string Method, string Path, string Token, string Body) NextRequest()
    {
        // Sends run asynchronously, so this waits up to ten seconds for a request before failing.
        Assert.True(requests.TryTake(out var request, TimeSpan.FromSeconds(10)), "no request arrived");
        return request;
    }

    [Fact]
    public void SetOptions_FallsBackToTheDefaults()
    {
        // A blank string resets the options to the built-in defaults, which hold both a URL and a
        // token.
        ClientCounter.SetOptions("  ");
        var defaults = ClientCounter.GlobalOptions;
        Assert.False(string.IsNullOrWhiteSpace(defaults.URL) || string.IsNullOrWhiteSpace(defaults.Token));

        // Text that is not the options' JSON leaves the defaults in place.
        ClientCounter.SetOptions("not the options' JSON");
        Assert.Equal((defaults.URL, defaults.Token), (ClientCounter.GlobalOptions.URL, ClientCounter.GlobalOptions.Token));

        // In valid JSON, a blank URL or an empty token falls back to the default for that field
        // alone.
        ClientCounter.SetOptions("{\"URL\":\" \",\"Token\":\"mine\"}");
        Assert.Equal((defaults.URL, "mine"), (ClientCounter.GlobalOptions.URL, ClientCounter.GlobalOptions.Token));
        ClientCounter.SetOptions("{\"URL\":\"http://stats.local/api/Counters\",\"Token\":\"\"}");
        Assert.Equal(("http://stats.local/api/Counters", defaults.Token), (ClientCounter.GlobalOptions.URL, ClientCounter.GlobalOptions.Token));
    }

    [Fact]
    public void SendRequestAsync_PostsEachCounterTypeUnlessDisabled()
    {
        // Sends one POST per counter type. RatioCounter sends Positive, SimpleCounter leaves Term
        // out, and every other type sends the term 2.5.
        foreach (TypeCounter type in Enum.GetValues(typeof(TypeCounter)))
        {
            ClientCounter.SendRequestAsync(new CounterRequestTemplate("Counter " + type, type, Period.Day, 1, true, true), "PC", "Module", "1.0", 2.5);
            var request = NextRequest();
            Assert.Equal(("POST", "/api/Counters", "secret"), (request.Method, request.Path, request.Token));
            var json = JObject.Parse(request.Body);
            Assert.Equal(("Counter " + type, (int)type), ((string)json["Name"]!, (int)json["Type"]!));
            if (type == TypeCounter.RatioCounter)
                Assert.True((bool)json["Positive"]!);
            else if (type == TypeCounter.SimpleCounter)
                Assert.Null(json["Term"]);
            else
                Assert.Equal(2.5, (double)json["Term"]!);
        }

        // This predefined title is sent as a simple counter.
        ClientCounter.SendRequestAsync(LaboratoryTitles.ResultsReceived, "PC", "Module", "1.0", 0);
        Assert.Equal((int)TypeCounter.SimpleCounter, (int)JObject.Parse(NextRequest().Body)["Type"]!);

        // With the client disabled, neither a counter nor the DBMS info reaches the server within
        // a second.
        ClientCounter.IsEnabled = false;
        ClientCounter.SendRequestAsync(LaboratoryTitles.OrdersSended, "PC", "Module", "1.0", 1);
        DbManagementSystemSender.SendDbManagementSystemInfo("127.0.0.1", "PostgreSQL", "15", "", "1", null);
        Assert.False(requests.TryTake(out _, TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public void SendRequestCheckConnection_ReturnsTheBodyOrTheErrorWithTheServersText()
    {
        answer = "alive";
        // A 200 answer returns the body text.
        Assert.Equal("alive", ClientCounter.SendRequestCheckConnection());
        var request = NextRequest();
        Assert.Equal(("GET", "/api/Counters", "secret"), (request.Method, request.Path, request.Token));

        // A 403 returns an error text that holds the status code and ends with a newline and the
        // server's body.
        status = 403;
        answer = "bad token";
        string error = ClientCounter.SendRequestCheckConnection();
        Assert.Contains("403", error);
        Assert.EndsWith("\nbad token", error);
    }

    [Fact]
    public void SendDbManagementSystemInfo_PostsToTheServersDbmsAddress()
    {
        ClientCounter.SetClient("Clinic", "1027700000000", "770001001");
        // The DBMS info goes to a path on the same server outside the counters URL. It carries the
        // client name set by SetClient and the size as given.
        DbManagementSystemSender.SendDbManagementSystemInfo("10.0.0.5", "PostgreSQL", "15", "Community", "3", 1.5f);
        var request = NextRequest();
        Assert.Equal(("POST", "/api/DbManagementSys/PutDbManagementSystem", "secret"), (request.Method, request.Path, request.Token));
        var json = JObject.Parse(request.Body);
        Assert.Equal(("PostgreSQL", "Clinic", 1.5), ((string)json["Type"]!, (string)json["Client"]!["Name"]!, (double)json["SizeOfDatabase"]!));
    }

    // answers the dialog that ShowOptions opens: types into its boxes and presses OK, or presses Cancel
    static bool ShowOptionsAnswered(ref string _Options, string? _Url, string? _Token)
    {
        // A WinForms timer raises Tick from the UI message loop, so it fires while ShowOptions has
        // its dialog open; it keeps ticking every 200 ms until the form is found.
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (s, e) =>
        {
            var form = Application.OpenForms.OfType<FormOptions>().FirstOrDefault();
            if (form == null)
                return;
            timer.Stop();
            if (_Url == null)
            {
                ((Button)form.CancelButton).PerformClick();
                return;
            }
            // The first text box takes the URL and the second the token.
            var boxes = form.Controls.OfType<TextBox>().ToList();
            boxes[0].Text = _Url;
            boxes[1].Text = _Token;
            ((Button)form.AcceptButton).PerformClick();
        };
        timer.Start();
        return ClientCounter.ShowOptions(ref _Options);
    }

    [Fact]
    public void ShowOptions_AcceptedStoresTheOptionsAndCancelledChangesNothing()
    {
        string options = "";
        // Accepting stores both values globally and writes them back into the options string as
        // JSON.
        Assert.True(ShowOptionsAnswered(ref options, "http://stats.local/api/Counters", "new-token"));
        Assert.Equal(("http://stats.local/api/Counters", "new-token"), (ClientCounter.GlobalOptions.URL, ClientCounter.GlobalOptions.Token));
        Assert.Equal("{\"URL\":\"http://stats.local/api/Counters\",\"Token\":\"new-token\"}", options);

        // Cancelling returns false and keeps the token stored in the previous step.
        Assert.False(ShowOptionsAnswered(ref options, null, null));
        Assert.Equal("new-token", ClientCounter.GlobalOptions.Token);
    }
}
