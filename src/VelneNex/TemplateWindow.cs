/*
 * A modal dialog built in code that edits two settings, the template path and the text size in per
 * cent, and can also write Torbelio's own template file on the spot. The constructor lays out the
 * controls, then fills the two boxes from the values passed in. None and Browse change only the
 * path box. The save button writes its file at once, whatever the dialog's result. OK checks both
 * boxes and only then sets TemplatePath and Percent and closes with a true result, which is the
 * only case in which TemplateCommand reads them.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Color = System.Windows.Media.Color;

namespace VelneNex;

/// <summary>
/// The Template window: the template the drawings take their look from (none: Torbelio's own standards), the size of
/// their text, and a button that saves Torbelio's own template as a file.
/// </summary>
internal sealed class TemplateWindow : Window
{
    private readonly Application _app;
    private readonly TextBox _path = new() { MinWidth = 380, Margin = new Thickness(0, 2, 6, 2) };
    private readonly TextBox _percent = new() { Width = 60, Margin = new Thickness(0, 2, 6, 2) };
    private readonly TextBlock _error = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _status = new() { Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap, FontSize = 11.5 };

    /// <summary>The chosen template's path; blank for Torbelio's own standards.</summary>
    public string TemplatePath { get; private set; } = "";
    /// <summary>The drawings' text size, in per cent of the office's own.</summary>
    public int Percent { get; private set; } = 100;

    /// <summary>
    /// template may be null when the project has no template chosen; it then shows as a blank path.
    /// </summary>
    public TemplateWindow(Application app, string template, int percent)
    {
        _app = app;
        Title = "Torbelio — template";
        Width = 640; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false; ResizeMode = ResizeMode.NoResize;
        Background = new SolidColorBrush(Color.FromRgb(251, 250, 247)); FontSize = 12.5;
        Content = Layout();
        _path.Text = template ?? "";
        // Written with the invariant culture so that Ok parses it back the same way.
        _percent.Text = percent.ToString(CultureInfo.InvariantCulture);
    }

    private UIElement Layout()
    {
        var root = new StackPanel { Margin = new Thickness(14) };
        // Makes a button that runs the given action on each click.
        Button Btn(string text, Action click)
        {
            var b = new Button { Content = text, Padding = new Thickness(12, 2, 12, 2), Margin = new Thickness(0, 2, 6, 2) };
            b.Click += (_, _) => click();
            return b;
        }

        root.Children.Add(Head("The template the drawings take their look from"));
        var row = new DockPanel();
        // A blank box is how "no template" is passed on: Ok accepts it, and TemplateStore keeps it
        // as an empty path, which later loads as null.
        var none = Btn("None", () => _path.Text = "");
        var browse = Btn("Browse…", Browse);
        // Each child docked right goes to the right of what is left, so None sits at the far
        // right, Browse to its left, and the path box, added last, fills the rest.
        DockPanel.SetDock(none, Dock.Right); row.Children.Add(none);
        DockPanel.SetDock(browse, Dock.Right); row.Children.Add(browse);
        row.Children.Add(_path);
        root.Children.Add(row);
        root.Children.Add(Help("Text styles, line styles, the dimension style, grid bubbles, tags, the title block and the plans' view templates "
            + "come from it. None: Torbelio's own."));

        root.Children.Add(Head("Torbelio's own template"));
        root.Children.Add(new WrapPanel { Children = { Btn("Save Torbelio's template…", SaveTemplate) } });
        root.Children.Add(Help("Save it, change it in Revit, and choose it above: every drawing set follows it."));

        root.Children.Add(Head("Text size"));
        root.Children.Add(new WrapPanel { Children = { _percent, new TextBlock { Text = "% of the office's size", VerticalAlignment = VerticalAlignment.Center } } });
        root.Children.Add(Help("The text on the drawings, as the drawing set makes it. 100 is the office's own."));

        root.Children.Add(_error);
        root.Children.Add(_status);
        // LastChildFill is off so that OK, the last child, is not stretched across the row.
        var buttons = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = false };
        // Setting DialogResult closes the window, and ShowDialog returns false, so TemplateCommand
        // returns Cancelled.
        var cancel = Btn("Cancel", () => { DialogResult = false; });
        cancel.IsCancel = true;
        var ok = Btn("OK", Ok);
        ok.IsDefault = true;
        DockPanel.SetDock(cancel, Dock.Right); buttons.Children.Add(cancel);
        DockPanel.SetDock(ok, Dock.Right); buttons.Children.Add(ok);
        root.Children.Add(buttons);
        return root;
    }

    private static TextBlock Head(string text) =>
        new() { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 4) };

    private static TextBlock Help(string text) =>
        new() { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, FontSize = 11, Margin = new Thickness(0, 0, 0, 4) };

    /// <summary>The folder the dialogs open onto, under My Documents.</summary>
    private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Torbelio");

    private void Browse()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "The template the drawings take their look from",
            Filter = "Revit template or project (*.rte;*.rvt)|*.rte;*.rvt" };
        var current = _path.Text.Trim();
        // Opens on the chosen file's folder if it exists, else on the Torbelio folder under My
        // Documents, else on My Documents itself.
        dialog.InitialDirectory = current.Length > 0 && Directory.Exists(Path.GetDirectoryName(current)) ? Path.GetDirectoryName(current)
            : Directory.Exists(Folder) ? Folder : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (dialog.ShowDialog(this) == true) _path.Text = dialog.FileName;
    }

    private void SaveTemplate()
    {
        // Clears an earlier error; the status line keeps its text until a save succeeds.
        _error.Text = "";
        var dialog = new Microsoft.Win32.SaveFileDialog { Title = "Save Torbelio's template", Filter = "Revit template (*.rte)|*.rte",
            FileName = "Torbelio.rte", InitialDirectory = Directory.Exists(Folder) ? Folder : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Runs at once with the office's own text size, not the per cent in the box. The file
            // stays written even if the dialog is then cancelled.
            var issues = TemplateCommand.SaveTemplate(_app, dialog.FileName);
            _status.Text = "✓ Saved: " + dialog.FileName + " — change it in Revit, then choose it above."
                + (issues.Count > 0 ? "\n" + string.Join("\n", issues) : "");
        }
        catch (Exception e) { _error.Text = "The template could not be saved: " + EditRunner.Message(e); }
    }

    private void Ok()
    {
        var path = _path.Text.Trim();
        // A blank path is allowed; a filled one must name a file that exists when OK is pressed.
        if (path.Length > 0 && !File.Exists(path))
        {
            _error.Text = "There is no file «" + path + "».";
            return;
        }
        // Must be a whole number above zero: "80" gives 80, while "80.5", "0" and "-5" are refused
        // and the window stays open.
        if (!int.TryParse(_percent.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var percent) || percent <= 0)
        {
            _error.Text = "The text size is a whole number of per cent, like 100 or 80 — not «" + _percent.Text.Trim() + "».";
            return;
        }
        // Set only once both checks have passed, so a refused OK leaves the properties as they
        // were.
        TemplatePath = path;
        Percent = percent;
        DialogResult = true;
    }
}
