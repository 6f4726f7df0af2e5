/*
 * Starts the add-in through OnStartup and drives its HTTP endpoints with real requests, while a
 * background thread pumps the host's external events. Started picks a free loopback port and
 * writes it, with one allowed origin, to settings.json in a temporary folder set in
 * TORBELIO_FOLDER. After startup it reads back the pairing code from that file. Every request
 * sends that code unless a test overrides it, and StartTests share one Started through the class
 * fixture. WorkQueueTests check the queue's timeout and that exceptions reach the caller.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Autodesk.Revit.StandIn;
using VelneNex;
using Xunit;

namespace Torbelio.Tests;

/// <summary>The add-in started as Revit starts it, in the stand-in host, its external events pumped on a thread of their own.</summary>
public sealed class Started : IDisposable
{
    public readonly RevitHost Host = new();
    public readonly App App = new();
    public readonly HttpClient Http = new();
    /// <summary>
    /// Each fixture gets its own folder, which Dispose deletes with everything in it.
    /// </summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "torbelio-start-" + Guid.NewGuid().ToString("N"));
    public readonly string Code;
    /// <summary>
    /// Marked volatile so the pump thread sees the flag Dispose sets instead of a cached value.
    /// </summary>
    private volatile bool _stop;
    private readonly Thread _pump;

    public Started()
    {
        // The add-in works in this folder: the pairing code read back below comes from its
        // settings.json.
        Environment.SetEnvironmentVariable("TORBELIO_FOLDER", Folder);
        // Port 0 lets the OS choose a free port. The listener stops at once so the add-in can bind
        // that port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Directory.CreateDirectory(Folder);
        // The doubled braces are literal braces in the interpolated string.
        File.WriteAllText(Path.Combine(Folder, "settings.json"), $"{{\"port\":{port},\"origins\":[\"https://assistant.example\"]}}");

        // The pump starts before OnStartup, so it is already draining events while startup runs.
        // IsBackground keeps it from holding the process open, and the 5 ms sleep keeps the loop
        // from spinning.
        _pump = new Thread(() => { while (!_stop) { Host.Pump(); Thread.Sleep(5); } }) { IsBackground = true };
        _pump.Start();
        App.OnStartup(Host.UIControlledApplication);
        Assert.Null(App.StartError);
        // The file written above has no pairingCode, so the value comes from startup; if startup
        // did not write one, GetProperty throws here.
        Code = JsonDocument.Parse(File.ReadAllText(Path.Combine(Folder, "settings.json"))).RootElement.GetProperty("pairingCode").GetString();
        Http.BaseAddress = new Uri($"http://127.0.0.1:{port}/");
    }

    /// <summary>
    /// Sends one request synchronously. It uses the fixture's pairing code unless code is given,
    /// and adds Origin and a JSON body only when they are given. Every reply body is parsed as
    /// JSON, so a reply that is not JSON fails the test here.
    /// </summary>
    public (HttpStatusCode Status, JsonElement Body) Send(HttpMethod method, string path, string body = null, string code = null, string origin = null)
    {
        var request = new HttpRequestMessage(method, path);
        request.Headers.Add("X-Pairing-Code", code ?? Code);
        if (origin != null) request.Headers.Add("Origin", origin);
        if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        var response = Http.Send(request);
        return (response.StatusCode, JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement);
    }

    /// <summary>
    /// Shutdown runs while the pump is still going. The pump is then stopped and joined before the
    /// folder is deleted.
    /// </summary>
    public void Dispose()
    {
        App.OnShutdown(Host.UIControlledApplication);
        _stop = true;
        _pump.Join();
        Directory.Delete(Folder, true);
    }
}

/// <summary>
/// The primary constructor takes the shared fixture, so every test in this class uses one started
/// add-in and its one document.
/// </summary>
public class StartTests(Started s) : IClassFixture<Started>
{
    [Fact]
    public void Health_says_the_open_project()
    {
        var (status, body) = s.Send(HttpMethod.Get, "health");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(body.GetProperty("open").GetBoolean());
        Assert.Equal(s.Host.Document.Title, body.GetProperty("document").GetString());
    }

    [Fact]
    public void Model_is_the_snapshot_of_the_project_and_an_edit_shows_in_it()
    {
        var (status, body) = s.Send(HttpMethod.Get, "model");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(s.Host.Document.Title, body.GetProperty("title").GetString());
        Assert.NotEmpty(body.GetProperty("levels").EnumerateArray());

        s.Send(HttpMethod.Post, "edit", """{"ops":[{"op":"walls","rect":[0,0,8,5],"level":"Level 1"}]}""");
        // Walls on the 8 × 5 rectangle add four elements to the model's element count.
        Assert.Equal(body.GetProperty("elements").GetInt32() + 4, s.Send(HttpMethod.Get, "model").Body.GetProperty("elements").GetInt32());
    }

    [Fact]
    public void Query_answers_rows()
    {
        var (status, body) = s.Send(HttpMethod.Post, "query", "{\"list\":\"levels\"}");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.NotEmpty(body.GetProperty("rows").EnumerateArray());
    }

    [Fact]
    public void Edit_answers_its_reply()
    {
        // With dryRun, the reply still counts the one op as applied and echoes dryRun back.
        var (status, body) = s.Send(HttpMethod.Post, "edit", "{\"label\":\"Two levels\",\"dryRun\":true,\"ops\":[{\"op\":\"levels\",\"count\":2,\"height\":3}]}");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(body.GetProperty("ok").GetBoolean());
        Assert.Equal(1, body.GetProperty("applied").GetInt32());
        Assert.True(body.GetProperty("dryRun").GetBoolean());
    }

    /// <summary>
    /// Each row is a request with the status and error code it should get: a wrong pairing code
    /// gives 401, an unlisted origin 403, a body that is not JSON 400, and an unknown path 404.
    /// </summary>
    [Theory]
    [InlineData("GET", "health", null, "WRONG", null, 401, "pairing-code")]
    [InlineData("GET", "health", null, null, "https://elsewhere.example", 403, "origin")]
    [InlineData("POST", "query", "list: levels", null, null, 400, "body")]
    [InlineData("GET", "nothing", null, null, null, 404, "not-found")]
    public void Refused(string method, string path, string body, string code, string origin, int status, string error)
    {
        var reply = s.Send(new HttpMethod(method), path, body, code, origin);
        Assert.Equal(status, (int)reply.Status);
        Assert.Equal(error, reply.Body.GetProperty("error").GetString());
    }

    [Fact]
    public void A_paused_link_refuses_the_model_and_still_answers_health()
    {
        // Paused is shared fixture state, so finally resets it even when an assert fails. While
        // paused, model answers 423 even with the listed origin, but health still answers 200.
        s.App.Link.Paused = true;
        try
        {
            var (status, body) = s.Send(HttpMethod.Get, "model", origin: "https://assistant.example");
            Assert.Equal(423, (int)status);
            Assert.Equal("paused", body.GetProperty("error").GetString());
            Assert.Equal(HttpStatusCode.OK, s.Send(HttpMethod.Get, "health").Status);
        }
        finally { s.App.Link.Paused = false; }
    }
}

public class WorkQueueTests
{
    [Fact]
    public void Work_Revit_does_not_take_in_time_is_busy_and_never_runs()
    {
        // The no-op callback never drains the queue, so Run gives up after 50 ms with RevitBusy.
        // The later Drain must not run the work that was abandoned.
        var queue = new WorkQueue(() => { });
        bool ran = false;
        Assert.Throws<RevitBusy>(() => queue.Run(_ => ran = true, TimeSpan.FromMilliseconds(50)));
        queue.Drain(null);
        Assert.False(ran);
    }

    [Fact]
    public void What_the_work_throws_is_thrown_to_the_caller()
    {
        WorkQueue queue = null;
        // queue is declared before the lambda so the lambda can capture it. The callback queues a
        // Drain on the thread pool, so the work runs on another thread while Run waits. The work's
        // exception must come back out of Run with its message.
        queue = new WorkQueue(() => ThreadPool.QueueUserWorkItem(_ => queue.Drain(null)));
        var e = Assert.Throws<InvalidOperationException>(() => queue.Run<int>(_ => throw new InvalidOperationException("no walls here"), TimeSpan.FromSeconds(5)));
        Assert.Equal("no walls here", e.Message);
    }
}
