// Stands in for Revit's API (RevitAPI.dll): categories (one per built-in category, and their subcategories), their
// line styles and colours.
using System.Collections;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Revit's BuiltInCategory has many more members; this stub lists only the ones below.
    /// </summary>
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_AreaRein = -2009003,
        OST_AreaReinTags = -2009011,
        OST_Casework = -2001000,
        OST_Ceilings = -2000038,
        OST_Columns = -2000100,
        OST_DetailComponents = -2002000,
        OST_Dimensions = -2000260,
        OST_Doors = -2000023,
        OST_Floors = -2000032,
        OST_FloorTags = -2000652,
        OST_Furniture = -2000080,
        OST_GenericModel = -2000151,
        OST_GridHeads = -2000026,
        OST_Grids = -2000220,
        OST_Levels = -2000240,
        OST_Lines = -2000051,
        OST_Mass = -2003400,
        OST_Rebar = -2009000,
        OST_RebarTags = -2009020,
        OST_Roofs = -2000035,
        OST_RoomTags = -2000480,
        OST_Rooms = -2000160,
        OST_Sheets = -2003100,
        OST_Stairs = -2000120,
        OST_StairsRailing = -2000126,
        OST_StructuralColumnTags = -2005018,
        OST_StructuralColumns = -2001330,
        OST_StructuralFoundation = -2001300,
        OST_StructuralFraming = -2001320,
        OST_StructuralFramingTags = -2005015,
        OST_TextNotes = -2000300,
        OST_TitleBlocks = -2000280,
        OST_Views = -2000279,
        OST_Walls = -2000011,
        OST_Windows = -2000014,
    }

    /// <summary>Built-in categories the add-in never names, which its elements still belong to.</summary>
    internal static partial class Cat
    {
        internal const BuiltInCategory Schedules = (BuiltInCategory)(-2000573);
        internal const BuiltInCategory ScheduleGraphics = (BuiltInCategory)(-2000570);
        internal const BuiltInCategory Materials = (BuiltInCategory)(-2000700);
        internal const BuiltInCategory Viewports = (BuiltInCategory)(-2000510);
        internal const BuiltInCategory Tags = (BuiltInCategory)(-2008028);
    }

    public enum CategoryType { Model = 1 }

    internal static partial class Kinds
    {
        internal const CategoryType Annotation = (CategoryType)2;
        internal const CategoryType Internal = (CategoryType)3;
    }

    /// <summary>
    /// Revit also has GraphicsStyleType.Cut; this stub has a single projection style per category.
    /// </summary>
    public enum GraphicsStyleType { Projection = 1 }

    public partial class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }

        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    public partial class Category
    {
        private readonly Document _doc;
        internal readonly SortedDictionary<string, Category> Subs = new(StringComparer.OrdinalIgnoreCase);
        internal ElementId StyleId = ElementId.InvalidElementId;
        private Color _color = new(0, 0, 0);
        private int _weight = 1;

        internal Category(Document doc, ElementId id, string name, BuiltInCategory builtIn, CategoryType type, bool bindable, Category parent)
        {
            _doc = doc; Id = id; Name = name; BuiltInCategory = builtIn; CategoryType = type; AllowsBoundParameters = bindable; Parent = parent;
        }

        public ElementId Id { get; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }
        public bool AllowsBoundParameters { get; }
        public CategoryType CategoryType { get; }
        /// <summary>
        /// Always true in this stub, unlike Revit, where some categories are hidden from the
        /// interface.
        /// </summary>
        public bool IsVisibleInUI => true;
        internal Category Parent { get; }

        public Color LineColor
        {
            get => _color;
            set
            {
                var old = _color;
                _doc.Changing(() => _color = old);
                _color = value ?? throw new Exceptions.ArgumentException("The colour is null.");
            }
        }

        /// <summary>
        /// Revit's CategoryNameMap can also be looked up by name; this stub's can only be
        /// enumerated.
        /// </summary>
        public CategoryNameMap SubCategories => new(Subs.Values.ToList());

        public static Category GetCategory(Document document, ElementId categoryId) => document.Settings.Categories.ById(categoryId);

        public static Category GetCategory(Document document, BuiltInCategory categoryId) => document.Settings.Categories.Of(categoryId);

        /// <summary>
        /// The style type argument is ignored, because each category holds one style here. Revit
        /// keeps separate projection and cut styles.
        /// </summary>
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType graphicsStyleType) => _doc.GetElement(StyleId) as GraphicsStyle;

        /// <summary>
        /// The style type argument is ignored and one weight is kept per category, unlike Revit's
        /// separate projection and cut weights.
        /// </summary>
        public void SetLineWeight(int lineWeight, GraphicsStyleType graphicsStyleType)
        {
            if (lineWeight < 1 || lineWeight > 16) throw new Exceptions.ArgumentException("A line weight is 1 to 16.");
            var old = _weight;
            _doc.Changing(() => _weight = old);
            _weight = lineWeight;
        }
    }

    public partial class Categories : IEnumerable
    {
        private readonly Document _doc;
        private readonly List<Category> _top = new();

        internal Categories(Document doc)
        {
            _doc = doc;
            var model = CategoryType.Model;
            void C(BuiltInCategory b, string name, CategoryType type, bool bindable) =>
                _top.Add(new Category(doc, new ElementId(b), name, b, type, bindable, null));
            C(BuiltInCategory.OST_AreaRein, "Structural Area Reinforcement", model, true);
            C(BuiltInCategory.OST_Casework, "Casework", model, true);
            C(BuiltInCategory.OST_Ceilings, "Ceilings", model, true);
            C(BuiltInCategory.OST_Columns, "Columns", model, true);
            C(BuiltInCategory.OST_DetailComponents, "Detail Items", model, true);
            C(BuiltInCategory.OST_Doors, "Doors", model, true);
            C(BuiltInCategory.OST_Floors, "Floors", model, true);
            C(BuiltInCategory.OST_Furniture, "Furniture", model, true);
            C(BuiltInCategory.OST_GenericModel, "Generic Models", model, true);
            C(BuiltInCategory.OST_Lines, "Lines", model, false);
            C(BuiltInCategory.OST_Mass, "Mass", model, true);
            C(BuiltInCategory.OST_Rebar, "Structural Rebar", model, true);
            C(BuiltInCategory.OST_Roofs, "Roofs", model, true);
            C(BuiltInCategory.OST_RoomTags, "Room Tags", Kinds.Annotation, false);
            C(BuiltInCategory.OST_Rooms, "Rooms", model, true);
            C(BuiltInCategory.OST_Stairs, "Stairs", model, true);
            C(BuiltInCategory.OST_StairsRailing, "Railings", model, true);
            C(BuiltInCategory.OST_StructuralColumns, "Structural Columns", model, true);
            C(BuiltInCategory.OST_StructuralFoundation, "Structural Foundations", model, true);
            C(BuiltInCategory.OST_StructuralFraming, "Structural Framing", model, true);
            C(BuiltInCategory.OST_TextNotes, "Text Notes", Kinds.Annotation, false);
            C(BuiltInCategory.OST_TitleBlocks, "Title Blocks", Kinds.Annotation, true);
            C(BuiltInCategory.OST_Walls, "Walls", model, true);
            C(BuiltInCategory.OST_Windows, "Windows", model, true);
            C(BuiltInCategory.OST_Levels, "Levels", Kinds.Annotation, false);
            C(BuiltInCategory.OST_Grids, "Grids", Kinds.Annotation, false);
            C(BuiltInCategory.OST_Views, "Views", Kinds.Annotation, true);
            C(BuiltInCategory.OST_Sheets, "Sheets", Kinds.Annotation, true);
            C(Cat.Schedules, "Schedules", Kinds.Annotation, false);
            C(Cat.ScheduleGraphics, "Schedule Graphics", Kinds.Annotation, false);
            C(Cat.Materials, "Materials", Kinds.Internal, false);
            C(Cat.Viewports, "Viewports", Kinds.Annotation, false);
            C(BuiltInCategory.OST_Dimensions, "Dimensions", Kinds.Annotation, false);
            C(Cat.Tags, "Multi-Category Tags", Kinds.Annotation, false);
        }

        public IEnumerator GetEnumerator() => _top.GetEnumerator();

        public Category NewSubcategory(Category parentCategory, string name)
        {
            if (parentCategory == null || parentCategory.Parent != null) throw new Exceptions.ArgumentException("Subcategories are made under a top-level category.");
            Naming.Check(name);
            if (parentCategory.Subs.ContainsKey(name)) throw new Exceptions.ArgumentException($"«{parentCategory.Name}» already has a subcategory «{name}».");
            var sub = new Category(_doc, new ElementId(_doc.NewId()), name, BuiltInCategory.INVALID, parentCategory.CategoryType, false, parentCategory);
            _doc.Changing(() => parentCategory.Subs.Remove(name));
            parentCategory.Subs[name] = sub;
            if (parentCategory.StyleId != ElementId.InvalidElementId) Style(sub);
            return sub;
        }

        /// <summary>The category's line style, as an element.</summary>
        internal void Style(Category category) => category.StyleId = _doc.Add(new GraphicsStyle(_doc, category)).Id;

        internal Category Of(BuiltInCategory builtIn) => _top.FirstOrDefault(c => c.BuiltInCategory == builtIn);

        internal Category ById(ElementId id)
        {
            if (id == null) return null;
            foreach (var c in _top)
            {
                if (c.Id == id) return c;
                foreach (var s in c.Subs.Values)
                    if (s.Id == id) return s;
            }
            return null;
        }
    }

    public partial class CategoryNameMap : IEnumerable
    {
        private readonly List<Category> _categories;

        internal CategoryNameMap(List<Category> categories) { _categories = categories; }

        public IEnumerator GetEnumerator() => _categories.GetEnumerator();
    }

    public partial class CategorySet
    {
        private readonly List<Category> _categories = new();

        internal CategorySet() { }

        public bool Contains(Category item) => item != null && _categories.Any(c => c.Id == item.Id);

        public bool Insert(Category item)
        {
            if (Contains(item)) return false;
            _categories.Add(item);
            return true;
        }
    }

    /// <summary>A category's line style: what a detail line is drawn with.</summary>
    public partial class GraphicsStyle : Element
    {
        internal GraphicsStyle(Document doc, Category category) : base(doc)
        {
            GraphicsStyleCategory = category;
            _name = category.Name;
        }

        internal Category GraphicsStyleCategory { get; }
    }
}
