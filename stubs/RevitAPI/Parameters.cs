// Stands in for Revit's API (RevitAPI.dll): parameters by built-in id, by name and by shared GUID, their definitions,
// and the project's parameter bindings.
using System.Collections;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Revit's StorageType also has None (0), for parameters that hold no value, which this stub
    /// leaves out, so no stub parameter can report that storage.
    /// </summary>
    public enum StorageType { Integer = 1, Double = 2, String = 3, ElementId = 4 }

    /// <summary>
    /// Only a few of Revit's built-in parameters are named here, where Revit's enum has far more.
    /// Code that names any other member will not compile against this stub.
    /// </summary>
    public enum BuiltInParameter
    {
        ALL_MODEL_DESCRIPTION = -1010110,
        CEILING_HEIGHTABOVELEVEL_PARAM = -1007400,
        FAMILY_BASE_LEVEL_OFFSET_PARAM = -1001108,
        FAMILY_BASE_LEVEL_PARAM = -1001109,
        FAMILY_LEVEL_PARAM = -1002063,
        FAMILY_TOP_LEVEL_OFFSET_PARAM = -1001106,
        FAMILY_TOP_LEVEL_PARAM = -1001107,
        FLOOR_HEIGHTABOVELEVEL_PARAM = -1001360,
        FLOOR_PARAM_IS_STRUCTURAL = -1001390,
        INSTANCE_SILL_HEIGHT_PARAM = -1001364,
        LEVEL_IS_STRUCTURAL = -1007107,
        LINE_COLOR = -1140160,
        REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_1 = -1018330,
        REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_2 = -1018331,
        REBAR_SYSTEM_ACTIVE_TOP_DIR_1 = -1018332,
        REBAR_SYSTEM_ACTIVE_TOP_DIR_2 = -1018333,
        REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_1 = -1018340,
        REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_2 = -1018341,
        REBAR_SYSTEM_BAR_TYPE_TOP_DIR_1 = -1018342,
        REBAR_SYSTEM_BAR_TYPE_TOP_DIR_2 = -1018343,
        REBAR_SYSTEM_SPACING_BOTTOM_DIR_1 = -1018350,
        REBAR_SYSTEM_SPACING_BOTTOM_DIR_2 = -1018351,
        REBAR_SYSTEM_SPACING_TOP_DIR_1 = -1018352,
        REBAR_SYSTEM_SPACING_TOP_DIR_2 = -1018353,
        ROOM_AREA = -1006902,
        ROOM_NAME = -1006901,
        STRUCTURAL_BEND_DIR_ANGLE = -1001514,
        STRUCTURAL_MATERIAL_PARAM = -1001581,
        TEXT_BACKGROUND = -1001301,
        TEXT_FONT = -1001302,
        TEXT_SIZE = -1001303,
        TEXT_STYLE_BOLD = -1001304,
        TEXT_WIDTH_SCALE = -1001305,
        VIEWPORT_ATTR_SHOW_LABEL = -1000451,
        VIEWPORT_SHEET_NUMBER = -1005400,
        WALL_HEIGHT_TYPE = -1001107 - 10000,
        WALL_KEY_REF_PARAM = -1001150,
        WALL_TOP_OFFSET = -1001105 - 10000,
        Y_JUSTIFICATION = -1001512,
        Z_JUSTIFICATION = -1001513,
    }

    /// <summary>Built-in parameters the add-in never names, carried by the elements all the same.</summary>
    internal static partial class Bip
    {
        internal const BuiltInParameter Invalid = (BuiltInParameter)(-1);
        internal const BuiltInParameter Mark = (BuiltInParameter)(-1001203);
        internal const BuiltInParameter Comments = (BuiltInParameter)(-1010106);
        internal const BuiltInParameter TypeMark = (BuiltInParameter)(-1010105);
        internal const BuiltInParameter LevelElevation = (BuiltInParameter)(-1007000);
        internal const BuiltInParameter WallBaseConstraint = (BuiltInParameter)(-1001107 - 20000);
        internal const BuiltInParameter WallBaseOffset = (BuiltInParameter)(-1001105 - 20000);
        internal const BuiltInParameter WallHeight = (BuiltInParameter)(-1001300 - 20000);
        internal const BuiltInParameter WallStructural = (BuiltInParameter)(-1001390 - 20000);
        internal const BuiltInParameter Length = (BuiltInParameter)(-1004005);
        internal const BuiltInParameter Area = (BuiltInParameter)(-1012805);
        internal const BuiltInParameter Volume = (BuiltInParameter)(-1012806);
        internal const BuiltInParameter Width = (BuiltInParameter)(-1001000);
        internal const BuiltInParameter Thickness = (BuiltInParameter)(-1001001);
        internal const BuiltInParameter Level = (BuiltInParameter)(-1001002);
        internal const BuiltInParameter RoomNumber = (BuiltInParameter)(-1006900);
        internal const BuiltInParameter RoomLevel = (BuiltInParameter)(-1006903);
        internal const BuiltInParameter SheetNumber = (BuiltInParameter)(-1007401);
        internal const BuiltInParameter SheetName = (BuiltInParameter)(-1007402);
        internal const BuiltInParameter SheetWidth = (BuiltInParameter)(-1007403);
        internal const BuiltInParameter SheetHeight = (BuiltInParameter)(-1007404);
        internal const BuiltInParameter DetailNumber = (BuiltInParameter)(-1005401);
    }

    /// <summary>What each built-in parameter is called, what it stores, and its spec.</summary>
    internal static partial class Builtins
    {
        private static readonly Dictionary<BuiltInParameter, InternalDefinition> Defs = new();

        private static void D(BuiltInParameter bip, string name, StorageType storage, ForgeTypeId spec) =>
            Defs[bip] = new InternalDefinition(name, storage, spec, bip, new ElementId((long)bip));

        static Builtins()
        {
            var len = SpecTypeId.Length;
            var text = SpecTypeId.String.Text;
            var yes = SpecTypeId.Boolean.YesNo;
            var whole = SpecTypeId.Integer;
            var reference = SpecTypeId.Reference;
            D(BuiltInParameter.ALL_MODEL_DESCRIPTION, "Description", StorageType.String, text);
            D(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM, "Height Offset From Level", StorageType.Double, len);
            D(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, "Base Offset", StorageType.Double, len);
            D(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, "Base Level", StorageType.ElementId, reference);
            D(BuiltInParameter.FAMILY_LEVEL_PARAM, "Reference Level", StorageType.ElementId, reference);
            D(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, "Top Offset", StorageType.Double, len);
            D(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, "Top Level", StorageType.ElementId, reference);
            D(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, "Height Offset From Level", StorageType.Double, len);
            D(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL, "Structural", StorageType.Integer, yes);
            D(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM, "Sill Height", StorageType.Double, len);
            D(BuiltInParameter.LEVEL_IS_STRUCTURAL, "Structural", StorageType.Integer, yes);
            D(BuiltInParameter.LINE_COLOR, "Color", StorageType.Integer, whole);
            D(BuiltInParameter.ROOM_AREA, "Area", StorageType.Double, SpecTypeId.Area);
            D(BuiltInParameter.ROOM_NAME, "Name", StorageType.String, text);
            D(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE, "Cross-Section Rotation", StorageType.Double, SpecTypeId.Angle);
            D(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM, "Structural Material", StorageType.ElementId, reference);
            D(BuiltInParameter.TEXT_BACKGROUND, "Background", StorageType.Integer, whole);
            D(BuiltInParameter.TEXT_FONT, "Text Font", StorageType.String, text);
            D(BuiltInParameter.TEXT_SIZE, "Text Size", StorageType.Double, len);
            D(BuiltInParameter.TEXT_STYLE_BOLD, "Bold", StorageType.Integer, yes);
            D(BuiltInParameter.TEXT_WIDTH_SCALE, "Width Factor", StorageType.Double, SpecTypeId.Number);
            D(BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL, "Show Title", StorageType.Integer, whole);
            D(BuiltInParameter.VIEWPORT_SHEET_NUMBER, "Sheet Number", StorageType.String, text);
            D(BuiltInParameter.WALL_HEIGHT_TYPE, "Top Constraint", StorageType.ElementId, reference);
            D(BuiltInParameter.WALL_KEY_REF_PARAM, "Location Line", StorageType.Integer, whole);
            D(BuiltInParameter.WALL_TOP_OFFSET, "Top Offset", StorageType.Double, len);
            D(BuiltInParameter.Y_JUSTIFICATION, "y Justification", StorageType.Integer, whole);
            D(BuiltInParameter.Z_JUSTIFICATION, "z Justification", StorageType.Integer, whole);
            D(Bip.Mark, "Mark", StorageType.String, text);
            D(Bip.Comments, "Comments", StorageType.String, text);
            D(Bip.TypeMark, "Type Mark", StorageType.String, text);
            D(Bip.LevelElevation, "Elevation", StorageType.Double, len);
            D(Bip.WallBaseConstraint, "Base Constraint", StorageType.ElementId, reference);
            D(Bip.WallBaseOffset, "Base Offset", StorageType.Double, len);
            D(Bip.WallHeight, "Unconnected Height", StorageType.Double, len);
            D(Bip.WallStructural, "Structural", StorageType.Integer, yes);
            D(Bip.Length, "Length", StorageType.Double, len);
            D(Bip.Area, "Area", StorageType.Double, SpecTypeId.Area);
            D(Bip.Volume, "Volume", StorageType.Double, SpecTypeId.Volume);
            D(Bip.Width, "Width", StorageType.Double, len);
            D(Bip.Thickness, "Thickness", StorageType.Double, len);
            D(Bip.Level, "Level", StorageType.ElementId, reference);
            D(Bip.RoomNumber, "Number", StorageType.String, text);
            D(Bip.RoomLevel, "Level", StorageType.ElementId, reference);
            D(Bip.SheetNumber, "Sheet Number", StorageType.String, text);
            D(Bip.SheetName, "Sheet Name", StorageType.String, text);
            D(Bip.SheetWidth, "Sheet Width", StorageType.Double, len);
            D(Bip.SheetHeight, "Sheet Height", StorageType.Double, len);
            D(Bip.DetailNumber, "Detail Number", StorageType.String, text);
        }

        internal static InternalDefinition Of(BuiltInParameter bip) => Defs[bip];
    }

    /// <summary>One parameter an element carries: its value, or how it is worked out, and what it may be set to.</summary>
    internal sealed partial class Slot
    {
        internal Definition Def;
        internal StorageType Storage;
        internal object Value;
        /// <summary>A value worked out from the element (and what is stored), read instead of the stored one.</summary>
        internal Func<Element, Slot, object> Read;
        /// <summary>Read-only while this holds.</summary>
        internal Func<Element, bool> Locked;
        internal bool ReadOnly;
        /// <summary>What an ElementId parameter may point at (InvalidElementId is always taken).</summary>
        internal Type Target;
        /// <summary>Refuses a value (Set returns false).</summary>
        internal Func<Element, object, bool> Accept;
        /// <summary>Runs after a set, with the old value.</summary>
        internal Action<Element, Slot, object> Changed;

        internal object Current(Element e) => Read != null ? Read(e, this) : Value;
        internal bool IsReadOnly(Element e) => ReadOnly || (Locked?.Invoke(e) ?? false);
        internal Slot Copy() => (Slot)MemberwiseClone();
    }

    public partial class Definition
    {
        internal Definition(string name, StorageType storage, ForgeTypeId spec) { Name = name; Storage = storage; Spec = spec; }

        public string Name { get; }
        internal StorageType Storage { get; }
        internal ForgeTypeId Spec { get; }

        public ForgeTypeId GetDataType() => Spec;
    }

    public partial class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, StorageType storage, ForgeTypeId spec, BuiltInParameter bip, ElementId id)
            : base(name, storage, spec) { BuiltIn = bip; Id = id; }

        public ElementId Id { get; }
        internal BuiltInParameter BuiltIn { get; }
    }

    public partial class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, Guid guid, ForgeTypeId spec)
            : base(name, StorageOf(spec), spec) { GUID = guid; }

        public Guid GUID { get; }

        internal static StorageType StorageOf(ForgeTypeId spec) =>
            spec == null || spec.Equals(SpecTypeId.String.Text) ? StorageType.String
            : spec.Equals(SpecTypeId.Boolean.YesNo) || spec.Equals(SpecTypeId.Integer) ? StorageType.Integer
            : spec.Equals(SpecTypeId.Reference) ? StorageType.ElementId
            : StorageType.Double;
    }

    public partial class Parameter
    {
        private readonly Element _element;
        internal readonly Slot Slot;

        internal Parameter(Element element, Slot slot) { _element = element; Slot = slot; }

        public Definition Definition => Slot.Def;
        public StorageType StorageType => Slot.Storage;
        public bool IsReadOnly => Slot.IsReadOnly(_element);
        public bool HasValue => Slot.Current(_element) != null;
        public Element Element => _element;

        public double AsDouble() => Slot.Storage == StorageType.Double && Slot.Current(_element) is double d ? d : 0;
        public int AsInteger() => Slot.Storage == StorageType.Integer && Slot.Current(_element) is int i ? i : 0;
        public string AsString() => Slot.Storage == StorageType.String ? Slot.Current(_element) as string : null;
        public ElementId AsElementId() => Slot.Storage == StorageType.ElementId && Slot.Current(_element) is ElementId id ? id : ElementId.InvalidElementId;

        public string AsValueString()
        {
            var value = Slot.Current(_element);
            if (value == null) return null;
            switch (Slot.Storage)
            {
                case StorageType.Double:
                    var spec = Slot.Def.Spec;
                    return UnitUtils.IsMeasurableSpec(spec)
                        ? UnitFormatUtils.Format(_element.Document.GetUnits(), spec, (double)value, false)
                        : ((double)value).ToString("0.###", CultureInfo.InvariantCulture);
                case StorageType.Integer:
                    if (Slot.Def.Spec != null && Slot.Def.Spec.Equals(SpecTypeId.Boolean.YesNo)) return (int)value != 0 ? "Yes" : "No";
                    return ((int)value).ToString(CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    var id = (ElementId)value;
                    if (id == ElementId.InvalidElementId) return "None";
                    return _element.Document.GetElement(id)?.Name ?? id.ToString();
                default:
                    return value as string;
            }
        }

        public bool Set(double value) => Write(value, StorageType.Double);
        public bool Set(int value) => Write(value, StorageType.Integer);
        public bool Set(string value) => Write(value, StorageType.String);
        public bool Set(ElementId value) => Write(value ?? ElementId.InvalidElementId, StorageType.ElementId);

        public bool SetValueString(string valueString)
        {
            if (valueString == null) return false;
            switch (Slot.Storage)
            {
                case StorageType.Double:
                    var spec = Slot.Def.Spec;
                    if (UnitUtils.IsMeasurableSpec(spec))
                        return UnitFormatUtils.TryParse(_element.Document.GetUnits(), spec, valueString, out var internalValue) && Set(internalValue);
                    return double.TryParse(valueString, NumberStyles.Float, CultureInfo.InvariantCulture, out var plain) && Set(plain);
                case StorageType.Integer:
                    var text = valueString.Trim();
                    if (Slot.Def.Spec != null && Slot.Def.Spec.Equals(SpecTypeId.Boolean.YesNo))
                    {
                        if (string.Equals(text, "Yes", StringComparison.OrdinalIgnoreCase)) return Set(1);
                        if (string.Equals(text, "No", StringComparison.OrdinalIgnoreCase)) return Set(0);
                    }
                    return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole) && Set(whole);
                case StorageType.String:
                    return Set(valueString);
                default:
                    return false;
            }
        }

        private bool Write(object value, StorageType storage)
        {
            if (Slot.Storage != storage)
                throw new Exceptions.InvalidOperationException($"The parameter «{Slot.Def.Name}» holds {Slot.Storage}, not {storage}.");
            if (Slot.IsReadOnly(_element)) throw new Exceptions.InvalidOperationException($"The parameter «{Slot.Def.Name}» is read-only.");
            if (value is ElementId id && id != ElementId.InvalidElementId && Slot.Target != null &&
                !Slot.Target.IsInstanceOfType(_element.Document.GetElement(id)))
                return false;
            if (Slot.Accept != null && !Slot.Accept(_element, value)) return false;
            _element.Put(Slot, value);
            return true;
        }
    }

    public partial class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> _parameters;

        internal ParameterSet(List<Parameter> parameters) { _parameters = parameters; }

        public IEnumerator GetEnumerator() => _parameters.GetEnumerator();
    }

    public partial class SharedParameterElement : Element
    {
        internal SharedParameterElement(Document doc, ExternalDefinition definition) : base(doc)
        {
            Definition = definition;
            _name = definition.Name;
        }

        internal readonly ExternalDefinition Definition;
        private InternalDefinition _internal;

        public static SharedParameterElement Lookup(Document document, Guid guid) =>
            document.All.OfType<SharedParameterElement>().FirstOrDefault(s => s.Definition.GUID == guid);

        public InternalDefinition GetDefinition() =>
            _internal ??= new InternalDefinition(Definition.Name, Definition.Storage, Definition.Spec, Bip.Invalid, Id);
    }

    public partial class Binding
    {
        internal Binding() { }
    }

    /// <summary>Binds a definition to categories: to their instances, or (a type binding) to their types.</summary>
    public partial class ElementBinding : Binding
    {
        internal ElementBinding(CategorySet categories, bool types) { Categories = categories; OnTypes = types; }

        public CategorySet Categories { get; }
        internal bool OnTypes { get; }
    }

    public partial class BindingMap
    {
        private readonly Document _doc;
        internal readonly List<(Definition Key, ElementBinding Binding)> Entries = new();

        internal BindingMap(Document doc) { _doc = doc; }

        public DefinitionBindingMapIterator ForwardIterator() =>
            new(Entries.Select(e => (e.Key, (object)e.Binding)).ToList());

        /// <summary>Binds a shared definition (making its SharedParameterElement), or re-binds it to new categories.</summary>
        internal void Bind(ExternalDefinition definition, ElementBinding binding)
        {
            var at = Entries.FindIndex(e => e.Key is ExternalDefinition d && d.GUID == definition.GUID);
            var old = at >= 0 ? Entries[at] : default;
            _doc.Changing(() => { if (at >= 0) Entries[at] = old; else Entries.RemoveAt(Entries.Count - 1); });
            if (at >= 0) Entries[at] = (definition, binding);
            else Entries.Add((definition, binding));
            if (SharedParameterElement.Lookup(_doc, definition.GUID) == null)
                _doc.Add(new SharedParameterElement(_doc, definition));
        }

        /// <summary>The shared definitions an element takes: those bound to its category, on instances or on types as it is one.</summary>
        internal IEnumerable<ExternalDefinition> For(Element e)
        {
            if (e.Category == null) yield break;
            foreach (var (key, binding) in Entries)
                if (key is ExternalDefinition d && binding.OnTypes == e is ElementType && binding.Categories.Contains(e.Category))
                    yield return d;
        }
    }

    public partial class DefinitionBindingMapIterator
    {
        private readonly List<(Definition Key, object Value)> _entries;
        private int _at = -1;

        internal DefinitionBindingMapIterator(List<(Definition, object)> entries) { _entries = entries; }

        public bool MoveNext() => ++_at < _entries.Count;

        public Definition Key => _at >= 0 && _at < _entries.Count ? _entries[_at].Key : null;
        public object Current => _at >= 0 && _at < _entries.Count ? _entries[_at].Value : null;
    }
}
