// Plays Revit for the add-in: a stand-in Revit with a new project open loads the add-in the way its manifest says,
// starts it, and runs the link's work on this thread until Ctrl+C.
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.StandIn;
using Autodesk.Revit.UI;

// The example's settings (port, pairing code) stay out of this user's own Torbelio folder.
if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TORBELIO_FOLDER")))
    Environment.SetEnvironmentVariable("TORBELIO_FOLDER", Path.Combine(Path.GetTempPath(), "Torbelio-example"));

var host = new RevitHost();
string here = AppContext.BaseDirectory;
var manifest = XDocument.Load(Path.Combine(here, "Torbelio.addin")).Root!.Element("AddIn")!;
var assembly = Assembly.LoadFrom(Path.Combine(here, manifest.Element("Assembly")!.Value));
var app = (IExternalApplication)Activator.CreateInstance(assembly.GetType(manifest.Element("FullClassName")!.Value, true)!)!;
var result = app.OnStartup(host.UIControlledApplication);

// What the pane would show: the pane itself is WPF, which does not run here.
var started = (VelneNex.App)app;
Console.WriteLine($"link:         {started.StartError ?? "listening on 127.0.0.1"}");
Console.WriteLine($"port:         {started.Settings.Port}");
Console.WriteLine($"pairing code: {started.Settings.PairingCode}");
Console.WriteLine($"settings:     {VelneNex.Settings.Folder}");
Console.WriteLine($"OnStartup:    {result}");
Console.WriteLine("Answering on Revit's thread. p and Enter: the pane's Pause switch. Ctrl+C stops.");

new Thread(() =>
{
    while (Console.ReadLine() is { } line)
        if (line.Trim() == "p")
            Console.WriteLine((started.Link.Paused = !started.Link.Paused) ? "paused" : "answering");
}) { IsBackground = true }.Start();

var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
while (!stop.Wait(20))
    host.Pump();
app.OnShutdown(host.UIControlledApplication);
