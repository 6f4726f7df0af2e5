using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace VelneNex;

// Revit's API is named in full here: its ribbon has a TextBox of its own.
/// <summary>
/// The assistant's dockable pane: whether the link listens, how to pair with it, the open model, a Pause switch and
/// what the link has said. A plain class, so that Revit can take it before any window exists; the panel is built
/// when Revit asks for it.
/// </summary>
internal sealed class Pane : Autodesk.Revit.UI.IDockablePaneProvider
{
    private readonly App _app;

    public Pane(App app) => _app = app;

    /// <summary>
    /// Revit calls this when it registers the pane. The link, the settings and any start error are
    /// read once here, so the port and pairing code shown are the values from that moment.
    /// </summary>
    public void SetupDockablePane(Autodesk.Revit.UI.DockablePaneProviderData data)
    {
        var link = _app.Link;
        var root = new DockPanel { Margin = new Thickness(8), Background = Brushes.White };

        var head = new StackPanel();
        head.Children.Add(new TextBlock
        {
            Text = _app.StartError ?? $"Listening on 127.0.0.1:{_app.Settings.Port}",
            Foreground = _app.StartError is null ? Brushes.DarkGreen : Brushes.Firebrick,
            TextWrapping = TextWrapping.Wrap,
        });
        head.Children.Add(new TextBlock { Text = "Port", Foreground = Brushes.DimGray, Margin = new Thickness(0, 6, 0, 0) });
        head.Children.Add(new TextBox { Text = _app.Settings.Port.ToString(), IsReadOnly = true });
        head.Children.Add(new TextBlock { Text = "Pairing code", Foreground = Brushes.DimGray, Margin = new Thickness(0, 6, 0, 0) });
        head.Children.Add(new TextBox { Text = _app.Settings.PairingCode, IsReadOnly = true, FontFamily = new FontFamily("Consolas") });
        var document = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        head.Children.Add(document);
        // IsChecked is set before the handlers are attached, so the initial value does not write
        // back to the link.
        var pause = new CheckBox { Content = "Pause: the assistant neither reads nor changes the model", IsChecked = link.Paused, Margin = new Thickness(0, 6, 0, 6) };
        pause.Checked += (_, _) => link.Paused = true;
        pause.Unchecked += (_, _) => link.Paused = false;
        head.Children.Add(pause);
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);

        var said = new ListBox();
        root.Children.Add(said);
        // The line may arrive on another thread, so the list is only touched through its own
        // dispatcher.
        link.Said += line => said.Dispatcher.BeginInvoke(() =>
        {
            said.Items.Add(line);
            said.ScrollIntoView(line);
        });

        // The title changes on Revit's events, which the panel does not hear: look again now and then.
        void Show() => document.Text = link.Title is { } title ? "Open: " + title : "No model is open.";
        Show();
        // This timer ticks on the thread that built the panel, so Show can set the text directly.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => Show();
        timer.Start();

        data.FrameworkElement = root;
    }
}
