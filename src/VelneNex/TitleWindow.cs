/*
 * Builds the title block dialog from TitleInfo by reflection. Each public, writable string or
 * List<string> property gets a labelled TextBox, plus an optional help line, and is recorded in
 * _boxes. On OK, the window copies the given Info through a JSON round trip with Wire.Options,
 * writes each boxed property from its box, and swaps the copy into Info before closing. Cancel
 * closes with Info still the instance the window was constructed with.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;

namespace VelneNex;

/// <summary>
/// The title block window: a box for each field of the title block, in the order TitleInfo has them; a list (the
/// revisions) is a box of one line each. OK hands the edited fields back in Info.
/// </summary>
internal sealed class TitleWindow : Window
{
    /// <summary>
    /// Pairs each property with its box in row order; Ok writes back only the properties listed
    /// here.
    /// </summary>
    private readonly List<(PropertyInfo Field, TextBox Box)> _boxes = new();

    /// <summary>The title block as the window leaves it: what it was given until OK.</summary>
    public TitleInfo Info { get; private set; }

    /// <summary>Lines under the boxes that need one.</summary>
    private static readonly Dictionary<string, string> Help = new()
    {
        [nameof(TitleInfo.NumberPrefix)] = "Written before each sheet's own number, like «TRB-ST-»; blank: the sheets keep Revit's numbers.",
        [nameof(TitleInfo.Revisions)] = "One a line, newest last: «A  2026-01-10  first issue».",
    };

    public TitleWindow(TitleInfo info)
    {
        // A null argument starts from a blank TitleInfo, whose Format is "A1" and whose Revisions
        // is empty.
        Info = info ?? new TitleInfo();
        Title = "Torbelio — title block";
        Width = 560; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false; ResizeMode = ResizeMode.NoResize;
        Background = new SolidColorBrush(Color.FromRgb(251, 250, 247)); FontSize = 12.5;
        Content = Layout();
    }

    private UIElement Layout()
    {
        var root = new StackPanel { Margin = new Thickness(14) };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        int row = 0;
        // Appends one Auto-height row and puts left in column 0 and right in column 1; a null cell
        // is skipped, which is how help lines sit under the box alone.
        void Row(UIElement left, UIElement right)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (left is not null) { Grid.SetRow(left, row); grid.Children.Add(left); }
            if (right is not null) { Grid.SetRow(right, row); Grid.SetColumn(right, 1); grid.Children.Add(right); }
            row++;
        }

        // Only these two property types get a row, so a property of another type stays out of the
        // window and is carried through unchanged by the copy in Ok.
        foreach (var field in typeof(TitleInfo).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanWrite && (p.PropertyType == typeof(string) || p.PropertyType == typeof(List<string>))))
        {
            var list = field.PropertyType == typeof(List<string>);
            // A list gets a 90-high box that takes Enter, so each revision is typed on its own
            // line; a string box sizes to one line.
            var box = new TextBox { Margin = new Thickness(0, 2, 0, 2), AcceptsReturn = list, Height = list ? 90 : double.NaN,
                VerticalScrollBarVisibility = list ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled };
            // A null list shows as empty text and a null string as "".
            box.Text = list ? string.Join(Environment.NewLine, (List<string>?)field.GetValue(Info) ?? new()) : (string?)field.GetValue(Info) ?? "";
            _boxes.Add((field, box));
            // A list's label is pinned to the top of its tall box, nudged down 4 to line up with
            // the first line.
            Row(new TextBlock { Text = Label(field.Name), VerticalAlignment = list ? VerticalAlignment.Top : VerticalAlignment.Center,
                Margin = new Thickness(0, list ? 4 : 0, 0, 0) }, box);
            if (Help.TryGetValue(field.Name, out var help))
                Row(null!, new TextBlock { Text = help, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, FontSize = 11,
                    Margin = new Thickness(0, 0, 0, 4) });
        }
        root.Children.Add(grid);
        root.Children.Add(new TextBlock { Text = "Saved in this project. «Drawings» writes it on every sheet — make the drawings again after a change.",
            TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, FontSize = 11, Margin = new Thickness(0, 8, 0, 0) });

        var buttons = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = false };
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(6, 0, 0, 0), IsCancel = true };
        // Info is left untouched, so the caller still holds what it passed in.
        cancel.Click += (_, _) => { DialogResult = false; };
        var ok = new Button { Content = "OK", Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(6, 0, 0, 0), IsDefault = true };
        ok.Click += (_, _) => Ok();
        DockPanel.SetDock(cancel, Dock.Right); buttons.Children.Add(cancel);
        DockPanel.SetDock(ok, Dock.Right); buttons.Children.Add(ok);
        root.Children.Add(buttons);
        return root;
    }

    /// <summary>«DesignedBy» is shown as «Designed by».</summary>
    private static string Label(string name)
    {
        // Puts a space before each capital that follows a lower-case letter, then lower-cases
        // everything after the first character: "NumberPrefix" gives "Number Prefix", then "Number
        // prefix". A single-letter name would give "" from words[1..]; an empty name would throw
        // at words[0].
        var words = Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " ");
        return words[0] + words[1..].ToLowerInvariant();
    }

    private void Ok()
    {
        // A copy of what the window was given, so that whatever has no box here stays as it was.
        var info = System.Text.Json.JsonSerializer.Deserialize<TitleInfo>(System.Text.Json.JsonSerializer.Serialize(Info, Wire.Options), Wire.Options)
            ?? new TitleInfo();
        // Splitting on '\n' and trimming also removes the '\r' that Environment.NewLine leaves on
        // Windows, and blank lines are dropped. For example, "A  x\r\n\r\nB  y" gives ["A  x", "B
        // y"]. Strings are trimmed at both ends.
        foreach (var (field, box) in _boxes)
            field.SetValue(info, field.PropertyType == typeof(List<string>)
                ? box.Text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList()
                : box.Text.Trim());
        // The object given to the constructor is never modified; a caller that wants the edits
        // must read Info after a true result.
        Info = info;
        DialogResult = true;
    }
}
