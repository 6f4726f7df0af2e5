/*
 * Starts the add-in inside Revit and ties its parts together. OnStartup loads settings and builds
 * a chain from a Dispatcher to a Revit external event to a WorkQueue whose raise callback fires
 * that event. It then makes a Link and a BridgeServer whose handlers are Link's methods, registers
 * the dockable pane, hooks document and view events to Link, and builds the ribbon. The ribbon
 * icons are drawn at run time with WPF onto frozen bitmaps. When Revit raises the event,
 * Dispatcher drains the queue on Revit's own thread.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace VelneNex;

/// <summary>Where Revit starts the add-in: the link runs from here on.</summary>
public sealed class App : IExternalApplication
{
    /// <summary>
    /// Set before the try block, so it refers to this instance even when OnStartup later returns
    /// Failed.
    /// </summary>
    internal static App? Current { get; private set; }
    /// <summary>
    /// The null! initialisers only quiet the compiler: these properties stay null until OnStartup
    /// assigns them, and they stay null if startup fails first.
    /// </summary>
    internal Settings Settings { get; private set; } = null!;
    internal BridgeServer? Server { get; private set; }
    internal WorkQueue Queue { get; private set; } = null!;
    internal Link Link { get; private set; } = null!;
    internal Pane Pane { get; private set; } = null!;
    /// <summary>
    /// Holds Server.Start's return value. OnStartup does not check it and still returns Succeeded,
    /// so a failed start is kept here instead of aborting the add-in.
    /// </summary>
    internal string? StartError { get; private set; }
    internal string RevitVersion { get; private set; } = "";
    internal string RevitBuild { get; private set; } = "";

    /// <summary>
    /// Revit identifies the dockable pane by this GUID. RegisterDockablePane and TogglePane both
    /// use this one value, so they always refer to the same pane.
    /// </summary>
    public static readonly DockablePaneId PaneId =
        new(new Guid("6E4C2B1A-9D3F-4C57-8B0E-2F7A91D5C3E8"));

    public Result OnStartup(UIControlledApplication app)
    {
        Current = this;
        try
        {
            RevitVersion = app.ControlledApplication.VersionNumber;
            RevitBuild = app.ControlledApplication.VersionBuild;
            // The Settings property shares its name with its type, so Settings.Load() binds to the
            // type's static method. The loaded result is then written straight back by Save.
            Settings = Settings.Load();
            Settings.Save();

            // The link talks to Revit only through this queue: the request
            // comes in on a network thread, Revit runs it, the answer goes out
            // on that same thread.
            var dispatcher = new Dispatcher();
            // The external event is created here, during startup, because Revit only allows that
            // inside an API context. Raise only asks Revit to call Dispatcher.Execute once Revit
            // is ready.
            var external = ExternalEvent.Create(dispatcher);
            Queue = new WorkQueue(() => external.Raise());
            // The dispatcher needs the queue, and the queue needs the event built from the
            // dispatcher. This circle is closed by setting the field last; until then Execute does
            // nothing.
            dispatcher.Queue = Queue;

            // Link must exist before the server, because the initialiser below binds the server's
            // handlers to this Link instance's methods.
            Link = new Link(this);
            Server = new BridgeServer(Settings)
            {
                OnHealth = Link.Health,
                OnModel = Link.Model,
                OnQuery = Link.Query,
                OnEdit = Link.Edit,
                Paused = () => Link.Paused,
            };
            StartError = Server.Start();

            Pane = new Pane(this);
            app.RegisterDockablePane(PaneId, "Torbelio — دستیار", Pane);

            // Opening, creating or activating a view all pass the document to Touch. Closing any
            // document calls Forget, whichever document it was.
            app.ControlledApplication.DocumentChanged += Link.OnDocumentChanged;
            app.ControlledApplication.DocumentOpened += (_, e) => Link.Touch(e.Document);
            app.ControlledApplication.DocumentCreated += (_, e) => Link.Touch(e.Document);
            app.ControlledApplication.DocumentClosed += (_, _) => Link.Forget();
            app.ViewActivated += (_, e) => Link.Touch(e.Document);
            AddRibbon(app);
            return Result.Succeeded;
        }
        catch (Exception e)
        {
            // Steps already done are not undone here. For example, if the pane or ribbon throws
            // after the server has started, the server keeps running.
            TaskDialog.Show("Torbelio", "The Torbelio link could not start:\n\n" + e.Message);
            return Result.Failed;
        }
    }

    public Result OnShutdown(UIControlledApplication app)
    {
        // Server is null when startup failed before the server was built, hence the null check.
        Server?.Stop();
        return Result.Succeeded;
    }

    // --- the ribbon ---------------------------------------------------

    private static void AddRibbon(UIControlledApplication app)
    {
        // CreateRibbonTab throws when a tab of that name exists. Catching only that exception lets
        // the panels still be added to the existing tab.
        try { app.CreateRibbonTab("Torbelio"); }
        catch (Autodesk.Revit.Exceptions.ArgumentException) { /* the tab is already there */ }
        var panel = app.CreateRibbonPanel("Torbelio", "Assistant");
        // Revit finds the command to run from the assembly path and the class's full name. This
        // button alone uses Always as its availability class, so it works with no project open.
        var button = new PushButtonData(
            "TorbelioAssistant",
            "Assistant\nدستیار",
            Assembly.GetExecutingAssembly().Location,
            typeof(TogglePane).FullName)
        {
            ToolTip = "Open دستیار — ask for changes to this model in your own words.",
            LongDescription = "The assistant reads the model that is open, and changes it through the Revit API. Every answer is one step in Revit's Undo list.",
            LargeImage = Icon(32),
            Image = Icon(16),
            AvailabilityClassName = typeof(Always).FullName,
        };
        panel.AddItem(button);

        var structure = app.CreateRibbonPanel("Torbelio", "Structure");
        var importing = new PushButtonData(
            "TorbelioEtabsImport",
            "ETABS\n→ Revit",
            Assembly.GetExecutingAssembly().Location,
            typeof(ImportCommand).FullName)
        {
            ToolTip = "Bring the structure ETABS designed into this project: columns, beams, slabs and walls, with ETABS's design on them.",
            LongDescription =
                "Reads the running ETABS (Tools ▸ Torbelio Link) or its .e2k file. This project's levels and grids are the order: ETABS's stories and grids are matched to them, every difference is shown, and the order wins. Run it again after ETABS changes: what changed is updated, what is new is made. One step in Revit's Undo list.",
            LargeImage = FrameIcon(32),
            Image = FrameIcon(16),
            AvailabilityClassName = typeof(ProjectOpen).FullName,
        };
        structure.AddItem(importing);

        structure.AddItem(Button("TorbelioReinforce", "Reinforce",
            typeof(ReinforceCommand),
            "The bars of every beam and column, from ETABS's design, as Revit rebar.",
            "Beams become continuous lines (B-1 …) with continuous and extra bars and stirrup zones; columns become stacks and types (C-1 …) with laps and ties — by the project's rules (Torbelio ▸ Rules). Run again after ETABS changes: the bars are made anew.",
            BarsIcon));
        structure.AddItem(Button("TorbelioDrawings", "Drawings",
            typeof(DrawingsCommand),
            "The drawing set: plans, column and beam details with sections, bar schedules — on A1 sheets, and as a PDF.",
            "Made from the same detail as the rebar; run again and every sheet it made is made anew. The PDF goes in a «Drawings» folder beside the project.",
            SheetIcon));
        structure.AddItem(Button("TorbelioRules", "Rules",
            typeof(RulesCommand),
            "The detailing rules of this project: covers, bar sizes, stirrup spacings, the lap table.",
            "The office's own by default (the sample's drawings); change them for this project.",
            RulesIcon));
        structure.AddItem(Button("TorbelioTitle", "Title\nblock",
            typeof(TitleCommand),
            "What every sheet's title block says: client, contractor, project, the people, drawing numbers, revisions.",
            "Saved in this project. «Drawings» writes it on every sheet — make the drawings again after a change.",
            TitleIcon));
        structure.AddItem(Button("TorbelioTemplate", "Template",
            typeof(TemplateCommand),
            "The Revit template the drawings take their look from — and Torbelio's own template as a file.",
            "Text styles, line styles, the dimension style, grid bubbles, tags, the title block and the plans' view templates come from the template chosen here. Save Torbelio's template, change it in Revit, and choose it: every drawing set follows it.",
            TemplateIcon));
    }

    /// <summary>
    /// Builds every remaining structure button the same way. Each one gets ProjectOpen availability
    /// and icons drawn at 32 and 16 pixels by the given painter.
    /// </summary>
    private static PushButtonData Button(
        string id, string text, Type command, string tip, string more,
        Func<int, BitmapSource> icon) =>
        new(id, text, Assembly.GetExecutingAssembly().Location, command.FullName)
        {
            ToolTip = tip,
            LongDescription = more,
            LargeImage = icon(32),
            Image = icon(16),
            AvailabilityClassName = typeof(ProjectOpen).FullName,
        };

    // Made when an icon is drawn, not when App is first touched: the link starts before anything of WPF is needed.
    private static Brush Blue => new SolidColorBrush(Color.FromRgb(31, 95, 191));   // #1F5FBF
    /// <summary>
    /// Each read builds a new brush. An icon that reads Blue twice therefore paints with two
    /// separate brush objects.
    /// </summary>
    private static Brush Grey => new SolidColorBrush(Color.FromRgb(107, 114, 128)); // #6B7280
    /// <summary>
    /// All icons are designed on a 32-unit grid and scaled by s. At size 16, s is 0.5, so the back
    /// sheet at (9,3) with width 19 and height 22 lands at (4.5,1.5), 9.5 by 11 pixels.
    /// </summary>
    private static BitmapSource TemplateIcon(int size) => Draw(size, (g, s) =>
    {
        var grey = new Pen(Grey, 1.8 * s);
        g.DrawRectangle(Brushes.White, grey, new Rect(9 * s, 3 * s, 19 * s, 22 * s));
        g.DrawRectangle(Brushes.White, grey, new Rect(4 * s, 8 * s, 19 * s, 22 * s));
        var rule = new Pen(Blue, 1.6 * s);
        foreach (var y in new[] { 14.0, 18.5, 23.0 })
            g.DrawLine(rule, new Point(7.5 * s, y * s), new Point(19.5 * s, y * s));
    });

    private static BitmapSource TitleIcon(int size) => Draw(size, (g, s) =>
    {
        g.DrawRectangle(Brushes.White, new Pen(Grey, 2 * s), new Rect(3 * s, 5 * s, 26 * s, 22 * s));
        var rule = new Pen(Blue, 1.6 * s);
        g.DrawRectangle(null, rule, new Rect(13 * s, 13 * s, 16 * s, 14 * s));
        g.DrawLine(rule, new Point(13 * s, 18 * s), new Point(29 * s, 18 * s));
        g.DrawLine(rule, new Point(13 * s, 22.5 * s), new Point(29 * s, 22.5 * s));
        g.DrawLine(rule, new Point(19 * s, 18 * s), new Point(19 * s, 27 * s));
    });

    /// <summary>
    /// Paints the visual with scale size/32, then renders it into a square bitmap. At 96 dpi, one
    /// WPF unit is one pixel. Pbgra32 leaves unpainted areas transparent, and Freeze makes the
    /// bitmap read-only so WPF can share it across threads.
    /// </summary>
    private static BitmapSource Draw(int size, Action<DrawingContext, double> paint)
    {
        var visual = new DrawingVisual();
        using (var g = visual.RenderOpen())
            paint(g, size / 32.0);
        var target = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }

    private static BitmapSource BarsIcon(int size) => Draw(size, (g, s) =>
    {
        g.DrawRectangle(null, new Pen(Grey, 2 * s), new Rect(2 * s, 9 * s, 28 * s, 14 * s));
        var bar = new Pen(Blue, 2.4 * s);
        g.DrawLine(bar, new Point(5 * s, 12.5 * s), new Point(27 * s, 12.5 * s));
        g.DrawLine(bar, new Point(5 * s, 19.5 * s), new Point(27 * s, 19.5 * s));
        // The first element, 9.0, makes this a double array; 16 and 23 are widened. The three
        // uprights are the stirrups drawn across the two bars.
        foreach (var x in new[] { 9.0, 16, 23 })
            g.DrawLine(new Pen(Blue, 1.4 * s), new Point(x * s, 11 * s), new Point(x * s, 21 * s));
    });

    private static BitmapSource SheetIcon(int size) => Draw(size, (g, s) =>
    {
        g.DrawRectangle(Brushes.White, new Pen(Grey, 2 * s), new Rect(3 * s, 6 * s, 26 * s, 20 * s));
        // A filled blue block with no outline sits in the sheet's lower-right corner, inside the
        // grey border.
        g.DrawRectangle(Blue, null, new Rect(19 * s, 20 * s, 9 * s, 5 * s));
        var rule = new Pen(Blue, 1.6 * s);
        g.DrawLine(rule, new Point(6 * s, 11 * s), new Point(17 * s, 11 * s));
        g.DrawLine(rule, new Point(6 * s, 15 * s), new Point(17 * s, 15 * s));
    });

    private static BitmapSource RulesIcon(int size) => Draw(size, (g, s) =>
    {
        g.DrawRectangle(Brushes.White, new Pen(Grey, 2 * s), new Rect(4 * s, 5 * s, 24 * s, 22 * s));
        var rule = new Pen(Blue, 1.6 * s);
        foreach (var y in new[] { 11.0, 16, 21 })
            g.DrawLine(rule, new Point(4 * s, y * s), new Point(28 * s, y * s));
        g.DrawLine(rule, new Point(12 * s, 5 * s), new Point(12 * s, 27 * s));
    });

    /// <summary>
    /// Does the same steps as Draw, written out inline. Two grey posts and a blue top band are all
    /// filled with no outline.
    /// </summary>
    private static BitmapSource FrameIcon(int size)
    {
        var visual = new DrawingVisual();
        using (var g = visual.RenderOpen())
        {
            double s = size / 32.0;
            g.DrawRectangle(Grey, null, new Rect(5 * s, 11 * s, 5 * s, 19 * s));
            g.DrawRectangle(Grey, null, new Rect(22 * s, 11 * s, 5 * s, 19 * s));
            g.DrawRectangle(Blue, null, new Rect(2 * s, 5 * s, 28 * s, 7 * s));
        }
        var target = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }

    /// <summary>
    /// Draws the assistant button's icon: a rounded blue box with a triangular tail below it and
    /// three white dots in a row.
    /// </summary>
    private static BitmapSource Icon(int size)
    {
        var visual = new DrawingVisual();
        using (var g = visual.RenderOpen())
        {
            double s = size / 32.0;
            // Read once, so the box and its tail are filled with one brush object instead of two
            // fresh ones from the Blue getter.
            var brush = Blue;
            g.DrawRoundedRectangle(brush, null, new Rect(2 * s, 3 * s, 28 * s, 20 * s), 5 * s, 5 * s);
            var tail = new StreamGeometry();
            using (var c = tail.Open())
            {
                // The figure is filled and closed. The three points (8,22), (8,29) and (15,22)
                // therefore form a solid triangle joined back to its start.
                c.BeginFigure(new Point(8 * s, 22 * s), true, true);
                c.LineTo(new Point(8 * s, 29 * s), true, false);
                c.LineTo(new Point(15 * s, 22 * s), true, false);
            }
            g.DrawGeometry(brush, null, tail);
            var dot = Brushes.White;
            foreach (var x in new[] { 10.0, 16, 22 })
                g.DrawEllipse(dot, null, new Point(x * s, 13 * s), 2.2 * s, 2.2 * s);
        }
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }
}

/// <summary>The ribbon button: show or hide the assistant's window.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class TogglePane : IExternalCommand
{
    /// <summary>
    /// Looks up the registered pane by PaneId and flips its visibility, so each click shows or
    /// hides it.
    /// </summary>
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var pane = data.Application.GetDockablePane(App.PaneId);
        if (pane.IsShown()) pane.Hide();
        else pane.Show();
        return Result.Succeeded;
    }
}

/// <summary>The assistant is always there, even with no project open.</summary>
public sealed class Always : IExternalCommandAvailability
{
    /// <summary>
    /// Always returning true keeps the button enabled whatever the selection or document state.
    /// </summary>
    public bool IsCommandAvailable(UIApplication app, CategorySet selected) => true;
}

/// <summary>What Revit runs when the link has work waiting: the queue's.</summary>
internal sealed class Dispatcher : IExternalEventHandler
{
    /// <summary>
    /// Assigned by App after the external event exists. The null-conditional call in Execute covers
    /// the time before that.
    /// </summary>
    public WorkQueue? Queue;

    /// <summary>
    /// Revit calls this on its main thread after WorkQueue's callback raises the event. Drain
    /// receives the UIApplication needed to reach the model.
    /// </summary>
    public void Execute(UIApplication app) => Queue?.Drain(app);

    /// <summary>
    /// Revit shows this name when it refers to this external event.
    /// </summary>
    public string GetName() => "Torbelio link";
}
