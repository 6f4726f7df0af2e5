using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace VelneNex
{
    /// <summary>
    /// ETABS's design, as columns for the engineer to read in the cells they know: a design that is not there
    /// diagnoses wrong, and one that is there in the wrong units reinforces wrong.
    /// <para>
    /// They may be in the project: a model can only be read wherever the file itself is, and an engineer who never
    /// saw the design shared with them does not know it may be worth deciding.
    /// </para>
    /// </summary>
    internal static class StructureParams
    {
        /// <summary>The schema that holds each element's link back to ETABS.</summary>
        static readonly Guid SchemaId = new Guid("0b7a4f2e-3c19-4d5a-8e61-5f2c9d8a7e01");

        public sealed class Def
        {
            public string Name = "";
            /// <summary>
            /// The identity Revit matches by; Name can change without losing the values already
            /// set.
            /// </summary>
            public Guid Guid;
            public ForgeTypeId? Spec;
            /// <summary>
            /// Null means the Def is bound to Members.
            /// </summary>
            public BuiltInCategory[]? Cats;
            /// <summary>True for what the design produced: it overwrites on every run. The rest are placed once.</summary>
            public bool Design;
            public string Tip = "";
        }

        public const string Group = "Torbelio - ETABS";

        /// <summary>Placed once, with the element: the link the next run matches it back by.</summary>
        public static readonly Def
            Key = new Def { Name = "ETABS Key", Guid = new Guid("5d3f4e1a-7b2c-4c8e-9a61-0e2b7d9c4a10"), Spec = SpecTypeId.String.Text, Tip = "label@story of the ETABS object this was made from" },
            Label = new Def { Name = "ETABS Label", Guid = new Guid("5d3f4e1a-7b2c-4c8e-9a61-0e2b7d9c4a11"), Spec = SpecTypeId.String.Text, Tip = "the ETABS label (C3, B12)" },
            Story = new Def { Name = "ETABS Story", Guid = new Guid("5d3f4e1a-7b2c-4c8e-9a61-0e2b7d9c4a12"), Spec = SpecTypeId.String.Text, Tip = "the ETABS story" },
            Section = new Def { Name = "ETABS Section", Guid = new Guid("5d3f4e1a-7b2c-4c8e-9a61-0e2b7d9c4a13"), Spec = SpecTypeId.String.Text, Tip = "the ETABS section or slab/wall property" };
        public static readonly Def
            TopI = new Def { Name = "Design As Top I", Guid = new Guid("5d3f4e1a-7b2c-4c8e-9a61-0e2b7d9c4a20"), Spec = SpecTypeId.ReinforcementArea, Design = true, Tip = "ETABS: top steel needed at the I end" },
            TopM = new Def { Name = "Design As Top Mid", Guid = new Guid("5d3f4e1a-7b2c-4c8e-9a61-0e2b7d9c4a21"), Spec = SpecTypeId.ReinforcementArea, Design = true, Tip = "ETABS: top steel needed in the middle" },
            TopJ = new Def { Name = "Design As Top J", Guid = new Guid("5d3f4e1a-7b2c-4c8e-9a61-0e2b7d9c4a22"), Spec = SpecTypeId.ReinforcementArea, Design = true, Tip = "ETABS: top steel needed at the J end" },
            BotI = new Def { Name = "Design As Bottom I", Guid = new Guid("5d3f4e1a-7b2c-4c8e-9a61-0e2b7d9c4a23"), Spec = SpecTypeId.ReinforcementArea, Design = true, Tip = "ETABS: bottom steel needed at the I end" },
            BotM = new Def { Name = "Design As Bottom Mid", Guid = new Guid("5d3f4e1a-7b2c-4c8e-9a61-0e2b7d9c4a24"), Spec = SpecTypeId.ReinforcementArea, Design = true, Tip = "ETABS: bottom steel needed in the middle" },
            BotJ = new Def { Name = "Design As Bottom J", Guid = new Guid("5d3f4e1a-7b2c-4c8e-9a61-0e2b7d9c4a25"), Spec = SpecTypeId.ReinforcementArea, Design = true, Tip = "ETABS: bottom steel needed at the J end" },
            ShearI = new Def { Name = "Design Av/s I", Guid = new Guid("5d3f4e1a-7b2c-4c8e-9a61-0e2b7d9c4a26"), Spec = SpecTypeId.ReinforcementAreaPerUnitLength, Design = true, Tip = "ETABS: shear steel per length at the I end" },
            ShearM = new Def { Name = "Design Av/s Mid", Guid = new Guid("5d3f4e1a-7b2c-4c8e-9a61-0e2b7d9c4a27"), Spec = SpecTypeId.ReinforcementAreaPerUnitLength, Design = true, Tip = "ETABS: shear steel per length in the middle" },
            ShearJ = new Def { Name = "Design Av/s J", Guid = new Guid("5d3f4e1a-7b2c-4c8e-9a61-0e2b7d9c4a28"), Spec = SpecTypeId.ReinforcementAreaPerUnitLength, Design = true, Tip = "ETABS: shear steel per length at the J end" },
            ColumnAs = new Def { Name = "Design As", Guid = new Guid("5d3f4e1a-7b2c-4c8e-9a61-0e2b7d9c4a29"), Spec = SpecTypeId.ReinforcementArea, Design = true, Tip = "ETABS: a column's longitudinal steel — needed (design) or had (check)" },
            Ratio = new Def { Name = "Design Ratio", Guid = new Guid("5d3f4e1a-7b2c-4c8e-9a61-0e2b7d9c4a2a"), Spec = SpecTypeId.Number, Design = true, Tip = "ETABS: a column's largest P-M-M ratio" },
            Summary = new Def { Name = "Design Summary", Guid = new Guid("5d3f4e1a-7b2c-4c8e-9a61-0e2b7d9c4a2b"), Spec = SpecTypeId.String.Text, Design = true, Tip = "ETABS's design of this member in one line" },
            Status = new Def { Name = "Design Status", Guid = new Guid("5d3f4e1a-7b2c-4c8e-9a61-0e2b7d9c4a2c"), Spec = SpecTypeId.String.Text, Design = true, Tip = "ETABS's warnings and errors for this member, or OK" };

        /// <summary>On each reinforcing bar: what the drawings write as a legend, and reinforcing remakes them.</summary>
        public static readonly Def
            BarLabel = new Def { Name = "Bar Label", Guid = new Guid("5d3f4e1a-7b2c-4c8e-9a61-0e2b7d9c4a30"), Spec = SpecTypeId.String.Text, Tip = "the bar group as the drawings write it: 5Ø22 L=4350", Cats = new[] { BuiltInCategory.OST_Rebar, BuiltInCategory.OST_AreaRein } },
            BarMember = new Def { Name = "Bar Member", Guid = new Guid("5d3f4e1a-7b2c-4c8e-9a61-0e2b7d9c4a31"), Spec = SpecTypeId.String.Text, Tip = "the beam line, column type or slab mesh the bar is in: B-1, C-2, S1", Cats = new[] { BuiltInCategory.OST_Rebar, BuiltInCategory.OST_AreaRein } },
            BarPosition = new Def { Name = "Bar Position", Guid = new Guid("5d3f4e1a-7b2c-4c8e-9a61-0e2b7d9c4a32"), Spec = SpecTypeId.String.Text, Tip = "the bar's position in the bar schedule: 12, S1", Cats = new[] { BuiltInCategory.OST_Rebar, BuiltInCategory.OST_AreaRein } };

        /// <summary>On beams and on columns, for the tables (not bound to the rebar categories, where only some take it).</summary>
        public static readonly Def
            MemberMark = new Def { Name = "Member Mark", Guid = new Guid("5d3f4e1a-7b2c-4c8e-9a61-0e2b7d9c4a14"), Spec = SpecTypeId.String.Text, Tip = "the beam line or column type: B-1, C-2" },
            MemberSize = new Def { Name = "Member Size", Guid = new Guid("5d3f4e1a-7b2c-4c8e-9a61-0e2b7d9c4a15"), Spec = SpecTypeId.String.Text, Tip = "the section as the drawings write it, b x h in mm: 650x500" };

        /// <summary>
        /// Ensure binds only what is listed here; a Def left out is never created.
        /// </summary>
        public static readonly Def[] All =
        {
            Key, Label, Story, Section, MemberMark, MemberSize,
            TopI, TopM, TopJ, BotI, BotM, BotJ, ShearI, ShearM, ShearJ, ColumnAs, Ratio, Summary, Status,
            BarLabel, BarMember, BarPosition,
        };

        public static string FilePath => Path.Combine(Settings.Folder, "Torbelio-Structure-Parameters.txt");

        // ---- project parameters ------------------------------------------------------------------------------------

        /// <summary>
        /// Whether the parameter is bound in the project, and on each of its categories that take bound parameters.
        /// Found by GUID, so an older Torbelio's parameter serves rather than a copy of it.
        /// </summary>
        static bool Bound(Document doc, Def d)
        {
            DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
            while (it.MoveNext())
            {
                // && binds before ||, so this is two separate tests. A definition from a
                // shared-parameter file matches by its GUID. One already held in the project
                // matches through the SharedParameterElement with the same GUID.
                bool same = it.Key is ExternalDefinition ed && ed.GUID == d.Guid
                    || it.Key is InternalDefinition id
                       && (SharedParameterElement.Lookup(doc, d.Guid)?.GetDefinition() as InternalDefinition)?.Id == id.Id;
                if (!same) continue;
                // A Def with no categories of its own is bound as soon as any binding exists;
                // Members is not checked here. A binding that is not an ElementBinding also counts
                // as bound.
                if (d.Cats == null || it.Current is not ElementBinding binding) return true;
                return d.Cats.All(c =>
                {
                    Category? cat = Category.GetCategory(doc, c);
                    // A category the document lacks, or one that takes no bound parameters, never
                    // makes the Def count as missing.
                    return cat == null || !cat.AllowsBoundParameters || binding.Categories.Contains(cat);
                });
            }
            return false;
        }

        /// <summary>What ETABS makes, and what a Def without its own categories is bound to.</summary>
        static readonly BuiltInCategory[] Members =
        {
            BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Walls,
        };

        /// <summary>
        /// Binds every parameter of All that the project does not hold yet, through Torbelio's own shared-parameter
        /// file; the engineer's own file is set back as Revit had it. Runs inside a transaction.
        /// </summary>
        public static void Ensure(Document doc)
        {
            // This is worked out before anything is changed, so a project that holds everything
            // leaves the engineer's shared-parameter file alone.
            var missing = All.Where(d => !Bound(doc, d)).ToList();
            if (missing.Count == 0) return;

            var app = doc.Application;
            string before = app.SharedParametersFilename;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                if (!File.Exists(FilePath)) File.WriteAllText(FilePath, "");   // Revit opens a file that is there, and writes its head itself
                app.SharedParametersFilename = FilePath;
                // Revit returns null rather than throwing when it cannot read the file.
                DefinitionFile file = app.OpenSharedParameterFile()
                    ?? throw new InvalidOperationException("Revit could not open the shared-parameter file " + FilePath + ".");
                // The group is found by its name, so renaming Group starts a new group in the
                // file.
                DefinitionGroup group = file.Groups.get_Item(Group) ?? file.Groups.Create(Group);

                foreach (var d in missing)
                {
                    // by GUID: the file may hold it from an earlier project, perhaps renamed
                    Definition def = group.Definitions.OfType<ExternalDefinition>().FirstOrDefault(x => x.GUID == d.Guid)
                        ?? group.Definitions.Create(new ExternalDefinitionCreationOptions(d.Name, d.Spec!) { GUID = d.Guid, Description = d.Tip });

                    CategorySet cats = app.Create.NewCategorySet();
                    foreach (var c in d.Cats ?? Members)
                    {
                        Category? cat = Category.GetCategory(doc, c);
                        // Categories that take no bound parameters are left out instead of failing
                        // the binding.
                        if (cat != null && cat.AllowsBoundParameters) cats.Insert(cat);
                    }
                    var binding = app.Create.NewInstanceBinding(cats);
                    // Insert returns false when the definition is already bound, for example when
                    // a bar category was missing. ReInsert then replaces that binding with this
                    // category set.
                    if (!doc.ParameterBindings.Insert(def, binding, GroupTypeId.Data))
                        doc.ParameterBindings.ReInsert(def, binding, GroupTypeId.Data);
                }
            }
            finally
            {
                // This runs even when opening the file or binding throws, so the engineer's own
                // file is always set back.
                app.SharedParametersFilename = before;
            }
        }

        public static void Set(Element e, Def d, string value)
        {
            Parameter p = e.get_Parameter(d.Guid);
            // A missing or read-only parameter is skipped silently, and null is written as an
            // empty string.
            if (p != null && !p.IsReadOnly) p.Set(value ?? "");
        }

        /// <summary>
        /// Steel values arrive in square metres and go in as Revit's internal square feet, at
        /// 0.09290304 m² per ft²: 0.0005 m² is stored as about 0.00538 ft². Per-length steel is
        /// divided by Geo.Foot in the same way. Any other spec, such as Ratio's Number, is written
        /// unchanged.
        /// </summary>
        public static void Set(Element e, Def d, double value)
        {
            Parameter? p = e.get_Parameter(d.Guid);
            if (p == null || p.IsReadOnly) return;

            // What the spec counts is the internal units', not the project display's: steel is square feet.
            if (Geo.Is(d.Spec, SpecTypeId.ReinforcementArea)) p.Set(value / 0.09290304);
            else if (Geo.Is(d.Spec, SpecTypeId.ReinforcementAreaPerUnitLength)) p.Set(value / Geo.Foot);
            else p.Set(value);
        }

        /// <summary>
        /// Returns null when the element lacks the parameter.
        /// </summary>
        public static string? Get(Element e, Def d)
            => e.get_Parameter(d.Guid)?.AsString();

        /// <summary>The link a member is matched back by: one schema, whatever the element.</summary>
        internal sealed class Link
        {
            public string? Key, Source, Hash, Kind;
        }

        /// <summary>A schema for what is not worth a shared parameter: the next run matches by fingerprint.</summary>
        private static Schema LinkSchema()
        {
            // A schema GUID can be registered only once per session, so one is built only when
            // Lookup finds none.
            Schema? s = Schema.Lookup(SchemaId);
            if (s != null) return s;
            var b = new SchemaBuilder(SchemaId);
            b.SetSchemaName("TorbelioEtabsLink");
            b.SetVendorId("TORBELIO");
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public);
            b.SetDocumentation("Which ETABS object an element was made from, and a fingerprint of what was built.");
            // These field names must match the strings used in Write and Read.
            b.AddSimpleField("Key", typeof(string));
            b.AddSimpleField("Source", typeof(string));
            b.AddSimpleField("Hash", typeof(string));
            b.AddSimpleField("Kind", typeof(string));
            return b.Finish();
        }

        public static void Write(Element e, Link link)
        {
            Entity en = new Entity(LinkSchema());
            // Null is stored as "", so Read gives "" back, never null. An empty Key is then
            // skipped by Linked.
            en.Set("Key", link.Key ?? "");
            en.Set("Source", link.Source ?? "");
            en.Set("Hash", link.Hash ?? "");
            en.Set("Kind", link.Kind ?? "");
            // This replaces any entity of this schema the element already had. Like every document
            // change, it needs an open transaction.
            e.SetEntity(en);
        }

        public static Link? Read(Element e)
        {
            Schema? s = Schema.Lookup(SchemaId);
            // Reading never creates the schema: before any Write there is nothing to read.
            if (s == null) return null;
            Entity entity = e.GetEntity(s);
            // An element with no entity of this schema returns an invalid one.
            if (entity == null || !entity.IsValid()) return null;
            return new Link
            {
                Key = entity.Get<string>("Key"), Source = entity.Get<string>("Source"),
                Hash = entity.Get<string>("Hash"), Kind = entity.Get<string>("Kind"),
            };
        }

        public static Dictionary<string, Element> Linked(Document doc)
        {
            var map = new Dictionary<string, Element>(StringComparer.Ordinal);
            // Without the schema there is nothing to filter on.
            if (Schema.Lookup(SchemaId) == null) return map;
            foreach (Element e in new FilteredElementCollector(doc)
                .WherePasses(new ExtensibleStorageFilter(SchemaId))
                .WhereElementIsNotElementType())
            {
                Link? link = Read(e);
                // The map key is Kind, a bar, then Key, with Key written as label@story. Two
                // elements with the same key leave the later one in the map.
                if (link != null && !string.IsNullOrEmpty(link.Key)) map[link.Kind + "|" + link.Key] = e;
            }
            return map;
        }
    }
}
