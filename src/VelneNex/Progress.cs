using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace VelneNex;

/// <summary>
/// The steps of a long job as the engineer watches them: the stages with their weights, the current item, a line of
/// text, and a Stop button. The job calls Begin for each stage and Item for each thing it makes; a Stop pressed in the
/// window is answered at the next Begin or Item, by Stopped, so the job's transaction rolls everything back.
/// <para>
/// The window lives on a thread of its own: the job holds Revit's thread the whole time, and a window on that thread
/// would neither repaint nor hear its button. Only Show and the window class name WPF types; None has no window and
/// only keeps the time each stage took.
/// </para>
/// </summary>
internal sealed class Progress : IDisposable
{
    private readonly (string Stage, double Weight)[] _stages;
    private readonly List<(string Stage, TimeSpan Time)> _times = new();
    private readonly Stopwatch _clock = new();

    // What the window reads, a few times a second, from its own thread.
    private volatile string _stage = "";
    private volatile string _item = "";
    private volatile string _text = "";
    private volatile bool _canStop = true;
    private volatile bool _stop;
    private double _items, _extra;
    /// <summary>
    /// This is an int so that Item can count with Interlocked.Increment on the job's thread while
    /// Share reads it with Volatile.Read on the window's.
    /// </summary>
    private int _done;

    // Closes the window; the window's own type is never named here.
    private Action? _close;

    /// <summary>
    /// Null stages become none, and Share then always returns 0.
    /// </summary>
    private Progress((string Stage, double Weight)[] stages) { _stages = stages ?? Array.Empty<(string, double)>(); }

    /// <summary>No window: the stages are timed, and nothing can stop them.</summary>
    public static Progress None => new(Array.Empty<(string, double)>());

    /// <summary>The window of steps, owned by Revit's main window, open until Dispose.</summary>
    public static Progress Show(string title, string headline, nint owner, (string Stage, double Weight)[] stages)
    {
        var progress = new Progress(stages);
        progress._close = ProgressWindow.Open(progress, title, headline, owner);
        return progress;
    }

    /// <summary>
    /// A new stage: <paramref name="items"/> is how many Item calls it will make, <paramref name="extra"/> the seconds of
    /// work it does besides them (what the bar creeps through when nothing is counted). A stage that cannot be stopped
    /// greys the button out.
    /// </summary>
    public void Begin(string stage, double items, double extra = 0, bool canStop = true)
    {
        // The stop check comes first. A stage cut short is not ended here, but Times still counts
        // it while its clock runs.
        if (_stop) throw new Stopped();
        EndStage();
        _stage = stage ?? "";
        // Negative counts become 0, so the share within a stage never divides by a negative sum.
        _items = Math.Max(0, items);
        _extra = Math.Max(0, extra);
        Interlocked.Exchange(ref _done, 0);
        _item = "";
        _text = "";
        _canStop = canStop;
        _clock.Restart();
    }

    public void Item(string text)
    {
        if (_stop) throw new Stopped();
        Interlocked.Increment(ref _done);
        _item = text ?? "";
    }

    public void Say(string text) => _text = text ?? "";

    /// <summary>How long each stage took, for the end of the report.</summary>
    public string Times()
    {
        var all = _times.ToList();
        // A stage still running is counted up to now without being added to _times. Example:
        // "Time: Walls 2.3 s · Doors 0.8 s — 3.1 s in all."
        if (_clock.IsRunning && _stage.Length > 0) all.Add((_stage, _clock.Elapsed));
        if (all.Count == 0) return "";
        return "Time: " + string.Join(" · ", all.Select(t => t.Stage + " " + Seconds(t.Time)))
             + " — " + Seconds(TimeSpan.FromTicks(all.Sum(t => t.Time.Ticks))) + " in all.";
    }

    public void Dispose()
    {
        EndStage();
        // Exchange makes a second Dispose leave the window alone, and EndStage on a stopped clock
        // records nothing.
        var close = Interlocked.Exchange(ref _close, null);
        close?.Invoke();
    }

    // The stage that ends goes into the times.
    private void EndStage()
    {
        if (!_clock.IsRunning || _stage.Length == 0) return;
        _clock.Stop();
        _times.Add((_stage, _clock.Elapsed));
    }

    private static string Seconds(TimeSpan t) => t.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s";

    // ---- what the window reads ------------------------------------------------------------------------------------

    internal (string Stage, double Weight)[] Stages => _stages;
    internal string Stage => _stage;
    internal string Current => _item;
    internal string Text => _text;
    /// <summary>
    /// This is false once Stop is asked for, so the button stays grey.
    /// </summary>
    internal bool CanStop => _canStop && !_stop;
    internal bool Stopping => _stop;
    internal void Stop() => _stop = true;

    /// <summary>The whole job's share done, 0..1, by the stages' weights: the counted items, else the clock.</summary>
    internal double Share()
    {
        double total = _stages.Sum(s => Math.Max(0, s.Weight));
        // A stage not in the list gives 0. With repeated names the first one is used.
        int at = Array.FindIndex(_stages, s => s.Stage == _stage);
        if (total <= 0 || at < 0) return 0;
        // Item calls beyond the count are capped, so a stage never passes its own weight.
        double items = _items, extra = _extra, done = Math.Min(Volatile.Read(ref _done), items);
        // The clock's part never quite fills: a stage that runs over its guess keeps the bar short of the next.
        double clock = extra > 0 ? 1 - Math.Exp(-_clock.Elapsed.TotalSeconds / extra) : 0;
        // Example: weights 1 and 3, at the second stage, 10 items with 5 done and no extra, gives
        // within = 0.5 and share = (1 + 0.5·3) / 4 = 0.625. With extra = 10 s and 10 s gone, the
        // clock part is 1 − e⁻¹ ≈ 0.63.
        double within = items + extra > 0 ? (done + clock * extra) / (items + extra) : 0;
        double before = _stages.Take(at).Sum(s => Math.Max(0, s.Weight));
        return (before + within * Math.Max(0, _stages[at].Weight)) / total;
    }
}

/// <summary>The progress window, built in code; it reads the Progress it shows on a timer, and its Stop button asks it to stop.</summary>
internal sealed class ProgressWindow : Window
{
    private readonly Progress _progress;
    private readonly StackPanel _list = new() { Margin = new Thickness(0, 8, 0, 8) };
    private readonly ProgressBar _bar = new() { Height = 16, Minimum = 0, Maximum = 1 };
    private readonly TextBlock _item = new() { Margin = new Thickness(0, 8, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _text = new() { Margin = new Thickness(0, 4, 0, 0), Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap };
    private readonly Button _stop = new() { Content = "Stop", Width = 90, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
    private readonly List<TextBlock> _stageLines = new();

    /// <summary>Opens the window on a thread of its own and hands back what closes it.</summary>
    public static Action Open(Progress progress, string title, string headline, nint owner)
    {
        ProgressWindow? window = null;
        Exception? failed = null;
        // Open waits on this, so the caller gets either a shown window or the exception that
        // stopped it.
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            try
            {
                window = new ProgressWindow(progress, title, headline);
                if (owner != 0) new WindowInteropHelper(window).Owner = owner;
                window.Show();
            }
            catch (Exception e) { failed = e; }
            finally { ready.Set(); }
            // This is the window's message loop. It ends when the close action calls
            // InvokeShutdown.
            if (failed == null) System.Windows.Threading.Dispatcher.Run();
        });
        // WPF windows need a single-threaded apartment, and a background thread does not keep
        // Revit's process alive.
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        ready.Wait();
        // A window that could not open is the job's error, not a wait that never ends.
        if (failed != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(failed);
        // window is always set when failed is null. The close runs on the window's own thread, and
        // the caller does not wait for it.
        return () => window!.Dispatcher.BeginInvoke(() =>
        {
            window.Close();
            window.Dispatcher.InvokeShutdown();
        });
    }

    private ProgressWindow(Progress progress, string title, string headline)
    {
        _progress = progress;
        Title = title;
        Width = 460; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromRgb(251, 250, 247)); FontSize = 12.5;

        var root = new StackPanel { Margin = new Thickness(16) };
        root.Children.Add(new TextBlock { Text = headline, FontSize = 15, FontWeight = FontWeights.SemiBold });
        foreach (var (stage, _) in progress.Stages)
        {
            var line = new TextBlock { Text = "   " + stage, Foreground = Brushes.Gray };
            _stageLines.Add(line);
            _list.Children.Add(line);
        }
        root.Children.Add(_list);
        root.Children.Add(_bar);
        root.Children.Add(_item);
        root.Children.Add(_text);
        root.Children.Add(_stop);
        Content = root;

        _stop.Click += (_, _) =>
        {
            // The button greys out only at the next tick: a stage that cannot be stopped may already have begun.
            if (!_progress.CanStop) return;
            _progress.Stop();
            _stop.IsEnabled = false;
            _stop.Content = "Stopping…";
        };
        // Closing the window is asking to stop; the job closes it itself when it ends.
        Closing += (_, e) =>
        {
            // _closing is set only by Close below. Closing any other way is turned into a Stop
            // when the stage allows it.
            if (!_closing) { e.Cancel = true; if (_progress.CanStop) _progress.Stop(); }
        };
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        timer.Tick += (_, _) => Refresh();
        timer.Start();
    }

    private bool _closing;

    /// <summary>
    /// This hides Window.Close: only a call through a ProgressWindow reference sets _closing, and
    /// the close action makes one.
    /// </summary>
    public new void Close()
    {
        _closing = true;
        base.Close();
    }

    private void Refresh()
    {
        var stages = _progress.Stages;
        int at = Array.FindIndex(stages, s => s.Stage == _progress.Stage);
        for (int i = 0; i < _stageLines.Count; i++)
        {
            _stageLines[i].Text = (i < at ? "✓  " : i == at ? "▶  " : "   ") + stages[i].Stage;
            _stageLines[i].Foreground = i == at ? Brushes.Black : i < at ? Brushes.DarkGreen : Brushes.Gray;
            _stageLines[i].FontWeight = i == at ? FontWeights.SemiBold : FontWeights.Normal;
        }
        _bar.Value = _progress.Share();
        _item.Text = at < 0 && _progress.Stage.Length > 0 ? _progress.Stage + (_progress.Current.Length > 0 ? " — " + _progress.Current : "") : _progress.Current;
        _text.Text = _progress.Text;
        // Once stopping, the button keeps its disabled "Stopping…" state.
        if (!_progress.Stopping) _stop.IsEnabled = _progress.CanStop;
    }
}
