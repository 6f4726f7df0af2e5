// Stands in for Revit's API (RevitAPI.dll): extensible storage — schemas registered for the session by GUID, and
// entities kept on elements field by field.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>
    /// Revit's AccessLevel also has Vendor and Application, but this stub has only Public.
    /// </summary>
    public enum AccessLevel { Public = 1 }

    public partial class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registered = new();

        internal Schema(Guid guid, string name, Dictionary<string, Type> fields) { Guid = guid; Name = name; Fields = fields; }

        internal Guid Guid { get; }
        internal string Name { get; }
        internal Dictionary<string, Type> Fields { get; }

        public static Schema Lookup(Guid guid)
        {
            lock (Registered) return Registered.TryGetValue(guid, out var schema) ? schema : null;
        }

        /// <summary>Registers a schema. The same schema finished twice (two documents racing to it) is the one already there.</summary>
        internal static Schema Register(Schema schema)
        {
            lock (Registered)
            {
                if (Registered.TryGetValue(schema.Guid, out var there))
                {
                    if (there.Name == schema.Name && there.Fields.Count == schema.Fields.Count &&
                        there.Fields.All(f => schema.Fields.TryGetValue(f.Key, out var t) && t == f.Value))
                        return there;
                    throw new Exceptions.ArgumentException($"A different schema with the GUID {schema.Guid} already exists.");
                }
                Registered[schema.Guid] = schema;
                return schema;
            }
        }
    }

    public partial class FieldBuilder
    {
        internal FieldBuilder(string name, Type type) { Name = name; Type = type; }

        internal string Name { get; }
        internal Type Type { get; }
    }

    public partial class SchemaBuilder
    {
        /// <summary>
        /// Revit also takes Entity as a simple field type for sub-entities, but this stub rejects
        /// it.
        /// </summary>
        private static readonly Type[] Simple =
            { typeof(string), typeof(int), typeof(short), typeof(byte), typeof(bool), typeof(double), typeof(float), typeof(Guid), typeof(ElementId), typeof(XYZ), typeof(UV) };

        private readonly Guid _guid;
        private readonly Dictionary<string, Type> _fields = new();
        private string _name;

        public SchemaBuilder(Guid guid) { _guid = guid; }

        public SchemaBuilder SetSchemaName(string name)
        {
            if (string.IsNullOrEmpty(name) || !char.IsLetter(name[0]) || !name.All(c => char.IsLetterOrDigit(c) || c == '_'))
                throw new Exceptions.ArgumentException($"«{name}» is not a valid schema name.");
            _name = name;
            return this;
        }

        /// <summary>
        /// These four setters ignore their argument and record nothing, whereas Revit's Schema
        /// keeps the documentation, vendor id and access levels and reports them back.
        /// </summary>
        public SchemaBuilder SetDocumentation(string documentation) => this;
        public SchemaBuilder SetVendorId(string vendorId) => this;
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) => this;

        public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
        {
            if (string.IsNullOrEmpty(fieldName) || !char.IsLetter(fieldName[0]) || !fieldName.All(c => char.IsLetterOrDigit(c) || c == '_'))
                throw new Exceptions.ArgumentException($"«{fieldName}» is not a valid field name.");
            if (!Simple.Contains(fieldType)) throw new Exceptions.ArgumentException($"{fieldType} is not a type a simple field holds.");
            if (_fields.ContainsKey(fieldName)) throw new Exceptions.ArgumentException($"The schema already has a field «{fieldName}».");
            _fields[fieldName] = fieldType;
            return new FieldBuilder(fieldName, fieldType);
        }

        public Schema Finish()
        {
            if (_name == null) throw new Exceptions.InvalidOperationException("The schema has no name.");
            return Schema.Register(new Schema(_guid, _name, new Dictionary<string, Type>(_fields)));
        }
    }

    public partial class Entity
    {
        private readonly Dictionary<string, object> _values = new();

        /// <summary>An entity of no schema: what GetEntity gives where an element has none.</summary>
        internal Entity() { }

        public Entity(Schema schema) { Schema = schema ?? throw new Exceptions.ArgumentException("The schema is null."); }

        internal Schema Schema { get; }

        public bool IsValid() => Schema != null;

        public T Get<T>(string fieldName)
        {
            Field<T>(fieldName);
            if (_values.TryGetValue(fieldName, out var value)) return (T)value;
            return typeof(T) == typeof(string) ? (T)(object)"" : default;
        }

        public void Set<T>(string fieldName, T value)
        {
            Field<T>(fieldName);
            _values[fieldName] = value;
        }

        private void Field<T>(string fieldName)
        {
            if (Schema == null) throw new Exceptions.InvalidOperationException("The entity is not valid.");
            if (!Schema.Fields.TryGetValue(fieldName ?? "", out var type)) throw new Exceptions.ArgumentException($"The schema has no field «{fieldName}».");
            if (type != typeof(T)) throw new Exceptions.ArgumentException($"The field «{fieldName}» holds {type.Name}, not {typeof(T).Name}.");
        }

        internal Entity Copy()
        {
            var copy = Schema == null ? new Entity() : new Entity(Schema);
            foreach (var kv in _values) copy._values[kv.Key] = kv.Value;
            return copy;
        }
    }

    public partial class ExtensibleStorageFilter : ElementFilter
    {
        private readonly Guid _guid;

        public ExtensibleStorageFilter(Guid schemaGuid) { _guid = schemaGuid; }

        internal override bool Passes(Element e) => e._entities.ContainsKey(_guid);
    }
}
