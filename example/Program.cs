// Plays Revit for the add-in: a stand-in Revit with a new project open loads the add-in the way its manifest says,
// starts it, and runs the link's work on this thread until Ctrl+C.
using System.Reflection;
using System.Text.Json;
using System.Xml.Linq;
using Autodesk.Revit.StandIn;
using Autodesk.Revit.UI;

// The example's settings (port, pairing code) stay out of this user's own Torbelio folder.
if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TORBELIO_FOLDER")))
    Environment.SetEnvironmentVariable("TORBELIO_FOLDER", Path.Combine(Path.GetTempPath(), "Torbelio-example"));
string folder = Environment.GetEnvironmentVariable("TORBELIO_FOLDER")!;

var host = new RevitHost();
string here = AppContext.BaseDirectory;
var manifest = XDocument.Load(Path.Combine(here, "Torbelio.addin")).Root!.Element("AddIn")!;
var assembly = Assembly.LoadFrom(Path.Combine(here, manifest.Element("Assembly")!.Value));
var app = (IExternalApplication)Activator.CreateInstance(assembly.GetType(manifest.Element("FullClassName")!.Value, true)!)!;
var result = app.OnStartup(host.UIControlledApplication);

using (var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "settings.json"))))
{
    Console.WriteLine($"port:         {settings.RootElement.GetProperty("port").GetInt32()}");
    Console.WriteLine($"pairing code: {settings.RootElement.GetProperty("pairingCode").GetString()}");
}
Console.WriteLine($"settings:     {folder}");
Console.WriteLine($"OnStartup:    {result}");
Console.WriteLine("Answering on Revit's thread; Ctrl+C stops.");

var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
while (!stop.Wait(20))
    host.Pump();
app.OnShutdown(host.UIControlledApplication);
