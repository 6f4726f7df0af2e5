// Stands in for Revit's API (RevitAPI.dll and RevitAPIUI.dll): the application objects and the events they raise.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>The running Revit: the documents it has open.</summary>
    public partial class Application
    {
        internal Application() { }

        internal ControlledApplication Controlled;
        internal readonly List<Document> Documents = new();
        internal StandIn.RevitHost Host;
    }

    public partial class ControlledApplication
    {
        internal ControlledApplication(Application application) { Application = application; }

        internal Application Application { get; }

        /// <summary>
        /// VersionNumber and VersionBuild are fixed strings in this stub, whereas Revit reports the
        /// number and build of the release that is running.
        /// </summary>
        public string VersionNumber => "2025";
        public string VersionBuild => "25.0.0.0 (stand-in)";

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentCreatedEventArgs> DocumentCreated;
        // The stand-in opens and closes no documents: these never fire, so they keep no handlers.
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed { add { } remove { } }
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened { add { } remove { } }

        internal void RaiseDocumentChanged(Document doc) => DocumentChanged?.Invoke(this, new DocumentChangedEventArgs(doc));
        internal void RaiseDocumentCreated(Document doc) => DocumentCreated?.Invoke(this, new DocumentCreatedEventArgs(doc));
    }
}

namespace Autodesk.Revit.DB.Events
{
    public partial class RevitAPIEventArgs : EventArgs
    {
        internal RevitAPIEventArgs() { }
    }

    public partial class RevitAPIPostEventArgs : RevitAPIEventArgs
    {
        internal RevitAPIPostEventArgs() { }
    }

    public partial class RevitAPIPostDocEventArgs : RevitAPIPostEventArgs
    {
        internal RevitAPIPostDocEventArgs(Document document) { Document = document; }

        public Document Document { get; }
    }

    public partial class DocumentChangedEventArgs : RevitAPIPostEventArgs
    {
        internal DocumentChangedEventArgs(Document document) { ChangedDocument = document; }

        internal Document ChangedDocument { get; }
    }

    public partial class DocumentClosedEventArgs : RevitAPIPostEventArgs
    {
        internal DocumentClosedEventArgs() { }
    }

    public partial class DocumentCreatedEventArgs : RevitAPIPostDocEventArgs
    {
        internal DocumentCreatedEventArgs(Document document) : base(document) { }
    }

    public partial class DocumentOpenedEventArgs : RevitAPIPostDocEventArgs
    {
        internal DocumentOpenedEventArgs(Document document) : base(document) { }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public partial class ViewActivatedEventArgs : RevitAPIPostEventArgs
    {
        internal ViewActivatedEventArgs(Document document) { Document = document; }

        public Document Document { get; }
    }
}
