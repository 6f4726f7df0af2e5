// Stands in for ETABS running the Torbelio Link: started with the structure it serves, it answers until stopped.
using Torbelio.EtabsLink;

string? structure = null, slabs = null, folder = null;
int port = 8789;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
    else if (args[i] == "--folder" && i + 1 < args.Length) folder = args[++i];
    else if (structure == null) structure = args[i];
    else slabs ??= args[i];
}

if (structure == null || !File.Exists(structure) || (slabs != null && !File.Exists(slabs)))
{
    Console.Error.WriteLine("Usage: EtabsLink structure.json [slabforces.json] [--port 8789] [--folder where etabs.json goes]");
    return 1;
}

folder ??= Link.DefaultFolder;
using var link = new Link(Path.GetFullPath(structure), slabs == null ? null : Path.GetFullPath(slabs), folder, port);
Console.WriteLine($"Torbelio Link stand-in on http://127.0.0.1:{link.Port}, paired through {Path.Combine(folder, "etabs.json")}. Ctrl+C stops it.");

var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
return 0;
