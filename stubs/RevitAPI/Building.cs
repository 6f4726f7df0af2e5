// Stands in for Revit's API (RevitAPI.dll): levels, grids, walls, floors and ceilings, their types and layers.
namespace Autodesk.Revit.DB
{
    public partial class Level : Element
    {
        internal Level(Document doc, double elevation) : base(doc)
        {
            _category = doc.Settings.Categories.Of(BuiltInCategory.OST_Levels);
            Add(Bip.LevelElevation, elevation);
            Add(BuiltInParameter.LEVEL_IS_STRUCTURAL, 0);
        }

        public double Elevation => Double(Bip.LevelElevation);

        public Reference GetPlaneReference() => new Reference(this);

        public static Level Create(Document document, double elevation)
        {
            var taken = document.All.OfType<Level>().Select(l => l._name).ToList();
            var level = new Level(document, elevation) { _name = Next(taken, "Level ") };
            return document.Add(level);
        }

        /// <summary>The next free name of a pattern: "Level 3" after "Level 1" and "Level 2".</summary>
        internal static string Next(List<string> taken, string prefix)
        {
            int n = 1;
            foreach (var name in taken)
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && int.TryParse(name[prefix.Length..], out var k))
                    n = Math.Max(n, k + 1);
            while (taken.Any(t => Naming.Same(t, prefix + n))) n++;
            return prefix + n;
        }

        internal override bool Nameable => true;
        internal override bool NameTaken(string name) => Doc.All.OfType<Level>().Any(l => l != this && Naming.Same(l._name, name));

        /// <summary>A level moves up and down only.</summary>
        internal override void Apply(Transform transform)
        {
            var lift = transform.OfPoint(new XYZ(0, 0, Elevation)).Z - Elevation;
            if (Math.Abs(lift) > 1e-12) Put(Bip.LevelElevation, Elevation + lift);
        }

        /// <summary>The level above, or none.</summary>
        internal Level Above() => Doc.All.OfType<Level>().Where(l => l.Elevation > Elevation + 1e-9).OrderBy(l => l.Elevation).FirstOrDefault();
        internal Level Below() => Doc.All.OfType<Level>().Where(l => l.Elevation < Elevation - 1e-9).OrderByDescending(l => l.Elevation).FirstOrDefault();
    }

    public partial class DatumPlane : Element
    {
        internal DatumPlane(Document doc) : base(doc) { }
    }

    public partial class Grid : DatumPlane
    {
        private Curve _curve;
        private double _bottom, _top;

        internal Grid(Document doc, Curve curve, double bottom, double top) : base(doc)
        {
            _category = doc.Settings.Categories.Of(BuiltInCategory.OST_Grids);
            _curve = curve; _bottom = bottom; _top = top;
        }

        public Curve Curve => _curve;

        public static Grid Create(Document document, Line line)
        {
            if (line == null) throw new Exceptions.ArgumentException("The line is null.");
            var levels = document.All.OfType<Level>().Select(l => l.Elevation).DefaultIfEmpty(0).ToList();
            var taken = document.All.OfType<Grid>().Select(g => g._name).ToList();
            int n = taken.Count + 1;
            while (taken.Any(t => Naming.Same(t, n.ToString(System.Globalization.CultureInfo.InvariantCulture)))) n++;
            var grid = new Grid(document, line, levels.Min() - 1, levels.Max() + 1) { _name = n.ToString(System.Globalization.CultureInfo.InvariantCulture) };
            return document.Add(grid);
        }

        public Outline GetExtents()
        {
            var ends = _curve.Tessellate();
            return new Outline(new XYZ(ends.Min(p => p.X), ends.Min(p => p.Y), _bottom), new XYZ(ends.Max(p => p.X), ends.Max(p => p.Y), _top));
        }

        public void SetVerticalExtents(double bottom, double top)
        {
            if (bottom >= top) throw new Exceptions.ArgumentException("The bottom of the extents must be below the top.");
            Change((_bottom, _top), v => (_bottom, _top) = v, (bottom, top));
        }

        internal override bool Nameable => true;
        internal override bool NameTaken(string name) => Doc.All.OfType<Grid>().Any(g => g != this && Naming.Same(g._name, name));

        internal override BoundingBoxXYZ Box(View view)
        {
            var e = GetExtents();
            return new BoundingBoxXYZ { Min = e.MinimumPoint, Max = e.MaximumPoint };
        }

        internal override void Apply(Transform transform) => Change(_curve, v => _curve = v, _curve.Transformed(transform));
    }

    /// <summary>
    /// This stub's WallKind holds Basic alone, valued 1, whereas Revit's enum also has Unknown,
    /// Curtain and Stacked and gives Basic the value 0.
    /// </summary>
    public enum WallKind { Basic = 1 }

    public enum WallLocationLine
    {
        WallCenterline = 0, CoreCenterline = 1, FinishFaceExterior = 2, FinishFaceInterior = 3, CoreExterior = 4, CoreInterior = 5,
    }

    /// <summary>
    /// Only Structure is defined here; Revit's MaterialFunctionAssignment also has None, Substrate,
    /// Insulation, the finish layers and Membrane, among others.
    /// </summary>
    public enum MaterialFunctionAssignment { Structure = 1 }

    public partial class CompoundStructureLayer
    {
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
        {
            Width = width; Function = function; MaterialId = materialId ?? ElementId.InvalidElementId;
        }

        internal double Width { get; }
        internal MaterialFunctionAssignment Function { get; }
        internal ElementId MaterialId { get; }
    }

    public partial class CompoundStructure
    {
        private List<CompoundStructureLayer> _layers;
        private int _structural;

        internal CompoundStructure(List<CompoundStructureLayer> layers, int structural = 0) { _layers = layers; _structural = structural; }

        public void SetLayers(IList<CompoundStructureLayer> layers)
        {
            if (layers == null || layers.Count == 0 || layers.Any(l => l.Width <= 0))
                throw new Exceptions.ArgumentException("A compound structure needs layers of positive width.");
            _layers = layers.ToList();
            if (_structural >= _layers.Count) _structural = 0;
        }

        public int StructuralMaterialIndex
        {
            get => _structural;
            set => _structural = value >= 0 && value < _layers.Count ? value : throw new Exceptions.ArgumentException("There is no layer at that index.");
        }

        internal double Width => _layers.Sum(l => l.Width);
        internal CompoundStructure Clone() => new(_layers.ToList(), _structural);
    }

    public partial class HostObjAttributes : ElementType
    {
        internal CompoundStructure _structure;

        internal HostObjAttributes(Document doc, Category category, string familyName, string name, double width, ElementId material)
            : base(doc, category, familyName, name)
        {
            _structure = new CompoundStructure(new List<CompoundStructureLayer> { new(width, MaterialFunctionAssignment.Structure, material) });
        }

        public CompoundStructure GetCompoundStructure() => _structure?.Clone();

        public void SetCompoundStructure(CompoundStructure structure)
        {
            if (structure == null) throw new Exceptions.ArgumentException("The structure is null.");
            Change(_structure, v => _structure = v, structure.Clone());
        }

        internal double Width => _structure?.Width ?? 0;

        internal override void Copied() => _structure = _structure?.Clone();
    }

    public partial class WallType : HostObjAttributes
    {
        internal WallType(Document doc, string name, double width, ElementId material)
            : base(doc, doc.Settings.Categories.Of(BuiltInCategory.OST_Walls), "Basic Wall", name, width, material)
        {
            Derived(Bip.Width, e => ((WallType)e).Width);
        }

        /// <summary>
        /// Every wall type in this stub reports Basic, while in Revit curtain and stacked wall
        /// types report their own kind.
        /// </summary>
        public WallKind Kind => WallKind.Basic;

        internal override bool Swaps(ElementType other) => other is WallType w && w.Kind == Kind;
    }

    public partial class FloorType : HostObjAttributes
    {
        internal bool _foundation;

        internal FloorType(Document doc, string name, double thickness, ElementId material, bool foundation)
            : base(doc, doc.Settings.Categories.Of(BuiltInCategory.OST_Floors), foundation ? "Foundation Slab" : "Floor", name, thickness, material)
        {
            _foundation = foundation;
            Derived(Bip.Thickness, e => ((FloorType)e).Width);
        }

        public bool IsFoundationSlab => _foundation;

        internal override bool Swaps(ElementType other) => other is FloorType f && f._foundation == _foundation;
    }

    public partial class HostObject : Element
    {
        internal HostObject(Document doc) : base(doc) { }
    }

    public partial class Wall : HostObject
    {
        private bool _flipped;

        internal Wall(Document doc, Curve curve, WallType type, Level level, double height, double offset, bool structural) : base(doc)
        {
            _category = doc.Settings.Categories.Of(BuiltInCategory.OST_Walls);
            _typeId = type.Id;
            _location = new LocationCurve(this, curve);
            Add(Bip.WallBaseConstraint, level.Id).Target = typeof(Level);
            Add(Bip.WallBaseOffset, offset);
            var top = Add(BuiltInParameter.WALL_HEIGHT_TYPE);
            top.Target = typeof(Level);
            // unconnected again: the wall keeps the height it had
            top.Changed = (e, s, old) =>
            {
                var w = (Wall)e;
                if (s.Value is ElementId now && now == ElementId.InvalidElementId && old is ElementId was && was != ElementId.InvalidElementId &&
                    w.Doc.GetElement(was) is Level topLevel)
                    w.Put(Bip.WallHeight, topLevel.Elevation + w.Double(BuiltInParameter.WALL_TOP_OFFSET) - w.Bottom);
            };
            var unconnected = Add(Bip.WallHeight, height);
            unconnected.Locked = e => ((Wall)e).Connected;
            unconnected.Read = (e, s) => ((Wall)e).Connected ? ((Wall)e).Height : s.Value;
            unconnected.Accept = (_, v) => v is double h && h > 0;
            Add(BuiltInParameter.WALL_TOP_OFFSET, 0.0).Locked = e => !((Wall)e).Connected;
            var line = Add(BuiltInParameter.WALL_KEY_REF_PARAM, 0);
            line.Accept = (_, v) => v is int k && k >= 0 && k <= 5;
            // the location line is where the wall's curve runs: choosing another one moves the curve, not the wall
            line.Changed = (e, s, old) =>
            {
                var w = (Wall)e;
                // The shift treats the type's whole width as its core and ignores its layers,
                // whereas Revit places the core and finish lines by the layers of the type's
                // compound structure.
                var shift = w.Offset((int)s.Value) - w.Offset((int)old);
                if (Math.Abs(shift) > 1e-12)
                    ((LocationCurve)w._location).Curve = w.Curve.Transformed(Transform.CreateTranslation(w.Orientation * shift));
            };
            Add(Bip.WallStructural, structural ? 1 : 0);
            Derived(Bip.Length, e => ((Wall)e).Curve.Length);
            Derived(Bip.Area, e => ((Wall)e).Curve.Length * ((Wall)e).Height);
            Derived(Bip.Volume, e => ((Wall)e).Curve.Length * ((Wall)e).Height * ((Wall)e).Width);
            Marks();
        }

        public XYZ Orientation
        {
            get
            {
                var along = Curve.Evaluate(0.5, true);
                var ahead = Curve.Evaluate(0.5001, true) - Curve.Evaluate(0.4999, true);
                var outward = XYZ.BasisZ.CrossProduct(ahead).Normalize();
                return _flipped ? outward.Negate() : outward;
            }
        }

        public void Flip() => Change(_flipped, v => _flipped = v, !_flipped);

        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            if (curve is not Line && curve is not Arc) throw new Exceptions.ArgumentException("A wall's curve is a line or an arc.");
            var type = document.GetElement(wallTypeId) as WallType ?? throw new Exceptions.ArgumentException($"Element {wallTypeId} is not a wall type.");
            var level = document.GetElement(levelId) as Level ?? throw new Exceptions.ArgumentException($"Element {levelId} is not a level.");
            if (height <= 0) throw new Exceptions.ArgumentException("The wall's height must be positive.");
            var wall = new Wall(document, curve, type, level, height, offset, structural) { _flipped = flip };
            document.Add(wall);
            var overlapping = document.All.OfType<Wall>().Where(w => w != wall && w.Overlaps(wall)).Select(w => w.Id).ToList();
            if (overlapping.Count > 0)
                document.Warn("Highlighted walls overlap. One of them may be ignored when Revit finds room boundaries. Use Cut Geometry to embed one wall within the other.",
                    overlapping.Append(wall.Id).ToArray());
            return wall;
        }

        internal Curve Curve => ((LocationCurve)_location).Curve;
        internal bool Connected => IdOf(BuiltInParameter.WALL_HEIGHT_TYPE) != ElementId.InvalidElementId;
        internal double Width => (Doc.GetElement(_typeId) as WallType)?.Width ?? 0;
        internal double Bottom => ((Doc.GetElement(LevelOf()) as Level)?.Elevation ?? 0) + Double(Bip.WallBaseOffset);

        internal double Top => Connected && Doc.GetElement(IdOf(BuiltInParameter.WALL_HEIGHT_TYPE)) is Level top
            ? top.Elevation + Double(BuiltInParameter.WALL_TOP_OFFSET)
            : Bottom + (SlotOf(Bip.WallHeight).Value is double h ? h : 0);

        internal double Height => Top - Bottom;

        /// <summary>How far a location line lies from the centre line, toward the exterior (one layer: the core is the wall).</summary>
        private double Offset(int line) => line switch { 2 or 4 => Width / 2, 3 or 5 => -Width / 2, _ => 0 };

        internal override ElementId LevelOf() => IdOf(Bip.WallBaseConstraint);

        internal override BoundingBoxXYZ Box(View view)
        {
            var side = Orientation * (Width / 2);
            var points = Curve.Tessellate().SelectMany(p => new[] { p + side, p - side }).ToList();
            var plan = BoundingBoxXYZ.Of(points);
            return new BoundingBoxXYZ { Min = new XYZ(plan.Min.X, plan.Min.Y, Bottom), Max = new XYZ(plan.Max.X, plan.Max.Y, Top) };
        }

        /// <summary>A mirrored wall keeps its exterior on the mirrored side.</summary>
        internal override void Apply(Transform transform)
        {
            var before = transform.OfVector(Orientation);
            base.Apply(transform);
            if (Orientation.DotProduct(before) < 0) Flip();
        }

        /// <summary>Two straight walls on one level along one line, sharing a stretch of it.</summary>
        internal bool Overlaps(Wall other)
        {
            if (LevelOf() != other.LevelOf() || Curve is not Line a || other.Curve is not Line b) return false;
            XYZ p = a.GetEndPoint(0), d = a.Direction;
            XYZ Flat(XYZ v) => new(v.X, v.Y, 0);
            foreach (var q in new[] { b.GetEndPoint(0), b.GetEndPoint(1) })
                if (Flat(q - p).CrossProduct(Flat(d)).GetLength() > 1e-6) return false;
            double s0 = Flat(b.GetEndPoint(0) - p).DotProduct(d), s1 = Flat(b.GetEndPoint(1) - p).DotProduct(d);
            return Math.Min(a.Length, Math.Max(s0, s1)) - Math.Max(0, Math.Min(s0, s1)) > 1e-6;
        }
    }

    public partial class CeilingAndFloor : HostObject
    {
        internal List<CurveLoop> _loops;

        internal CeilingAndFloor(Document doc, IList<CurveLoop> loops, ElementType type, Level level, BuiltInParameter offset) : base(doc)
        {
            _category = type.Category;
            _typeId = type.Id;
            _loops = loops.Select(l => CurveLoop.CreateViaTransform(l, Transform.Identity)).ToList();
            _location = new Location { Owner = this };
            Add(Bip.Level, level.Id).Target = typeof(Level);
            Add(offset, 0.0);
            Offset = offset;
            Derived(Bip.Area, e => ((CeilingAndFloor)e).Area);
            Derived(Bip.Volume, e => ((CeilingAndFloor)e).Area * ((CeilingAndFloor)e).Thickness);
        }

        private BuiltInParameter Offset { get; }

        internal double Thickness => (Doc.GetElement(_typeId) as HostObjAttributes)?.Width ?? 0;
        internal double TopZ => ((Doc.GetElement(LevelOf()) as Level)?.Elevation ?? 0) + Double(Offset);

        /// <summary>The largest loop less the others (its holes), in square feet.</summary>
        internal double Area
        {
            get
            {
                var areas = _loops.Select(l => Math.Abs(CurveLoop.Area(l.Ring()))).OrderByDescending(a => a).ToList();
                return areas.Count == 0 ? 0 : areas[0] - areas.Skip(1).Sum();
            }
        }

        internal static void Check(IList<CurveLoop> profile)
        {
            if (!BoundaryValidation.IsValidHorizontalBoundary(profile))
                throw new Exceptions.ArgumentException("The input curve loops cannot compose a valid boundary: they must be closed, planar, horizontal and not intersect.");
        }

        internal override ElementId LevelOf() => IdOf(Bip.Level);

        internal override BoundingBoxXYZ Box(View view)
        {
            var plan = BoundingBoxXYZ.Of(_loops.SelectMany(l => l.Ring()));
            if (plan == null) return null;
            return new BoundingBoxXYZ { Min = new XYZ(plan.Min.X, plan.Min.Y, TopZ - Thickness), Max = new XYZ(plan.Max.X, plan.Max.Y, TopZ) };
        }

        internal override void Apply(Transform transform) =>
            Change(_loops, v => _loops = v, _loops.Select(l => CurveLoop.CreateViaTransform(l, transform)).ToList());

        internal override void Copied() => _loops = _loops.ToList();
    }

    public partial class Floor : CeilingAndFloor
    {
        internal Floor(Document doc, IList<CurveLoop> loops, FloorType type, Level level, bool structural)
            : base(doc, loops, type, level, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)
        {
            Add(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL, structural ? 1 : 0);
            Derived(Bip.Thickness, e => ((Floor)e).Thickness);
            Marks();
        }

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId) =>
            Create(document, profile, floorTypeId, levelId, false, null, 0);

        /// <summary>
        /// This stub ignores slopeArrow and slope, so the floor always comes out flat, unlike
        /// Revit, which slopes it along the arrow by the given slope.
        /// </summary>
        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId, bool isStructural, Line slopeArrow, double slope)
        {
            var type = document.GetElement(floorTypeId) as FloorType ?? throw new Exceptions.ArgumentException($"Element {floorTypeId} is not a floor type.");
            var level = document.GetElement(levelId) as Level ?? throw new Exceptions.ArgumentException($"Element {levelId} is not a level.");
            Check(profile);
            return document.Add(new Floor(document, profile, type, level, isStructural));
        }
    }

    public partial class Ceiling : CeilingAndFloor
    {
        internal Ceiling(Document doc, IList<CurveLoop> loops, HostObjAttributes type, Level level)
            : base(doc, loops, type, level, BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM)
        {
            Marks();
        }

        public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId)
        {
            var type = document.GetElement(ceilingTypeId) as HostObjAttributes;
            if (type?.Category?.BuiltInCategory != BuiltInCategory.OST_Ceilings) throw new Exceptions.ArgumentException($"Element {ceilingTypeId} is not a ceiling type.");
            var level = document.GetElement(levelId) as Level ?? throw new Exceptions.ArgumentException($"Element {levelId} is not a level.");
            Check(profile);
            return document.Add(new Ceiling(document, profile, type, level));
        }
    }
}
