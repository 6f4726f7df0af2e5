// Stands in for Revit's API (RevitAPI.dll): views (plans, sections, 3D, drafting, schedules, sheets), what each one
// shows, viewports, schedule definitions, overrides and the PDF options. What Revit renders is not drawn here.
namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        FloorPlan = 1, CeilingPlan = 2, ThreeD = 4, Schedule = 5, DrawingSheet = 6, ProjectBrowser = 7,
        DraftingView = 10, SystemBrowser = 12, EngineeringPlan = 115, Section = 117, Internal = 214
    }

    public enum ViewFamily { ThreeDimensional = 101, StructuralPlan = 111, Elevation = 112, Section = 113, FloorPlan = 115, CeilingPlan = 117, Drafting = 119 }

    /// <summary>
    /// Only Fine exists here. Revit's ViewDetailLevel also has Undefined, Coarse and Medium. A new
    /// view's DetailLevel here reads as the default 0 of the enum, which names no member.
    /// </summary>
    public enum ViewDetailLevel { Fine = 3 }

    /// <summary>
    /// Only ShadingWithEdges exists here. Revit's DisplayStyle also has Wireframe, HLR, Shading,
    /// Realistic and others. A new view's DisplayStyle here reads as the unnamed value 0.
    /// </summary>
    public enum DisplayStyle { ShadingWithEdges = 4 }

    public enum ViewDuplicateOption { Duplicate = 0, AsDependent = 1, WithDetailing = 2 }

    /// <summary>
    /// Only Zoom exists here. Revit's ZoomType also has FitToPage.
    /// </summary>
    public enum ZoomType { Zoom = 1 }

    public partial class ViewFamilyType : ElementType
    {
        internal ViewFamilyType(Document doc, ViewFamily family, string familyName, string name) : base(doc, null, familyName, name)
        {
            ViewFamily = family;
        }

        public ViewFamily ViewFamily { get; }

        internal override bool Sibling(ElementType other) => other is ViewFamilyType v && v.ViewFamily == ViewFamily;
        internal override bool Swaps(ElementType other) => other is ViewFamilyType v && v.ViewFamily == ViewFamily;
    }

    public partial class View : Element
    {
        internal ViewType _viewType;
        internal int _scale = 100;
        internal ElementId _template = ElementId.InvalidElementId;
        internal bool _isTemplate;
        internal BoundingBoxXYZ _crop;
        internal ViewDetailLevel _detail;
        internal DisplayStyle _style;
        internal HashSet<ElementId> _isolated;
        internal Dictionary<ElementId, OverrideGraphicSettings> _overrides = new();
        /// <summary>The view a dependent view hangs on.</summary>
        internal ElementId _parent = ElementId.InvalidElementId;

        internal View(Document doc, ElementType type, ViewType viewType, string name, BuiltInCategory category) : base(doc)
        {
            _category = doc.Settings.Categories.Of(category);
            _typeId = type?.Id ?? ElementId.InvalidElementId;
            _viewType = viewType;
            _name = name;
            if (viewType != ViewType.DrawingSheet)
                Derived(BuiltInParameter.VIEWPORT_SHEET_NUMBER, e => ((View)e).Sheet()?.SheetNumber);
        }

        public Level GenLevel => Doc.GetElement(GenLevelId()) as Level;
        public bool IsTemplate => _isTemplate;

        public int Scale
        {
            get => _scale;
            set
            {
                if (value < 1 || value > 24000) throw new Exceptions.ArgumentException("A view scale is 1 to 24000.");
                Change(_scale, v => _scale = v, value);
            }
        }

        public ViewType ViewType => _viewType;

        public ElementId ViewTemplateId
        {
            get => _template;
            set
            {
                value ??= ElementId.InvalidElementId;
                if (value != ElementId.InvalidElementId && !(Doc.GetElement(value) is View { IsTemplate: true }))
                    throw new Exceptions.ArgumentException($"Element {value} is not a view template.");
                Change(_template, v => _template = v, value);
            }
        }

        public BoundingBoxXYZ CropBox
        {
            get => _crop != null ? new BoundingBoxXYZ { Min = _crop.Min, Max = _crop.Max, Transform = _crop.Transform } : Extent();
            set => Crop(value);
        }

        public ViewDetailLevel DetailLevel { get => _detail; set => Change(_detail, v => _detail = v, value); }
        public DisplayStyle DisplayStyle { get => _style; set => Change(_style, v => _style = v, value); }

        public void IsolateElementsTemporary(ICollection<ElementId> elementIds)
        {
            if (elementIds == null || elementIds.Count == 0) throw new Exceptions.ArgumentException("There are no elements to isolate.");
            Change(_isolated, v => _isolated = v, new HashSet<ElementId>(elementIds));
        }

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            if (Doc.GetElement(elementId) == null) throw new Exceptions.ArgumentException($"The element {elementId} is not in this document.");
            var had = _overrides.TryGetValue(elementId, out var old);
            Doc.Changing(() => { if (had) _overrides[elementId] = old; else _overrides.Remove(elementId); });
            _overrides[elementId] = overrideGraphicSettings?.Copy() ?? new OverrideGraphicSettings();
        }

        public ElementId Duplicate(ViewDuplicateOption duplicateOption)
        {
            if (!CanViewBeDuplicated(duplicateOption)) throw new Exceptions.InvalidOperationException($"«{Name}» cannot be duplicated that way.");
            var copy = (View)Copy();
            var stem = _name + (duplicateOption == ViewDuplicateOption.AsDependent ? " - Dependent " : " Copy ");
            int n = 1;
            while (NameTaken(stem + n)) n++;
            copy._name = stem + n;
            if (duplicateOption == ViewDuplicateOption.AsDependent) copy._parent = Id;
            Doc.Add(copy);
            if (duplicateOption == ViewDuplicateOption.WithDetailing)
                foreach (var e in Doc.All.Where(e => e._owner == Id))
                {
                    var detail = e.Copy();
                    detail._owner = copy.Id;
                    Doc.Add(detail);
                }
            return copy.Id;
        }

        public bool CanViewBeDuplicated(ViewDuplicateOption duplicateOption) =>
            !_isTemplate && this is not ViewSheet &&
            (duplicateOption != ViewDuplicateOption.AsDependent || this is ViewPlan || this is ViewSection);

        public BoundingBoxUV Outline => OutlineOf();

        /// <summary>Its extent on paper: the crop box at the view's scale, about its middle.</summary>
        internal virtual BoundingBoxUV OutlineOf()
        {
            var box = CropBox;
            double w = (box.Max.X - box.Min.X) / _scale / 2, h = (box.Max.Y - box.Min.Y) / _scale / 2;
            return new BoundingBoxUV(new UV(-w, -h), new UV(w, h));
        }

        internal virtual ElementId GenLevelId() => ElementId.InvalidElementId;

        /// <summary>Whether detail lines, text and regions may be drawn in it.</summary>
        internal virtual bool HoldsDetail => true;

        /// <summary>Whether the element is seen in this view.</summary>
        internal bool Shows(Element e)
        {
            if (e is ElementType || e == this) return false;
            if (_isolated != null && !e.ViewSpecific && !_isolated.Contains(e.Id)) return false;
            if (e.ViewSpecific) return e._owner == Id;
            return ShowsModel(e);
        }

        internal virtual bool ShowsModel(Element e) => false;

        /// <summary>A model element, not a datum, a view or a storage element.</summary>
        internal static bool IsModel(Element e) => e.Category?.CategoryType == CategoryType.Model;

        /// <summary>The extent of what it shows, when no crop box was set.</summary>
        internal virtual BoundingBoxXYZ Extent()
        {
            var boxes = Doc.All.Where(Shows).Select(e => e.get_BoundingBox(this)).Where(b => b != null).ToList();
            var box = BoundingBoxXYZ.Of(boxes.SelectMany(b => new[] { b.Min, b.Max }));
            return box ?? new BoundingBoxXYZ { Min = XYZ.Zero, Max = new XYZ(10, 10, 0) };
        }

        /// <summary>The sheet it is placed on, if any.</summary>
        internal ViewSheet Sheet()
        {
            var port = Doc.All.OfType<Viewport>().FirstOrDefault(p => p._view == Id);
            if (port != null) return Doc.GetElement(port._owner) as ViewSheet;
            var schedule = Doc.All.OfType<ScheduleSheetInstance>().FirstOrDefault(s => s._schedule == Id);
            return schedule == null ? null : Doc.GetElement(schedule._owner) as ViewSheet;
        }

        internal override bool Nameable => true;

        internal override bool NameTaken(string name) =>
            Doc.All.OfType<View>().Any(v => v != this && v is not ViewSheet && v._viewType == _viewType && v._isTemplate == _isTemplate && Naming.Same(v._name, name));

        internal override IEnumerable<ElementId> Needs() => base.Needs().Append(_parent);

        internal override void Forget(HashSet<ElementId> gone)
        {
            base.Forget(gone);
            if (gone.Contains(_template)) Change(_template, v => _template = v, ElementId.InvalidElementId);
            foreach (var id in _overrides.Keys.Where(gone.Contains).ToList())
            {
                var old = _overrides[id];
                Doc.Changing(() => _overrides[id] = old);
                _overrides.Remove(id);
            }
        }

        internal override void Copied()
        {
            _overrides = new Dictionary<ElementId, OverrideGraphicSettings>(_overrides);
            _isolated = null;
        }

        /// <summary>The next free name of a pattern, among views of one kind.</summary>
        internal static string Next(Document doc, ViewType type, string stem, bool numberFirst)
        {
            bool Free(string name) => !doc.All.OfType<View>().Any(v => v is not ViewSheet && v._viewType == type && Naming.Same(v._name, name));
            if (!numberFirst && Free(stem)) return stem;
            for (int n = 1; ; n++)
            {
                var name = numberFirst ? stem + " " + n : stem + "(" + n + ")";
                if (Free(name)) return name;
            }
        }

        internal static ViewFamilyType TypeOf(Document doc, ElementId id, params ViewFamily[] families)
        {
            var type = doc.GetElement(id) as ViewFamilyType;
            if (type == null || !families.Contains(type.ViewFamily))
                throw new Exceptions.ArgumentException($"Element {id} is not a view family type of the kind this view needs ({string.Join(", ", families)}).");
            return type;
        }
    }

    public partial class ViewPlan : View
    {
        internal ElementId _level;

        internal ViewPlan(Document doc, ViewFamilyType type, ViewType viewType, Level level)
            : base(doc, type, viewType, Next(doc, viewType, level.Name, false), BuiltInCategory.OST_Views)
        {
            _level = level.Id;
        }

        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            var type = TypeOf(document, viewFamilyTypeId, ViewFamily.FloorPlan, ViewFamily.CeilingPlan, ViewFamily.StructuralPlan);
            var level = document.GetElement(levelId) as Level ?? throw new Exceptions.ArgumentException($"Element {levelId} is not a level.");
            var kind = type.ViewFamily == ViewFamily.FloorPlan ? ViewType.FloorPlan
                     : type.ViewFamily == ViewFamily.CeilingPlan ? ViewType.CeilingPlan : ViewType.EngineeringPlan;
            return document.Add(new ViewPlan(document, type, kind, level));
        }

        internal override ElementId GenLevelId() => _level;
        internal override ElementId LevelOf() => _level;

        /// <summary>A floor or ceiling plan sees from its level up to the next; a structural plan from the level below up to its own.</summary>
        internal override bool ShowsModel(Element e)
        {
            if (e is Grid) return true;
            if (!IsModel(e)) return false;
            var level = GenLevel;
            if (level == null) return false;
            if (e.LevelOf() == level.Id) return true;
            var box = e.get_BoundingBox(this);
            if (box == null) return false;
            double low, high;
            // Revit decides what a plan sees from its view range (top, cut plane, bottom, view
            // depth). This stub has no view range and uses the band between levels instead. A
            // structural plan reaches from the level below up to 4 feet above its own level.
            if (_viewType == ViewType.EngineeringPlan) { low = level.Below()?.Elevation ?? double.MinValue; high = level.Elevation + 4; }
            else { low = level.Elevation; high = level.Above()?.Elevation ?? double.MaxValue; }
            return box.Max.Z >= low - 1e-6 && box.Min.Z < high - 1e-6;
        }
    }

    public partial class ViewSection : View
    {
        internal ViewSection(Document doc, ViewFamilyType type, BoundingBoxXYZ box)
            : base(doc, type, ViewType.Section, Next(doc, ViewType.Section, "Section", true), BuiltInCategory.OST_Views)
        {
            _crop = new BoundingBoxXYZ { Min = box.Min, Max = box.Max, Transform = box.Transform };
            _scale = 50;
        }

        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
        {
            var type = TypeOf(document, viewFamilyTypeId, ViewFamily.Section);
            if (sectionBox == null) throw new Exceptions.ArgumentException("The section box is null.");
            return document.Add(new ViewSection(document, type, sectionBox));
        }

        /// <summary>What its box cuts or holds.</summary>
        internal override bool ShowsModel(Element e)
        {
            if (!IsModel(e) && e is not Grid && e is not Level) return false;
            var box = e.get_BoundingBox(this);
            if (box == null) return false;
            var inverse = _crop.Transform.Inverse();
            var local = BoundingBoxXYZ.Of(box.Corners().Select(inverse.OfPoint));
            return local.Overlaps(new BoundingBoxXYZ { Min = _crop.Min, Max = _crop.Max });
        }
    }

    public partial class View3D : View
    {
        private bool _boxActive;
        private BoundingBoxXYZ _sectionBox;

        internal View3D(Document doc, ViewFamilyType type) : base(doc, type, ViewType.ThreeD, Next(doc, ViewType.ThreeD, "3D View", true), BuiltInCategory.OST_Views) { }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            var type = TypeOf(document, viewFamilyTypeId, ViewFamily.ThreeDimensional);
            return document.Add(new View3D(document, type));
        }

        public bool IsSectionBoxActive
        {
            get => _boxActive;
            set => Change(_boxActive, v => _boxActive = v, value);
        }

        public void SetSectionBox(BoundingBoxXYZ boundingBox)
        {
            if (boundingBox == null) throw new Exceptions.ArgumentException("The box is null.");
            Change(_sectionBox, v => _sectionBox = v, new BoundingBoxXYZ { Min = boundingBox.Min, Max = boundingBox.Max, Transform = boundingBox.Transform });
            if (!_boxActive) IsSectionBoxActive = true;
        }

        internal override bool HoldsDetail => false;

        internal override bool ShowsModel(Element e)
        {
            if (!IsModel(e)) return false;
            if (!_boxActive || _sectionBox == null) return true;
            var box = e.get_BoundingBox(this);
            return box != null && BoundingBoxXYZ.Of(_sectionBox.Corners()).Overlaps(box);
        }
    }

    public partial class ViewDrafting : View
    {
        internal ViewDrafting(Document doc, ViewFamilyType type) : base(doc, type, ViewType.DraftingView, Next(doc, ViewType.DraftingView, "Drafting", true), BuiltInCategory.OST_Views) { }

        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        {
            var type = TypeOf(document, viewFamilyTypeId, ViewFamily.Drafting);
            return document.Add(new ViewDrafting(document, type));
        }
    }

    public partial class ViewSheet : View
    {
        internal ViewSheet(Document doc, string number) : base(doc, null, ViewType.DrawingSheet, "Unnamed", BuiltInCategory.OST_Sheets)
        {
            _scale = 1;
            var numbered = Add(Bip.SheetNumber, number);
            numbered.Accept = (e, v) => Naming.Fine(v) && !((ViewSheet)e).NumberTaken((string)v);
            var named = Add(Bip.SheetName);
            named.Read = (e, _) => e._name;
            named.Accept = (_, v) => Naming.Fine(v);
            named.Changed = (e, s, _) => e.Rename((string)s.Value);
        }

        public string SheetNumber
        {
            get => Str(Bip.SheetNumber);
            set
            {
                if (!Naming.Fine(value)) throw new Exceptions.ArgumentException("A sheet number cannot be empty or hold \\ : { } [ ] | ; < > ? ` ~.");
                if (NumberTaken(value)) throw new Exceptions.ArgumentException($"Sheet number «{value}» is already in use.");
                Put(Bip.SheetNumber, value);
            }
        }

        public ISet<ElementId> GetAllPlacedViews() =>
            new HashSet<ElementId>(Doc.All.OfType<Viewport>().Where(p => p._owner == Id).Select(p => p._view));

        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            FamilySymbol block = null;
            if (titleBlockTypeId != null && titleBlockTypeId != ElementId.InvalidElementId)
            {
                block = document.GetElement(titleBlockTypeId) as FamilySymbol;
                if (block?.Category?.BuiltInCategory != BuiltInCategory.OST_TitleBlocks)
                    throw new Exceptions.ArgumentException($"Element {titleBlockTypeId} is not a title block type.");
            }
            var sheet = document.Add(new ViewSheet(document, NextNumber(document)));
            if (block != null)
            {
                var instance = new FamilyInstance(document, block, Structure.StructuralType.NonStructural) { _owner = sheet.Id };
                instance._location = new LocationPoint(instance, XYZ.Zero);
                document.Add(instance);
            }
            return sheet;
        }

        private bool NumberTaken(string number) =>
            Doc.All.OfType<ViewSheet>().Any(s => s != this && Naming.Same(s.SheetNumber, number));

        private static string NextNumber(Document doc)
        {
            int n = 100;
            foreach (var sheet in doc.All.OfType<ViewSheet>())
                if (sheet.SheetNumber is { Length: > 1 } s && s[0] == 'A' && int.TryParse(s[1..], out var k)) n = Math.Max(n, k);
            return "A" + (n + 1);
        }

        /// <summary>A sheet's names need not be unique.</summary>
        internal override bool NameTaken(string name) => false;

        /// <summary>The title block's extent, or nothing.</summary>
        internal override BoundingBoxUV OutlineOf()
        {
            var block = Doc.All.OfType<FamilyInstance>().FirstOrDefault(f => f._owner == Id && f.Category?.BuiltInCategory == BuiltInCategory.OST_TitleBlocks);
            var box = block?.get_BoundingBox(this);
            return box == null ? new BoundingBoxUV(new UV(0, 0), new UV(0, 0)) : new BoundingBoxUV(new UV(box.Min.X, box.Min.Y), new UV(box.Max.X, box.Max.Y));
        }
    }

    public enum ScheduleFilterType
    {
        Equal = 0, NotEqual = 1, GreaterThan = 2, GreaterThanOrEqual = 3, LessThan = 4, LessThanOrEqual = 5,
        Contains = 6, NotContains = 7, BeginsWith = 8, HasValue = 12, HasNoValue = 13,
    }

    public partial class ScheduleFieldId
    {
        internal ScheduleFieldId(int index) { Index = index; }

        internal int Index { get; }

        public override bool Equals(object obj) => obj is ScheduleFieldId other && other.Index == Index;
        public override int GetHashCode() => Index;
    }

    public partial class SchedulableField
    {
        internal SchedulableField(string name, ForgeTypeId spec) { Name = name; Spec = spec; }

        internal string Name { get; }
        /// <summary>Null for the fields that are not parameters (Count, Family, Type).</summary>
        internal ForgeTypeId Spec { get; }

        /// <summary>
        /// The document argument is ignored: the name stored when the field was listed comes back
        /// whatever document is passed.
        /// </summary>
        public string GetName(Document document) => Name;
    }

    public partial class ScheduleField
    {
        private readonly SchedulableField _field;

        internal ScheduleField(SchedulableField field, ScheduleFieldId id) { _field = field; FieldId = id; }

        public ScheduleFieldId FieldId { get; }

        public string GetName() => _field.Name;

        public ForgeTypeId GetSpecTypeId() =>
            _field.Spec ?? throw new Exceptions.InvalidOperationException($"«{_field.Name}» is not a parameter: it has no spec.");

        internal SchedulableField Field => _field;
    }

    public partial class ScheduleFilter
    {
        /// <summary>
        /// Revit also lets a schedule filter take an ElementId value. This stub has constructors
        /// only for no value, a string, a double and an int.
        /// </summary>
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType) : this(fieldId, filterType, (object)null) { }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value) : this(fieldId, filterType, (object)value) { }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, double value) : this(fieldId, filterType, (object)value) { }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, int value) : this(fieldId, filterType, (object)value) { }

        private ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, object value)
        {
            FieldId = fieldId ?? throw new Exceptions.ArgumentException("The field id is null.");
            FilterType = filterType;
            Value = value;
        }

        internal ScheduleFieldId FieldId { get; }
        internal ScheduleFilterType FilterType { get; }
        internal object Value { get; }
    }

    public partial class ScheduleSortGroupField
    {
        public ScheduleSortGroupField(ScheduleFieldId fieldId) { FieldId = fieldId ?? throw new Exceptions.ArgumentException("The field id is null."); }

        internal ScheduleFieldId FieldId { get; }
    }

    public partial class ScheduleDefinition
    {
        private readonly ViewSchedule _schedule;
        internal List<ScheduleField> Fields = new();
        internal List<ScheduleFilter> Filters = new();
        internal List<ScheduleSortGroupField> Sorting = new();

        internal ScheduleDefinition(ViewSchedule schedule, ElementId categoryId) { _schedule = schedule; CategoryId = categoryId; }

        public ElementId CategoryId { get; }

        public IList<SchedulableField> GetSchedulableFields() => Schedulable.For(_schedule.Document, CategoryId);

        public ScheduleField AddField(SchedulableField schedulableField)
        {
            if (schedulableField == null || !GetSchedulableFields().Any(f => f.Name == schedulableField.Name))
                throw new Exceptions.ArgumentException("The field cannot be scheduled in this schedule.");
            if (Fields.Any(f => f.Field.Name == schedulableField.Name))
                throw new Exceptions.ArgumentException($"«{schedulableField.Name}» is already a field of this schedule.");
            var field = new ScheduleField(schedulableField, new ScheduleFieldId(Fields.Count == 0 ? 0 : Fields.Max(f => f.FieldId.Index) + 1));
            var old = Fields;
            _schedule.Document.Changing(() => Fields = old);
            Fields = old.Append(field).ToList();
            return field;
        }

        public void AddFilter(ScheduleFilter filter)
        {
            if (filter == null || !Fields.Any(f => f.FieldId.Equals(filter.FieldId))) throw new Exceptions.ArgumentException("The filter's field is not in this schedule.");
            if (Filters.Count >= 8) throw new Exceptions.ArgumentException("A schedule takes eight filters at most.");
            var old = Filters;
            _schedule.Document.Changing(() => Filters = old);
            Filters = old.Append(filter).ToList();
        }

        public void AddSortGroupField(ScheduleSortGroupField schedulesortgroupfield)
        {
            if (schedulesortgroupfield == null || !Fields.Any(f => f.FieldId.Equals(schedulesortgroupfield.FieldId)))
                throw new Exceptions.ArgumentException("The sorting field is not in this schedule.");
            var old = Sorting;
            _schedule.Document.Changing(() => Sorting = old);
            Sorting = old.Append(schedulesortgroupfield).ToList();
        }
    }

    /// <summary>The fields a category's schedule offers.</summary>
    internal static partial class Schedulable
    {
        /// <summary>
        /// Each category offers only the few built-in parameters listed here. To these are added
        /// the four fields that are not parameters, four common ones, the family parameters and the
        /// bound project parameters. Revit offers many more, so AddField here throws for some
        /// fields Revit would accept.
        /// </summary>
        private static readonly Dictionary<BuiltInCategory, BuiltInParameter[]> ByCategory = new()
        {
            [BuiltInCategory.OST_Walls] = new[] { Bip.WallBaseConstraint, Bip.WallBaseOffset, BuiltInParameter.WALL_HEIGHT_TYPE, BuiltInParameter.WALL_TOP_OFFSET, Bip.WallHeight, Bip.Length, Bip.Area, Bip.Volume, Bip.Width, Bip.WallStructural },
            [BuiltInCategory.OST_Floors] = new[] { Bip.Level, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, Bip.Area, Bip.Volume, Bip.Thickness, BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL },
            [BuiltInCategory.OST_Ceilings] = new[] { Bip.Level, BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM, Bip.Area },
            [BuiltInCategory.OST_StructuralColumns] = new[] { BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, BuiltInParameter.STRUCTURAL_MATERIAL_PARAM },
            [BuiltInCategory.OST_StructuralFraming] = new[] { BuiltInParameter.FAMILY_LEVEL_PARAM, Bip.Length, BuiltInParameter.STRUCTURAL_MATERIAL_PARAM, BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE },
            [BuiltInCategory.OST_Rooms] = new[] { BuiltInParameter.ROOM_NAME, Bip.RoomNumber, BuiltInParameter.ROOM_AREA, Bip.RoomLevel },
            [BuiltInCategory.OST_Doors] = new[] { BuiltInParameter.FAMILY_LEVEL_PARAM, BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM },
            [BuiltInCategory.OST_Windows] = new[] { BuiltInParameter.FAMILY_LEVEL_PARAM, BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM },
        };

        internal static IList<SchedulableField> For(Document doc, ElementId categoryId)
        {
            var category = Category.GetCategory(doc, categoryId);
            var fields = new List<SchedulableField>
            {
                new("Family and Type", null), new("Family", null), new("Type", null), new("Count", null),
            };
            void Add(Definition d)
            {
                if (!fields.Any(f => f.Name == d.Name)) fields.Add(new SchedulableField(d.Name, d.Spec));
            }
            if (category != null && ByCategory.TryGetValue(category.BuiltInCategory, out var own))
                foreach (var bip in own) Add(Builtins.Of(bip));
            foreach (var bip in new[] { Bip.Mark, Bip.Comments, Bip.TypeMark, BuiltInParameter.ALL_MODEL_DESCRIPTION }) Add(Builtins.Of(bip));
            if (category != null)
            {
                foreach (var symbol in doc.All.OfType<FamilySymbol>().Where(s => s.Category?.Id == category.Id))
                    foreach (var d in symbol.Family?.Params.Values ?? Enumerable.Empty<InternalDefinition>()) Add(d);
                foreach (var (key, binding) in doc.ParameterBindings.Entries)
                    if (binding.Categories.Contains(category)) Add(key);
            }
            return fields;
        }
    }

    public partial class ViewSchedule : View
    {
        internal ViewSchedule(Document doc, Category category)
            : base(doc, null, ViewType.Schedule, Next(doc, ViewType.Schedule, (category?.Name ?? "Multi-Category") + " Schedule", false), Cat.Schedules)
        {
            Definition = new ScheduleDefinition(this, category?.Id ?? ElementId.InvalidElementId);
        }

        public ScheduleDefinition Definition { get; private set; }
        /// <summary>
        /// This is always false here. Revit reports true for a revision schedule that sits inside a
        /// title block family.
        /// </summary>
        public bool IsTitleblockRevisionSchedule => false;

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
        {
            Category category = null;
            if (categoryId != ElementId.InvalidElementId)
            {
                category = Category.GetCategory(document, categoryId);
                if (category == null || category.Parent != null || category.CategoryType != CategoryType.Model || !category.AllowsBoundParameters)
                    throw new Exceptions.ArgumentException($"«{category?.Name ?? categoryId.ToString()}» is not a category that can be scheduled.");
            }
            return document.Add(new ViewSchedule(document, category));
        }

        internal override bool HoldsDetail => false;

        internal override void Copied()
        {
            base.Copied();
            var definition = new ScheduleDefinition(this, Definition.CategoryId)
            {
                Fields = Definition.Fields.ToList(), Filters = Definition.Filters.ToList(), Sorting = Definition.Sorting.ToList(),
            };
            Definition = definition;
        }
    }

    public partial class Viewport : Element
    {
        internal ElementId _view;
        private XYZ _center;

        internal Viewport(Document doc, ViewSheet sheet, View view, XYZ center, ElementId type) : base(doc)
        {
            _category = doc.Settings.Categories.Of(Cat.Viewports);
            _owner = sheet.Id;
            _view = view.Id;
            _center = center;
            _typeId = type;
            Derived(BuiltInParameter.VIEWPORT_SHEET_NUMBER, e => (e.Doc.GetElement(e._owner) as ViewSheet)?.SheetNumber);
            var number = Add(Bip.DetailNumber, (doc.All.OfType<Viewport>().Count(p => p._owner == sheet.Id) + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
            number.Accept = (e, v) => Naming.Fine(v) && !e.Doc.All.OfType<Viewport>().Any(p => p != e && p._owner == e._owner && p.Str(Bip.DetailNumber) == (string)v);
        }

        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId)
        {
            if (document.GetElement(viewSheetId) is not ViewSheet) return false;
            if (document.GetElement(viewId) is not View view || view is ViewSheet || view is ViewSchedule || view.IsTemplate) return false;
            return !document.All.OfType<Viewport>().Any(p => p._view == viewId);
        }

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(document, viewSheetId, viewId))
                throw new Exceptions.ArgumentException("The view cannot be added to the sheet: it is on a sheet already, or it is a sheet, a schedule or a template.");
            var type = document.All.OfType<ElementType>().FirstOrDefault(t => t.FamilyName == "Viewport")?.Id ?? ElementId.InvalidElementId;
            return document.Add(new Viewport(document, (ViewSheet)document.GetElement(viewSheetId), (View)document.GetElement(viewId), point, type));
        }

        public void SetBoxCenter(XYZ point) => Change(_center, v => _center = v, point ?? throw new Exceptions.ArgumentException("The point is null."));

        internal override IEnumerable<ElementId> Needs() => base.Needs().Append(_view);

        internal override BoundingBoxXYZ Box(View view)
        {
            var outline = (Doc.GetElement(_view) as View)?.Outline;
            if (outline == null) return null;
            double w = (outline.Max.U - outline.Min.U) / 2, h = (outline.Max.V - outline.Min.V) / 2;
            return new BoundingBoxXYZ { Min = _center - new XYZ(w, h, 0), Max = _center + new XYZ(w, h, 0) };
        }
    }

    public partial class ScheduleSheetInstance : Element
    {
        internal ElementId _schedule;

        internal ScheduleSheetInstance(Document doc, ViewSheet sheet, ViewSchedule schedule, XYZ origin) : base(doc)
        {
            _category = doc.Settings.Categories.Of(Cat.ScheduleGraphics);
            _owner = sheet.Id;
            _schedule = schedule.Id;
            _location = new LocationPoint(this, origin);
        }

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
        {
            var sheet = document.GetElement(viewSheetId) as ViewSheet ?? throw new Exceptions.ArgumentException($"Element {viewSheetId} is not a sheet.");
            var schedule = document.GetElement(scheduleId) as ViewSchedule ?? throw new Exceptions.ArgumentException($"Element {scheduleId} is not a schedule.");
            if (schedule.IsTitleblockRevisionSchedule || schedule.IsTemplate) throw new Exceptions.ArgumentException("That schedule cannot go on a sheet.");
            return document.Add(new ScheduleSheetInstance(document, sheet, schedule, origin ?? XYZ.Zero));
        }

        internal override string NameOf() => Doc.GetElement(_schedule)?.Name ?? "";

        internal override IEnumerable<ElementId> Needs() => base.Needs().Append(_schedule);
    }

    public partial class OverrideGraphicSettings
    {
        public OverrideGraphicSettings() { }

        /// <summary>
        /// Only these overrides are kept, in internal fields with no public getters. Revit's
        /// OverrideGraphicSettings has a read-only property for each setting. It also has further
        /// setters, such as line weights, line patterns and background patterns, which are absent
        /// here.
        /// </summary>
        internal Color CutForegroundPatternColor, CutLineColor, ProjectionLineColor, SurfaceForegroundPatternColor;
        internal ElementId CutForegroundPatternId = ElementId.InvalidElementId, SurfaceForegroundPatternId = ElementId.InvalidElementId;
        internal bool Halftone;
        internal int SurfaceTransparency;

        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { CutForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId fillPatternId) { CutForegroundPatternId = fillPatternId; return this; }
        public OverrideGraphicSettings SetCutLineColor(Color color) { CutLineColor = color; return this; }
        public OverrideGraphicSettings SetHalftone(bool halftone) { Halftone = halftone; return this; }
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId fillPatternId) { SurfaceForegroundPatternId = fillPatternId; return this; }

        public OverrideGraphicSettings SetSurfaceTransparency(int transparency)
        {
            if (transparency < 0 || transparency > 100) throw new Exceptions.ArgumentException("Transparency is 0 to 100.");
            SurfaceTransparency = transparency;
            return this;
        }

        internal OverrideGraphicSettings Copy() => (OverrideGraphicSettings)MemberwiseClone();
    }

    public partial class PDFExportOptions
    {
        /// <summary>
        /// Only these settings are kept here. Revit's PDFExportOptions has many more, such as paper
        /// format and placement, colour depth and raster quality. Nothing in this class exports a
        /// file.
        /// </summary>
        public PDFExportOptions() { }

        public string FileName { get; set; }
        public bool Combine { get; set; }
        public bool HideCropBoundaries { get; set; }
        public bool HideScopeBoxes { get; set; }
        public bool HideUnreferencedViewTags { get; set; }
        public ZoomType ZoomType { get; set; }
        public int ZoomPercentage { get; set; } = 100;
    }
}
