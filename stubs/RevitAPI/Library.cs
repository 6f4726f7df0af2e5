// Stands in for Revit's API (RevitAPI.dll): Revit's own project template, as a file, new templates made from it, and a
// project's family edited out into a family document that keeps the family's types, to be saved and loaded elsewhere.
using System.IO;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        private const string TemplateName = "Structural Analysis-DefaultMetric";

        /// <summary>
        /// Revit's default project template. The stand-in's is saved the first time it is asked for: a new project's
        /// content, which holds a rectangular concrete column and beam family, in a templates folder of its own.
        /// </summary>
        public string DefaultProjectTemplate
        {
            get
            {
                var path = Path.Combine(Path.GetTempPath(), "Revit stand-in " + Environment.ProcessId, "Templates", TemplateName + ".rte");
                lock (DocumentFiles.Saved)
                {
                    if (DocumentFiles.Saved.ContainsKey(path) && File.Exists(path)) return path;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    NewProjectContent.Make(this, TemplateName).SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true });
                }
                return path;
            }
        }

        /// <summary>A new, unsaved project template with the content of a template file.</summary>
        public Document NewProjectTemplateDocument(string templateFileName)
        {
            if (string.IsNullOrWhiteSpace(templateFileName)) throw new Exceptions.ArgumentException("The template file name is empty.");
            var full = Path.GetFullPath(templateFileName);
            if (!File.Exists(full)) throw new Exceptions.FileNotFoundException($"There is no file «{templateFileName}».");
            if (!DocumentFiles.Saved.TryGetValue(full, out var saved) || saved.IsFamilyDocument)
                throw new Exceptions.ArgumentException($"«{Path.GetFileName(templateFileName)}» is not a project template.");
            var doc = saved.Clone(this, "Template" + (Documents.Count(d => !d.IsFamilyDocument) + 1));
            Documents.Add(doc);
            return doc;
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>
        /// The family document of a family loaded in this project: it keeps the family and its types (their «b», «h» and
        /// other values), which is what loading its file into another project brings in.
        /// </summary>
        public Document EditFamily(Family loadedFamily)
        {
            if (IsFamilyDocument) throw new Exceptions.InvalidOperationException("Only a project's loaded families are edited here.");
            if (!Has(loadedFamily)) throw new Exceptions.ArgumentException("The family is not loaded in this document.");
            if (Open != null) throw new Exceptions.InvalidOperationException("A family cannot be edited while a transaction is open in its document.");

            var doc = DocumentFiles.NewFamily(Application, loadedFamily.Name, loadedFamily.FamilyCategory.BuiltInCategory);
            using (var t = new Transaction(doc, "Edit family"))
            {
                t.Start();
                Bring(loadedFamily, doc, loadedFamily.Name);
                t.Commit();
            }
            Application.Documents.Add(doc);
            return doc;
        }

        /// <summary>The family an edited family file holds, loaded into this project under the file's name, with its types.</summary>
        internal Family LoadEdited(Family edited, string name) => Bring(edited, this, name);

        /// <summary>
        /// A family and its types copied into another document under a name; what the types point at other than their
        /// family stays behind (a material is the project's to give).
        /// </summary>
        private static Family Bring(Family family, Document target, string name)
        {
            var copy = (Family)family.CopyTo(target, _ => ElementId.InvalidElementId);
            copy._name = name;
            target.Add(copy);
            foreach (var symbol in family.Doc.All.OfType<FamilySymbol>().Where(s => s._family == family.Id).ToList())
            {
                var type = (FamilySymbol)symbol.CopyTo(target, id => id == family.Id ? copy.Id : ElementId.InvalidElementId);
                type._id = ElementId.InvalidElementId;
                type._active = false;
                target.Add(type);
            }
            return copy;
        }
    }
}
