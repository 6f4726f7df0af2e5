// Stands in for Revit's API (RevitAPI.dll and its Creation namespace): families, their types and instances (columns,
// beams, hosted and level-based ones, title blocks), rebar, and the document's creation methods.
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Revit's own enum also has CurveBased, Adaptive and CurveBasedDetail placement types, which
    /// this stub leaves out, so families placed in those ways cannot be described here.
    /// </summary>
    public enum FamilyPlacementType { OneLevelBased = 0, OneLevelBasedHosted = 1, TwoLevelsBased = 2, ViewBased = 3, WorkPlaneBased = 4, CurveDrivenStructural = 7 }

    public partial class Family : Element
    {
        /// <summary>The family's own parameters (b, h...), one definition shared by all its types.</summary>
        internal readonly Dictionary<string, InternalDefinition> Params = new();

        internal Family(Document doc, string name, Category category, FamilyPlacementType placement) : base(doc)
        {
            _name = name;
            FamilyCategory = category;
            FamilyPlacementType = placement;
        }

        public FamilyPlacementType FamilyPlacementType { get; }
        public Category FamilyCategory { get; }

        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(Doc.All.OfType<FamilySymbol>().Where(s => s._family == Id).Select(s => s.Id));

        /// <summary>A length parameter of the family's types.</summary>
        internal InternalDefinition Length(string name)
        {
            if (!Params.TryGetValue(name, out var d))
                Params[name] = d = new InternalDefinition(name, StorageType.Double, SpecTypeId.Length, Bip.Invalid, new ElementId(Doc.NewId()));
            return d;
        }

        internal override bool Nameable => true;
        internal override bool NameTaken(string name) => Doc.All.OfType<Family>().Any(f => f != this && Naming.Same(f._name, name));
    }

    public partial class FamilySymbol : ElementType
    {
        internal ElementId _family;
        internal bool _active;

        internal FamilySymbol(Document doc, Family family, string name) : base(doc, family.FamilyCategory, null, name)
        {
            _family = family.Id;
        }

        public Family Family => Doc.GetElement(_family) as Family;
        public bool IsActive => _active;

        public void Activate()
        {
            if (!_active) Change(_active, v => _active = v, true);
        }

        internal override string FamilyNameOf() => Family?.Name ?? "";

        internal override bool Sibling(ElementType other) => other is FamilySymbol s && s._family == _family;

        internal override bool Swaps(ElementType other) => true;

        internal override IEnumerable<ElementId> Needs() => base.Needs().Append(_family);

        /// <summary>A length of the type (b, h), or a default.</summary>
        internal double Size(string name, double otherwise) => LookupParameter(name)?.AsDouble() is double d && d > 0 ? d : otherwise;
    }

    public partial class Instance : Element
    {
        internal Instance(Document doc) : base(doc) { }
    }

    public partial class RevitLinkInstance : Instance
    {
        internal RevitLinkInstance(Document doc) : base(doc) { }
    }

    public partial class FamilyInstance : Instance
    {
        internal ElementId _host = ElementId.InvalidElementId;
        internal StructuralType _structural;

        internal FamilyInstance(Document doc, FamilySymbol symbol, StructuralType structural) : base(doc)
        {
            _category = symbol.Category;
            _typeId = symbol.Id;
            _structural = structural;
        }

        public FamilySymbol Symbol => Doc.GetElement(_typeId) as FamilySymbol;
        public Element Host => Doc.GetElement(_host);

        internal bool IsColumn => SlotOf(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM) != null;

        internal override ElementId LevelOf() =>
            IsColumn ? IdOf(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM) : IdOf(BuiltInParameter.FAMILY_LEVEL_PARAM);

        internal override IEnumerable<ElementId> Needs() => base.Needs().Append(_host);

        internal double Base => ((Doc.GetElement(LevelOf()) as Level)?.Elevation ?? 0) + Double(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM);

        internal double Top
        {
            get
            {
                var top = Doc.GetElement(IdOf(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)) as Level ?? Doc.GetElement(LevelOf()) as Level;
                return (top?.Elevation ?? 0) + Double(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM);
            }
        }

        /// <summary>
        /// Boxes here are built from the type's b and h (1 when either is missing or not positive),
        /// and a point-placed instance that is not a column gets a fixed height of 3 above its
        /// point. Revit instead takes an instance's bounding box from the family's real geometry.
        /// </summary>
        internal override BoundingBoxXYZ Box(View view)
        {
            var symbol = Symbol;
            double b = symbol?.Size("b", 1) ?? 1, h = symbol?.Size("h", 1) ?? 1;
            if (Category?.BuiltInCategory == BuiltInCategory.OST_TitleBlocks && _location is LocationPoint corner)
            {
                double w = symbol?.Double(Bip.SheetWidth) ?? 0, d = symbol?.Double(Bip.SheetHeight) ?? 0;
                return new BoundingBoxXYZ { Min = corner.Point, Max = corner.Point + new XYZ(w, d, 0) };
            }
            if (_location is LocationCurve lc)
            {
                var points = lc.Curve.Tessellate();
                var plan = BoundingBoxXYZ.Of(points);
                var half = b / 2;
                double low = IsColumn ? plan.Min.Z : plan.Min.Z - h, high = plan.Max.Z;
                return new BoundingBoxXYZ
                {
                    Min = new XYZ(plan.Min.X - half, plan.Min.Y - half, low),
                    Max = new XYZ(plan.Max.X + half, plan.Max.Y + half, high),
                };
            }
            if (_location is LocationPoint lp)
            {
                var p = lp.Point;
                double cos = Math.Abs(Math.Cos(lp.Rotation)), sin = Math.Abs(Math.Sin(lp.Rotation));
                double dx = (b * cos + h * sin) / 2, dy = (b * sin + h * cos) / 2;
                double low = IsColumn ? Base : p.Z, high = IsColumn ? Top : p.Z + 3;
                return new BoundingBoxXYZ { Min = new XYZ(p.X - dx, p.Y - dy, Math.Min(low, high)), Max = new XYZ(p.X + dx, p.Y + dy, Math.Max(low, high)) };
            }
            return null;
        }

        /// <summary>Two instances of one type at one place: Revit warns of double counting.</summary>
        internal void WarnIfDoubled()
        {
            var here = Where();
            if (here == null) return;
            var twin = Doc.All.OfType<FamilyInstance>().FirstOrDefault(f => f != this && f._typeId == _typeId && f._owner == _owner && f.Where() is { } there && there.Near(here, 1e-6));
            if (twin != null)
                Doc.Warn("There are identical instances in the same place. This will result in double counting in schedules.", twin.Id, Id);
        }

        private XYZ Where() => _location is LocationPoint lp ? lp.Point : _location is LocationCurve lc ? lc.Curve.Evaluate(0.5, true) : null;
    }
}

namespace Autodesk.Revit.DB.Structure
{
    /// <summary>
    /// Revit's StructuralType also has Brace, Footing and UnknownFraming, which this stub leaves
    /// out, so only non-structural, beam and column placements can be asked for here.
    /// </summary>
    public enum StructuralType { NonStructural = 0, Beam = 1, Column = 3 }

    public partial class Rebar : Element
    {
        internal readonly HashSet<ElementId> Unobscured = new();

        internal Rebar(Document doc) : base(doc) { _category = doc.Settings.Categories.Of(BuiltInCategory.OST_Rebar); }

        public void SetUnobscuredInView(View dBView, bool unobscured)
        {
            // A null view raises the base ArgumentException in this stub, while Revit raises its
            // ArgumentNullException for a null argument. That class derives from
            // ArgumentException, so a catch of ArgumentException still takes both.
            if (dBView == null) throw new Exceptions.ArgumentException("The view is null.");
            var was = Unobscured.Contains(dBView.Id);
            if (was == unobscured) return;
            Change(was, v => { if (v) Unobscured.Add(dBView.Id); else Unobscured.Remove(dBView.Id); }, unobscured);
        }
    }

    public partial class RebarInSystem : Element
    {
        internal RebarInSystem(Document doc) : base(doc) { _category = doc.Settings.Categories.Of(BuiltInCategory.OST_Rebar); }
    }

    public partial class AreaReinforcement : Element
    {
        internal AreaReinforcement(Document doc) : base(doc) { _category = doc.Settings.Categories.Of(BuiltInCategory.OST_AreaRein); }
    }
}

namespace Autodesk.Revit.DB.Structure.StructuralSections
{
    /// <summary>Revit's structural section shapes live here; the add-in imports the namespace and names none of them.</summary>
    internal static partial class Sections { }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        private readonly DB.Document _doc;

        internal Document(DB.Document doc) { _doc = doc; }

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            if (view == null || !_doc.Has(view) || !view.HoldsDetail) throw new Exceptions.ArgumentException("Detail lines are drawn in a plan, section, elevation, drafting view or sheet.");
            if (geometryCurve == null) throw new Exceptions.ArgumentException("The curve is null.");
            return _doc.Add(new DetailCurve(_doc, view, geometryCurve));
        }

        /// <summary>A column at a point (its base level and the level above, or a height), or a level-based instance.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            Ready(symbol, level);
            var instance = new FamilyInstance(_doc, symbol, structuralType);
            instance._location = new LocationPoint(instance, location);
            if (structuralType == StructuralType.Column || symbol.Family.FamilyPlacementType == FamilyPlacementType.TwoLevelsBased)
                Column(instance, level, location.Z - level.Elevation, level.Above(), null);
            else
            {
                instance.Add(BuiltInParameter.FAMILY_LEVEL_PARAM, level.Id).Target = typeof(Level);
                instance.Marks();
            }
            _doc.Add(instance);
            instance.WarnIfDoubled();
            return instance;
        }

        /// <summary>A work-plane-based instance on the plane of a level.</summary>
        public FamilyInstance NewFamilyInstance(Reference reference, XYZ location, XYZ referenceDirection, FamilySymbol symbol)
        {
            // This stub takes only a reference to a level and ignores referenceDirection. Revit
            // places work-plane-based instances on any planar face reference, such as a reference
            // plane or a wall face, and turns them by referenceDirection.
            if (reference == null || _doc.GetElement(reference.ElementId) is not Level level) throw new Exceptions.ArgumentException("The reference is not a plane of this document.");
            return NewFamilyInstance(location, symbol, level, StructuralType.NonStructural);
        }

        /// <summary>A door or window in a wall.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType)
        {
            Ready(symbol, level);
            // Only a wall can host here, while Revit also hosts instances on floors, ceilings,
            // roofs and other elements that their families allow.
            if (host is not Wall wall || !_doc.Has(host)) throw new Exceptions.ArgumentException("The host is not a wall of this document.");
            var instance = new FamilyInstance(_doc, symbol, structuralType) { _host = wall.Id };
            instance._location = new LocationPoint(instance, location);
            instance.Add(BuiltInParameter.FAMILY_LEVEL_PARAM, level.Id).Target = typeof(Level);
            // The sill height is fixed in this stub: 0.9 m, in feet, for a window and 0 for
            // anything else. Revit takes a window's starting sill height from its type's Default
            // Sill Height.
            instance.Add(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM, symbol.Category?.BuiltInCategory == BuiltInCategory.OST_Windows ? 0.9 / 0.3048 : 0.0);
            instance.Marks();
            _doc.Add(instance);
            instance.WarnIfDoubled();
            return instance;
        }

        /// <summary>A beam along a curve (or a slanted column between its ends).</summary>
        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            Ready(symbol, level);
            if (curve == null) throw new Exceptions.ArgumentException("The curve is null.");
            var instance = new FamilyInstance(_doc, symbol, structuralType);
            instance._location = new LocationCurve(instance, curve);
            if (structuralType == StructuralType.Column)
            {
                XYZ a = curve.GetEndPoint(0), b = curve.GetEndPoint(1);
                var top = _doc.All.OfType<Level>().Where(l => l.Elevation >= Math.Max(a.Z, b.Z) - 1e-6).OrderBy(l => l.Elevation).FirstOrDefault() ?? level;
                Column(instance, level, Math.Min(a.Z, b.Z) - level.Elevation, top, Math.Max(a.Z, b.Z) - top.Elevation);
            }
            else
            {
                instance.Add(BuiltInParameter.FAMILY_LEVEL_PARAM, level.Id).Target = typeof(Level);
                instance.Add(BuiltInParameter.Y_JUSTIFICATION, 2).Accept = (_, v) => v is int k && k >= 0 && k <= 3;
                instance.Add(BuiltInParameter.Z_JUSTIFICATION, 0).Accept = (_, v) => v is int k && k >= 0 && k <= 3;
                instance.Add(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE, 0.0);
                instance.Add(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM, symbol.IdOf(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM)).Target = typeof(Material);
                instance.Derived(Bip.Length, e => ((LocationCurve)e.Location).Curve.Length);
                instance.Marks();
            }
            _doc.Add(instance);
            instance.WarnIfDoubled();
            return instance;
        }

        private static void Column(FamilyInstance column, Level bottom, double baseOffset, Level top, double? topOffset)
        {
            column.Add(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, bottom.Id).Target = typeof(Level);
            column.Add(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, baseOffset);
            column.Add(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, (top ?? bottom).Id).Target = typeof(Level);
            column.Add(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, topOffset ?? (top == null ? 10.0 : 0.0));
            column.Add(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM, column.Symbol.IdOf(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM)).Target = typeof(Material);
            column.Marks();
        }

        private void Ready(FamilySymbol symbol, Level level)
        {
            if (symbol == null || !_doc.Has(symbol)) throw new Exceptions.ArgumentException("The family symbol is not in this document.");
            if (!symbol.IsActive) throw new Exceptions.ArgumentException("The symbol is not active. Activate it (FamilySymbol.Activate) before placing it.");
            if (level == null || !_doc.Has(level)) throw new Exceptions.ArgumentException("The level is not in this document.");
        }

        public Room NewRoom(Level level, UV point)
        {
            if (level == null || !_doc.Has(level)) throw new Exceptions.ArgumentException("The level is not in this document.");
            var room = _doc.Add(new Room(_doc, level, new XYZ(point.U, point.V, level.Elevation), Room.NextNumber(_doc)));
            var area = room.Rings();
            if (area == null) _doc.Warn("Room is not in a properly enclosed region", room.Id);
            else
            {
                var others = _doc.All.OfType<Room>().Where(r => r != room && r.LevelOf() == level.Id && r.Location is LocationPoint p &&
                                                                Enclosure.Contains(area, p.Point)).Select(r => r.Id).ToList();
                if (others.Count > 0)
                    _doc.Warn("Multiple Rooms are in the same enclosed region. The correct area and perimeter will be assigned to one Room and the others will display \"Redundant Room.\"",
                              others.Append(room.Id).ToArray());
            }
            return room;
        }

        /// <summary>A room in every enclosed area of the level that has none yet.</summary>
        public ICollection<ElementId> NewRooms2(Level level)
        {
            if (level == null || !_doc.Has(level)) throw new Exceptions.ArgumentException("The level is not in this document.");
            var made = new List<ElementId>();
            foreach (var area in Enclosure.All(_doc, level))
            {
                var rooms = _doc.All.OfType<Room>().Where(r => r.LevelOf() == level.Id && r.Location is LocationPoint).ToList();
                var inside = Enclosure.PointIn(area);
                if (inside == null || rooms.Any(r => Enclosure.Contains(area, ((LocationPoint)r.Location).Point))) continue;
                made.Add(_doc.Add(new Room(_doc, level, new XYZ(inside.X, inside.Y, level.Elevation), Room.NextNumber(_doc))).Id);
            }
            return made;
        }

        public RoomTag NewRoomTag(LinkElementId roomId, UV point, ElementId viewId)
        {
            var room = _doc.GetElement(roomId?.HostElementId) as Room ?? throw new Exceptions.ArgumentException("There is no such room.");
            var view = _doc.GetElement(viewId) as ViewPlan ?? throw new Exceptions.ArgumentException("Room tags go in a plan view.");
            if (room.Location == null) throw new Exceptions.ArgumentException("The room is not placed.");
            return _doc.Add(new RoomTag(_doc, room, view, new XYZ(point.U, point.V, view.GenLevel?.Elevation ?? 0)));
        }
    }
}
