// Stands in for Revit's API (RevitAPI.dll): the shared-parameter file — a real text file in Revit's own layout, read
// when opened and written on every new group and parameter — and binding its definitions into a project.
using System.Globalization;
using System.IO;
using System.Text;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        private Creation.Application _create;

        /// <summary>The shared-parameter file Revit is set to; blank when none.</summary>
        public string SharedParametersFilename { get; set; } = "";

        public Creation.Application Create => _create ??= new Creation.Application();

        /// <summary>The file named by SharedParametersFilename, read; null when none is set or it is not there.</summary>
        public DB.DefinitionFile OpenSharedParameterFile()
        {
            if (string.IsNullOrWhiteSpace(SharedParametersFilename) || !File.Exists(SharedParametersFilename)) return null;
            return DB.DefinitionFile.Read(SharedParametersFilename);
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    /// <summary>Makes the application-level objects: category sets and bindings.</summary>
    public partial class Application
    {
        internal Application() { }

        public CategorySet NewCategorySet() => new();
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new(categorySet);
    }
}

namespace Autodesk.Revit.DB
{
    public static partial class GroupTypeId
    {
        public static ForgeTypeId Data { get; } = new("autodesk.parameter.group:data-1.0.0");
    }

    public partial class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categorySet) : base(categorySet ?? new CategorySet(), false) { }
    }

    public partial class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; Type = dataType; }

        internal string Name { get; }
        internal ForgeTypeId Type { get; }
        public Guid GUID { get; set; } = Guid.Empty;
        public string Description { get; set; } = "";
    }

    public partial class BindingMap
    {
        /// <summary>Binds a shared definition; false when it is bound already.</summary>
        public bool Insert(Definition key, Binding item, ForgeTypeId groupId)
        {
            var (definition, binding) = Checked(key, item);
            if (Entries.Any(e => e.Key is ExternalDefinition d && d.GUID == definition.GUID)) return false;
            Bind(definition, binding);
            return true;
        }

        /// <summary>Binds a shared definition, in place of its binding when it has one.</summary>
        public bool ReInsert(Definition key, Binding item, ForgeTypeId groupId)
        {
            var (definition, binding) = Checked(key, item);
            Bind(definition, binding);
            return true;
        }

        private static (ExternalDefinition, ElementBinding) Checked(Definition key, Binding item) =>
            key is ExternalDefinition d && item is ElementBinding b ? (d, b)
            : throw new Exceptions.ArgumentException("Only a shared parameter's definition is bound here, to an instance or type binding.");
    }

    /// <summary>A shared-parameter file: its groups, each of its definitions.</summary>
    public partial class DefinitionFile
    {
        private DefinitionFile(string filename) { Filename = filename; Groups = new DefinitionGroups(this); }

        public string Filename { get; }
        public DefinitionGroups Groups { get; }

        private readonly Dictionary<Guid, string> _descriptions = new();

        internal static DefinitionFile Read(string filename)
        {
            var file = new DefinitionFile(filename);
            var groups = new Dictionary<string, DefinitionGroup>();
            foreach (var raw in File.ReadAllLines(filename))
            {
                var cells = raw.Split('\t');
                if (cells[0] == "GROUP" && cells.Length >= 3)
                    groups[cells[1]] = file.Groups.Add(cells[2]);
                else if (cells[0] == "PARAM" && cells.Length >= 6)
                {
                    if (!Guid.TryParse(cells[1], out var guid) || !groups.TryGetValue(cells[5], out var group))
                        throw new Exceptions.InvalidOperationException($"«{filename}» is not a shared-parameter file Revit can read: «{raw}».");
                    group.Definitions.Add(new ExternalDefinition(cells[2], guid, Spec(cells[3])));
                    file._descriptions[guid] = cells.Length > 7 ? cells[7] : "";
                }
            }
            return file;
        }

        private static ForgeTypeId Spec(string type) => type switch
        {
            "TEXT" => SpecTypeId.String.Text,
            "NUMBER" => SpecTypeId.Number,
            "LENGTH" => SpecTypeId.Length,
            "AREA" => SpecTypeId.Area,
            "VOLUME" => SpecTypeId.Volume,
            "ANGLE" => SpecTypeId.Angle,
            "YESNO" => SpecTypeId.Boolean.YesNo,
            "INTEGER" => SpecTypeId.Integer,
            _ => new ForgeTypeId(type),
        };

        internal void Describe(Guid guid, string description) => _descriptions[guid] = description ?? "";

        /// <summary>Written whole, in Revit's layout, each time something is added.</summary>
        internal void Write()
        {
            var text = new StringBuilder();
            text.Append("# This is a Revit shared parameter file.\r\n# Do not edit manually.\r\n");
            text.Append("*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n");
            text.Append("*GROUP\tID\tNAME\r\n");
            var groups = Groups.Cast<DefinitionGroup>().ToList();
            for (int i = 0; i < groups.Count; i++) text.Append($"GROUP\t{i + 1}\t{groups[i].Name}\r\n");
            text.Append("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n");
            for (int i = 0; i < groups.Count; i++)
                foreach (ExternalDefinition d in groups[i].Definitions)
                    text.Append(string.Join("\t", "PARAM", d.GUID.ToString("D", CultureInfo.InvariantCulture), d.Name,
                        d.Spec?.ToString() ?? "TEXT", "", (i + 1).ToString(CultureInfo.InvariantCulture), "1",
                        _descriptions.TryGetValue(d.GUID, out var why) ? why : "", "1", "0") + "\r\n");
            File.WriteAllText(Filename, text.ToString());
        }

        internal bool Holds(Guid guid) => Groups.Cast<DefinitionGroup>().Any(g => g.Definitions.Cast<ExternalDefinition>().Any(d => d.GUID == guid));
    }

    public partial class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly DefinitionFile _file;
        private readonly List<DefinitionGroup> _groups = new();

        internal DefinitionGroups(DefinitionFile file) { _file = file; }

        public DefinitionGroup get_Item(string name) => _groups.FirstOrDefault(g => g.Name == name);

        public DefinitionGroup Create(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || get_Item(name) != null)
                throw new Exceptions.ArgumentException($"The shared-parameter file has a group «{name}» already, or the name is blank.");
            var group = Add(name);
            _file.Write();
            return group;
        }

        internal DefinitionGroup Add(string name)
        {
            var group = new DefinitionGroup(_file, name);
            _groups.Add(group);
            return group;
        }

        public IEnumerator<DefinitionGroup> GetEnumerator() => _groups.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile file, string name) { Name = name; Definitions = new Definitions(file); }

        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public partial class Definitions : IEnumerable<Definition>
    {
        private readonly DefinitionFile _file;
        private readonly List<Definition> _definitions = new();

        internal Definitions(DefinitionFile file) { _file = file; }

        public Definition get_Item(string name) => _definitions.FirstOrDefault(d => d.Name == name);

        /// <summary>A new shared parameter in the file: a GUID of its own unless one is given, unique in the file.</summary>
        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (options == null || string.IsNullOrWhiteSpace(options.Name) || options.Type == null)
                throw new Exceptions.ArgumentException("A shared parameter needs a name and a data type.");
            if (get_Item(options.Name) != null)
                throw new Exceptions.ArgumentException($"The group has a parameter «{options.Name}» already.");
            var guid = options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID;
            if (_file.Holds(guid))
                throw new Exceptions.ArgumentException($"The shared-parameter file has a parameter with the GUID {guid} already.");
            var definition = new ExternalDefinition(options.Name, guid, options.Type);
            Add(definition);
            _file.Describe(guid, options.Description);
            _file.Write();
            return definition;
        }

        internal void Add(Definition definition) => _definitions.Add(definition);

        public IEnumerator<Definition> GetEnumerator() => _definitions.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
