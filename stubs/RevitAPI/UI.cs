// Stands in for Revit's API (RevitAPIUI.dll): the UI application and document, the selection, the ribbon as plain
// data, dockable panes, external commands and events, and the task dialog (which writes to standard error).
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }

        internal TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public partial class Selection
    {
        private readonly Document _doc;
        private List<ElementId> _ids = new();

        internal Selection(Document doc) { _doc = doc; }

        /// <summary>What is selected and still there.</summary>
        public ICollection<ElementId> GetElementIds() => _ids.Where(id => _doc.GetElement(id) != null).ToList();

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            if (elementIds == null) throw new Exceptions.ArgumentException("The ids are null.");
            var missing = elementIds.FirstOrDefault(id => _doc.GetElement(id) == null);
            if (missing != null) throw new Exceptions.ArgumentException($"The element {missing} is not in this document.");
            _ids = elementIds.Distinct().ToList();
        }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded = 0, Failed = -1, Cancelled = 1 }

    public partial class UIApplication
    {
        internal UIApplication(ApplicationServices.Application application) { App = application; }

        internal ApplicationServices.Application App { get; }
        internal UIDocument Active;
        private readonly Dictionary<Document, UIDocument> _docs = new();

        public UIDocument ActiveUIDocument => Active;
        /// <summary>
        /// This stub always returns zero, unlike Revit, which gives the handle of its main window.
        /// </summary>
        public nint MainWindowHandle => IntPtr.Zero;

        public DockablePane GetDockablePane(DockablePaneId id)
        {
            var panes = App.Host?.UIControlledApplication.Panes;
            if (id == null || panes == null || !panes.TryGetValue(id.Guid, out var pane))
                throw new Exceptions.ArgumentException("No dockable pane with that id is registered.");
            return pane;
        }

        internal UIDocument Of(Document doc)
        {
            if (!_docs.TryGetValue(doc, out var ui)) _docs[doc] = ui = new UIDocument(this, doc);
            return ui;
        }
    }

    public partial class UIDocument
    {
        private readonly UIApplication _app;

        internal UIDocument(UIApplication app, Document document)
        {
            _app = app;
            Document = document;
            Selection = new Selection.Selection(document);
        }

        public Document Document { get; }
        public Selection.Selection Selection { get; }

        /// <summary>Opens the view. Revit will not switch views while a transaction is open.</summary>
        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (value == null || !Document.Has(value) || value.IsTemplate) throw new Exceptions.ArgumentException("The view cannot be opened: it is not a view of this document, or it is a template.");
                if (Document.Open != null) throw new Exceptions.InvalidOperationException("The active view cannot be changed while a transaction is open.");
                Document.ActiveView = value;
                _app.App.Host?.UIControlledApplication.RaiseViewActivated(Document);
            }
        }

        /// <summary>The active view, unless it is one nothing is drawn in (a schedule).</summary>
        public View ActiveGraphicalView => Document.ActiveView is ViewSchedule ? null : Document.ActiveView;

        /// <summary>
        /// After the checks nothing happens in this stub, whereas Revit brings the elements into
        /// view and zooms to them.
        /// </summary>
        public void ShowElements(ICollection<ElementId> elementIds)
        {
            if (elementIds == null || elementIds.Count == 0) throw new Exceptions.ArgumentException("There are no elements to show.");
            var missing = elementIds.FirstOrDefault(id => Document.GetElement(id) == null);
            if (missing != null) throw new Exceptions.ArgumentException($"The element {missing} is not in this document.");
        }
    }

    public partial class UIControlledApplication
    {
        internal readonly Dictionary<Guid, DockablePane> Panes = new();
        internal readonly Dictionary<string, List<RibbonPanel>> Tabs = new();

        internal UIControlledApplication(ApplicationServices.ControlledApplication controlled) { ControlledApplication = controlled; }

        public ApplicationServices.ControlledApplication ControlledApplication { get; }

        public event EventHandler<ViewActivatedEventArgs> ViewActivated;

        internal void RaiseViewActivated(Document doc) => ViewActivated?.Invoke(this, new ViewActivatedEventArgs(doc));

        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrWhiteSpace(tabName)) throw new Exceptions.ArgumentException("The tab needs a name.");
            if (Tabs.ContainsKey(tabName)) throw new Exceptions.ArgumentException($"The ribbon already has a tab «{tabName}».");
            Tabs[tabName] = new List<RibbonPanel>();
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!Tabs.TryGetValue(tabName ?? "", out var panels)) throw new Exceptions.ArgumentException($"There is no ribbon tab «{tabName}».");
            if (panels.Any(p => p.Name == panelName)) throw new Exceptions.ArgumentException($"The tab «{tabName}» already has a panel «{panelName}».");
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }

        /// <summary>Keeps the provider; the pane itself is built when Revit's window is, which never happens here.</summary>
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            if (id == null || provider == null) throw new Exceptions.ArgumentException("The pane needs an id and a provider.");
            if (Panes.ContainsKey(id.Guid)) throw new Exceptions.ArgumentException("A dockable pane with that id is already registered.");
            Panes[id.Guid] = new DockablePane(title, provider);
        }
    }

    public partial class RibbonPanel
    {
        internal RibbonPanel(string name) { Name = name; }

        internal string Name { get; }
        internal readonly List<RibbonItem> Items = new();

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (itemData == null) throw new Exceptions.ArgumentException("The item is null.");
            if (Items.Any(i => i.Data.Name == itemData.Name)) throw new Exceptions.ArgumentException($"The panel already has an item «{itemData.Name}».");
            var item = new RibbonItem(itemData);
            Items.Add(item);
            return item;
        }
    }

    public partial class RibbonItem
    {
        internal RibbonItem(RibbonItemData data) { Data = data; }

        internal RibbonItemData Data { get; }
    }

    public partial class RibbonItemData
    {
        internal RibbonItemData(string name) { Name = name; }

        internal string Name { get; }
    }

    public partial class ButtonData : RibbonItemData
    {
        // kept as plain objects, so that nothing here needs WPF loaded until a picture is handed over
        private object _image, _largeImage;

        internal ButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text; AssemblyName = assemblyName; ClassName = className;
        }

        /// <summary>
        /// These are internal and read-only in this stub, whereas Revit's ButtonData lets an add-in
        /// read and set the text, assembly name and class name.
        /// </summary>
        internal string Text { get; }
        internal string AssemblyName { get; }
        internal string ClassName { get; }

        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public ImageSource Image { get => (ImageSource)_image; set => _image = value; }
        public ImageSource LargeImage { get => (ImageSource)_largeImage; set => _largeImage = value; }
    }

    public partial class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text, assemblyName, className) { }

        public string AvailabilityClassName { get; set; }
    }

    public partial class DockablePaneId
    {
        public DockablePaneId(Guid guid) { Guid = guid; }

        internal Guid Guid { get; }
    }

    /// <summary>What a pane provider fills in when Revit builds the pane.</summary>
    public partial class DockablePaneProviderData
    {
        internal DockablePaneProviderData() { }

        public System.Windows.FrameworkElement FrameworkElement { get; set; }
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public partial class DockablePane
    {
        private bool _shown;

        internal DockablePane(string title, IDockablePaneProvider provider) { Title = title; Provider = provider; }

        internal string Title { get; }
        internal IDockablePaneProvider Provider { get; }

        /// <summary>
        /// This stub only flips a flag and has no pane window, whereas Revit shows or hides the
        /// docked pane.
        /// </summary>
        public void Show() => _shown = true;
        public void Hide() => _shown = false;
        public bool IsShown() => _shown;
    }

    public partial class ExternalCommandData
    {
        internal ExternalCommandData(UIApplication application) { Application = application; }

        public UIApplication Application { get; }
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { }

    internal static partial class Requests
    {
        internal const ExternalEventRequest Accepted = 0;
        internal const ExternalEventRequest Pending = (ExternalEventRequest)1;
    }

    /// <summary>An event whose handler runs when the host pumps it, on the pumping thread.</summary>
    public partial class ExternalEvent
    {
        private ExternalEvent(IExternalEventHandler handler, StandIn.RevitHost host) { Handler = handler; Host = host; }

        internal IExternalEventHandler Handler { get; }
        internal StandIn.RevitHost Host { get; }
        internal bool Raised;

        public static ExternalEvent Create(IExternalEventHandler handler)
        {
            if (handler == null) throw new Exceptions.ArgumentException("The handler is null.");
            var host = StandIn.RevitHost.Current ?? throw new Exceptions.InvalidOperationException("There is no Revit to create an external event in.");
            var made = new ExternalEvent(handler, host);
            host.Register(made);
            return made;
        }

        public ExternalEventRequest Raise()
        {
            lock (this)
            {
                if (Raised) return Requests.Pending;
                Raised = true;
                return Requests.Accepted;
            }
        }
    }

    public enum TaskDialogResult { }

    public enum TaskDialogCommandLinkId { }

    [Flags]
    public enum TaskDialogCommonButtons { Close = 32 }

    internal static partial class Dialogs
    {
        internal const TaskDialogResult Close = (TaskDialogResult)8;
    }

    /// <summary>No window here: what the dialog says goes to standard error, and its default answer comes back.</summary>
    public partial class TaskDialog
    {
        private readonly string _title;
        private readonly List<string> _links = new();

        public TaskDialog(string title) { _title = title; }

        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string ExpandedContent { get; set; }
        public string FooterText { get; set; }
        /// <summary>
        /// Show never reads this in this stub, unlike Revit, where it sets which buttons the dialog
        /// offers.
        /// </summary>
        public TaskDialogCommonButtons CommonButtons { get; set; }

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            new TaskDialog(title) { MainInstruction = mainInstruction }.Show();

        /// <summary>
        /// This stub ignores the id, whereas in Revit the id is what Show returns when that link is
        /// chosen.
        /// </summary>
        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingContent) =>
            _links.Add(mainContent + (string.IsNullOrEmpty(supportingContent) ? "" : " — " + supportingContent));

        public TaskDialogResult Show()
        {
            var text = new List<string> { "[" + _title + "]" };
            foreach (var part in new[] { MainInstruction, MainContent, ExpandedContent, FooterText })
                if (!string.IsNullOrEmpty(part)) text.Add(part);
            text.AddRange(_links.Select(l => "  > " + l));
            Console.Error.WriteLine(string.Join(Environment.NewLine, text));
            return Dialogs.Close;
        }
    }
}
