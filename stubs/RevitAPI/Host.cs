// Stands in for Revit's API host, Revit itself (this class is not part of the API): it starts the stand-in application with
// a project open, and pumps the add-in's external events the way Revit's idle loop does.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Autodesk.Revit.StandIn
{
    public sealed partial class RevitHost
    {
        private static readonly AsyncLocal<RevitHost> Ambient = new();
        private static RevitHost _last;
        private readonly List<ExternalEvent> _events = new();
        private int _projects;

        /// <summary>An application with a new project open in a UIApplication.</summary>
        public RevitHost()
        {
            Application = new Application { Host = this };
            ControlledApplication = new ControlledApplication(Application);
            Application.Controlled = ControlledApplication;
            UIControlledApplication = new UIControlledApplication(ControlledApplication);
            UIApplication = new UIApplication(Application);
            Ambient.Value = this;
            _last = this;
            Document = Project();
            UIApplication.Active = UIApplication.Of(Document);
        }

        public Application Application { get; }
        public ControlledApplication ControlledApplication { get; }
        public UIControlledApplication UIControlledApplication { get; }
        public UIApplication UIApplication { get; }

        /// <summary>The open project.</summary>
        public Document Document { get; }

        /// <summary>Another new project with the default content (open, not active).</summary>
        public Document NewProject()
        {
            var doc = Project();
            ControlledApplication.RaiseDocumentCreated(doc);
            return doc;
        }

        /// <summary>Runs the handler of every external event raised so far, on this thread; how many ran.</summary>
        public int Pump()
        {
            List<ExternalEvent> raised;
            lock (_events) raised = _events.ToList();
            int ran = 0;
            foreach (var e in raised)
            {
                lock (e)
                {
                    if (!e.Raised) continue;
                    e.Raised = false;
                }
                ran++;
                // Handlers run only when Pump is called, on the caller's thread; Revit runs a
                // raised event's handler by itself once it is idle.
                try { e.Handler.Execute(UIApplication); }
                catch (Exception error) { Console.Error.WriteLine($"[{e.Handler.GetName()}] {error.GetType().Name}: {error.Message}"); }
            }
            return ran;
        }

        /// <summary>The host an external event made now belongs to: the one made last on this flow of control.</summary>
        internal static RevitHost Current => Ambient.Value ?? _last;

        internal void Register(ExternalEvent e)
        {
            lock (_events) _events.Add(e);
        }

        private Document Project()
        {
            var doc = NewProjectContent.Make(Application, "Project" + ++_projects);
            Application.Documents.Add(doc);
            return doc;
        }
    }
}
