// Stands in for Revit's API (RevitAPI.dll): elements, their ids, types, locations and parameters, and the plain
// elements (phases, materials, data storage). Every change goes through the document's undo log.
namespace Autodesk.Revit.DB
{
    public partial class ElementId : IEquatable<ElementId>
    {
        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInCategory id) { Value = (long)id; }

        public long Value { get; }

        public static ElementId InvalidElementId { get; } = new(-1);

        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => obj is ElementId other && other.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    /// <summary>
    /// This stub has only three members here, while Revit's ElementTypeGroup lists many more kinds
    /// of type, so code that names any other group will not compile against it.
    /// </summary>
    public enum ElementTypeGroup { WallType = 0, FloorType = 1, CeilingType = 3 }

    /// <summary>The names Revit takes: not empty, none of its reserved characters.</summary>
    internal static partial class Naming
    {
        private const string Reserved = "\\:{}[]|;<>?`~";

        internal static void Check(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new Exceptions.ArgumentException("The name is empty.");
            if (name.IndexOfAny(Reserved.ToCharArray()) >= 0 || name.Any(char.IsControl))
                throw new Exceptions.ArgumentException("Name cannot contain any of the following characters: \\ : { } [ ] | ; < > ? ` ~ or any of the non-printable characters.");
        }

        internal static bool Fine(object name) =>
            name is string s && !string.IsNullOrWhiteSpace(s) && s.IndexOfAny(Reserved.ToCharArray()) < 0 && !s.Any(char.IsControl);

        internal static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    public partial class Element
    {
        internal Document Doc;
        internal ElementId _id = ElementId.InvalidElementId;
        internal string _name = "";
        internal Category _category;
        internal ElementId _typeId = ElementId.InvalidElementId;
        internal Location _location;
        /// <summary>The view a view-specific element belongs to.</summary>
        internal ElementId _owner = ElementId.InvalidElementId;
        internal bool _pinned;
        internal List<Slot> _slots = new();
        internal Dictionary<Guid, Slot> _shared = new();
        internal Dictionary<Guid, ExtensibleStorage.Entity> _entities = new();

        internal Element(Document doc) { Doc = doc; }

        public ElementId Id => _id;
        public string Name { get => NameOf(); set => Rename(value); }
        public Category Category => _category;
        public Document Document => Doc;
        public Location Location => _location;
        /// <summary>
        /// GroupId is fixed at InvalidElementId in this stub, so no element ever reports a group,
        /// whereas Revit gives the id of the group that holds a grouped element.
        /// </summary>
        public ElementId GroupId => ElementId.InvalidElementId;
        public ElementId LevelId => LevelOf();
        public bool Pinned { get => _pinned; set => Change(_pinned, v => _pinned = v, value); }
        public bool ViewSpecific => _owner != ElementId.InvalidElementId;
        public bool IsValidObject => Doc.Has(this);

        public ParameterSet Parameters => new(AllSlots().Select(s => new Parameter(this, s)).ToList());

        public ElementId GetTypeId() => _typeId;

        public ICollection<ElementId> GetValidTypes()
        {
            if (Doc.GetElement(_typeId) is not ElementType current) return new List<ElementId>();
            return Doc.All.OfType<ElementType>()
                .Where(t => t.GetType() == current.GetType() && t.Category?.Id == current.Category?.Id && current.Swaps(t))
                .Select(t => t.Id).ToList();
        }

        public ElementId ChangeTypeId(ElementId typeId)
        {
            if (typeId == _typeId) return Id;
            if (!GetValidTypes().Contains(typeId)) throw new Exceptions.ArgumentException($"Element {typeId} is not a type this element can take.");
            Change(_typeId, v => _typeId = v, typeId);
            return Id;
        }

        public static IDictionary<ElementId, ElementId> ChangeTypeId(Document document, ICollection<ElementId> elementIds, ElementId typeId)
        {
            var changed = new Dictionary<ElementId, ElementId>();
            foreach (var id in elementIds)
            {
                var e = document.GetElement(id) ?? throw new Exceptions.ArgumentException($"The element {id} is not in this document.");
                changed[id] = e.ChangeTypeId(typeId);
            }
            return changed;
        }

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            var slot = SlotOf(parameterId);
            return slot == null ? null : new Parameter(this, slot);
        }

        public Parameter get_Parameter(Guid guid)
        {
            var definition = Doc.ParameterBindings.For(this).FirstOrDefault(d => d.GUID == guid);
            return definition == null ? null : new Parameter(this, SharedSlot(definition));
        }

        public Parameter LookupParameter(string name)
        {
            var slot = AllSlots().FirstOrDefault(s => s.Def.Name == name);
            return slot == null ? null : new Parameter(this, slot);
        }

        public BoundingBoxXYZ get_BoundingBox(View view) => Box(view);

        /// <summary>
        /// A null schema gives a new empty entity here, where Revit throws ArgumentNullException
        /// for the null argument.
        /// </summary>
        public ExtensibleStorage.Entity GetEntity(ExtensibleStorage.Schema schema) =>
            schema != null && _entities.TryGetValue(schema.Guid, out var stored) ? stored.Copy() : new ExtensibleStorage.Entity();

        public void SetEntity(ExtensibleStorage.Entity entity)
        {
            if (entity == null || !entity.IsValid()) throw new Exceptions.ArgumentException("The entity is not valid.");
            var guid = entity.Schema.Guid;
            var had = _entities.TryGetValue(guid, out var old);
            Doc.Changing(() => { if (had) _entities[guid] = old; else _entities.Remove(guid); });
            _entities[guid] = entity.Copy();
        }

        /// <summary>
        /// A null schema makes this return false here, where Revit throws ArgumentNullException for
        /// the null argument.
        /// </summary>
        public bool DeleteEntity(ExtensibleStorage.Schema schema)
        {
            if (schema == null || !_entities.TryGetValue(schema.Guid, out var old)) return false;
            Doc.Changing(() => _entities[schema.Guid] = old);
            _entities.Remove(schema.Guid);
            return true;
        }

        public IList<Guid> GetEntitySchemaGuids() => _entities.Keys.ToList();

        // ---- what kinds of element make of it ---------------------------------------------------------------------

        /// <summary>An instance is called by its type; elements with names of their own override.</summary>
        internal virtual string NameOf() => !string.IsNullOrEmpty(_name) ? _name : Doc.GetElement(_typeId)?.Name ?? "";

        internal virtual bool Nameable => false;

        internal virtual bool NameTaken(string name) => false;

        internal virtual void Rename(string name)
        {
            if (!Nameable) throw new Exceptions.InvalidOperationException("This element's name cannot be set: it is named by its type.");
            Naming.Check(name);
            if (name == _name) return;
            if (NameTaken(name)) throw new Exceptions.ArgumentException($"The name «{name}» is already in use: it must be unique.");
            Change(_name, v => _name = v, name);
        }

        internal virtual ElementId LevelOf() => ElementId.InvalidElementId;

        internal virtual BoundingBoxXYZ Box(View view) => null;

        /// <summary>The elements this one cannot outlive.</summary>
        internal virtual IEnumerable<ElementId> Needs()
        {
            if (_owner != ElementId.InvalidElementId) yield return _owner;
            if (this is not ElementType && _typeId != ElementId.InvalidElementId) yield return _typeId;
            var level = LevelOf();
            if (level != ElementId.InvalidElementId) yield return level;
        }

        /// <summary>Clears what this element points at among elements that were deleted.</summary>
        internal virtual void Forget(HashSet<ElementId> gone)
        {
            foreach (var s in _slots.Concat(_shared.Values).ToList())
                if (s.Storage == StorageType.ElementId && !s.ReadOnly && s.Value is ElementId id && gone.Contains(id))
                    Put(s, ElementId.InvalidElementId);
        }

        /// <summary>Moves, turns or mirrors the element.</summary>
        internal virtual void Apply(Transform transform) => _location?.Apply(transform);

        /// <summary>A copy, not yet in the document.</summary>
        internal Element Copy()
        {
            var c = (Element)MemberwiseClone();
            c._id = ElementId.InvalidElementId;
            c._pinned = false;
            c._slots = _slots.Select(s => s.Copy()).ToList();
            c._shared = _shared.ToDictionary(kv => kv.Key, kv => kv.Value.Copy());
            c._entities = _entities.ToDictionary(kv => kv.Key, kv => kv.Value.Copy());
            c._location = _location?.Copy(c);
            c.Copied();
            return c;
        }

        /// <summary>A copy under a name no sibling has, added to the document.</summary>
        internal T CopyNamed<T>(string name) where T : Element
        {
            Naming.Check(name);
            if (NameTaken(name)) throw new Exceptions.ArgumentException($"The name «{name}» is already in use: it must be unique.");
            var copy = (T)Copy();
            copy._name = name;
            return Doc.Add(copy);
        }

        /// <summary>Makes the copy's own collections its own.</summary>
        internal virtual void Copied() { }

        // ---- changes, each one logged ------------------------------------------------------------------------------

        internal void Change<T>(T old, Action<T> assign, T value)
        {
            Doc.Changing(() => assign(old));
            assign(value);
        }

        internal void Put(Slot slot, object value)
        {
            var old = slot.Value;
            Doc.Changing(() => slot.Value = old);
            slot.Value = value;
            slot.Changed?.Invoke(this, slot, old);
        }

        internal void Put(BuiltInParameter bip, object value) => Put(SlotOf(bip), value);

        // ---- the parameters it carries ---------------------------------------------------------------------------

        internal Slot Add(BuiltInParameter bip, object value = null) => Add(Builtins.Of(bip), value);

        /// <summary>A read-only parameter worked out from the element.</summary>
        internal Slot Derived(BuiltInParameter bip, Func<Element, object> read)
        {
            var slot = Add(bip);
            slot.ReadOnly = true;
            slot.Read = (e, _) => read(e);
            return slot;
        }

        internal Slot Add(Definition definition, object value = null)
        {
            var slot = new Slot { Def = definition, Storage = definition.Storage, Value = value };
            if (definition.Storage == StorageType.ElementId && value == null) slot.Value = ElementId.InvalidElementId;
            _slots.Add(slot);
            return slot;
        }

        internal Slot SlotOf(BuiltInParameter bip) => _slots.FirstOrDefault(s => s.Def is InternalDefinition d && d.BuiltIn == bip);

        internal object ValueOf(BuiltInParameter bip) => SlotOf(bip)?.Current(this);
        internal double Double(BuiltInParameter bip) => ValueOf(bip) is double d ? d : 0;
        internal string Str(BuiltInParameter bip) => ValueOf(bip) as string;
        internal ElementId IdOf(BuiltInParameter bip) => ValueOf(bip) as ElementId ?? ElementId.InvalidElementId;

        /// <summary>Its own parameters, then the shared ones bound to its category.</summary>
        internal IEnumerable<Slot> AllSlots()
        {
            foreach (var s in _slots) yield return s;
            foreach (var d in Doc.ParameterBindings.For(this).ToList()) yield return SharedSlot(d);
        }

        internal Slot SharedSlot(ExternalDefinition definition)
        {
            if (!_shared.TryGetValue(definition.GUID, out var slot))
                _shared[definition.GUID] = slot = new Slot { Def = definition, Storage = definition.Storage };
            return slot;
        }

        /// <summary>Mark and Comments: what every model instance carries.</summary>
        internal void Marks()
        {
            Add(Bip.Mark);
            Add(Bip.Comments);
        }
    }

    public partial class ElementType : Element
    {
        internal string _familyName;

        internal ElementType(Document doc, Category category, string familyName, string name) : base(doc)
        {
            _category = category;
            _familyName = familyName;
            _name = name;
            Add(BuiltInParameter.ALL_MODEL_DESCRIPTION);
            Add(Bip.TypeMark);
        }

        public string FamilyName => FamilyNameOf();

        public ElementType Duplicate(string name) => CopyNamed<ElementType>(name);

        internal virtual string FamilyNameOf() => _familyName ?? "";

        internal override bool Nameable => true;

        internal override bool NameTaken(string name) =>
            Doc.All.OfType<ElementType>().Any(t => t != this && t.Sibling(this) && Naming.Same(t._name, name));

        /// <summary>Types whose names must differ from each other's.</summary>
        internal virtual bool Sibling(ElementType other) =>
            other.GetType() == GetType() && other.Category?.Id == Category?.Id && other.FamilyName == FamilyName;

        /// <summary>Whether an element of this type may take the other type instead (same class and category given).</summary>
        internal virtual bool Swaps(ElementType other) => other.FamilyName == FamilyName;
    }

    public partial class Location
    {
        internal Element Owner;

        internal Location() { }

        public bool Rotate(Line axis, double angle)
        {
            ElementTransformUtils.RotateElement(Owner.Doc, Owner.Id, axis, angle);
            return true;
        }

        internal virtual Location Copy(Element owner) => new() { Owner = owner };

        internal virtual void Apply(Transform transform) { }
    }

    public partial class LocationPoint : Location
    {
        private XYZ _point;
        private double _rotation;

        internal LocationPoint(Element owner, XYZ point, double rotation = 0) { Owner = owner; _point = point; _rotation = rotation; }

        public XYZ Point
        {
            get => _point;
            set => Owner.Change(_point, v => _point = v, value ?? throw new Exceptions.ArgumentException("The point is null."));
        }

        public double Rotation => _rotation;

        internal override Location Copy(Element owner) => new LocationPoint(owner, _point, _rotation);

        internal override void Apply(Transform transform)
        {
            Point = transform.OfPoint(_point);
            var facing = transform.OfVector(new XYZ(Math.Cos(_rotation), Math.Sin(_rotation), 0));
            var turned = Math.Atan2(facing.Y, facing.X);
            if (turned < 0) turned += 2 * Math.PI;
            if (Math.Abs(turned - _rotation) > 1e-12) Owner.Change(_rotation, v => _rotation = v, turned);
        }
    }

    public partial class LocationCurve : Location
    {
        private Curve _curve;

        internal LocationCurve(Element owner, Curve curve) { Owner = owner; _curve = curve; }

        public Curve Curve
        {
            get => _curve;
            set => Owner.Change(_curve, v => _curve = v, value ?? throw new Exceptions.ArgumentException("The curve is null."));
        }

        internal override Location Copy(Element owner) => new LocationCurve(owner, _curve);

        internal override void Apply(Transform transform) => Curve = _curve.Transformed(transform);
    }

    public partial class Phase : Element
    {
        internal Phase(Document doc, string name) : base(doc) { _name = name; }

        internal override bool Nameable => true;
        internal override bool NameTaken(string name) => Doc.All.OfType<Phase>().Any(p => p != this && Naming.Same(p._name, name));
    }

    public partial class Material : Element
    {
        internal string _class = "";

        internal Material(Document doc, string name, string materialClass) : base(doc)
        {
            _name = name;
            _class = materialClass;
            _category = doc.Settings.Categories.Of(Cat.Materials);
            Add(BuiltInParameter.ALL_MODEL_DESCRIPTION);
        }

        public string MaterialClass => _class;

        public static ElementId Create(Document document, string name)
        {
            Naming.Check(name);
            if (document.All.OfType<Material>().Any(m => Naming.Same(m._name, name)))
                throw new Exceptions.ArgumentException($"The name «{name}» is already in use: it must be unique.");
            return document.Add(new Material(document, name, "")).Id;
        }

        public Material Duplicate(string name) => CopyNamed<Material>(name);

        internal override bool Nameable => true;
        internal override bool NameTaken(string name) => Doc.All.OfType<Material>().Any(m => m != this && Naming.Same(m._name, name));
    }

    public partial class DataStorage : Element
    {
        internal DataStorage(Document doc) : base(doc) { }

        public static DataStorage Create(Document document) => document.Add(new DataStorage(document));

        internal override bool Nameable => true;
    }

    public partial class Reference
    {
        public Reference(Element element)
        {
            ElementId = (element ?? throw new Exceptions.ArgumentException("The element is null.")).Id;
        }

        /// <summary>
        /// ElementId is internal in this stub, while Revit's Reference exposes it as a public
        /// property, so code outside the stub cannot read it here.
        /// </summary>
        internal ElementId ElementId { get; }
    }

    public partial class LinkElementId
    {
        public LinkElementId(ElementId hostElementId) { HostElementId = hostElementId; }

        /// <summary>
        /// HostElementId is internal in this stub, while Revit's LinkElementId exposes it as a
        /// public property, so code outside the stub cannot read it here.
        /// </summary>
        internal ElementId HostElementId { get; }
    }
}
