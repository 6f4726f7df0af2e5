// Stands in for Revit's API (RevitAPI.dll): documents saved to and opened from files, family documents and loading their
// family, copying elements between documents, dimensions, view templates, crop boxes, and the types drawings take.
using System.IO;
using System.Text;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Exceptions
{
    public partial class FileNotFoundException : ApplicationException
    {
        internal FileNotFoundException(string message) : base(message) { }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>Where Revit's family templates are: the stand-in's are not files, they are made by name.</summary>
        public string FamilyTemplatePath => @"C:\ProgramData\Autodesk\RVT 2025\Family Templates\English";

        /// <summary>A project or template saved by this Revit, opened as a document of its own.</summary>
        public Document OpenDocumentFile(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) throw new Exceptions.ArgumentException("The file name is empty.");
            var full = Path.GetFullPath(fileName);
            if (!File.Exists(full)) throw new Exceptions.FileNotFoundException($"There is no file «{fileName}».");
            if (!DocumentFiles.Saved.TryGetValue(full, out var saved))
                throw new Exceptions.ApplicationException($"«{Path.GetFileName(fileName)}» is not a Revit file that can be opened.");
            var doc = saved.Clone(this, saved.Title);
            doc._path = full;
            Documents.Add(doc);
            return doc;
        }

        /// <summary>A new family document from a family template (.rft): a title block's when the template is one.</summary>
        public Document NewFamilyDocument(string templateFileName)
        {
            if (string.IsNullOrWhiteSpace(templateFileName) || !templateFileName.EndsWith(".rft", StringComparison.OrdinalIgnoreCase))
                throw new Exceptions.ArgumentException($"«{templateFileName}» is not a family template (.rft).");
            var block = templateFileName.IndexOf("Titleblock", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        templateFileName.IndexOf("Title Block", StringComparison.OrdinalIgnoreCase) >= 0;
            var doc = DocumentFiles.NewFamily(this, "Family" + (Documents.Count(d => d.IsFamilyDocument) + 1),
                                              block ? BuiltInCategory.OST_TitleBlocks : BuiltInCategory.OST_GenericModel);
            Documents.Add(doc);
            return doc;
        }
    }
}

namespace Autodesk.Revit.DB
{
    public enum DimensionStyleType { Linear = 0 }

    public partial class SaveAsOptions
    {
        public SaveAsOptions() { }

        public bool OverwriteExistingFile { get; set; }
    }

    /// <summary>The documents saved to files while this Revit runs: a file is opened as the document it was saved from.
    /// Several stand-in Revits in one process (tests side by side) save and open at once.</summary>
    internal static partial class DocumentFiles
    {
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Document> Saved = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>A family document with what a family template gives: its category, a view, line styles and a text type.</summary>
        internal static Document NewFamily(ApplicationServices.Application app, string title, BuiltInCategory category)
        {
            var doc = new Document(app, title) { _family = category };
            using (var t = new Transaction(doc, "New family"))
            {
                t.Start();
                var categories = doc.Settings.Categories;
                var lines = categories.Of(BuiltInCategory.OST_Lines);
                categories.Style(lines);
                categories.NewSubcategory(lines, "Thin Lines").SetLineWeight(1, GraphicsStyleType.Projection);
                var type = doc.Add(new ViewFamilyType(doc, ViewFamily.Drafting, "Drafting View", "Drafting View"));
                doc.Add(new ViewDrafting(doc, type) { _name = category == BuiltInCategory.OST_TitleBlocks ? "Sheet" : "Ref. Level" });
                doc.Add(new TextNoteType(doc, "2.5mm Arial", 2.5 / 304.8));
                t.Commit();
            }
            return doc;
        }
    }

    public partial class Document
    {
        internal string _path;
        /// <summary>The category of the family a family document defines; null for a project.</summary>
        internal BuiltInCategory? _family;

        public Creation.FamilyItemFactory FamilyCreate =>
            IsFamilyDocument ? new Creation.FamilyItemFactory(this) : throw new Exceptions.InvalidOperationException("The document is not a family document.");

        public void SaveAs(string filepath) => SaveAs(filepath, new SaveAsOptions());

        /// <summary>Writes the file (a plain listing of the elements) and keeps what was saved, to be opened again.</summary>
        public void SaveAs(string filepath, SaveAsOptions options)
        {
            if (string.IsNullOrWhiteSpace(filepath)) throw new Exceptions.ArgumentException("The file name is empty.");
            if (Open != null) throw new Exceptions.InvalidOperationException("The document cannot be saved while a transaction is open.");
            var full = Path.GetFullPath(filepath);
            var extension = Path.GetExtension(full).ToLowerInvariant();
            if (IsFamilyDocument ? extension != ".rfa" : extension != ".rvt" && extension != ".rte")
                throw new Exceptions.ArgumentException(IsFamilyDocument ? "A family is saved as an .rfa file." : "A project is saved as an .rvt file, a template as an .rte file.");
            if (!Directory.Exists(Path.GetDirectoryName(full))) throw new Exceptions.ArgumentException($"The folder of «{filepath}» does not exist.");
            if (File.Exists(full) && !(options?.OverwriteExistingFile ?? false))
                throw new Exceptions.ArgumentException($"«{filepath}» already exists.");
            var text = new StringBuilder().AppendLine($"{Title}: {All.Count} elements");
            foreach (var e in All) text.AppendLine($"{e.Id} {e.GetType().Name} {e.Name}");
            File.WriteAllText(full, text.ToString());
            DocumentFiles.Saved[full] = Clone(Application, Path.GetFileNameWithoutExtension(full));
            _path = full;
        }

        /// <summary>Closes it; what was not saved is gone.</summary>
        public bool Close(bool saveModified)
        {
            if (Open != null) throw new Exceptions.InvalidOperationException("The document cannot be closed while a transaction is open.");
            if (saveModified && !string.IsNullOrEmpty(_path)) SaveAs(_path, new SaveAsOptions { OverwriteExistingFile = true });
            Application.Documents.Remove(this);
            return true;
        }

        /// <summary>
        /// Loads the family saved in a family file: a family named as the file, with one type of the same name. A title
        /// block's type is as large as what its family draws. False when a family of that name is loaded already.
        /// </summary>
        public bool LoadFamily(string filename, out Family family)
        {
            family = null;
            var full = Path.GetFullPath(filename ?? throw new Exceptions.ArgumentException("The file name is null."));
            if (!File.Exists(full)) throw new Exceptions.FileNotFoundException($"There is no file «{filename}».");
            if (!DocumentFiles.Saved.TryGetValue(full, out var saved) || saved._family == null)
                throw new Exceptions.ArgumentException($"«{Path.GetFileName(filename)}» is not a family file.");
            var name = Path.GetFileNameWithoutExtension(full);
            if (All.OfType<Family>().Any(f => Naming.Same(f._name, name))) return false;
            if (saved.All.OfType<Family>().FirstOrDefault() is Family edited) { family = LoadEdited(edited, name); return true; }
            var category = saved._family.Value;
            family = Add(new Family(this, name, Settings.Categories.Of(category),
                                    category == BuiltInCategory.OST_TitleBlocks ? FamilyPlacementType.ViewBased : FamilyPlacementType.OneLevelBased));
            var symbol = new FamilySymbol(this, family, name);
            if (category == BuiltInCategory.OST_TitleBlocks)
            {
                var drawn = BoundingBoxXYZ.Of(saved.All.OfType<CurveElement>().SelectMany(c => ((LocationCurve)c.Location).Curve.Tessellate()));
                symbol.Add(Bip.SheetWidth, drawn?.Max.X ?? 0.0);
                symbol.Add(Bip.SheetHeight, drawn?.Max.Y ?? 0.0);
            }
            Add(symbol);
            return true;
        }

        /// <summary>The document as it is now, element for element under the same ids, as another document.</summary>
        internal Document Clone(ApplicationServices.Application app, string title)
        {
            var copy = new Document(app, title) { _family = _family, _nextId = _nextId };
            Settings.Categories.CopyInto(copy);
            foreach (var e in All)
            {
                var c = e.CopyTo(copy, id => id);
                c._id = e._id;
                copy.Put(c);
            }
            foreach (var kv in Defaults) copy.Defaults[kv.Key] = kv.Value;
            foreach (var kv in FamilyDefaults) copy.FamilyDefaults[kv.Key] = kv.Value;
            copy.ParameterBindings.Entries.AddRange(ParameterBindings.Entries);
            copy.Joins.Pairs.AddRange(Joins.Pairs);
            return copy;
        }
    }

    public partial class Categories
    {
        /// <summary>Gives the other document's categories this one's subcategories, line weights and colours.</summary>
        internal void CopyInto(Document target)
        {
            foreach (var top in _top)
            {
                var mine = target.Settings.Categories.Of(top.BuiltInCategory);
                top.Take(mine);
                foreach (var sub in top.Subs.Values)
                {
                    var copy = new Category(target, sub.Id, sub.Name, sub.BuiltInCategory, sub.CategoryType, sub.AllowsBoundParameters, mine);
                    sub.Take(copy);
                    mine.Subs[sub.Name] = copy;
                }
            }
        }

        /// <summary>The other document's category that is this one's, by id, or for a subcategory by its parent and name.</summary>
        internal static Category Match(Category category, Document target)
        {
            if (category == null) return null;
            if (category.Parent == null) return target.Settings.Categories.ById(category.Id);
            var parent = target.Settings.Categories.ById(category.Parent.Id);
            return parent != null && parent.Subs.TryGetValue(category.Name, out var sub) ? sub : null;
        }
    }

    public partial class Category
    {
        public int? GetLineWeight(GraphicsStyleType graphicsStyleType) => _weight;

        internal void Take(Category other)
        {
            other._weight = _weight;
            other._color = _color;
            other.StyleId = StyleId;
        }
    }

    public partial class Element
    {
        /// <summary>
        /// A copy for another document, not yet in it: its category is that document's, and what it points at is what
        /// <paramref name="map"/> makes of it.
        /// </summary>
        internal Element CopyTo(Document target, Func<ElementId, ElementId> map)
        {
            Element c;
            if (this is GraphicsStyle style)
                c = new GraphicsStyle(target, Categories.Match(style.GraphicsStyleCategory, target)) { _name = _name };
            else if (this is Family family)
            {
                var made = new Family(target, _name, Categories.Match(family.FamilyCategory, target), family.FamilyPlacementType);
                foreach (var kv in family.Params) made.Params[kv.Key] = kv.Value;
                made._slots = _slots.Select(s => s.Copy()).ToList();
                made._entities = _entities.ToDictionary(kv => kv.Key, kv => kv.Value.Copy());
                c = made;
            }
            else
            {
                c = Copy();
                c.Doc = target;
                c._category = Categories.Match(_category, target);
            }
            c._typeId = map(_typeId);
            c._owner = map(_owner);
            foreach (var s in c._slots.Concat(c._shared.Values))
                if (s.Storage == StorageType.ElementId && s.Value is ElementId id) s.Value = map(id);
            c.Remap(map);
            return c;
        }

        /// <summary>Points what a kind of element holds of its own at the other document's elements.</summary>
        internal virtual void Remap(Func<ElementId, ElementId> map) { }
    }

    public partial class FamilySymbol
    {
        internal override void Remap(Func<ElementId, ElementId> map) => _family = map(_family);
    }

    public partial class View
    {
        private bool _cropActive, _cropVisible = true;
        private HashSet<ElementId> _hidden = new();

        public bool CropBoxActive { get => _cropActive; set => Change(_cropActive, v => _cropActive = v, value); }
        public bool CropBoxVisible { get => _cropVisible; set => Change(_cropVisible, v => _cropVisible = v, value); }

        private void Crop(BoundingBoxXYZ box)
        {
            if (box == null || box.Max.X <= box.Min.X || box.Max.Y <= box.Min.Y)
                throw new Exceptions.ArgumentException("The crop box is empty.");
            if (this is ViewSheet || this is ViewSchedule || this is ViewDrafting || _isTemplate)
                throw new Exceptions.InvalidOperationException("This view has no crop box.");
            Change(_crop, v => _crop = v, new BoundingBoxXYZ { Min = box.Min, Max = box.Max, Transform = box.Transform });
        }

        /// <summary>Hides or shows a category in the view; a new set each time, so a copy of the view keeps its own.</summary>
        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            if (Category.GetCategory(Doc, categoryId) == null) throw new Exceptions.ArgumentException($"There is no category {categoryId}.");
            if (_hidden.Contains(categoryId) == hide) return;
            var next = new HashSet<ElementId>(_hidden);
            if (hide) next.Add(categoryId); else next.Remove(categoryId);
            Change(_hidden, v => _hidden = v, next);
        }

        /// <summary>A view template with this view's settings: scale, detail level, display style, hidden categories.</summary>
        public View CreateViewTemplate()
        {
            if (_isTemplate) throw new Exceptions.InvalidOperationException("The view is a template already.");
            if (this is ViewSheet || this is ViewSchedule) throw new Exceptions.InvalidOperationException("A template cannot be made from this view.");
            var template = (View)Copy();
            template._isTemplate = true;
            template._template = ElementId.InvalidElementId;
            template._crop = null;
            var name = _name;
            for (int n = 2; Doc.All.OfType<View>().Any(v => v._isTemplate && Naming.Same(v._name, name)); n++) name = _name + " " + n;
            template._name = name;
            if (template is ViewPlan plan) plan._level = ElementId.InvalidElementId;
            return Doc.Add(template);
        }

        internal override void Remap(Func<ElementId, ElementId> map)
        {
            _template = map(_template);
            _parent = map(_parent);
        }
    }

    public partial class ViewPlan
    {
        internal override void Remap(Func<ElementId, ElementId> map)
        {
            base.Remap(map);
            _level = map(_level);
        }
    }

    public partial class DimensionType : ElementType
    {
        internal DimensionType(Document doc, string familyName, string name, DimensionStyleType style)
            : base(doc, doc.Settings.Categories.Of(BuiltInCategory.OST_Dimensions), familyName, name)
        {
            StyleType = style;
            Add(BuiltInParameter.TEXT_SIZE, 2.5 / 304.8).Accept = (_, v) => v is double d && d > 0;
            Add(BuiltInParameter.TEXT_FONT, "Arial");
        }

        public DimensionStyleType StyleType { get; }
    }

    /// <summary>A grid's type: its bubble and its line.</summary>
    public partial class GridType : ElementType
    {
        internal GridType(Document doc, string name) : base(doc, doc.Settings.Categories.Of(BuiltInCategory.OST_Grids), "Grid", name) { }
    }

    public partial class ReferenceArray
    {
        internal readonly List<Reference> Items = new();

        public ReferenceArray() { }

        public int Size => Items.Count;

        public void Append(Reference reference) => Items.Add(reference ?? throw new Exceptions.ArgumentException("The reference is null."));
    }

    /// <summary>A chain of dimensions along a line, between the elements it references.</summary>
    public partial class Dimension : Element
    {
        private readonly List<ElementId> _references;

        internal Dimension(Document doc, View view, Line line, IEnumerable<ElementId> references, ElementId type) : base(doc)
        {
            _category = doc.Settings.Categories.Of(BuiltInCategory.OST_Dimensions);
            _owner = view.Id;
            _typeId = type;
            _references = references.ToList();
            _location = new LocationCurve(this, line);
        }

        internal override IEnumerable<ElementId> Needs() => base.Needs().Concat(_references);

        internal override BoundingBoxXYZ Box(View view) => BoundingBoxXYZ.Of(((LocationCurve)_location).Curve.Tessellate());
    }

    public enum DuplicateTypeAction { Abort = 0, UseDestinationTypes = 1 }

    public partial class DuplicateTypeNamesHandlerArgs
    {
        internal DuplicateTypeNamesHandlerArgs() { }
    }

    public interface IDuplicateTypeNamesHandler
    {
        DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args);
    }

    public partial class CopyPasteOptions
    {
        internal IDuplicateTypeNamesHandler Handler;

        public CopyPasteOptions() { }

        public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler handler) => Handler = handler;
    }

    public static partial class ElementTransformUtils
    {
        /// <summary>
        /// Copies types, families and elements that belong to no view from one document into another. A family goes with
        /// its type; a type whose name the destination has already is the destination's when the handler says so (it is
        /// by default), otherwise the copy is cancelled. What the copies point at is the destination's element of the same
        /// kind and name, or nothing.
        /// </summary>
        public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy,
            Document destinationDocument, Transform transform, CopyPasteOptions options)
        {
            if (sourceDocument == null || destinationDocument == null) throw new Exceptions.ArgumentException("A document is null.");
            if (sourceDocument == destinationDocument) throw new Exceptions.ArgumentException("The documents are the same: copy within a document by a translation.");
            if (elementsToCopy == null || elementsToCopy.Count == 0) throw new Exceptions.ArgumentException("There are no elements to copy.");
            var wanted = new List<Element>();
            foreach (var id in elementsToCopy)
            {
                var e = sourceDocument.GetElement(id) ?? throw new Exceptions.ArgumentException($"The element {id} is not in the source document.");
                if (e.ViewSpecific) throw new Exceptions.ArgumentException($"Element {id} belongs to a view: copy it between views.");
                if (e is FamilySymbol s && !wanted.Contains(s.Family)) wanted.Insert(0, s.Family);
                if (!wanted.Contains(e)) wanted.Add(e);
            }
            var map = new Dictionary<ElementId, ElementId>();
            ElementId Map(ElementId id)
            {
                if (id == null || id.Value < 0) return id;
                if (map.TryGetValue(id, out var to)) return to;
                var from = sourceDocument.GetElement(id);
                return from == null ? ElementId.InvalidElementId : Same(from, destinationDocument)?.Id ?? ElementId.InvalidElementId;
            }
            var duplicates = wanted.Where(e => e is ElementType && Same(e, destinationDocument) != null).ToList();
            if (duplicates.Count > 0)
            {
                var action = options?.Handler?.OnDuplicateTypeNamesFound(new DuplicateTypeNamesHandlerArgs()) ?? DuplicateTypeAction.UseDestinationTypes;
                if (action == DuplicateTypeAction.Abort) throw new Exceptions.InvalidOperationException("The copy was cancelled: the destination has types of the same names.");
            }
            var made = new List<ElementId>();
            foreach (var e in wanted)
            {
                var there = e is ElementType || e is Family ? Same(e, destinationDocument) : null;
                if (there != null) { map[e.Id] = there.Id; continue; }
                var copy = e.CopyTo(destinationDocument, Map);
                if (transform != null && !copy.ViewSpecific) copy.Apply(transform);
                destinationDocument.Add(copy);
                map[e.Id] = copy.Id;
                made.Add(copy.Id);
            }
            return made;
        }

        // the destination's element of the same kind and name (a type also of the same family, a view of the same kind)
        private static Element Same(Element e, Document target) =>
            target.All.FirstOrDefault(t => t.GetType() == e.GetType() && Naming.Same(t.Name, e.Name) &&
                                           (t is not ElementType type || type.FamilyName == ((ElementType)e).FamilyName) &&
                                           (t is not View view || view.IsTemplate == ((View)e).IsTemplate));
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        public Dimension NewDimension(View view, Line line, ReferenceArray references) => NewDimension(view, line, references, null);

        /// <summary>A dimension chain along the line, between the referenced elements, in the view.</summary>
        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType)
        {
            if (view == null || !_doc.Has(view) || !view.HoldsDetail || view is ViewSheet || view is ViewDrafting)
                throw new Exceptions.ArgumentException("Dimensions go in a plan, section or elevation.");
            if (line == null) throw new Exceptions.ArgumentException("The line is null.");
            if (references == null || references.Size < 2) throw new Exceptions.ArgumentException("A dimension needs two references or more.");
            foreach (var r in references.Items)
                if (_doc.GetElement(r.ElementId) == null) throw new Exceptions.ArgumentException($"The reference to {r.ElementId} is not to an element of this document.");
            var type = dimensionType?.Id ?? _doc.All.OfType<DimensionType>().FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
            return _doc.Add(new Dimension(_doc, view, line, references.Items.Select(r => r.ElementId), type));
        }
    }

    /// <summary>Makes what a family document holds.</summary>
    public partial class FamilyItemFactory
    {
        private readonly DB.Document _doc;

        internal FamilyItemFactory(DB.Document doc) { _doc = doc; }

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve) => _doc.Create.NewDetailCurve(view, geometryCurve);
    }
}
