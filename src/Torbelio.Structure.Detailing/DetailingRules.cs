using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Torbelio.Structure.Detailing;

/// <summary>
/// The office's detailing rules: covers, bars, laps, stirrups, ties, lengths and names. Lengths are
/// metres, bar sizes whole millimetres, f'c and fy MPa. A new one holds the office's own values: those
/// the rules window's help lines name, elsewhere ordinary practice under مبحث ۹.
/// </summary>
public sealed class DetailingRules
{
    /// <summary>Kilograms of force per square centimetre, in megapascals: the office's strengths are round in them.</summary>
    public const double Kg = 0.0980665;

    /// <summary>
    /// Property initializers run before this body, so the table is worked from the default values.
    /// Setting Fc, Fy or the lap factors later does not rework Laps.
    /// </summary>
    public DetailingRules()
    {
        // The lap table starts as مبحث ۹ works it out for the office's own f'c and fy.
        Laps = LapCalc.Table(this, 0, 0);
    }

    // ----- General -----
    public double BeamCover { get; set; } = 0.040;
    public double ColumnCover { get; set; } = 0.040;
    public double SlabCover { get; set; } = 0.025;
    public double FoundationCover { get; set; } = 0.075;
    /// <summary>
    /// 250 kgf/cm² is about 24.5 MPa; Fy's 4000 is about 392.3 MPa.
    /// </summary>
    public double Fc { get; set; } = 250 * Kg;
    public double Fy { get; set; } = 4000 * Kg;

    /// <summary>"intermediate" or "special": how close ties are at the ends.</summary>
    public string Ductility { get; set; } = "intermediate";
    /// <summary>
    /// Read from the string each time and not saved; " Special " matches, a null or blank value
    /// does not.
    /// </summary>
    [JsonIgnore] public bool Special => Is(Ductility, "special");

    public List<int> Sizes { get; set; } = new() { 8, 10, 12, 14, 16, 18, 20, 22, 25, 28, 32 };
    public double Round { get; set; } = 0.050;
    public double SpacingStep { get; set; } = 0.025;
    public bool Torsion { get; set; } = true;
    /// <summary>
    /// Frame beams take torsion whenever Torsion is on; this adds the beams that sit on beams only.
    /// </summary>
    public bool SecondaryTorsion { get; set; }
    public int SlabBar { get; set; } = 10;
    public double SlabSpacing { get; set; } = 0.200;
    public double SlabLapShare { get; set; } = 0.10;
    public bool SlabTopLayer { get; set; } = true;

    // ----- Laps -----
    /// <summary>"custom": the Laps table for every member; "automatic": each member's own, from its f'c and fy.</summary>
    public string LapMode { get; set; } = "custom";
    [JsonIgnore] public bool AutomaticLaps => Is(LapMode, "automatic");
    public double CoatingFactor { get; set; } = 1;
    public double Lambda { get; set; } = 1;
    public double Ktr { get; set; }
    /// <summary>c_b; 0 takes the office's CS-008 table, (c_b + K_tr)/d_b = 1.5.</summary>
    public double LapC { get; set; }
    public double LdhFactor { get; set; } = 1.0;
    public double HookTail { get; set; } = 12;
    public double LapRound { get; set; } = 0.050;
    /// <summary>
    /// Filled by the constructor; Lap reads a null table as empty.
    /// </summary>
    public List<LapRow> Laps { get; set; }
    /// <summary>
    /// A fresh list for each rules object. An entry whose area or weight is 0 falls back to the
    /// value worked from the diameter.
    /// </summary>
    public List<BarSize> BarTable { get; set; } = BarSize.Standard();

    // ----- Beams -----
    public int BeamMinBar { get; set; } = 14;
    public List<BarByWidth> BeamBars { get; set; } = new()
    {
        new BarByWidth { MinWidth = 0.25, Size = 16 }, new BarByWidth { MinWidth = 0.40, Size = 18 },
        new BarByWidth { MinWidth = 0.50, Size = 20 }, new BarByWidth { MinWidth = 0.60, Size = 22 },
    };
    public int MinBeamBars { get; set; } = 2;
    public List<int> SmallBars { get; set; } = new();
    /// <summary>A remainder up to this share of a main bar is made up by one smaller bar.</summary>
    public double SmallBarShare { get; set; } = 0.5;
    public double BarsPerMetreWidth { get; set; } = 10;

    /// <summary>"exact": where the stations stop needing the bar; "approximate": a share of the clear span.</summary>
    public string CutOff { get; set; } = "exact";
    [JsonIgnore] public bool ApproximateCutOff => Is(CutOff, "approximate");
    public double TopExtraFraction { get; set; } = 1.0 / 3;
    public double MaxStationGap { get; set; } = 0.500;
    public string SideBarMode { get; set; } = "office";
    public string SideBarCode { get; set; } = "mabhas9";
    public double SideBarsFromDepth { get; set; } = 0.600;
    public int SideBar { get; set; } = 12;
    /// <summary>The least clear distance between bars side by side (a bar's own size when that is more).</summary>
    public double MinBarGap { get; set; } = 0.025;
    /// <summary>The most a bar may run untied across a beam or a column between held bars.</summary>
    public double MaxUntiedSpan { get; set; } = 0.350;

    // ----- Stirrups -----
    /// <summary>"auto": the code's limits and ETABS's shear; "custom": the fixed stirrups below.</summary>
    public string BeamStirrupMode { get; set; } = "auto";
    [JsonIgnore] public bool CustomStirrups => Is(BeamStirrupMode, "custom");
    public int CustomStirrupBar { get; set; } = 10;
    public double CustomEndSpacing { get; set; } = 0.100;
    public double CustomMidSpacing { get; set; } = 0.200;
    public int StirrupBar { get; set; } = 10;
    public List<int> StirrupSizes { get; set; } = new() { 12, 14 };
    public double MinStirrupSpacing { get; set; } = 0.075;
    public int MaxCrossties { get; set; } = 2;
    public double BeamEndZoneDepths { get; set; } = 2;
    public bool StirrupZoneGrow { get; set; }
    public double StirrupZoneShare { get; set; } = 0.8;
    public double BeamEndSpacing { get; set; } = 0.150;
    public double BeamMidSpacing { get; set; } = 0.200;
    public double FirstStirrup { get; set; } = 0.050;
    /// <summary>
    /// Counts only in lines whose long bars already take torsion.
    /// </summary>
    public bool TorsionStirrups { get; set; } = true;
    /// <summary>
    /// Office() builds a new list on each call, so rules objects never share one.
    /// </summary>
    public List<StirrupStep> StirrupSteps { get; set; } = StirrupStep.Office();
    /// <summary>Each 135° hook's length, in stirrup diameters.</summary>
    public double StirrupHookDiameters { get; set; } = 10;

    // ----- Columns -----
    public int ColumnMinBar { get; set; } = 16;
    public bool UpperSteel { get; set; } = true;
    public bool UpperSteelExceptRoof { get; set; } = true;
    public bool StarterBars { get; set; } = true;
    public double FoundationHeight { get; set; } = 0.800;
    public bool MergeStarter { get; set; }
    public double ColumnZoneMin { get; set; } = 0.450;
    public double ColumnZoneSpacing { get; set; } = 0.150;
    public double ColumnMidSpacing { get; set; } = 0.200;
    public double FirstTie { get; set; } = 0.050;
    public string TiePriority { get; set; } = "spacing";
    public List<int> TieSizes { get; set; } = new() { 10, 12 };
    public double MinTieSpacing { get; set; } = 0.075;
    public bool TieQuarterDepth { get; set; }
    public bool Tie2800 { get; set; }
    public double Tie2800Spacing { get; set; } = 0.150;
    public bool EngageAllBars { get; set; }
    public bool TieEveryOther { get; set; } = true;
    public List<TieStyle> TieStyles { get; set; } = new();
    public List<string> Lozenges { get; set; } = new();

    // ----- Lengths -----
    /// <summary>"step": extra bars to whole steps of ExtraBarStep; "list": up to the next of ModularLengths.</summary>
    public string LengthMode { get; set; } = "step";
    /// <summary>
    /// With «step» and 0 here, Stepped is false and extra bars are not cut to set lengths.
    /// </summary>
    public double ExtraBarStep { get; set; }
    /// <summary>The lengths a 12 m stock bar cuts into without waste.</summary>
    public List<double> ModularLengths { get; set; } = new() { 1, 1.2, 1.5, 2, 2.4, 3, 4, 6, 12 };
    public bool SplitLongBars { get; set; } = true;
    public double StockLength { get; set; } = 12;
    public double TopLapAt { get; set; } = 2;
    public double BottomLapAt { get; set; } = 3;

    // ----- Names -----
    public string BeamPrefix { get; set; } = "B";
    /// <summary>
    /// Both the first numbering and the renumbering of alike lines count from here.
    /// </summary>
    public int BeamStart { get; set; } = 1;
    public bool SameMarkForSimilar { get; set; } = true;
    public double BeamJoinAngle { get; set; } = 0.5;
    public string ColumnPrefix { get; set; } = "C";
    /// <summary>"letters" A … Z, AA …; "letters1" A … Z, A1 …; "numbers" 1, 2, 3 …</summary>
    public string SectionNames { get; set; } = "letters";

    /// <summary>
    /// Trimmed and case-insensitive; a null value matches nothing.
    /// </summary>
    private static bool Is(string value, string what) => string.Equals(value?.Trim(), what, StringComparison.OrdinalIgnoreCase);

    /// <summary>Area of one bar (m²), from the bar table where it has the size.</summary>
    public double Area(double diameter)
        => (BarTable ?? new()).FirstOrDefault(b => b.Size == Bars.Mm(diameter) && b.Area > 0)?.Area ?? Bars.Area(diameter);

    /// <summary>Weight of one metre of bar (kg/m), from the bar table where it has the size.</summary>
    public double Weight(double diameter)
        => (BarTable ?? new()).FirstOrDefault(b => b.Size == Bars.Mm(diameter) && b.Weight > 0)?.Weight ?? Bars.Weight(diameter);

    /// <summary>
    /// The lap and anchorage lengths of a bar: the Laps table's line for its size with «custom» (worked out at the
    /// rules' own f'c and fy where the table has no such line), the member's own f'c and fy with «automatic»
    /// (0 for either is the rules' own). <paramref name="straight"/>: the bar has more than 300 mm of concrete cast
    /// below it, so a top bar is a top bar; otherwise its top lengths are the bottom ones.
    /// </summary>
    public LapRow Lap(double diameter, double fc, double fy, bool straight = false)
    {
        // With «automatic» the table is skipped. With «custom», a size missing from it is worked
        // out at the rules' own f'c and fy (passed as 0, 0).
        var row = AutomaticLaps ? null : (Laps ?? new()).FirstOrDefault(x => x.Size == Bars.Mm(diameter));
        row ??= LapCalc.Row(this, diameter, AutomaticLaps ? fc : 0, AutomaticLaps ? fy : 0);
        if (straight) return row;
        // A new row, so the table's own line keeps its top lengths; only the top anchor and top
        // lap take the bottom values.
        return new LapRow
        {
            Size = row.Size, Hook = row.Hook, AnchorBottom = row.AnchorBottom, AnchorTop = row.AnchorBottom,
            LapBottom = row.LapBottom, LapTop = row.LapBottom, ColumnAnchor = row.ColumnAnchor, ColumnLap = row.ColumnLap, Ldh = row.Ldh,
        };
    }

    /// <summary>How the bars between the corners of a face of this many bars are tied: a cross tie each unless the rules say.</summary>
    public string StyleFor(int bars)
        => (TieStyles ?? new()).FirstOrDefault(x => x.Bars == bars)?.Style ?? "crosstie";

    /// <summary>The name of a sheet's section, counted from 0.</summary>
    public string SectionName(int index)
    {
        // Index 0 is "1".
        if (Is(SectionNames, "numbers")) return (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // A … Z, then the letter with the round count: 26 gives A1, 27 gives B1, 52 gives A2.
        if (Is(SectionNames, "letters1"))
            return ((char)('A' + index % 26)).ToString() + (index < 26 ? "" : (index / 26).ToString(System.Globalization.CultureInfo.InvariantCulture));
        var name = "";
        // Base 26 with no zero digit: 0 gives A, 25 gives Z, 26 gives AA, 701 gives ZZ. A negative
        // index gives an empty name.
        for (int n = index + 1; n > 0; n = (n - 1) / 26) name = (char)('A' + (n - 1) % 26) + name;
        return name;
    }

    /// <summary>Whether extra bars are cut to the rules' lengths at all.</summary>
    [JsonIgnore] public bool Stepped => Is(LengthMode, "list") ? (ModularLengths?.Count ?? 0) > 0 : ExtraBarStep > 0;

    /// <summary>The length a bar is cut to: whole steps, or the next of the modular lengths (a longer bar keeps its own).</summary>
    public double Modular(double length)
    {
        // Any mode but «list», a blank one included, steps by ExtraBarStep.
        if (!Is(LengthMode, "list")) return Bars.Up(length, ExtraBarStep);
        // The least listed length not under the bar's, to within 1e-6 m: 2.1 gives 2.4, 2 gives 2.
        // Past the largest, e.g. 13, the bar keeps its own length.
        return (ModularLengths ?? new()).Where(x => x >= length - 1e-6).DefaultIfEmpty(length).Min();
    }

    /// <summary>ETABS's torsion steel goes into the line's long bars: frame beams, and beams on beams only when the rules say.</summary>
    public bool TorsionIn(BeamLine line) => Torsion && (line.Frame || SecondaryTorsion);

    /// <summary>The stirrups take ETABS's torsion hoops as well, in the lines whose long bars take its torsion.</summary>
    public bool TorsionStirrupsIn(BeamLine line) => TorsionStirrups && TorsionIn(line);
}

/// <summary>One line of the lap and anchorage table: a bar size (mm) and its lengths (m).</summary>
public sealed class LapRow
{
    public int Size { get; set; }
    /// <summary>The tail of a standard hook.</summary>
    public double Hook { get; set; }
    public double AnchorBottom { get; set; }
    public double AnchorTop { get; set; }
    public double LapBottom { get; set; }
    public double LapTop { get; set; }
    public double ColumnAnchor { get; set; }
    public double ColumnLap { get; set; }
    /// <summary>The development length of a hooked bar.</summary>
    public double Ldh { get; set; }
}

/// <summary>A bar size (mm) with the area (m²) and weight (kg/m) of one bar.</summary>
public sealed class BarSize
{
    public int Size { get; set; }
    public double Area { get; set; }
    public double Weight { get; set; }

    /// <summary>The sizes rolled in Iran, their area and weight worked from the diameter.</summary>
    public static List<BarSize> Standard()
        => new[] { 6, 8, 10, 12, 14, 16, 18, 20, 22, 25, 28, 30, 32, 36, 40 }
            .Select(s => new BarSize { Size = s, Area = Bars.Area(s / 1000.0), Weight = Bars.Weight(s / 1000.0) }).ToList();
}

/// <summary>The main bar (mm) a beam at least this wide (m) takes.</summary>
public sealed class BarByWidth
{
    public double MinWidth { get; set; }
    public int Size { get; set; }
}

/// <summary>How the bars between the corners of a face of so many bars are tied: "crosstie", "open" or "closed".</summary>
public sealed class TieStyle
{
    public int Bars { get; set; }
    /// <summary>
    /// The same default StyleFor gives a face count with no entry.
    /// </summary>
    public string Style { get; set; } = "crosstie";
}

/// <summary>One way of giving a beam more shear steel, tried in the rules' order: "spacing", "size" or "crossties".</summary>
public sealed class StirrupStep
{
    public string Way { get; set; } = "";
    public bool On { get; set; }

    /// <summary>The office's order: closer first, then a bigger bar, then cross ties.</summary>
    public static List<StirrupStep> Office() => new()
    {
        new StirrupStep { Way = "spacing", On = true },
        new StirrupStep { Way = "size", On = true },
        new StirrupStep { Way = "crossties", On = true },
    };
}
