// Stands in for ETABS's Torbelio Link plug-in: pairs through etabs.json and serves a structure and slab forces file on 127.0.0.1.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Torbelio.EtabsLink;

public sealed class Link : IDisposable
{
    private readonly string _structure;
    private readonly string? _slabs;
    private readonly HttpListener _listener = new();

    public int Port { get; }
    public string Token { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>The folder the add-in reads etabs.json from: its own in the user's application data, or where TORBELIO_FOLDER moves it.</summary>
    public static string DefaultFolder
    {
        get
        {
            string? moved = Environment.GetEnvironmentVariable("TORBELIO_FOLDER");
            return !string.IsNullOrEmpty(moved)
                ? moved
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Torbelio");
        }
    }

    /// <summary>Claims the port, writes the pairing file into the folder and starts serving; port 0 takes a free one.</summary>
    public Link(string structure, string? slabs, string folder, int port = 8789)
    {
        _structure = structure;
        _slabs = slabs;
        Port = port != 0 ? port : FreePort();

        // the port first: a link that cannot have it leaves the pairing file to the one that answers there
        _listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
        _listener.Start();

        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "etabs.json"), JsonSerializer.Serialize(new { token = Token, port = Port }));
        _ = Task.Run(Serve);
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            var (status, body) = Answer(context.Request);
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            try { await context.Response.OutputStream.WriteAsync(bytes); context.Response.Close(); }
            catch (Exception) { }
        }
    }

    private (int Status, string Body) Answer(HttpListenerRequest request)
    {
        if (request.Headers["X-Torbelio-Token"] != Token)
            return (403, Message("That is not the token this link wrote in etabs.json. Start the Torbelio Link again."));

        string path = request.Url?.AbsolutePath ?? "";
        if (request.HttpMethod == "GET" && path == "/structure")
        {
            var structure = JsonNode.Parse(File.ReadAllText(_structure))!.AsObject();
            // What the link sends is read from the running program, whatever file it was started with.
            (structure["source"] ??= new JsonObject())["kind"] = "live";
            if (request.QueryString["design"] != "0") return (200, structure.ToJsonString());

            // Without design the structure goes as it is, less its design results.
            foreach (var key in structure.Select(p => p.Key).Where(k => k.Equals("design", StringComparison.OrdinalIgnoreCase)).ToList())
                structure.Remove(key);
            return (200, structure.ToJsonString());
        }
        if (request.HttpMethod == "GET" && path == "/slabs")
            return _slabs != null
                ? (200, File.ReadAllText(_slabs))
                : (409, Message("The model open in ETABS has no slab forces: start the link with a slab forces file."));

        return (404, Message("The Torbelio Link has no «" + path + "»."));
    }

    private static string Message(string text) => JsonSerializer.Serialize(new { message = text });

    public void Dispose() => _listener.Close();
}
