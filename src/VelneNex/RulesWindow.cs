/*
 * A modal WPF dialog that edits a DetailingRules record. Define registers a list of Field entries,
 * each pairing a box with a getter that turns one rule into text, a tick or a choice, and a setter
 * that parses it back. Layout and TabGrid build the boxes on tabs, and Fill loads them from a
 * rules record, keeping a JSON copy of it as _base. Read starts from another copy of _base, writes
 * only the boxes whose content differs from what the getter gives for _base, and rebuilds the lap,
 * bar size and stirrup step lists from their tables. Save, Save rules…, Calculate and the file
 * loading all depend on Read or Fill, and a failed read leaves a message in _error and changes
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Torbelio.Structure.Detailing;

namespace VelneNex;

/// <summary>
/// The detailing rules window: every setting that is a number, a length, a choice, a flag or a list, each box with its label
/// and help line, on tabs, with the lap table, the bar sizes table and the stirrup steps. Save hands the rules back to the caller.
/// </summary>
internal sealed class RulesWindow : Window
{
    /// <summary>Kilograms of force per square centimetre, in megapascals: the units the boxes are read in.</summary>
    private const double Kg = DetailingRules.Kg;

    /// <summary>One box: where it shows, and how it reads and writes its rule.</summary>
    private sealed class Field
    {
        /// <summary>
        /// Help may be null, since the registering helpers default it to null; TabGrid only adds a
        /// help line when it is non-empty.
        /// </summary>
        public string Tab = "", Label = "", Help = "";
        /// <summary>
        /// Text boxes and choice boxes both use Get and Set with a string; which control is built
        /// is decided in TabGrid by GetCheck first, then Choices, then a text box.
        /// </summary>
        public Func<DetailingRules, string>? Get;             // text boxes write to this
        public Action<DetailingRules, string>? Set;
        /// <summary>
        /// Only flags set GetCheck and SetCheck, so a non-null GetCheck is what marks a field as a
        /// check box.
        /// </summary>
        public Func<DetailingRules, bool>? GetCheck;          // and a flag, a check
        public Action<DetailingRules, bool>? SetCheck;
        /// <summary>
        /// A non-null Choices makes the field a drop list, and its first entry is the fallback when
        /// the rule's value matches none of them or nothing is selected.
        /// </summary>
        public string[]? Choices;                             // and a choice box, a drop list
        /// <summary>
        /// Set by TabGrid when the tab is built; Fill and Read then switch on its runtime type to
        /// know how to write or read it.
        /// </summary>
        public FrameworkElement? Box;
    }
    /// <summary>
    /// Boxes appear on each tab in the order they are added here, since TabGrid filters this list
    /// by tab without re-sorting.
    /// </summary>
    private readonly List<Field> _fields = new();
    /// <summary>
    /// These three collections are bound to the lap grid, the bar grid and the step list, so edits
    /// in the grids land in them directly and Read rebuilds the rules from them.
    /// </summary>
    private readonly ObservableCollection<LapLine> _laps = new();
    private readonly ObservableCollection<BarLine> _bars = new();
    private readonly ObservableCollection<StepLine> _steps = new();
    /// <summary>
    /// The step list is fixed at 74 pixels high, so it shows a few lines at once.
    /// </summary>
    private readonly ListBox _stepList = new() { Height = 74, Width = 260, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
    /// <summary>
    /// Read writes the first unreadable box here and clears it on success; the save and load file
    /// handlers also write their exceptions here.
    /// </summary>
    private readonly TextBlock _error = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Status lines for Calculate and the file dialogs, shown just above the buttons.
    /// </summary>
    private readonly TextBlock _status = new() { Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap, FontSize = 11.5 };
    /// <summary>
    /// Stays null until Save succeeds, so a caller should read it only after the dialog returns
    /// true.
    /// </summary>
    public DetailingRules Rules { get; private set; } = null!;

    /// <summary>The rules before the engineer opened the window: the fields the window doesn't know fall back to them.</summary>
    private DetailingRules? _base;
    /// <summary>
    /// Kept so Read can commit a cell still being edited before the collections are read.
    /// </summary>
    private System.Windows.Controls.DataGrid? _lapGrid;
    private System.Windows.Controls.DataGrid? _barGrid;

    /// <summary>One line of the lap table, Ø mm and the lengths in cm. The bar table's lines are Size, Area cm², Weight kg/m.</summary>
    public sealed class LapLine
    {
        public int Size { get; set; }
        public double Hook { get; set; }
        public double AnchorBottom { get; set; }
        public double AnchorTop { get; set; }
        public double LapBottom { get; set; }
        public double LapTop { get; set; }
        public double ColumnAnchor { get; set; }
        public double ColumnLap { get; set; }
        public double Ldh { get; set; }
    }
    public sealed class BarLine
    {
        public int Size { get; set; }
        public double Area { get; set; }   // cm²
        public double Weight { get; set; } // kg/m
    }

    /// <summary>
    /// A null rules argument is treated as the office defaults, a new DetailingRules.
    /// </summary>
    public RulesWindow(DetailingRules rules)
    {
        Title = "Torbelio — detailing rules";
        Width = 780; Height = 820; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromRgb(251, 250, 247)); FontSize = 12.5;

        // The order matters: Define fills _fields, Layout builds a box for each field through
        // TabGrid, and Fill can only write into those boxes once they exist.
        Define();
        Content = Layout();
        Fill(rules ?? new DetailingRules());
    }

    // ----- Reading and writing boxes -----
    private static string Mm(double m) => Math.Round(m * 1000, 1).ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Millimetre text to metres, e.g. "40" gives 0.04; Mm goes the other way rounded to 0.1 mm, so
    /// 0.04237 m shows as "42.4".
    /// </summary>
    private static double FromMm(string s) => Num(s) / 1000.0;
    /// <summary>
    /// Parsed with the invariant culture, so the decimal separator is a dot whatever the Windows
    /// locale; a bad number throws and Read turns that into its error message.
    /// </summary>
    private static double Num(string s) => double.Parse(s.Trim(), CultureInfo.InvariantCulture);
    private static int Int(string s) => int.Parse(s.Trim(), CultureInfo.InvariantCulture);
    /// <summary>
    /// Up to three decimals with no trailing zeros: 1.25 shows "1.25" and 2.0 shows "2".
    /// </summary>
    private static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Lists accept commas, spaces or semicolons in any mix and skip empty pieces, so "12, 14;16"
    /// gives 12, 14 and 16.
    /// </summary>
    private static List<int> Ints(string s) => s.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(Int).ToList();
    private static List<double> Nums(string s) => s.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(Num).ToList();

    // --- The boxes, in the order the engineer thinks of them, each with its code's own words ---
    private void Text(string tab, string label, Func<DetailingRules, string> get, Action<DetailingRules, string> set, string help = null!)
        => _fields.Add(new Field { Tab = tab, Label = label, Get = get, Set = set, Help = help });
    /// <summary>
    /// Registers a flag; like Text and Choice it only adds to _fields, and the box is built later
    /// by TabGrid.
    /// </summary>
    private void Check(string tab, string label, Func<DetailingRules, bool> get, Action<DetailingRules, bool> set, string help = null!)
        => _fields.Add(new Field { Tab = tab, Label = label, GetCheck = get, SetCheck = set, Help = help });
    private void Choice(string tab, string label, string[] choices, Func<DetailingRules, string> get, Action<DetailingRules, string> set, string help = null!)
        => _fields.Add(new Field { Tab = tab, Label = label, Choices = choices, Get = get, Set = set, Help = help });

    /// <summary>
    /// Each getter turns a rule into the text the box shows, in the box's units, and each setter
    /// parses that text back; Read compares the box with the getter's output for the original
    /// rules, so a getter and setter that round-trip the same text leave an untouched rule exactly
    /// as it was.
    /// </summary>
    private void Define()
    {
        // One box sets both covers, but its getter reads only BeamCover; if that box is left
        // unchanged, Read never calls the setter and ColumnCover keeps its own value.
        Text("General", "Cover, beams and columns (mm)", r => Mm(r.BeamCover),
            (r, s) => { r.BeamCover = FromMm(s); r.ColumnCover = FromMm(s); });
        Text("General", "Cover, slabs (mm)", r => Mm(r.SlabCover), (r, s) => r.SlabCover = FromMm(s));
        Text("General", "Cover, foundations (mm)", r => Mm(r.FoundationCover), (r, s) => r.FoundationCover = FromMm(s));
        // Stresses are held in MPa and shown in kg/cm²: the getter divides by Kg and rounds to
        // 0.1, the setter multiplies the typed number by Kg.
        Text("General", "Concrete f'c (kg/cm²)", r => N(Math.Round(r.Fc / Kg, 1)), (r, s) => r.Fc = Num(s) * Kg,
            "For the lap table's «Calculate», and for members with no material of their own.");
        Text("General", "Steel fy (kg/cm²)", r => N(Math.Round(r.Fy / Kg, 1)), (r, s) => r.Fy = Num(s) * Kg);
        // The getter reads the Special flag while the setter writes the Ductility string, so the
        // drop list shows one of its two words either way.
        Choice("General", "Ductility (how close ties are at the ends)", new[] { "intermediate", "special" },
            r => r.Special ? "special" : "intermediate", (r, s) => r.Ductility = s);
        // Sizes are sorted after parsing, so "20 12 16" is stored as 12, 16, 20.
        Text("General", "Bar sizes used (mm)", r => string.Join(", ", r.Sizes), (r, s) => r.Sizes = Ints(s).OrderBy(x => x).ToList());
        Text("General", "Round lengths up to (mm)", r => Mm(r.Round), (r, s) => r.Round = FromMm(s));
        Text("General", "Round spacings down to (mm)", r => Mm(r.SpacingStep), (r, s) => r.SpacingStep = FromMm(s),
            "Saze90's «bars distance round off».");
        Check("General", "Add ETABS's torsion steel to the long bars (top, bottom and side bars)", r => r.Torsion, (r, v) => r.Torsion = v);
        Check("General", "…and in beams that sit only on beams (off: compatibility torsion, as the sample)", r => r.SecondaryTorsion, (r, v) => r.SecondaryTorsion = v);
        Text("General", "Slab bars (mm)", r => r.SlabBar.ToString(CultureInfo.InvariantCulture), (r, s) => r.SlabBar = Int(s));
        Text("General", "Slab bar spacing (mm)", r => Mm(r.SlabSpacing), (r, s) => r.SlabSpacing = FromMm(s));
        // Shown as a percentage and stored as a fraction: typing 10 stores 0.1, and 0.125 shows as
        // 12.5.
        Text("General", "Slab laps and bends (% added to the bar length)", r => N(Math.Round(r.SlabLapShare * 100, 1)), (r, s) => r.SlabLapShare = Num(s) / 100);
        Check("General", "Slabs have a top mesh as well as the bottom one", r => r.SlabTopLayer, (r, v) => r.SlabTopLayer = v);

        // --- Laps ---
        Choice("Laps", "Lap and anchorage lengths", new[] { "custom", "automatic" },
            r => r.AutomaticLaps ? "automatic" : "custom", (r, s) => r.LapMode = s,
            "custom: the table below, for every member. automatic: each member's own, from its f'c and fy by مبحث ۹ 9-21 with the factors below. «Calculate» fills the table the same way, for the f'c and fy of the General tab.");

        Choice("Laps", "Coating factor ψe", new[] { "1", "1.2", "1.5" },
            r => N(r.CoatingFactor), (r, s) => r.CoatingFactor = Num(s),
            "1 plain bars; 1.2 or 1.5 epoxy-coated (table 9-21-3).");
        Choice("Laps", "Lightweight concrete factor λ", new[] { "1", "0.75" },
            r => N(r.Lambda), (r, s) => r.Lambda = Num(s),
            "1 normal-weight concrete, 0.75 lightweight (9-21-3-1-6).");
        Text("Laps", "K_tr (mm)", r => Mm(r.Ktr), (r, s) => r.Ktr = FromMm(s),
            "40·A_tr/(s·n), relation 9-21-2. 0 is always allowed.");
        Text("Laps", "C factor c_b (mm)", r => Mm(r.LapC), (r, s) => r.LapC = FromMm(s),
            "The least of the cover to a bar's centre and half the bars' spacing. The office's CS-008 table is (c_b + K_tr)/d_b = 1.5.");
        Text("Laps", "Ldh factor ψr × ψo", r => N(r.LdhFactor), (r, s) => r.LdhFactor = Num(s),
            "Table 9-21-5: 1.0 × 1.0 for a confined hook in a column's core; 1.6 × 1.25 = 2.0 otherwise.");
        Text("Laps", "Hook tail (× bar size)", r => N(r.HookTail), (r, s) => r.HookTail = Num(s),
            "Table 9-21-1: 12 d_b (errata v5.1). The printed table has 4 d_b for Ø28 and up — check it.");
        Text("Laps", "Round automatic lengths up to (mm)", r => Mm(r.LapRound), (r, s) => r.LapRound = FromMm(s));

        // --- Beams ---
        Text("Beams", "Smallest main bar in a beam (mm)", r => r.BeamMinBar.ToString(CultureInfo.InvariantCulture), (r, s) => r.BeamMinBar = Int(s));
        // Shown widest first as width=size pairs in mm, e.g. "300=16, 250=14"; typing "300=16"
        // gives MinWidth 0.3 m and Size 16. A pair without "=" throws on p[1], which Read reports
        // as an unreadable box.
        Text("Beams", "Main bar by beam width (width mm = bar mm, …)",
            r => string.Join(", ", r.BeamBars.OrderByDescending(x => x.MinWidth).Select(x => Mm(x.MinWidth) + "=" + x.Size)),
            (r, s) => r.BeamBars = s.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=')).Select(p => new BarByWidth { MinWidth = FromMm(p[0]), Size = Int(p[1]) }).ToList());
        // Parsed as a whole number, so "2.5" here is rejected by Read.
        Text("Beams", "At least this many continuous bars in a beam", r => r.MinBeamBars.ToString(CultureInfo.InvariantCulture), (r, s) => r.MinBeamBars = Int(s));
        Text("Beams", "Sizes for a remainder bar (mm)", r => string.Join(", ", r.SmallBars), (r, s) => r.SmallBars = Ints(s));
        Text("Beams", "Main bars per metre of beam width (no size row)", r => N(r.BarsPerMetreWidth), (r, s) => r.BarsPerMetreWidth = Num(s));
        Choice("Beams", "Extra bar cut-off", new[] { "exact", "approximate" },
            r => r.ApproximateCutOff ? "approximate" : "exact", (r, s) => r.CutOff = s,
            "exact: where ETABS's stations stop needing the bar, plus max(d, 12d_b), and at least the share below over a support. approximate (ACI): extra top bars end at the share below of the clear span, whatever the stations say.");
        Text("Beams", "Extra top bars reach (share of the clear span)", r => N(r.TopExtraFraction), (r, s) => r.TopExtraFraction = Num(s));
        Text("Beams", "A note when ETABS's stations are further apart than (mm)", r => Mm(r.MaxStationGap), (r, s) => r.MaxStationGap = FromMm(s));
        Choice("Beams", "Side bars", new[] { "office", "code" },
            r => r.SideBarMode, (r, s) => r.SideBarMode = s, "office: one a face in frame beams from the depth below. code: where the code below asks, at its spacing.");
        Choice("Beams", "Side bars by code", new[] { "mabhas9", "aci", "aba" },
            r => r.SideBarCode, (r, s) => r.SideBarCode = s, "مبحث ۹: h > 900, spacing by 9-19-3-1. ACI: h > 900. آبا: h > 600, d/6 ≤ 300 (these two as Saze90's manual p.54: not in the code corpus).");
        Text("Beams", "Side bars (office) in beams from this depth (mm)", r => Mm(r.SideBarsFromDepth), (r, s) => r.SideBarsFromDepth = FromMm(s));
        Text("Beams", "Side bar size (mm)", r => r.SideBar.ToString(CultureInfo.InvariantCulture), (r, s) => r.SideBar = Int(s));
        // The tab string, not the place in Define, decides where a box shows: these custom stirrup
        // boxes are added before the other Stirrups boxes and so appear first on that tab.
        Choice("Stirrups", "Beam stirrups", new[] { "auto", "custom" },
            r => r.CustomStirrups ? "custom" : "auto", (r, s) => r.BeamStirrupMode = s,
            "auto: the code's limits and ETABS's shear, by the steps below. custom: the fixed stirrups below, whatever the code and ETABS say.");
        Text("Stirrups", "Custom stirrup bar (mm)", r => r.CustomStirrupBar.ToString(CultureInfo.InvariantCulture), (r, s) => r.CustomStirrupBar = Int(s));
        Text("Stirrups", "Custom spacing at the ends (mm)", r => Mm(r.CustomEndSpacing), (r, s) => r.CustomEndSpacing = FromMm(s));
        Text("Stirrups", "Custom spacing between (mm)", r => Mm(r.CustomMidSpacing), (r, s) => r.CustomMidSpacing = FromMm(s));

        // --- Stirrups ---
        Text("Stirrups", "Stirrups and ties (mm)", r => r.StirrupBar.ToString(CultureInfo.InvariantCulture), (r, s) => r.StirrupBar = Int(s));
        Text("Stirrups", "Bigger stirrup sizes allowed (mm)", r => string.Join(", ", r.StirrupSizes), (r, s) => r.StirrupSizes = Ints(s).OrderBy(x => x).ToList());
        Text("Stirrups", "Closest stirrups allowed (mm)", r => Mm(r.MinStirrupSpacing), (r, s) => r.MinStirrupSpacing = FromMm(s));
        Text("Stirrups", "Most cross ties added", r => r.MaxCrossties.ToString(CultureInfo.InvariantCulture), (r, s) => r.MaxCrossties = Int(s));
        Text("Stirrups", "Close stirrup zone at columns (× beam depth)", r => N(r.BeamEndZoneDepths), (r, s) => r.BeamEndZoneDepths = Num(s));
        Check("Stirrups", "Stirrups zone coefficient: the close zone goes on while the shear stays high", r => r.StirrupZoneGrow, (r, v) => r.StirrupZoneGrow = v);
        // Same percentage-to-fraction convention as the slab lap share: 80 stores 0.8.
        Text("Stirrups", "…while the shear is at least (% of the most in 2h)", r => N(Math.Round(r.StirrupZoneShare * 100, 1)), (r, s) => r.StirrupZoneShare = Num(s) / 100);
        Text("Stirrups", "Beam stirrups at the ends, at most (mm)", r => Mm(r.BeamEndSpacing), (r, s) => r.BeamEndSpacing = FromMm(s));
        Text("Stirrups", "Beam stirrups between, at most (mm)", r => Mm(r.BeamMidSpacing), (r, s) => r.BeamMidSpacing = FromMm(s));
        Text("Stirrups", "First stirrup from the face (mm)", r => Mm(r.FirstStirrup), (r, s) => r.FirstStirrup = FromMm(s));
        Check("Stirrups", "Space stirrups for ETABS's shear and torsion together (torsion stirrups)", r => r.TorsionStirrups, (r, v) => r.TorsionStirrups = v);

        // --- Columns ---
        Text("Columns", "Smallest main bar in a column (mm)", r => r.ColumnMinBar.ToString(CultureInfo.InvariantCulture), (r, s) => r.ColumnMinBar = Int(s));
        Check("Columns", "A storey needing less steel than the one above gets the one above's", r => r.UpperSteel, (r, v) => r.UpperSteel = v);
        Check("Columns", "…except under the top storey", r => r.UpperSteelExceptRoof, (r, v) => r.UpperSteelExceptRoof = v);
        Check("Columns", "Starter bars into the foundation", r => r.StarterBars, (r, v) => r.StarterBars = v);
        Text("Columns", "Foundation height (mm)", r => Mm(r.FoundationHeight), (r, s) => r.FoundationHeight = FromMm(s));
        Check("Columns", "Merge the first column bars with the starter bars", r => r.MergeStarter, (r, v) => r.MergeStarter = v);
        Text("Columns", "Column tie zone lo, at least (mm)", r => Mm(r.ColumnZoneMin), (r, s) => r.ColumnZoneMin = FromMm(s), "Saze90's «minimum L0».");
        Text("Columns", "Column ties at the ends, at most (mm)", r => Mm(r.ColumnZoneSpacing), (r, s) => r.ColumnZoneSpacing = FromMm(s));
        Text("Columns", "Column ties between, at most (mm)", r => Mm(r.ColumnMidSpacing), (r, s) => r.ColumnMidSpacing = FromMm(s));
        Text("Columns", "First tie from the floor (mm)", r => Mm(r.FirstTie), (r, s) => r.FirstTie = FromMm(s));
        Choice("Columns", "When ETABS's shear needs more ties", new[] { "spacing", "size" },
            r => r.TiePriority, (r, s) => r.TiePriority = s, "spacing: closer first, then a bigger size. size: a bigger size first, then closer.");
        Text("Columns", "Tie sizes (mm)", r => string.Join(", ", r.TieSizes), (r, s) => r.TieSizes = Ints(s).OrderBy(x => x).ToList());
        Text("Columns", "Closest ties allowed (mm)", r => Mm(r.MinTieSpacing), (r, s) => r.MinTieSpacing = FromMm(s));
        Check("Columns", "Ties over lo at most d/4 apart", r => r.TieQuarterDepth, (r, v) => r.TieQuarterDepth = v);
        Check("Columns", "Standard 2800's limit for intermediate frames", r => r.Tie2800, (r, v) => r.Tie2800 = v,
            "Not in the code corpus (2800's 4th and 5th editions have no such clause): the engineer's to switch on.");
        Text("Columns", "…2800's limit (mm)", r => Mm(r.Tie2800Spacing), (r, s) => r.Tie2800Spacing = FromMm(s));
        Check("Columns", "Engage all bars between the corners in ties", r => r.EngageAllBars, (r, v) => r.EngageAllBars = v);
        Check("Columns", "Hold every other bar (مبحث ۹ 9-21-6-2-4): add legs where ETABS's are not enough", r => r.TieEveryOther, (r, v) => r.TieEveryOther = v);
        // Pairs are split on commas or semicolons and then on "=", and the style is trimmed and
        // lower-cased, so "4=Open" is stored as Bars 4, Style "open".
        Text("Columns", "Tie style by bars a face (bars=crosstie|open|closed, …)", r => string.Join(", ", r.TieStyles.Select(x => x.Bars + "=" + x.Style)),
            (r, s) => r.TieStyles = s.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=')).Select(p => new TieStyle { Bars = Int(p[0]), Style = p[1].Trim().ToLowerInvariant() }).ToList(),
            "A face not listed: a cross tie each. open: a U round two bars; closed: a small hoop round two.");
        // Each lozenge pattern is kept as trimmed text, e.g. "3x3; 4x4" stores "3x3" and "4x4".
        Text("Columns", "Lozenge ties for (3x3, 3x5, 4x4, …)", r => string.Join(", ", r.Lozenges),
            (r, s) => r.Lozenges = s.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList(),
            "Through the middle bars of the four faces, only where no corner is over 135°.");

        // --- Extra bar lengths ---
        Choice("Lengths", "Extra bar lengths", new[] { "step", "list" }, r => r.LengthMode, (r, s) => r.LengthMode = s,
            "step: whole steps below. list: up to the next length of the list (Saze90's Make Modular).");
        Text("Lengths", "Cut extra beam bars to whole (mm; 0 = no)", r => Mm(r.ExtraBarStep), (r, s) => r.ExtraBarStep = FromMm(s));
        // Lengths are typed in metres and sorted, so "6, 12, 9" is stored as 6, 9, 12.
        Text("Lengths", "Modular lengths (m)", r => string.Join(", ", r.ModularLengths.Select(N)),
            (r, s) => r.ModularLengths = Nums(s).OrderBy(x => x).ToList());

        // --- After laps ---
        Check("Lengths", "Lap bars longer than the stock length", r => r.SplitLongBars, (r, v) => r.SplitLongBars = v);
        Text("Lengths", "Stock length (m)", r => N(r.StockLength), (r, s) => r.StockLength = Num(s));
        Text("Lengths", "Top bars lap at span /", r => N(r.TopLapAt), (r, s) => r.TopLapAt = Num(s), "2: mid-span. Special frames lap every bar at mid-span.");
        Text("Lengths", "Bottom bars lap at span /", r => N(r.BottomLapAt), (r, s) => r.BottomLapAt = Num(s), "3: a third of the span from a support.");

        // --- Names and sections ---
        Text("Names", "Beam mark prefix", r => r.BeamPrefix, (r, s) => r.BeamPrefix = s);
        Text("Names", "Beam numbers start at", r => r.BeamStart.ToString(CultureInfo.InvariantCulture), (r, s) => r.BeamStart = Int(s));
        Check("Names", "Similar beams on other levels take one mark (drawn once)", r => r.SameMarkForSimilar, (r, v) => r.SameMarkForSimilar = v);
        // An angle in degrees, parsed like any other number with a dot decimal.
        Text("Names", "Beams distinguish angle (°)", r => N(r.BeamJoinAngle), (r, s) => r.BeamJoinAngle = Num(s),
            "Beams meeting end to end at a smaller angle are one line. The office's: 0.5 (straight lines only). A bent line is detailed, drawn and reinforced along its bends.");
        Text("Names", "Column type prefix", r => r.ColumnPrefix, (r, s) => r.ColumnPrefix = s);
        // The getter returns SectionNames as stored; if it matches none of the three words, Fill
        // shows "letters" and Read then writes "letters", since that differs from the stored
        // value.
        Choice("Names", "Section names", new[] { "letters", "letters1", "numbers" },
            r => r.SectionNames, (r, s) => r.SectionNames = s, "letters: A … Z, AA …; letters1: A … Z, A1 …; numbers: 1, 2, 3 …");
    }

    // ----- Layout -----
    private UIElement Layout()
    {
        // The root docks the buttons, then the status line, then the error line to the bottom in
        // that order, so the error sits above the status and the tabs fill what is left.
        var root = new DockPanel { Margin = new Thickness(14) };
        var buttons = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = false };
        // Left buttons line up from the left edge; right ones dock right in the order added, so
        // Cancel is rightmost and Save sits to its left.
        Button Btn(string text, Action click, bool right = false)
        {
            var b = new Button { Content = text, Padding = new Thickness(12, 3, 12, 3), Margin = right ? new Thickness(6, 0, 0, 0) : new Thickness(0, 0, 6, 0) };
            b.Click += (_, _) => click();
            DockPanel.SetDock(b, right ? Dock.Right : Dock.Left); buttons.Children.Add(b); return b;
        }
        Btn("Load rules…", LoadFile);
        Btn("Save rules…", SaveFile);
        // Calling Fill also resets _base, so the office defaults become what Read compares against
        // and what unlisted fields come from.
        Btn("Office defaults", () => Fill(new DetailingRules()));
        // Cancel only sets DialogResult false, which closes the dialog and leaves Rules unset;
        // IsCancel also ties it to the Escape key.
        Btn("Cancel", () => { DialogResult = false; }, true).IsCancel = true;
        // IsDefault makes Enter press Save, which closes the window only when Read succeeds.
        Btn("Save", Save, true).IsDefault = true;
        DockPanel.SetDock(buttons, Dock.Bottom); root.Children.Add(buttons);
        DockPanel.SetDock(_status, Dock.Bottom); root.Children.Add(_status);
        DockPanel.SetDock(_error, Dock.Bottom); root.Children.Add(_error);

        var tabs = new TabControl();
        // Tab names must match the tab strings used in Define exactly, or those boxes never
        // appear; Bars has no boxes, so its grid is empty and only the bar table shows.
        foreach (var name in new[] { "General", "Laps", "Beams", "Stirrups", "Columns", "Lengths", "Names", "Bars" })
        {
            var panel = new StackPanel { Margin = new Thickness(8) };
            panel.Children.Add(TabGrid(name));
            // The tables go under the tab's boxes, inside the same scroll viewer.
            if (name == "Laps")
                panel.Children.Add(LapTable());
            if (name == "Stirrups")
                panel.Children.Add(Steps());
            if (name == "Bars")
                panel.Children.Add(BarTable());
            tabs.Items.Add(new TabItem { Header = name, Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
        }
        root.Children.Add(tabs);
        return root;
    }

    /// <summary>A tab's boxes, a label on the left of each and its help line under it, in two columns.</summary>
    private UIElement TabGrid(string tab)
    {
        // Labels take a fixed 360-pixel column and the boxes the rest of the width.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        int row = 0;
        // Each call adds one auto-height row; a null side simply leaves that cell empty.
        void Row(UIElement left, UIElement right)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (left is not null) { Grid.SetRow(left, row); grid.Children.Add(left); }
            if (right is not null) { Grid.SetRow(right, row); Grid.SetColumn(right, 1); grid.Children.Add(right); }
            row++;
        }
        foreach (var f in _fields.Where(x => x.Tab == tab))
        {
            // A check box carries its own label and spans both columns, so it needs no separate
            // text block.
            if (f.GetCheck is not null)
            {
                var box = new CheckBox { Content = f.Label, Margin = new Thickness(0, 4, 0, 2) };
                Grid.SetColumnSpan(box, 2);
                f.Box = box;
                Row(box, null!);
            }
            else if (f.Choices is not null)
            {
                // The drop list starts with no selection; Fill picks its item.
                var box = new ComboBox { Width = 180, Margin = new Thickness(0, 2, 0, 2), HorizontalAlignment = HorizontalAlignment.Left };
                foreach (var c in f.Choices) box.Items.Add(c);
                f.Box = box;
                Row(new TextBlock { Text = f.Label, VerticalAlignment = VerticalAlignment.Center }, box);
            }
            else
            {
                var box = new TextBox { Margin = new Thickness(0, 2, 0, 2), MinWidth = 180 };
                f.Box = box;
                Row(new TextBlock { Text = f.Label, VerticalAlignment = VerticalAlignment.Center }, box);
            }
            // The help line gets its own row spanning both columns, directly under its box.
            if (!string.IsNullOrEmpty(f.Help))
            {
                var help = new TextBlock { Text = f.Help, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray,
                    FontSize = 11, Margin = new Thickness(0, 0, 0, 4) };
                Grid.SetColumnSpan(help, 2);
                Row(help, null!);
            }
        }
        return grid;
    }

    /// <summary>
    /// The lap and anchorage table, in cm, one length in every cell, and one "Calculate" button that fills the whole of it
    /// from the General tab's f'c and fy.
    /// </summary>
    private UIElement LapTable()
    {
        var panel = new StackPanel();
        var head = new DockPanel { Margin = new Thickness(0, 10, 0, 4) };
        var calc = new Button { Content = "Calculate", Padding = new Thickness(12, 2, 12, 2) };
        calc.Click += (_, _) => Calculate();
        DockPanel.SetDock(calc, Dock.Right); head.Children.Add(calc);
        head.Children.Add(new TextBlock { Text = "Lap and anchorage table (cm) — «custom» uses it as it is; any cell can be changed",
            FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(head);

        // CanUserAddRows leaves a blank new row at the bottom; a row left with size 0 is dropped
        // by Read.
        _lapGrid = new System.Windows.Controls.DataGrid { ItemsSource = _laps, AutoGenerateColumns = false, CanUserAddRows = true,
            HeadersVisibility = DataGridHeadersVisibility.Column, Height = 300 };
        // Each column binds by property name to a LapLine, so the headers and the bound properties
        // must stay in step.
        foreach (var (header, prop) in new[]
        {
            ("Ø mm", nameof(LapLine.Size)), ("hook", nameof(LapLine.Hook)), ("anchor bottom", nameof(LapLine.AnchorBottom)),
            ("anchor top", nameof(LapLine.AnchorTop)), ("lap bottom", nameof(LapLine.LapBottom)), ("lap top", nameof(LapLine.LapTop)),
            ("column anchor", nameof(LapLine.ColumnAnchor)), ("column lap", nameof(LapLine.ColumnLap)), ("ldh", nameof(LapLine.Ldh)),
        })
            _lapGrid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(prop) });
        panel.Children.Add(_lapGrid);
        return panel;
    }

    /// <summary>The steps tried, in order, when ETABS's shear needs more than the code's stirrups: spacing, size, or cross ties.</summary>
    private UIElement Steps()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        panel.Children.Add(new TextBlock { Text = "When ETABS's shear needs more than the code's stirrups — tried in this order (tick to use):",
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var itemTemplate = new DataTemplate();
        // Each list item is a check box built in code, its tick bound two-way to StepLine.On and
        // its caption to StepLine.Text.
        var checkBox = new FrameworkElementFactory(typeof(CheckBox));
        checkBox.SetBinding(ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding("On") { Mode = System.Windows.Data.BindingMode.TwoWay });
        checkBox.SetBinding(ContentControl.ContentProperty, new System.Windows.Data.Binding("Text"));
        itemTemplate.VisualTree = checkBox;
        _stepList.ItemTemplate = itemTemplate;
        _stepList.ItemsSource = _steps;
        row.Children.Add(_stepList);
        var arrows = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
        // Up moves the selected step one place toward the top, Down one place toward the bottom.
        foreach (var (label, step) in new[] { ("Up", -1), ("Down", 1) })
        {
            var b = new Button { Content = label, Width = 70, Margin = new Thickness(0, 0, 0, 4) };
            b.Click += (_, _) =>
            {
                int from = _stepList.SelectedIndex, to = from + step;
                // Nothing happens with no selection, where SelectedIndex is -1, or at either end,
                // e.g. Up on the first line gives -1 and is ignored.
                if (from < 0 || to < 0 || to >= _steps.Count) return;
                // The selection follows the moved line so repeated presses keep moving it; Read
                // saves the steps in this shown order.
                _steps.Move(from, to); _stepList.SelectedIndex = to;
            };
            arrows.Children.Add(b);
        }
        row.Children.Add(arrows);
        panel.Children.Add(row);
        return panel;
    }

    /// <summary>
    /// The bar sizes the rules know, each with the area and weight of one bar. The standard sizes are one click away.
    /// </summary>
    private UIElement BarTable()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        var fill = new Button { Content = "Standard sizes", Padding = new Thickness(12, 2, 12, 2) };
        // Replaces the whole bar table with the standard sizes, sorted by size; the rules
        // themselves change only when Read runs.
        fill.Click += (_, _) => FillBars(BarSize.Standard());
        DockPanel.SetDock(fill, Dock.Right); head.Children.Add(fill);
        head.Children.Add(new TextBlock { Text = "Bar sizes: what areas and weights are read from (add a row for a new size)",
            FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(head);

        // As in the lap grid, a new row left at size 0 is dropped by Read.
        _barGrid = new System.Windows.Controls.DataGrid { ItemsSource = _bars, AutoGenerateColumns = false, CanUserAddRows = true,
            HeadersVisibility = DataGridHeadersVisibility.Column, Height = 380 };
        foreach (var (header, prop) in new[] { ("Ø mm", nameof(BarLine.Size)), ("area cm²", nameof(BarLine.Area)), ("weight kg/m", nameof(BarLine.Weight)) })
            _barGrid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(prop) });
        panel.Children.Add(_barGrid);
        return panel;
    }

    /// <summary>
    /// Used on opening, for Office defaults and after a file is loaded; each time it replaces
    /// _base, so later reads diff against this record.
    /// </summary>
    private void Fill(DetailingRules r)
    {
        // A copy, so edits to the caller's record cannot change what Read compares against.
        _base = Copy(r);
        foreach (var f in _fields)
        {
            switch (f.Box)
            {
                case CheckBox cb:
                    cb.IsChecked = f.GetCheck!(r);
                    break;
                case System.Windows.Controls.ComboBox cbx:
                    // Choices match case-insensitively, so a stored "Special" selects "special";
                    // anything outside the list falls back to the first choice.
                    cbx.SelectedItem = f.Choices!.FirstOrDefault(x => string.Equals(x, f.Get!(r), StringComparison.OrdinalIgnoreCase))
                        ?? f.Choices![0];
                    break;
                case System.Windows.Controls.TextBox box:
                    box.Text = f.Get!(r);
                    break;
            }
        }
        // A null table shows as an empty grid, sorted by size by FillLaps.
        FillLaps(r.Laps ?? new());
        FillBars(r.BarTable ?? new());
        _steps.Clear();
        // The saved steps keep their order, and any office step they lack is appended after them.
        var steps = (r.StirrupSteps ?? new()).ToList();
        foreach (var office in StirrupStep.Office().Where(x => !steps.Any(y => string.Equals(y.Way, x.Way, StringComparison.OrdinalIgnoreCase))))
            steps.Add(new StirrupStep { Way = office.Way, On = false });   // a rule added since a rules record was saved lands off
        // Ways are lower-cased so StepLine.Text can compare them with "spacing" and "size"; a null
        // way becomes empty and shows as cross ties.
        foreach (var s in steps) _steps.Add(new StepLine { Way = (s.Way ?? "").ToLowerInvariant(), On = s.On });
        _error.Text = "";
    }

    /// <summary>One table line to its row: Ø mm, and the lengths in centimetres.</summary>
    private static LapLine Line(LapRow l) => new()
    {
        Size = l.Size, Hook = Math.Round(l.Hook * 100, 1), AnchorBottom = Math.Round(l.AnchorBottom * 100, 1),
        AnchorTop = Math.Round(l.AnchorTop * 100, 1), LapBottom = Math.Round(l.LapBottom * 100, 1), LapTop = Math.Round(l.LapTop * 100, 1),
        ColumnAnchor = Math.Round(l.ColumnAnchor * 100, 1), ColumnLap = Math.Round(l.ColumnLap * 100, 1), Ldh = Math.Round(l.Ldh * 100, 1),
    };
    /// <summary>
    /// Area is shown in cm² to three decimals: 0.000201 m² becomes 2.01; weight stays in kg/m.
    /// </summary>
    private static BarLine Line(BarSize b) => new() { Size = b.Size, Area = Math.Round(b.Area * 10000, 3), Weight = Math.Round(b.Weight, 3) };

    /// <summary>
    /// Clears first, so the table holds only these rows, in ascending size.
    /// </summary>
    private void FillLaps(IEnumerable<LapRow> rows)
    {
        _laps.Clear();
        foreach (var l in rows.OrderBy(x => x.Size)) _laps.Add(Line(l));
    }

    private void FillBars(IEnumerable<BarSize> rows)
    {
        _bars.Clear();
        foreach (var b in rows.OrderBy(x => x.Size)) _bars.Add(Line(b));
    }

    // ----- Reading the window back onto a copy of the rules the window was given -----
    private DetailingRules? Read()
    {
        // Commits any cell still being edited, so a value typed but not yet left is in the
        // collections before they are read.
        _lapGrid?.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        _barGrid?.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        // A fresh copy of _base each time, so a failed read or a Calculate leaves _base and Rules
        // untouched.
        var r = Copy(_base!);
        foreach (var f in _fields)
        {
            try
            {
                switch (f.Box)
                {
                    case CheckBox cb:
                        // Written only when the tick differs from the original, keeping the
                        // original's value otherwise.
                        if (cb.IsChecked != f.GetCheck!(_base!)) f.SetCheck!(r, cb.IsChecked ?? false);
                        break;
                    case System.Windows.Controls.ComboBox cbx:
                    {
                        // With nothing selected the first choice is taken, as Fill would show it.
                        var chosen = (cbx.SelectedItem as string) ?? f.Choices![0];
                        if (!string.Equals(chosen, f.Get!(_base!), StringComparison.OrdinalIgnoreCase)) f.Set!(r, chosen);
                        break;
                    }
                    case System.Windows.Controls.TextBox box:
                        // Text is trimmed before comparing, so added spaces alone do not count as
                        // a change; an unchanged box keeps the original's unrounded value.
                        if (box.Text.Trim() != f.Get!(_base!)) f.Set!(r, box.Text.Trim());
                        break;
                }
            }
            catch
            {
                // Only a text box quotes its content here; other box types leave the quotes empty.
                _error.Text = "«" + f.Label + "» on the " + f.Tab + " tab is not something this can read: «" + ((f.Box as System.Windows.Controls.TextBox)?.Text) + "».";
                // The first unreadable box stops the whole read, and callers treat null as "do
                // nothing".
                return null;
            }
        }

        // The lap and anchorage table, cm → m; an unchanged line keeps the row it came from
        var baseBars = (_base!.BarTable ?? new()).Concat(BarSize.Standard()).ToList();
        // Rows with size 0 or less, such as the grid's blank new row, are dropped.
        r.Laps = _laps.Where(l => l.Size > 0).Select(l =>
        {
            // A line whose JSON equals that of an original row shown through Line keeps that row,
            // with its unrounded metres, so opening and saving does not round the table to 0.1 cm.
            var row = (_base!.Laps ?? new()).FirstOrDefault(x => Json(Line(x)) == Json(l));
            // A changed or new line becomes a new row with each cell divided by 100, e.g. 45 cm
            // gives 0.45 m.
            return row ?? new LapRow
            {
                Size = l.Size, Hook = l.Hook / 100, AnchorBottom = l.AnchorBottom / 100, AnchorTop = l.AnchorTop / 100,
                LapBottom = l.LapBottom / 100, LapTop = l.LapTop / 100,
                ColumnAnchor = l.ColumnAnchor / 100, ColumnLap = l.ColumnLap / 100, Ldh = l.Ldh / 100,
            };
        }).OrderBy(l => l.Size).ToList();

        // The bar sizes, cm² → m²; an unchanged line keeps the rules' own or the standard one
        r.BarTable = _bars.Where(b => b.Size > 0).Select(b =>
        {
            var row = baseBars.FirstOrDefault(x => Json(Line(x)) == Json(b));
            // A changed line is converted back: 2.01 cm² gives 0.000201 m².
            return row ?? new BarSize { Size = b.Size, Area = b.Area / 10000, Weight = b.Weight };
        }).OrderBy(b => b.Size).ToList();

        // The ladder, in the order the table shows it
        r.StirrupSteps = _steps.Select(s => new StirrupStep { Way = s.Way, On = s.On }).ToList();

        _error.Text = "";
        return r;
    }

    /// <summary>A deep copy of the rules through JSON, for Read to write the boxes into.</summary>
    private static DetailingRules Copy(DetailingRules r)
        => JsonSerializer.Deserialize<DetailingRules>(JsonSerializer.Serialize(r ?? new(), Wire.Options), Wire.Options) ?? new();

    /// <summary>
    /// Fills the lap table as مبحث ۹ 9-21 works it out, for the f'c and fy the boxes show: the live boxes are read, not
    /// the saved ones. The cells only change when the engineer presses Calculate.
    /// </summary>
    private void Calculate()
    {
        // The live boxes are read, so an unsaved f'c or fy is used; a box that cannot be read
        // stops the calculation with the error already shown.
        var r = Read();
        if (r is null) return;
        // Only the lap table is replaced; the rules record r is not kept, and the new lines reach
        // the rules only through a later Read.
        FillLaps(LapCalc.Table(r, 0, 0));
        // The status rounds f'c and fy to whole kg/cm².
        _status.Text = "The table is worked out for f'c " + N(Math.Round(r.Fc / Kg)) + " and fy " + N(Math.Round(r.Fy / Kg))
            + " kg/cm² (مبحث ۹ 9-21). Change any cell; with «custom» the table is used as it is.";
    }

    /// <summary>The folder the dialogs open onto, under My Documents.</summary>
    private static string Folder => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Torbelio");

    /// <summary>
    /// Writes the rules the window shows to a .json file the engineer nominates, one rules record another project can Load.
    /// </summary>
    private void SaveFile()
    {
        // Saves what the boxes show, including unsaved edits, without setting Rules or closing the
        // window.
        var r = Read(); if (r is null) return;
        var dialog = new Microsoft.Win32.SaveFileDialog { Title = "Save the detailing rules", Filter = "Torbelio rules (*.json)|*.json",
            FileName = "Torbelio rules.json", InitialDirectory = Directory.Exists(Folder) ? Folder : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Written indented with a copy of Wire.Options, so the same options read it back in
            // LoadFile; any write error ends in the error line.
            File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(r, new JsonSerializerOptions(Wire.Options) { WriteIndented = true }));
            _status.Text = "✓ Saved: " + dialog.FileName;
        }
        catch (Exception ex) { _error.Text = "Could not save the file: " + ex.Message; }
    }

    /// <summary>Loads a rules file into every box of the window; the engineer still presses Save to keep them.</summary>
    private void LoadFile()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Load detailing rules", Filter = "Torbelio rules (*.json)|*.json",
            InitialDirectory = Directory.Exists(Folder) ? Folder : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // A file whose JSON is null throws here, and it, like a parse error, is caught below
            // with the file name in the message.
            var loaded = JsonSerializer.Deserialize<DetailingRules>(File.ReadAllText(dialog.FileName), Wire.Options)
                ?? throw new InvalidDataException("the file has no rules in it");
            // Fill replaces _base with the loaded record, so fields the window has no box for come
            // from the file from now on.
            Fill(loaded);
            _status.Text = "✓ Loaded: " + dialog.FileName + " — press Save to keep them in this project.";
        }
        catch (Exception ex) { _error.Text = "«" + Path.GetFileName(dialog.FileName) + "» is not a rules file this can read: " + ex.Message; }
    }

    private void Save()
    {
        // An unreadable box keeps the window open with its message; only a full read sets Rules
        // and closes the dialog with true.
        var r = Read(); if (r is null) return;
        Rules = r; DialogResult = true;
    }

    /// <summary>One line of Steps as the list shows it, in the engineer's own words.</summary>
    public sealed class StepLine
    {
        public string Way { get; set; } = "";
        public bool On { get; set; }
        /// <summary>
        /// Only "spacing" and "size" are named; any other way, including an empty one, shows as
        /// cross ties.
        /// </summary>
        public string Text => Way == "spacing" ? "By closer spacing" : Way == "size" ? "By a bigger bar" : "By adding cross ties";
    }
    /// <summary>
    /// Default serializer options: two lines compare equal only when every property value
    /// serializes the same.
    /// </summary>
    private static string Json<T>(T value) => System.Text.Json.JsonSerializer.Serialize(value);
}
