// Stands in for Revit's API (RevitAPI.dll): a new project's default content, as Revit's template gives it — only what the
// add-in looks up (levels and their plans, wall, floor and ceiling types, a concrete column and beam family, a door, a window
// and a desk family, a title block, view, text, dimension and viewport types, line styles, fill patterns, a phase, materials).
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    internal static partial class NewProjectContent
    {
        private static double Mm(double mm) => mm / 304.8;

        internal static Document Make(Application app, string title)
        {
            var doc = new Document(app, title);
            using (var t = new Transaction(doc, "New project"))
            {
                t.Start();
                Fill(doc);
                t.Commit();
            }
            doc.Opened = true;
            return doc;
        }

        private static void Fill(Document doc)
        {
            var categories = doc.Settings.Categories;
            doc.Add(new Phase(doc, "Existing"));
            doc.Add(new Phase(doc, "New Construction"));

            var plain = doc.Add(new Material(doc, "Default", ""));
            var concrete = doc.Add(new Material(doc, "Concrete - Cast-in-Place Concrete", "Concrete"));

            // line styles: Lines and its usual subcategories
            var lines = categories.Of(BuiltInCategory.OST_Lines);
            categories.Style(lines);
            foreach (var (name, weight) in new[] { ("Thin Lines", 1), ("Medium Lines", 3), ("Wide Lines", 5) })
                categories.NewSubcategory(lines, name).SetLineWeight(weight, GraphicsStyleType.Projection);

            var solid = doc.Add(new FillPatternElement(doc, "<Solid fill>", FillPatternTarget.Drafting, true));
            doc.Add(new FillPatternElement(doc, "Diagonal up", FillPatternTarget.Drafting, false));
            doc.Add(new FillPatternElement(doc, "Crosshatch", FillPatternTarget.Drafting, false));
            doc.Add(new FillPatternElement(doc, "Concrete", FillPatternTarget.Drafting, false));
            doc.Add(new FilledRegionType(doc, "Solid Black", solid.Id));

            var wall = doc.Add(new WallType(doc, "Generic - 200mm", Mm(200), plain.Id));
            doc.Defaults[ElementTypeGroup.WallType] = wall.Id;
            var floor = doc.Add(new FloorType(doc, "Generic 150mm", Mm(150), concrete.Id, false));
            floor.Add(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM, concrete.Id).Target = typeof(Material);
            doc.Add(new FloorType(doc, "Foundation Slab 300mm", Mm(300), concrete.Id, true));
            doc.Defaults[ElementTypeGroup.FloorType] = floor.Id;
            var ceiling = doc.Add(new HostObjAttributes(doc, categories.Of(BuiltInCategory.OST_Ceilings), "Compound Ceiling", "Generic Ceiling", Mm(20), plain.Id));
            doc.Defaults[ElementTypeGroup.CeilingType] = ceiling.Id;

            var column = Family(doc, "Concrete-Rectangular-Column", BuiltInCategory.OST_StructuralColumns, FamilyPlacementType.TwoLevelsBased,
                                "300 x 450mm", Mm(300), Mm(450), concrete.Id);
            var beam = Family(doc, "Concrete-Rectangular Beam", BuiltInCategory.OST_StructuralFraming, FamilyPlacementType.CurveDrivenStructural,
                              "300 x 600mm", Mm(300), Mm(600), concrete.Id);
            doc.FamilyDefaults[(long)BuiltInCategory.OST_StructuralColumns] = column.Id;
            doc.FamilyDefaults[(long)BuiltInCategory.OST_StructuralFraming] = beam.Id;
            Structure.RebarContent.Fill(doc);
            // a door and a window that walls host, and a level-based family, one type each
            foreach (var (name, category, placement, type) in new[]
            {
                ("Single-Flush", BuiltInCategory.OST_Doors, FamilyPlacementType.OneLevelBasedHosted, "0915 x 2134mm"),
                ("Fixed", BuiltInCategory.OST_Windows, FamilyPlacementType.OneLevelBasedHosted, "0915 x 1220mm"),
                ("Desk", BuiltInCategory.OST_Furniture, FamilyPlacementType.OneLevelBased, "1525 x 0762mm"),
            })
                doc.Add(new FamilySymbol(doc, doc.Add(new Family(doc, name, categories.Of(category), placement)), type));

            var blocks = doc.Add(new Family(doc, "A1 metric", categories.Of(BuiltInCategory.OST_TitleBlocks), FamilyPlacementType.ViewBased));
            var a1 = doc.Add(new FamilySymbol(doc, blocks, "A1"));
            a1.Add(Bip.SheetWidth, Mm(841));
            a1.Add(Bip.SheetHeight, Mm(594));
            doc.FamilyDefaults[(long)BuiltInCategory.OST_TitleBlocks] = a1.Id;

            var viewTypes = new Dictionary<ViewFamily, ViewFamilyType>();
            foreach (var (family, familyName, name) in new[]
            {
                (ViewFamily.ThreeDimensional, "3D View", "3D View"),
                (ViewFamily.FloorPlan, "Floor Plan", "Floor Plan"),
                (ViewFamily.CeilingPlan, "Ceiling Plan", "Ceiling Plan"),
                (ViewFamily.StructuralPlan, "Structural Plan", "Structural Plan"),
                (ViewFamily.Elevation, "Elevation", "Building Elevation"),
                (ViewFamily.Section, "Section", "Building Section"),
                (ViewFamily.Drafting, "Drafting View", "Drafting View"),
            })
                viewTypes[family] = doc.Add(new ViewFamilyType(doc, family, familyName, name));

            doc.Add(new TextNoteType(doc, "2.5mm Arial", Mm(2.5)));
            doc.Add(new TextNoteType(doc, "3.5mm Arial", Mm(3.5)));
            doc.Add(new DimensionType(doc, "Linear Dimension Style", "Diagonal - 2.5mm Arial", DimensionStyleType.Linear));
            var viewport = doc.Add(new ElementType(doc, categories.Of(Cat.Viewports), "Viewport", "Title w Line"));
            viewport.Add(BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL, 1);

            var first = doc.Add(new Level(doc, 0) { _name = "Level 1" });
            var second = doc.Add(new Level(doc, 10) { _name = "Level 2" });
            var plan = ViewPlan.Create(doc, viewTypes[ViewFamily.FloorPlan].Id, first.Id);
            ViewPlan.Create(doc, viewTypes[ViewFamily.FloorPlan].Id, second.Id);
            View3D.CreateIsometric(doc, viewTypes[ViewFamily.ThreeDimensional].Id)._name = "{3D}";   // Revit's own name, braces and all
            doc.ActiveView = plan;
        }

        private static FamilySymbol Family(Document doc, string name, BuiltInCategory category, FamilyPlacementType placement,
                                           string type, double b, double h, ElementId material)
        {
            var family = doc.Add(new Family(doc, name, doc.Settings.Categories.Of(category), placement));
            var symbol = new FamilySymbol(doc, family, type);
            symbol.Add(family.Length("b"), b);
            symbol.Add(family.Length("h"), h);
            symbol.Add(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM, material).Target = typeof(Material);
            return doc.Add(symbol);
        }
    }
}
