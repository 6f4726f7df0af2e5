using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;

namespace VelneNex;

/// <summary>
/// The link's door: HTTP on 127.0.0.1 only, for the assistant — a browser page from one of the origins in the
/// settings, or an agent on this machine — that sends the pairing code in the X-Pairing-Code header.
/// </summary>
internal sealed class BridgeServer
{
    private readonly Settings _settings;
    private HttpListener? _listener;

    public BridgeServer(Settings settings) => _settings = settings;

    public Func<object> OnHealth { get; set; } = null!;
    public Func<object> OnModel { get; set; } = null!;
    public Func<QueryRequest, object> OnQuery { get; set; } = null!;
    public Func<EditRequest, EditReply> OnEdit { get; set; } = null!;
    public Func<bool> Paused { get; set; } = () => false;

    /// <summary>Null when listening; otherwise why not, for the pane to show.</summary>
    public string? Start()
    {
        var listener = new HttpListener();
        // Only the loopback prefix is registered, so other machines cannot reach the link; the
        // Origin and pairing-code checks guard against pages and programs on this one.
        listener.Prefixes.Add($"http://127.0.0.1:{_settings.Port}/");
        try { listener.Start(); }
        catch (Exception e)
        {
            return $"The link could not listen on 127.0.0.1:{_settings.Port} ({e.Message}). "
                + $"Another program may hold that port: choose another «port» in {Settings.FilePath} and restart Revit.";
        }
        _listener = listener;
        // A background thread does not keep Revit's process alive after the add-in stops.
        new Thread(() => Listen(listener)) { IsBackground = true, Name = "Torbelio link" }.Start();
        return null;
    }

    public void Stop() => _listener?.Close();

    private void Listen(HttpListener listener)
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (Exception) { return; }   // stopped: the listener throws while it closes
            // Each on its own thread: a health check must not wait behind an edit.
            ThreadPool.QueueUserWorkItem(_ => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var (status, body) = Serve(context.Request, response);
            byte[] bytes;
            // A body that cannot be serialized still gets a JSON refusal, as a 500 instead of the
            // status Serve chose.
            try { bytes = body is null ? [] : JsonSerializer.SerializeToUtf8Bytes(body, Wire.Options); }
            catch (Exception e)
            {
                status = 500;
                bytes = JsonSerializer.SerializeToUtf8Bytes(new Refusal(Refusal.Failed, e.Message), Wire.Options);
            }
            response.StatusCode = status;
            // Bodiless answers, such as the 204 preflight, carry no content type.
            if (bytes.Length > 0) response.ContentType = "application/json; charset=utf-8";
            response.OutputStream.Write(bytes);
            response.Close();
        }
        catch (Exception) { /* the caller went away */ }
    }

    private (int Status, object? Body) Serve(HttpListenerRequest request, HttpListenerResponse response)
    {
        string? origin = request.Headers["Origin"];
        if (origin is not null)
        {
            // Only browser pages send Origin. A request without it is taken as an agent on this
            // machine, and only the pairing code guards it.
            if (!_settings.Origins.Contains(origin, StringComparer.OrdinalIgnoreCase))
                return (403, new Refusal(Refusal.Origin,
                    $"This link does not answer pages from «{origin}». Add it to «origins» in {Settings.FilePath} and restart Revit."));
            // The caller's own origin is echoed back rather than "*". Vary keeps caches from
            // reusing this answer for another origin.
            response.AddHeader("Access-Control-Allow-Origin", origin);
            response.AddHeader("Vary", "Origin");
            // The browser asks first whether it may send the pairing code and a JSON body.
            if (request.HttpMethod == "OPTIONS")
            {
                response.AddHeader("Access-Control-Allow-Methods", "GET, POST");
                response.AddHeader("Access-Control-Allow-Headers", "Content-Type, X-Pairing-Code");
                return (204, null);
            }
        }

        // Preflight has already returned above, because browsers do not send custom headers such
        // as X-Pairing-Code on it.
        string? code = request.Headers["X-Pairing-Code"];
        if (code != _settings.PairingCode)
            return (401, new Refusal(Refusal.PairingCode, code is null
                ? "Send the pairing code Revit's Torbelio pane shows, in the X-Pairing-Code header."
                : "That is not the pairing code Revit's Torbelio pane shows."));

        // AbsolutePath leaves out the query string, so "/health?x=1" still matches "GET /health".
        string route = request.HttpMethod + " " + request.Url!.AbsolutePath;
        if (route is not ("GET /health" or "GET /model" or "POST /query" or "POST /edit"))
            return (404, new Refusal(Refusal.NotFound,
                $"There is no «{route}» here: the link answers GET /health, GET /model, POST /query and POST /edit."));

        // Health answers even while paused, so a caller can tell a paused link from one that is
        // down.
        if (route != "GET /health" && Paused())
            return (423, new Refusal(Refusal.Paused,
                "The link is paused in Revit's Torbelio pane. Switch Pause off there, then ask again."));

        // The body is read before Revit is asked: a body that is not a request is the caller's to mend.
        object? body = null;
        if (request.HttpMethod == "POST")
        {
            try
            {
                using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
                string text = reader.ReadToEnd();
                body = route == "POST /query"
                    ? JsonSerializer.Deserialize<QueryRequest>(text, Wire.Options)
                    : JsonSerializer.Deserialize<EditRequest>(text, Wire.Options);
            }
            catch (JsonException e) { return (400, new Refusal(Refusal.Body, "The body is not a request: " + e.Message)); }
            // A body of the JSON literal null deserializes without error to null.
            if (body is null)
                return (400, new Refusal(Refusal.Body, "The body is not a request: send a JSON object."));
        }

        try
        {
            // A null body means a GET route; POST bodies dispatch by their deserialized type.
            return (200, body switch
            {
                QueryRequest query => OnQuery(query),
                EditRequest edit => OnEdit(edit),
                _ => route == "GET /health" ? OnHealth() : OnModel(),
            });
        }
        catch (RevitBusy e) { return (503, new Refusal(Refusal.Busy, e.Message)); }
        catch (NoDocument e) { return (409, new Refusal(Refusal.NoRevit, e.Message)); }
        catch (Exception e) { return (500, new Refusal(Refusal.Failed, e.Message)); }
    }
}
