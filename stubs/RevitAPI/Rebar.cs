// Stands in for Revit's API (RevitAPI.dll): rebar — bar and hook types, bar sets drawn from curves and laid out along their
// normal or free-form ones of bars each drawn as it goes, area reinforcement with its four layers, and the bar and hook
// types a new structural project starts with.
namespace Autodesk.Revit.DB.Structure
{
    /// <summary>
    /// Keeps rebar elements for a document: bar and hook types, bar sets drawn from one continuous
    /// planar chain of curves and repeated along its normal, free-form sets whose loops are each
    /// one bar, area reinforcement over a floor or wall with four layers held as parameters, and
    /// the types a new structural project starts with. Each factory checks its arguments, builds
    /// the element and adds it through the document. The shape-driven accessor stores a new layout
    /// on its bar set through Lay, and GetCenterlineCurves and Box read that layout to place the
    /// bars and bound the set.
    /// </summary>
    public enum RebarStyle { Standard = 0, StirrupTie = 1 }

    /// <summary>
    /// Only Right is defined in this stub; Revit also defines Left, as 1.
    /// </summary>
    public enum RebarHookOrientation { Right = -1 }

    public enum RebarFreeFormValidationResult { Success = 0 }

    public enum MultiplanarOption { IncludeAllMultiplanarCurves = 1 }

    internal enum RebarLayoutRule { Single = 0, FixedNumber = 1, NumberWithSpacing = 3 }

    /// <summary>A bar size: its nominal diameter, and the one it is drawn at.</summary>
    public partial class RebarBarType : ElementType
    {
        private double _nominal, _model;

        internal RebarBarType(Document doc, string name, double diameter)
            : base(doc, doc.Settings.Categories.Of(BuiltInCategory.OST_Rebar), "Rebar Bar", name)
        {
            _nominal = _model = diameter;
        }

        public static RebarBarType Create(Document doc)
        {
            var taken = doc.All.OfType<RebarBarType>().Select(t => t._name).ToList();
            return doc.Add(new RebarBarType(doc, Level.Next(taken, "Rebar Bar "), 0.01 / 0.3048));
        }

        public double BarNominalDiameter { get => _nominal; set => Change(_nominal, v => _nominal = v, Positive(value)); }

        public double BarModelDiameter { get => _model; set => Change(_model, v => _model = v, Positive(value)); }

        private static double Positive(double diameter) =>
            diameter > 0 ? diameter : throw new Exceptions.ArgumentException("The bar diameter must be more than 0.");
    }

    /// <summary>A hook: its angle and the length of its straight tail, in bar diameters.</summary>
    public partial class RebarHookType : ElementType
    {
        internal readonly double Multiplier;

        internal RebarHookType(Document doc, string name, double angle, double multiplier) : base(doc, null, "Rebar Hook", name)
        {
            HookAngle = angle;
            Multiplier = multiplier;
        }

        public static RebarHookType Create(Document doc, double angle, double multiplier)
        {
            if (angle <= 0 || angle > Math.PI) throw new Exceptions.ArgumentException("The hook angle must be more than 0 and at most 180°.");
            if (multiplier <= 0) throw new Exceptions.ArgumentException("The straight line multiplier must be more than 0.");
            var taken = doc.All.OfType<RebarHookType>().Select(t => t._name).ToList();
            return doc.Add(new RebarHookType(doc, Level.Next(taken, "Rebar Hook "), angle, multiplier));
        }

        public double HookAngle { get; }
    }

    public partial class AreaReinforcementType : ElementType
    {
        internal AreaReinforcementType(Document doc, string name)
            : base(doc, doc.Settings.Categories.Of(BuiltInCategory.OST_AreaRein), "Structural Area Reinforcement", name) { }

        public static ElementId CreateDefaultAreaReinforcementType(Document aDoc)
        {
            var taken = aDoc.All.OfType<AreaReinforcementType>().Select(t => t._name).ToList();
            return aDoc.Add(new AreaReinforcementType(aDoc, Level.Next(taken, "Structural Area Reinforcement "))).Id;
        }
    }

    /// <summary>How a bar set repeats its bar along the shape's normal.</summary>
    internal sealed record Layout(RebarLayoutRule Rule, int Count, double Length, double Spacing, bool NormalSide, bool First, bool Last)
    {
        internal static readonly Layout Single = new(RebarLayoutRule.Single, 1, 0, 0, true, true, true);

        /// <summary>How far the last bar lies from the first.</summary>
        internal double Reach => Rule == RebarLayoutRule.NumberWithSpacing ? (Count - 1) * Spacing : Length;
    }

    /// <summary>A bar set: the bar's curves in one plane, its type, hooks and host, and its layout; or a free-form set, each bar its own curves.</summary>
    public partial class Rebar
    {
        internal RebarStyle Style;
        internal ElementId HostId = ElementId.InvalidElementId;
        internal XYZ Normal = XYZ.BasisZ;
        internal List<Curve> Curves = new();
        internal ElementId StartHook = ElementId.InvalidElementId, EndHook = ElementId.InvalidElementId;
        internal RebarHookOrientation StartTurn, EndTurn;
        internal Layout Layout = Layout.Single;
        internal List<List<Curve>> FreeBars;

        public static Rebar CreateFromCurves(Document doc, RebarStyle style, RebarBarType barType, RebarHookType startHook, RebarHookType endHook,
            Element host, XYZ norm, IList<Curve> curves, RebarHookOrientation startHookOrient, RebarHookOrientation endHookOrient,
            bool useExistingShapeIfPossible, bool createNewShape)
        {
            if (barType == null) throw new Exceptions.ArgumentException("The bar type is null.");
            if (!ValidHost(host)) throw new Exceptions.ArgumentException("The host is not an element that can host rebar.");
            if (curves == null || curves.Count == 0) throw new Exceptions.ArgumentException("There are no curves.");
            if (norm == null || norm.GetLength() < 1e-9) throw new Exceptions.ArgumentException("The normal is a zero vector.");
            if (!useExistingShapeIfPossible && !createNewShape) throw new Exceptions.ArgumentException("No shape may be found or made for the curves.");
            for (int i = 0; i + 1 < curves.Count; i++)
                if (curves[i].GetEndPoint(1).DistanceTo(curves[i + 1].GetEndPoint(0)) > 1e-6)
                    throw new Exceptions.ArgumentException("The curves do not form a continuous bar.");
            var n = norm.Normalize();
            foreach (var c in curves)
                if (Math.Abs((c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize().DotProduct(n)) > 1e-6)
                    throw new Exceptions.ArgumentException("The curves do not lie in the plane the normal gives.");
            var origin = curves[0].GetEndPoint(0);
            if (curves.Any(c => Math.Abs((c.GetEndPoint(1) - origin).DotProduct(n)) > 1e-6))
                throw new Exceptions.ArgumentException("The curves do not lie in one plane.");
            // No rebar shape is matched or made here, and useExistingShapeIfPossible and
            // createNewShape only gate the call, whereas Revit finds or creates a shape for the
            // curves.
            var rebar = new Rebar(doc)
            {
                _typeId = barType.Id, Style = style, HostId = host.Id, Normal = n, Curves = curves.ToList(),
                StartHook = startHook?.Id ?? ElementId.InvalidElementId, EndHook = endHook?.Id ?? ElementId.InvalidElementId,
                StartTurn = startHookOrient, EndTurn = endHookOrient,
            };
            return doc.Add(rebar);
        }

        /// <summary>A free-form set: each loop one bar, kept as drawn, in no one plane.</summary>
        public static Rebar CreateFreeForm(Document doc, RebarBarType barType, Element host, IList<CurveLoop> curves, out RebarFreeFormValidationResult error)
        {
            if (barType == null) throw new Exceptions.ArgumentException("The bar type is null.");
            if (!ValidHost(host)) throw new Exceptions.ArgumentException("The host is not an element that can host rebar.");
            if (curves == null || curves.Count == 0 || curves.Any(l => !l.Any())) throw new Exceptions.ArgumentException("There are no curves.");
            // The result is always Success in this stub; Revit validates the loops and can report
            // another result without making the bar.
            error = RebarFreeFormValidationResult.Success;
            return doc.Add(new Rebar(doc) { _typeId = barType.Id, Style = RebarStyle.Standard, HostId = host.Id, FreeBars = curves.Select(l => l.ToList()).ToList() });
        }

        public int NumberOfBarPositions => FreeBars?.Count ?? Layout.Count;

        /// <summary>One bar of the set: a free-form set's own, or the shape moved along the normal to its place (hooks and bend radii as drawn).</summary>
        public IList<Curve> GetCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius,
            MultiplanarOption multiplanarOption, int barPositionIndex)
        {
            if (barPositionIndex < 0 || barPositionIndex >= NumberOfBarPositions) throw new Exceptions.ArgumentException("There is no bar at that position.");
            if (FreeBars != null) return FreeBars[barPositionIndex].ToList();
            // The four flag and option arguments go unused here, and the bar is the drawn curves
            // moved along the normal, with no hook curves or bend fillets added, whereas Revit
            // adds those unless suppressHooks or suppressBendRadius is set.
            var step = Layout.Count > 1 ? Layout.Reach / (Layout.Count - 1) * barPositionIndex : 0;
            var move = Transform.CreateTranslation(Normal * (Layout.NormalSide ? step : -step));
            return Curves.Select(c => c.Transformed(move)).ToList();
        }

        public RebarShapeDrivenAccessor GetShapeDrivenAccessor() => new(this);

        internal static bool ValidHost(Element host) =>
            host is FamilyInstance { Category.BuiltInCategory: BuiltInCategory.OST_StructuralColumns or BuiltInCategory.OST_StructuralFraming }
            or Floor or Wall;

        internal void Lay(Layout layout) => Change(Layout, v => Layout = v, layout);

        /// <summary>It goes with its host and its types.</summary>
        internal override IEnumerable<ElementId> Needs() =>
            base.Needs().Append(HostId).Append(StartHook).Append(EndHook).Where(id => id != ElementId.InvalidElementId);

        internal override BoundingBoxXYZ Box(View view)
        {
            var points = (FreeBars?.SelectMany(b => b) ?? Curves).SelectMany(c => c.Tessellate()).ToList();
            var reach = Normal * (Layout.NormalSide ? Layout.Reach : -Layout.Reach);
            return BoundingBoxXYZ.Of(points.Concat(points.Select(p => p + reach)));
        }
    }

    public partial class RebarShapeDrivenAccessor
    {
        private readonly Rebar _rebar;

        internal RebarShapeDrivenAccessor(Rebar rebar) { _rebar = rebar; }

        public void SetLayoutAsFixedNumber(int numberOfBarPositions, double arrayLength, bool barsOnNormalSide, bool includeFirstBar, bool includeLastBar)
        {
            if (numberOfBarPositions < 1) throw new Exceptions.ArgumentException("The number of bar positions must be at least 1.");
            if (arrayLength < 0) throw new Exceptions.ArgumentException("The array length must not be negative.");
            _rebar.Lay(new Layout(RebarLayoutRule.FixedNumber, numberOfBarPositions, arrayLength, numberOfBarPositions > 1 ? arrayLength / (numberOfBarPositions - 1) : 0,
                barsOnNormalSide, includeFirstBar, includeLastBar));
        }

        public void SetLayoutAsNumberWithSpacing(int numberOfBarPositions, double spacing, bool barsOnNormalSide, bool includeFirstBar, bool includeLastBar)
        {
            if (numberOfBarPositions < 1) throw new Exceptions.ArgumentException("The number of bar positions must be at least 1.");
            if (spacing <= 0) throw new Exceptions.ArgumentException("The spacing must be more than 0.");
            _rebar.Lay(new Layout(RebarLayoutRule.NumberWithSpacing, numberOfBarPositions, (numberOfBarPositions - 1) * spacing, spacing,
                barsOnNormalSide, includeFirstBar, includeLastBar));
        }
    }

    /// <summary>Bars over an area of a floor or wall: its boundary, major direction, and the four layers in its parameters.</summary>
    public partial class AreaReinforcement
    {
        internal ElementId HostId = ElementId.InvalidElementId;
        internal List<Curve> Boundary = new();
        internal XYZ Major = XYZ.BasisX;

        /// <summary>Over the whole of the host: its outer boundary, at its top.</summary>
        public static AreaReinforcement Create(Document document, Element hostElement, XYZ majorDirection, ElementId areaReinforcementTypeId,
            ElementId rebarBarTypeId, ElementId rebarHookTypeId)
        {
            if (hostElement is not Floor floor) throw new Exceptions.ArgumentException("The host is not an element that can host area reinforcement.");
            var outer = floor._loops.OrderByDescending(l => Math.Abs(CurveLoop.Area(l.Ring()))).First();
            var lift = Transform.CreateTranslation(new XYZ(0, 0, floor.TopZ - outer.First().GetEndPoint(0).Z));
            return Create(document, hostElement, CurveLoop.CreateViaTransform(outer, lift).ToList(), majorDirection, areaReinforcementTypeId, rebarBarTypeId, rebarHookTypeId);
        }

        public static AreaReinforcement Create(Document document, Element hostElement, IList<Curve> curveArray, XYZ majorDirection,
            ElementId areaReinforcementTypeId, ElementId rebarBarTypeId, ElementId rebarHookTypeId)
        {
            if (hostElement is not (Floor or Wall)) throw new Exceptions.ArgumentException("The host is not an element that can host area reinforcement.");
            if (document.GetElement(areaReinforcementTypeId) is not AreaReinforcementType type)
                throw new Exceptions.ArgumentException($"Element {areaReinforcementTypeId} is not an area reinforcement type.");
            if (document.GetElement(rebarBarTypeId) is not RebarBarType) throw new Exceptions.ArgumentException($"Element {rebarBarTypeId} is not a rebar bar type.");
            if (rebarHookTypeId != ElementId.InvalidElementId && document.GetElement(rebarHookTypeId) is not RebarHookType)
                throw new Exceptions.ArgumentException($"Element {rebarHookTypeId} is not a rebar hook type.");
            if (curveArray == null || curveArray.Count < 3) throw new Exceptions.ArgumentException("The boundary needs at least three curves.");
            var loop = new CurveLoop();
            foreach (var c in curveArray) loop.Append(c);
            if (!loop.IsClosed) throw new Exceptions.ArgumentException("The boundary is not closed.");
            if (majorDirection == null || majorDirection.GetLength() < 1e-9) throw new Exceptions.ArgumentException("The major direction is a zero vector.");
            var area = new AreaReinforcement(document)
            {
                _typeId = type.Id, HostId = hostElement.Id, Boundary = curveArray.ToList(), Major = majorDirection.Normalize(),
            };
            // Each layer is on, of the given bars, at a foot apart, as Revit starts them.
            foreach (var (active, bar, spacing, name) in Layers)
            {
                area.Add(new InternalDefinition("Layer " + name, StorageType.Integer, SpecTypeId.Boolean.YesNo, active, new ElementId((long)active)), 1);
                area.Add(new InternalDefinition("Type " + name, StorageType.ElementId, SpecTypeId.Reference, bar, new ElementId((long)bar)), rebarBarTypeId)
                    .Target = typeof(RebarBarType);
                area.Add(new InternalDefinition("Spacing " + name, StorageType.Double, SpecTypeId.Length, spacing, new ElementId((long)spacing)), 1.0)
                    .Accept = (_, v) => v is double d && d > 0;
            }
            return document.Add(area);
        }

        private static readonly (BuiltInParameter Active, BuiltInParameter Bar, BuiltInParameter Spacing, string Name)[] Layers =
        {
            (BuiltInParameter.REBAR_SYSTEM_ACTIVE_TOP_DIR_1, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_TOP_DIR_1, BuiltInParameter.REBAR_SYSTEM_SPACING_TOP_DIR_1, "Top Major Direction"),
            (BuiltInParameter.REBAR_SYSTEM_ACTIVE_TOP_DIR_2, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_TOP_DIR_2, BuiltInParameter.REBAR_SYSTEM_SPACING_TOP_DIR_2, "Top Minor Direction"),
            (BuiltInParameter.REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_1, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_1, BuiltInParameter.REBAR_SYSTEM_SPACING_BOTTOM_DIR_1, "Bottom Major Direction"),
            (BuiltInParameter.REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_2, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_2, BuiltInParameter.REBAR_SYSTEM_SPACING_BOTTOM_DIR_2, "Bottom Minor Direction"),
        };

        internal override IEnumerable<ElementId> Needs() => base.Needs().Append(HostId).Where(id => id != ElementId.InvalidElementId);

        internal override BoundingBoxXYZ Box(View view) => BoundingBoxXYZ.Of(Boundary.SelectMany(c => c.Tessellate()));
    }

    /// <summary>What a new structural project holds for rebar: bar sizes Ø8…Ø32, the standard and seismic hooks, an area reinforcement type.</summary>
    internal static class RebarContent
    {
        internal static void Fill(Document doc)
        {
            foreach (var mm in new[] { 8, 10, 12, 14, 16, 18, 20, 22, 25, 28, 32 })
                doc.Add(new RebarBarType(doc, "Ø" + mm, mm / 304.8));
            doc.Add(new RebarHookType(doc, "Standard - 90 deg.", Math.PI / 2, 12));
            doc.Add(new RebarHookType(doc, "Standard - 180 deg.", Math.PI, 4));
            doc.Add(new RebarHookType(doc, "Stirrup/Tie Seismic - 135 deg.", 0.75 * Math.PI, 6));
            doc.Add(new AreaReinforcementType(doc, "Structural Area Reinforcement 1"));
        }
    }
}
