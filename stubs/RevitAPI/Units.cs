// Stands in for Revit's API (RevitAPI.dll): specs, units, their conversion and formatting. Internal units are feet;
// a project shows metres, square and cubic metres, degrees, and reinforcement in square centimetres.
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public partial class ForgeTypeId
    {
        internal ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }

        internal string TypeId { get; }

        public override bool Equals(object obj) => obj is ForgeTypeId other && other.TypeId == TypeId;
        public override int GetHashCode() => TypeId.GetHashCode();
        public override string ToString() => TypeId;
    }

    public static partial class SpecTypeId
    {
        public static ForgeTypeId Angle { get; } = new("autodesk.spec.aec:angle-2.0.0");
        public static ForgeTypeId Area { get; } = new("autodesk.spec.aec:area-2.0.0");
        public static ForgeTypeId Length { get; } = new("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Number { get; } = new("autodesk.spec.aec:number-2.0.0");
        public static ForgeTypeId ReinforcementArea { get; } = new("autodesk.spec.aec.structural:reinforcementArea-2.0.0");
        public static ForgeTypeId ReinforcementAreaPerUnitLength { get; } = new("autodesk.spec.aec.structural:reinforcementAreaPerUnitLength-2.0.0");
        public static ForgeTypeId Volume { get; } = new("autodesk.spec.aec:volume-2.0.0");

        public static partial class Boolean
        {
            public static ForgeTypeId YesNo { get; } = new("autodesk.spec:spec.bool-1.0.0");
        }

        public static partial class String
        {
            public static ForgeTypeId Text { get; } = new("autodesk.spec:spec.string-2.0.0");
        }

        /// <summary>Specs the add-in never names: whole numbers and element references.</summary>
        internal static readonly ForgeTypeId Integer = new("autodesk.spec:spec.int64-2.0.0");
        internal static readonly ForgeTypeId Reference = new("autodesk.spec:spec.reference-1.0.0");
    }

    public static partial class UnitTypeId
    {
        public static ForgeTypeId CubicMeters { get; } = new("autodesk.unit.unit:cubicMeters-1.0.1");
        public static ForgeTypeId Degrees { get; } = new("autodesk.unit.unit:degrees-1.0.1");
        public static ForgeTypeId Meters { get; } = new("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId SquareMeters { get; } = new("autodesk.unit.unit:squareMeters-1.0.1");

        internal static readonly ForgeTypeId SquareCentimeters = new("autodesk.unit.unit:squareCentimeters-1.0.1");
        internal static readonly ForgeTypeId SquareCentimetersPerMeter = new("autodesk.unit.unit:squareCentimetersPerMeter-1.0.1");
        internal static readonly ForgeTypeId General = new("autodesk.unit.unit:general-1.0.1");
    }

    /// <summary>What a measurable spec is shown in: its unit, how many feet-based internal units one of it is, its symbol and decimals.</summary>
    internal sealed partial record UnitOf(ForgeTypeId Unit, double Internal, string Symbol, int Decimals, string Label);

    internal static partial class Measures
    {
        private static readonly Dictionary<ForgeTypeId, UnitOf> BySpec = new()
        {
            [SpecTypeId.Length] = new(UnitTypeId.Meters, 1 / 0.3048, " m", 3, "Meters"),
            [SpecTypeId.Area] = new(UnitTypeId.SquareMeters, 1 / 0.09290304, " m²", 2, "Square meters"),
            [SpecTypeId.Volume] = new(UnitTypeId.CubicMeters, 1 / 0.028316846592, " m³", 3, "Cubic meters"),
            [SpecTypeId.Angle] = new(UnitTypeId.Degrees, Math.PI / 180, "°", 2, "Degrees"),
            [SpecTypeId.Number] = new(UnitTypeId.General, 1, "", 2, "General"),
            [SpecTypeId.ReinforcementArea] = new(UnitTypeId.SquareCentimeters, 1e-4 / 0.09290304, " cm²", 2, "Square centimeters"),
            [SpecTypeId.ReinforcementAreaPerUnitLength] = new(UnitTypeId.SquareCentimetersPerMeter, 1e-4 / 0.09290304 * 0.3048, " cm²/m", 2, "Square centimeters per meter"),
        };

        internal static UnitOf Of(ForgeTypeId spec) => spec != null && BySpec.TryGetValue(spec, out var u) ? u : null;

        internal static UnitOf OfUnit(ForgeTypeId unit) => BySpec.Values.FirstOrDefault(u => u.Unit.Equals(unit));

        internal static readonly Dictionary<ForgeTypeId, string> SpecLabels = new()
        {
            [SpecTypeId.Length] = "Length", [SpecTypeId.Area] = "Area", [SpecTypeId.Volume] = "Volume",
            [SpecTypeId.Angle] = "Angle", [SpecTypeId.Number] = "Number",
            [SpecTypeId.ReinforcementArea] = "Reinforcement Area",
            [SpecTypeId.ReinforcementAreaPerUnitLength] = "Reinforcement Area per Unit Length",
            [SpecTypeId.Boolean.YesNo] = "Yes/No", [SpecTypeId.String.Text] = "Text",
            [SpecTypeId.Integer] = "Integer",
        };
    }

    public partial class Units
    {
        internal Units() { }

        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId)
        {
            // The unit comes from the fixed table in Measures, not from any project setting,
            // unlike Revit, where the document's Units hold each spec's chosen unit.
            var unit = Measures.Of(specTypeId) ?? throw new Exceptions.ArgumentException("The spec is not a measurable spec.");
            return new FormatOptions(unit.Unit);
        }
    }

    public partial class FormatOptions
    {
        private readonly ForgeTypeId _unit;

        internal FormatOptions(ForgeTypeId unit) { _unit = unit; }

        public ForgeTypeId GetUnitTypeId() => _unit;
    }

    public static partial class UnitUtils
    {
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId)
        {
            // Only the units in the Measures table convert here and any other unit throws, whereas
            // Revit converts every unit it defines.
            var unit = Measures.OfUnit(unitTypeId) ?? throw new Exceptions.ArgumentException("The unit is not one this project knows.");
            return value * unit.Internal;
        }

        public static bool IsMeasurableSpec(ForgeTypeId specTypeId) => Measures.Of(specTypeId) != null;
    }

    public static partial class UnitFormatUtils
    {
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing)
        {
            // This stub ignores the units argument, so each spec keeps its table unit and
            // decimals: 1 foot of Length gives "0.305 m", whereas Revit formats with the given
            // Units.
            var unit = Measures.Of(specTypeId) ?? throw new Exceptions.ArgumentException("The spec is not a measurable spec.");
            var shown = (value / unit.Internal).ToString("F" + unit.Decimals, CultureInfo.InvariantCulture);
            return forEditing ? shown : shown + unit.Symbol;
        }

        /// <summary>A number, with or without the spec's own unit symbol after it.</summary>
        public static bool TryParse(Units units, ForgeTypeId specTypeId, string stringToParse, out double value)
        {
            // This stub ignores the units argument here as it does in Format.
            value = 0;
            var unit = Measures.Of(specTypeId);
            if (unit == null || stringToParse == null) return false;
            var text = stringToParse.Trim();
            foreach (var symbol in new[] { unit.Symbol.Trim(), unit.Symbol.Trim().Replace("²", "2").Replace("³", "3") })
                if (symbol.Length > 0 && text.EndsWith(symbol, StringComparison.OrdinalIgnoreCase))
                {
                    text = text[..^symbol.Length].Trim();
                    break;
                }
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var shown)) return false;
            value = shown * unit.Internal;
            return true;
        }
    }

    public static partial class LabelUtils
    {
        public static string GetLabelForSpec(ForgeTypeId specTypeId) =>
            specTypeId != null && Measures.SpecLabels.TryGetValue(specTypeId, out var label) ? label
                : throw new Exceptions.ArgumentException("The spec has no label.");

        public static string GetLabelForUnit(ForgeTypeId unitTypeId) =>
            (Measures.OfUnit(unitTypeId) ?? throw new Exceptions.ArgumentException("The unit has no label.")).Label;
    }
}
