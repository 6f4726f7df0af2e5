/*
 * Builds a structural drawing set inside a Revit document from a Detail. It removes what an
 * earlier run made, reads the template and text-size settings, then creates plan views, drafting
 * details and schedules and places them on sheets with a title block. Run drives the stages in a
 * fixed order, and each stage adds sheets through Sheet, which records every sheet's part and
 * title-block origin. The list of drawings and the title blocks are filled last, because both need
 * the finished sheet list. The nested Packer lays details row by row on the free area of the
 * sheet, away from the title block's keep-out rectangles, and starts new sheets as they fill.
 * Every sheet is tagged with an extensible-storage entity, so later runs and the PDF export find
 * only their own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Torbelio.Structure.Detailing;
using Labels = Torbelio.Structure.Labels;

namespace VelneNex
{
    /// <summary>The whole set, drawn into the Revit model: every view is a real Revit view, every
    /// sheet a real sheet with the Torbelio title block, so Revit prints every view itself.</summary>
    public sealed class DrawingSet
    {
        /// <summary>
        /// Collects the log lines, warnings and final sheet list that Run returns; each stage adds
        /// to it as it goes.
        /// </summary>
        private readonly DrawingReport _r = new DrawingReport();
        private readonly Document _doc;
        /// <summary>
        /// Every sheet made in this run, in creation order; Titles, Facts and Index read it after
        /// all stages have finished.
        /// </summary>
        private readonly List<ViewSheet> _sheets = new List<ViewSheet>();
        /// <summary>
        /// Keyed by the sheet's element id value: the part a sheet belongs to ("index", "plans",
        /// "slabs", "columns", "beams", "schedules"), used to number sheets within their part.
        /// </summary>
        private readonly Dictionary<long, string> _parts = new Dictionary<long, string>();
        /// <summary>
        /// Keyed by the sheet's element id value: the title block's lower-left corner in sheet
        /// coordinates, from which every millimetre position on that sheet is measured.
        /// </summary>
        private readonly Dictionary<long, XYZ> _origin = new Dictionary<long, XYZ>();
        /// <summary>
        /// Replaced in Run by Standards.Ensure; the plan stages read its view templates and text
        /// and dimension types.
        /// </summary>
        private Standards.Set _std = new Standards.Set();
        private Styles _styles;
        private ElementId _titleBlock;
        private ElementId _viewportType;
        /// <summary>
        /// Suffix counter used only when a sheet number is refused, so each retry gets a different
        /// ending.
        /// </summary>
        private int _counter;

        // the 594x841 A1 landscape sheet the Torbelio block is drawn on, in millimetres: its format
        // and its drawable corners
        private const double SheetW = 841, SheetH = 594;
        /// <summary>
        /// The drawable rectangle in sheet millimetres, a 20 mm margin on every side; placement
        /// never starts outside it, and the title block's own keep-out zones are tested separately
        /// by Blocked.
        /// </summary>
        private const double FreeLeft = 20, FreeRight = 821, FreeBottom = 20, FreeTop = 574;
        // the titles of the progress bar's stages, the ones the engineer watches as the set is made
        private const string StageClear = "Removing the sheets made before";
        private const string StageTemplate = "Reading your template";
        private const string StageSetup = "Styles, tags and the title block";
        private const string StagePlans = "Plans";
        private const string StageColumns = "Column details";
        private const string StageBeams = "Beam details";
        private const string StageSlabs = "Slab plans";
        private const string StageSchedules = "Bar schedules";
        private const string StageTitles = "List of drawings and title blocks";
        /// <summary>
        /// Public so callers can begin the PDF stage under the same title that Stages lists.
        /// </summary>
        public const string StagePdf = "Writing the PDF";

        /// <summary>The progress bar's stages, weighted by how long each takes.</summary>
        public static (string Stage, double Weight)[] Stages(bool saving, bool pdf)
        {
            // Weights are relative: the fixed stages sum to 97, so beam details (70) take about
            // 72% of the bar; with both optional stages added the sum is 105.
            var s = new List<(string, double)>
            {
                ("Reading the design", 1), (StageClear, 2), (StageTemplate, 3), (StageSetup, 1),
                (StagePlans, 2), (StageColumns, 11), (StageBeams, 70), (StageSlabs, 2),
                (StageSchedules, 4), (StageTitles, 1),
            };
            // The optional stages are appended after the drawing stages, in the order saving then
            // PDF.
            if (saving) s.Add(("Revit checks and saves the changes", 2));
            if (pdf) s.Add((StagePdf, 6));
            return s.ToArray();
        }
        internal Progress Progress { get; set; } = Progress.None;
        private bool _plainBlock;
        private XYZ? _blockOrigin;

        /// <summary>
        /// The document must already be in an open transaction, since Run creates, deletes and
        /// renames elements directly and only opens sub-transactions.
        /// </summary>
        public DrawingSet(Document doc) { _doc = doc; }

        /// <summary>Make the whole set: clear the ones made before, then every part's views
        /// and sheets.</summary>
        public DrawingReport Run(Detail detail, DrawingOptions options)
        {
            // A null options object means default options, so callers can pass null.
            options ??= new DrawingOptions();
            // Runs before anything is created, so the numbers taken by the previous set are free
            // again when the new sheets are numbered.
            Clear(options.Prefix);
            var template = TemplateStore.Load(_doc);
            var issues = new List<string>();
            if (!string.IsNullOrWhiteSpace(template))
            {
                Progress.Begin(StageTemplate, 0, 8);
                Progress.Say(Path.GetFileName(template));
                // The template import runs in a sub-transaction, so a failure part-way rolls back
                // only the import; the run continues on Torbelio's own settings and the reason
                // becomes a warning.
                using var copy = new SubTransaction(_doc);
                copy.Start();
                try { Standards.Import(_doc, template, issues); copy.Commit(); }
                catch (Exception ex)
                {
                    copy.RollBack();
                    issues.Add("The template «" + template + "» could not be read (" + EditRunner.Message(ex) +
                               "); Torbelio's own settings were used.");
                }
            }
            Progress.Begin(StageSetup, 0, 3);
            var percent = TextSizeStore.Load(_doc);
            // The stored text size is a percentage, so 100 means the office size and 80 scales
            // text to 0.8.
            _std = Standards.Ensure(_doc, issues, percent / 100.0);
            if (percent != 100) _r.Log.Add("Text on the plans: " + percent + "% of the office's size (Torbelio ▸ Template).");
            _styles = new Styles(_doc);
            StructureParams.Ensure(_doc);
            StructureRebar.Marks(_doc, detail, StructureParams.Linked(_doc));
            // Must come before the first Sheet call, because ViewSheet.Create takes this type.
            _titleBlock = TitleBlockType();
            _viewportType = _styles.ViewportType();
            // Issues that start with "From the template" are informational and go to the log; all
            // others are shown as warnings.
            foreach (var s in issues) (s.StartsWith("From the template", StringComparison.Ordinal) ? _r.Log : _r.Warnings).Add(s);
            var levels = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation).ToList();

            // The index sheet is created first so it takes the number ending in 001 before the
            // stage sheets (101…, 201…, 301…, 401…, 501…), but it is only filled after every other
            // sheet exists.
            ViewSheet index = Sheet(options.Prefix + "001", "LIST OF DRAWINGS & GENERAL NOTES", "index");
            if (options.Plans) Plans(detail, levels, options.Prefix);
            if (options.Columns) Columns(detail, options.Prefix);
            if (options.Beams) Beams(detail, options.Prefix);
            if (options.Slabs) Slabs(detail, levels, options.Prefix);
            if (options.Schedules) Schedules(detail, options.Prefix);

            // The step count is one per sheet's title block plus one for the index.
            Progress.Begin(StageTitles, _sheets.Count + 1, 0);
            Progress.Item("The list of drawings and the general notes");
            Index(index, detail);
            // Titles comes after Index and after every stage, because Facts counts a sheet's
            // position among all sheets of its part.
            Titles(index);
            var done = new List<string>();
            if (options.Plans) done.Add("plans");
            if (options.Columns) done.Add(detail.ColumnTypes.Count + " column types");
            if (options.Beams) done.Add(detail.Beams.Count + " beam lines");
            if (options.Slabs) done.Add(detail.Slabs.Count + " slab meshes");
            if (options.Schedules) done.Add("bar schedules");
            _r.Log.Add(_sheets.Count + " sheets: " + string.Join(", ", done) + ".");
            // The report's sheet list is the creation order, not number order.
            _r.Sheets = _sheets.Select(s => (s.SheetNumber, s.Name)).ToList();
            return _r;
        }

        /// <summary>Print the set — the marked sheets, in number order, as one PDF — into
        /// <paramref name="folder"/>, with Revit's own PDF engine.</summary>
        public static string ExportPdf(Document doc, string folder, string prefix = "S-")
        {
            // Only sheets with the engine's mark and the given prefix are printed, leaving out
            // sheets kept from an old set; ordinal ordering keeps zero-padded numbers such as
            // S-101 before S-201.
            List<ElementId> ids = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(s => s.SheetNumber.StartsWith(prefix, StringComparison.Ordinal) && Made(s) &&
                            !s.Name.EndsWith(OldMark, StringComparison.Ordinal))
                .OrderBy(s => s.SheetNumber, StringComparer.Ordinal).Select(s => s.Id).ToList();
            // Creates the folder if it is absent and does nothing if it already exists.
            Directory.CreateDirectory(folder);
            string name = Path.GetFileNameWithoutExtension(doc.PathName);
            // An unsaved document has an empty path, so the PDF then gets the fallback base name.
            if (string.IsNullOrEmpty(name)) name = "Torbelio";
            name += " - structure drawings";
            // Combine puts all the sheets into one file named from FileName; the returned path
            // assumes Revit adds the .pdf extension to that name.
            doc.Export(folder, ids, new PDFExportOptions
            {
                FileName = name, Combine = true,
                HideCropBoundaries = true, HideScopeBoxes = true, HideUnreferencedViewTags = true,
                ZoomType = ZoomType.Zoom, ZoomPercentage = 100,
            });
            return Path.Combine(folder, name + ".pdf");
        }

        // every sheet this engine made, and its views: the ones on those sheets, and the old set's
        // kept before. A view open on screen cannot be deleted: it is kept, marked as the old set's,
        // and goes the next time the drawings are made
        private void Clear(string prefix)
        {
            // A sheet is taken when it carries the engine's mark and either has the current prefix
            // or was kept from an earlier run; unmarked sheets a person made are never touched.
            var sheets = new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(s => Made(s) && (s.SheetNumber.StartsWith(prefix, StringComparison.Ordinal) ||
                                        s.Name.EndsWith(OldMark, StringComparison.Ordinal)))
                .ToList();
            // Collects the ids of the views on the chosen sheets, so the next query can match
            // their views.
            var placed = sheets.SelectMany(s => s.GetAllPlacedViews()).ToHashSet();
            // A view goes only if it is not a template or sheet, its name starts with "EMX ", and
            // it is either on a chosen sheet or was marked old by an earlier run.
            var views = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate && v is not ViewSheet && v.Name.StartsWith("EMX ", StringComparison.Ordinal) &&
                            (placed.Contains(v.Id) || v.Name.EndsWith(OldMark, StringComparison.Ordinal)))
                .ToList();
            // The step weight grows with the amount to delete: 20 sheets and 60 views give 1 +
            // 0.08 × 80 = 7.4.
            Progress.Begin(StageClear, 0, 1 + 0.08 * (sheets.Count + views.Count));
            Progress.Say(sheets.Count + " sheets and " + views.Count + " views");
            // The view shown on screen cannot be deleted, so it is renamed and kept, and left out
            // of the deletion.
            var active = _doc.ActiveView?.Id;
            View? afloat = sheets.Cast<View>().Concat(views).FirstOrDefault(v => v.Id == active);
            if (afloat != null) Keep(afloat);
            var rest = sheets.Cast<View>().Concat(views).Where(v => v.Id != active).ToList();
            if (rest.Count == 0) return;
            // One batch delete is tried first, since it is a single call for the whole set.
            try { _doc.Delete(rest.Select(v => v.Id).ToList()); }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                // the batch is refused in full when one view cannot go: one at a time takes what
                // can be taken, and the rest is kept
                foreach (var v in rest.Where(v => v.IsValidObject))
                    try { _doc.Delete(v.Id); }
                    catch (Autodesk.Revit.Exceptions.ArgumentException) { Keep(v); }
            }
        }

        private const string OldMark = " (old)";

        /// <summary>
        /// Renames a view that cannot be deleted so it stops taking its name or number, and marks
        /// it so the next Clear picks it up by its suffix.
        /// </summary>
        private void Keep(View view)
        {
            // The time of day as HHmmss, for example 14:05:09 gives "140509", so repeated runs
            // give kept sheets distinct numbers.
            var stamp = DateTime.Now.ToString("HHmmss", CultureInfo.InvariantCulture);
            if (view is ViewSheet sheet)
            {
                if (!sheet.Name.EndsWith(OldMark, StringComparison.Ordinal))
                {
                    // The sheet number changes as well as the name, which frees the original
                    // number for the new sheet that will need it.
                    sheet.SheetNumber = sheet.SheetNumber + "-" + stamp;
                    sheet.Name = sheet.Name + OldMark;
                }
            }
            else if (!view.Name.EndsWith(OldMark, StringComparison.Ordinal))
                view.Name = view.Name + " " + stamp + OldMark;
            // The warning is added even for a view already marked old, so the engineer is told it
            // is still in the model.
            _r.Warnings.Add("«" + view.Name + "» was open on screen, so Revit kept it; it is the last set's, " +
                            "and goes the next time the drawings are made.");
        }

        /// <summary>
        /// Overlap test of a rectangle against each of TitleBlock's keep-out entries, read as left,
        /// bottom, right, top in sheet millimetres; rectangles that only touch an edge do not count
        /// as blocked.
        /// </summary>
        private static bool Blocked(double x0, double y0, double x1, double y1) =>
            TitleBlock.KeepOut.Any(k => x1 > k.Item1 && x0 < k.Item3 && y1 > k.Item2 && y0 < k.Item4);

        // the drawings the engine makes carry, as their own data, the engine's mark, so every
        // drawing a person made is left as it is
        private static readonly Guid SheetMark = new Guid("0b7a4f2e-3c19-4d5a-8e61-5f2c9d8a7e03");
        /// <summary>
        /// True only when this document has registered the mark's schema and the element has an
        /// entity of it; before the first Mark call nothing counts as made.
        /// </summary>
        private static bool Made(Element e)
        {
            var schema = Schema.Lookup(SheetMark);
            return schema != null && e.GetEntity(schema).IsValid();
        }
        /// <summary>
        /// Attaches the engine's entity to an element, building the schema the first time the
        /// document has none; afterwards Lookup finds it and it is reused.
        /// </summary>
        private static void Mark(Element e)
        {
            var schema = Schema.Lookup(SheetMark);
            if (schema == null)
            {
                var built = new SchemaBuilder(SheetMark);
                built.SetSchemaName("TorbelioSheet");
                built.SetVendorId("TORBELIO");
                built.SetReadAccessLevel(AccessLevel.Public);
                built.SetWriteAccessLevel(AccessLevel.Public);
                built.AddSimpleField("By", typeof(string));
                schema = built.Finish();
            }
            var entity = new Entity(schema);
            entity.Set<string>("By", "Torbelio drawings");
            e.SetEntity(entity);
        }

        // the Torbelio title block, drawn into the model; if the project's standards would not
        // take it, a paper-only one of the project's own - a set that prints needs its block
        private ElementId TitleBlockType()
        {
            // The Torbelio block is preferred; any exception falls back to the first title-block
            // type the project has.
            try { return TitleBlock.Ensure(_doc); }
            catch (Exception fail)
            {
                // Looks for a title-block type already in the project; none found means the run
                // cannot continue.
                var type = new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsElementType().FirstElementId();
                if (type == ElementId.InvalidElementId)
                    throw new ArgError("the Torbelio title block could not be made (" + EditRunner.Message(fail) +
                                       ") and this project has no other. Load one (Insert ▸ Load Family ▸ Titleblocks) " +
                                       "and ask again.");
                _r.Warnings.Add("The Torbelio title block could not be made (" + EditRunner.Message(fail) +
                                "); the sheets use the project's own, and their titles are not filled in.");
                // A plain block means Titles fills nothing and Index drops the drawing-number
                // column, since those fields belong to the Torbelio block.
                _plainBlock = true;
                return type;
            }
        }

        private void Titles(ViewSheet index)
        {
            // Nothing is filled when the project's own block is in use.
            if (_plainBlock) return;
            var info = TitleStore.Load(_doc);
            foreach (var s in _sheets)
            {
                Progress.Item("Title block of " + s.SheetNumber + "  ·  " + s.Name);
                // Each sheet's block is filled at the origin recorded for it when the sheet was
                // made.
                TitleBlock.Fill(_doc, s, _origin[s.Id.Value], info, Facts(s, info), _styles);
            }
        }

        private SheetFacts Facts(ViewSheet sheet, TitleInfo info)
        {
            // The sheet's position is counted only among sheets of the same part in number order;
            // for example, the second of three beam sheets gives Index 2 and Count 3.
            var part = _parts[sheet.Id.Value];
            var same = _sheets.Where(s => _parts[s.Id.Value] == part)
                .OrderBy(s => s.SheetNumber, StringComparer.Ordinal).ToList();
            // The index sheet's drawing number is worked out once per call, so every block can
            // refer to the general notes' drawing; it stays null only if no index sheet exists.
            var notes = _sheets.FirstOrDefault(s => _parts[s.Id.Value] == "index");
            return new SheetFacts
            {
                Name = sheet.Name,
                Number = sheet.SheetNumber,
                Part = part,
                Index = same.IndexOf(sheet) + 1,
                Count = same.Count,
                Scale = part is "plans" or "slabs" ? "1:75" : part == "index" ? "-" : "AS SHOWN",
                NotesDrawing = notes == null ? null : TitleBlock.Number(info, new SheetFacts { Number = notes.SheetNumber, Part = "index" }),
            };
        }

        private ViewSheet Sheet(string number, string name, string part)
        {
            // Creates the sheet with the title-block type chosen in Run, so Run must have set
            // _titleBlock before the first sheet.
            var sheet = ViewSheet.Create(_doc, _titleBlock);
            // Setting a number already in use throws; the sheet then gets the number plus a
            // counter suffix, such as "S-301-1".
            try { sheet.SheetNumber = number; } catch { sheet.SheetNumber = number + "-" + (++_counter); }
            sheet.Name = name;
            Mark(sheet);
            _sheets.Add(sheet);
            // The part is recorded at creation, so Facts and Titles can rely on every sheet in
            // _sheets having an entry.
            _parts[sheet.Id.Value] = part;
            // Measured once, on the first sheet, and shared by all later sheets, since every sheet
            // uses the same block type.
            if (_blockOrigin == null)
            {
                // where the block's own corner sits defines everything on the sheet
                _doc.Regenerate();
                // The regenerate just before this makes the new sheet's title block instance have
                // a bounding box before it is read.
                var e = new FilteredElementCollector(_doc, sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).FirstElement();
                var box = e?.get_BoundingBox(sheet);
                // If no title block is found on the sheet, positions fall back to the sheet's own
                // origin.
                _blockOrigin = box == null ? XYZ.Zero : new XYZ(box.Min.X, box.Min.Y, 0);
            }
            _origin[sheet.Id.Value] = _blockOrigin;
            return sheet;
        }

        /// <summary>
        /// Converts a millimetre position on the sheet into Revit's internal feet (304.8 mm per
        /// foot), offset by the sheet's block corner; for example, 420 mm becomes about 1.378 ft
        /// past the corner.
        /// </summary>
        private XYZ OnSheet(ViewSheet sheet, double x, double y)
        {
            var origin = _origin.TryGetValue(sheet.Id.Value, out var o) ? o : XYZ.Zero;
            return origin + new XYZ(x / 304.8, y / 304.8, 0);
        }

        /// <summary>
        /// Places a view with its box centred on a millimetre point; the centre is set again after
        /// the type change, so the box ends on the requested point whatever that change did.
        /// </summary>
        private Viewport Put(ViewSheet sheet, View view, double x, double y)
        {
            var centre = OnSheet(sheet, x, y);
            var port = Viewport.Create(_doc, sheet.Id, view.Id, centre);
            if (_viewportType != ElementId.InvalidElementId) port.ChangeTypeId(_viewportType);
            port.SetBoxCenter(centre);
            return port;
        }

        /// <summary>
        /// The new view's name must be unique in the document, so callers build names from marks,
        /// sheet numbers and section counts.
        /// </summary>
        private View Drafting(string name, int scale)
        {
            var view = ViewDrafting.Create(_doc, StructureViews.Family(_doc, ViewFamily.Drafting).Id);
            view.Name = name;
            view.Scale = scale;
            return view;
        }
        // ------------------------------------------------------------------ plans

        private void Plans(Detail detail, List<Level> levels, string prefix)
        {
            // All plans share one extent, so plans at different levels show the same area.
            var extent = PlanDrawing.Extent(_doc, detail);
            int n = 100;
            // The column plan goes on the level that the most column segments run through, with a
            // 0.05 margin above and below; on a tie, the level nearest elevation zero wins.
            var columnLevel = levels.OrderByDescending(l => detail.Columns.Count(c => c.Segments.Any(s =>
                        s.Bottom < Geo.M(l.Elevation) - 0.05 && s.Top > Geo.M(l.Elevation) + 0.05)))
                .ThenBy(l => Math.Abs(Geo.M(l.Elevation))).FirstOrDefault();
            // Each distinct beam top, rounded to two decimals, makes one beam plan; tops that
            // differ by less than the rounding step share a plan.
            var tiers = detail.Beams.Select(b => Math.Round(b.Top, 2)).Distinct().OrderBy(z => z).ToList();
            // One step per beam tier, plus one for the column plan when there are columns and a
            // level.
            Progress.Begin(StagePlans, (columnLevel == null || detail.Columns.Count == 0 ? 0 : 1) + tiers.Count);
            if (columnLevel != null && detail.Columns.Count > 0)
            {
                Progress.Item("PLAN OF COLUMNS");
                var view = PlanDrawing.Plan(_doc, columnLevel, "EMX Plan of columns", extent, _std.FramingPlan, _std.Text);
                PlanDrawing.Dimensions(_doc, view, detail, _std.Dimension);
                PlanDrawing.ColumnMarks(_doc, view, detail, Geo.M(columnLevel.Elevation) + .1, _styles, _std.Text);
                PlanDrawing.Title(_doc, view, "PLAN OF COLUMNS", _styles, _std, detail);
                // Plan sheets are numbered from 101 upward in the order drawn: the column plan
                // first, then beam tiers from lowest to highest.
                var sheet = Sheet(prefix + (++n).ToString("000"), "PLAN OF COLUMNS", "plans");
                Center(sheet, view);
            }
            foreach (var top in tiers)
            {
                var name = "PLAN OF BEAMS AT ELE. " + Labels.Elev(top);
                Progress.Item(name + "  ·  " + detail.Beams.Count(b => Math.Abs(b.Top - top) < .02) + " beam lines");
                // The level is matched to the tier within 0.02; with no such level the tier is
                // skipped with a warning and no sheet number is used.
                var level = levels.FirstOrDefault(l => Math.Abs(Geo.M(l.Elevation) - top) < .02);
                if (level == null)
                {
                    _r.Warnings.Add("Beams at " + Labels.Elev(top) + " have no level; their plan is not drawn. Make a level there and draw again.");
                    continue;
                }
                var view = PlanDrawing.Plan(_doc, level, "EMX " + name, extent, _std.FramingPlan, _std.Text);
                PlanDrawing.Dimensions(_doc, view, detail, _std.Dimension);
                PlanDrawing.BeamMarks(_doc, view, detail, top, _styles, _std.Text);
                PlanDrawing.Title(_doc, view, name, _styles, _std, detail);
                var sheet = Sheet(prefix + (++n).ToString("000"), name, "plans");
                Center(sheet, view);
            }
        }

        /// <summary>Put a plan on a sheet, on the first spot the title block leaves free.</summary>
        private (double left, double bottom, double right, double top) Center(ViewSheet sheet, View view)
        {
            // The viewport is created at the origin and moved once its size is known from the crop
            // box.
            var port = Viewport.Create(_doc, sheet.Id, view.Id, XYZ.Zero);
            if (_viewportType != ElementId.InvalidElementId) port.ChangeTypeId(_viewportType);
            var b = view.CropBox;
            // The crop box is in model feet, so feet × 304.8 / scale gives millimetres on paper;
            // for example, a 60 ft crop at 1:75 is 60 × 304.8 / 75 ≈ 243.8 mm wide.
            double w = (b.Max.X - b.Min.X) * 304.8 / view.Scale;
            double h = (b.Max.Y - b.Min.Y) * 304.8 / view.Scale;
            var cx = SheetW / 2;
            var spots = new (double X, double Y)[]
            {
                (cx, SheetH / 2),                            // middle of the sheet
                (cx, FreeTop - h / 2),                       // top of the sheet, centred
                (FreeLeft + w / 2, FreeTop - h / 2),         // top-left corner
            };
            // The spots are tried in order, and the first whose box misses every keep-out zone is
            // used.
            var spot = spots.FirstOrDefault(p => !Blocked(p.X - w / 2, p.Y - h / 2, p.X + w / 2, p.Y + h / 2));
            // FirstOrDefault gives (0, 0) when every spot is blocked, and the top-left spot is
            // then used anyway.
            if (spot.X == 0 && spot.Y == 0) spot = spots[2];
            port.SetBoxCenter(OnSheet(sheet, spot.X, spot.Y));
            // Returns the plan's box in sheet millimetres, so SlabNotes can place its notes beside
            // or under it.
            return (spot.X - w / 2, spot.Y - h / 2, spot.X + w / 2, spot.Y + h / 2);
        }

        /// <summary>The notes of a slab tier, beside the plan, on the free patch.</summary>
        private void SlabNotes(ViewSheet sheet, (double left, double bottom, double right, double top) plan,
            List<(bool Head, string[] Cells)> rows)
        {
            // one cell per heading or line, or three cells laid out in columns
            if (rows.Count == 0) return;
            // Column offsets in millimetres for three-cell rows: the first cell at 0, the second
            // at 9, the third at 46.
            double[] columns = { 0, 9, 46 };
            // An estimated block width: for three-cell rows, 46 plus the third cell's width; for
            // one-cell rows, that cell's width; any other row counts as 0; plus 2 mm spare.
            double width = rows.Max(r => r.Cells.Length == 3 ? columns[2] + Arial.Width(r.Cells[2], 2, false)
                : r.Cells.Length == 1 ? Arial.Width(r.Cells[0], r.Head ? 2.5 : 2, r.Head) : 0) + 2;
            double height = rows.Sum(r => r.Head ? 4.6 : 3.6);
            // The notes go 28 mm right of the plan, their top 4 mm below the plan's top, when they
            // stay inside the free right edge and clear the title block; otherwise they start 6 mm
            // below the plan's bottom, 4 mm in from its left.
            bool beside = plan.right + 28 + width <= FreeRight && !Blocked(plan.right + 28, plan.top - 4 - height,
                plan.right + 28 + width, plan.top - 4);
            double x = beside ? plan.right + 28 : plan.left + 4;
            double y = beside ? plan.top - 4 : plan.bottom - 6;   // under the plan when it does not fit beside
            TextNoteOptions At(double size, bool bold) => new TextNoteOptions(_styles.Text(size, bold))
            { HorizontalAlignment = HorizontalTextAlignment.Left, VerticalAlignment = VerticalTextAlignment.Top };
            foreach (var (head, cells) in rows)
            {
                if (cells.Length == 1)
                    TextNote.Create(_doc, sheet.Id, OnSheet(sheet, x, y), cells[0], At(head ? 2.5 : 2, head));
                // Only three-cell rows are laid out in columns, with the first cell bold; rows
                // with any other cell count write nothing but still move y down.
                for (int i = 0; i < cells.Length && cells.Length == 3; i++)
                    TextNote.Create(_doc, sheet.Id, OnSheet(sheet, x + columns[i], y), cells[i], At(2, i == 0));
                y -= head ? 4.6 : 3.6;
            }
        }

        // ---------------------------------------------------------------- details

        private void Columns(Detail detail, string prefix)
        {
            // Column sheets are numbered from 201 upward, one Packer page at a time.
            if (detail.ColumnTypes.Count == 0) return;
            var pack = new Packer(this, "columns", page => (prefix + (200 + page).ToString("000"),
                "REINFORCEMENT OF COLUMNS & SECTIONS"));
            Progress.Begin(StageColumns, detail.ColumnTypes.Count);
            foreach (var type in detail.ColumnTypes)
            {
                // The first column with the type's mark supplies the stack that is drawn for the
                // whole type.
                var stack = detail.Columns.First(c => c.Mark == type.Mark);
                Progress.Item(type.Mark + "  ·  " + type.Count + (type.Count == 1 ? " column" : " columns") +
                              "  ·  " + stack.Segments.Count + (stack.Segments.Count == 1 ? " storey" : " storeys"));

                // the elevation first, then every segment's section, numbered in order
                var segments = new List<ColumnSegment>();
                var view = Drafting("EMX " + type.Mark, 25);
                var draft = new Draft(_doc, view, _styles);
                // The callback gets each segment as the elevation asks for its section, and
                // returns the number that appears on the elevation: 1, 2, 3… in call order.
                ColumnDrawing.Draw(draft, stack, type, detail.Rules,
                    seg => { segments.Add(seg); return segments.Count.ToString(CultureInfo.InvariantCulture); });

                var drawings = new List<(View View, Draft Draft)> { (view, draft) };
                // One drafting view at 1:10 per segment, labelled with the same number the
                // elevation used for it.
                for (int i = 0; i < segments.Count; i++)
                {
                    var v = Drafting("EMX " + type.Mark + " SEC " + (i + 1), 10);
                    var d = new Draft(_doc, v, _styles);
                    ColumnDrawing.Section(d, segments[i], detail.Rules, (i + 1).ToString(CultureInfo.InvariantCulture));
                    drawings.Add((v, d));
                }
                // The elevation and its sections are placed as one block, so they always share a
                // sheet.
                pack.PlaceStacked(drawings);
            }
            _r.Log.Add("Columns: " + detail.ColumnTypes.Count + " types detailed.");
        }

        private void Beams(Detail detail, string prefix)
        {
            if (detail.Beams.Count == 0) return;
            // Beam sheets are numbered from 301 upward.
            var pack = new Packer(this, "beams", page => (prefix + (300 + page).ToString("000"),
                "REINFORCEMENT OF BEAMS & SECTIONS"));
            // One record per section drawn on a beam sheet: the sheet, the number given there and
            // the cut's signature; this is how a section is reused across beam lines on the same
            // sheet.
            var cuts = new List<(ViewSheet Sheet, string Number, string Signature)>();
            int sections = 0;
            // Only the first beam of each mark is detailed; the others with the same mark share
            // its drawing.
            var lines = detail.Beams.GroupBy(b => b.Mark).Select(g => g.First()).ToList();
            Progress.Begin(StageBeams, lines.Count);
            foreach (var line in lines)
            {
                Progress.Item(line.Mark + "  ·  " + line.Section + "  ·  " + line.Spans.Count +
                              (line.Spans.Count == 1 ? " span" : " spans") + "  ·  " + Labels.Elev(line.Top));

                var view = Drafting("EMX " + line.Mark, 50);
                var pending = new List<SectionDrawing.Cut>();
                var draft = new Draft(_doc, view, _styles);
                // During drawing the elevation gets placeholder marks "?1", "?2"…, one per cut in
                // call order, because section numbers depend on which sheet the beam lands on.
                BeamDrawing.Draw(draft, line, detail.Rules, s => { pending.Add(SectionDrawing.At(line, s)); return "?" + pending.Count; });

                // one small detail per distinct section
                var drawn = new List<(string Signature, View View, Draft Draft)>();
                // Cuts with the same signature share one detail view; the section text carries "§"
                // until its number is known.
                foreach (var cut in pending.GroupBy(c => c.Signature).Select(g => g.First()).ToList())
                {
                    var v = Drafting("EMX " + line.Mark + " SEC " + (drawn.Count + 1), 10);
                    var d = new Draft(_doc, v, _styles);
                    SectionDrawing.Draw(d, cut, detail.Rules, "§");
                    drawn.Add((cut.Signature, v, d));
                }

                // a section already drawn on the current sheet is not drawn again; on a new sheet every one is
                var current = pack.Current;
                var now = drawn.Where(x => !cuts.Any(c => c.Sheet == current && c.Signature == x.Signature)).ToList();
                // The elevation and the new sections are tested together with an 8 mm gap; if they
                // do not fit and the sheet already holds something, a new sheet is started, and
                // there every section is drawn, since none is on it yet.
                if (!pack.Fits(new[] { draft }.Concat(now.Select(x => x.Draft)).ToList(), 8) && !pack.Empty)
                {
                    pack.NewSheet();
                    now = drawn;
                }
                var sheet = pack.Current!;
                // Views for sections already on this sheet are deleted, since their existing
                // details and numbers are reused.
                foreach (var x in drawn.Except(now)) _doc.Delete(x.View.Id);

                // the section's number on this sheet, given the first time it is asked for
                string NumberOf(string signature)
                {
                    // A default tuple has a null Signature, which signals that this sheet has no
                    // section with this signature yet.
                    var known = cuts.FirstOrDefault(c => c.Sheet == sheet && c.Signature == signature);
                    if (known.Signature != null) return known.Number;
                    // The new number comes from the sheet's count of sections so far, so numbering
                    // restarts on each sheet.
                    var number = detail.Rules.SectionName(cuts.Count(c => c.Sheet == sheet));
                    cuts.Add((sheet, number, signature));
                    return number;
                }

                foreach (var (signature, v, d) in now)
                {
                    var mark = NumberOf(signature);
                    // The view name is built from the sheet number and the section mark, so views
                    // of the same section on different sheets get different names.
                    v.Name = "EMX " + sheet.SheetNumber + " SEC " + mark;
                    foreach (var note in d.Texts.Where(t => t.Text.Contains("§")))
                        note.Text = note.Text.TrimEnd('\r', '\n').Replace("§", mark);
                }
                // the elevation's marks are placeholders until the sections are numbered
                var elevation = draft.Texts.Where(x => x.Text.StartsWith("?")).ToList();
                // Each placeholder "?i" is replaced by the number of the i-th cut's signature;
                // repeated cuts share a signature, so they get the same mark.
                for (int i = 0; i < pending.Count; i++)
                {
                    var mark = NumberOf(pending[i].Signature);
                    foreach (var note in elevation.Where(t => t.Text.TrimEnd('\r', '\n') == "?" + (i + 1)))
                        note.Text = mark;
                }
                // Elevation and sections are placed together with an 8 mm gap, on the sheet the
                // Fits check above settled on.
                pack.Place(new[] { (view, draft) }.Concat(now.Select(x => (x.View, x.Draft))).ToList(), 8);
                sections += now.Count;
            }
            _r.Log.Add("Beams: " + lines.Count + " lines detailed" + (lines.Count < detail.Beams.Count ? " (" + detail.Beams.Count + " with the ones of the same mark)" : "") +
                       ", " + sections + " sections.");
        }

        // ------------------------------------------------------------------ slabs

        private void Slabs(Detail detail, List<Level> levels, string prefix)
        {
            if (detail.Slabs.Count == 0) return;
            var extent = PlanDrawing.Extent(_doc, detail);
            int n = 400;
            // Slab meshes are grouped by their top rounded to two decimals; each group becomes one
            // plan sheet, from 401 upward.
            var tiers = detail.Slabs.GroupBy(m => Math.Round(m.Top, 2)).OrderBy(g => g.Key).ToList();
            Progress.Begin(StageSlabs, tiers.Count);
            foreach (var group in tiers)
            {
                // Counts the extra-bar zones that belong to any mesh of this tier, for the
                // progress line only.
                var extras = detail.SlabExtras.Count(x => group.Any(m => m.Mark == x.Mesh));
                Progress.Item("ELE. " + Labels.Elev(group.Key) + "  ·  " + string.Join(", ", group.Select(m => m.Mark)) +
                              "  ·  " + extras + (extras == 1 ? " extra-bar zone" : " extra-bar zones"));
                // A tier with no level within 0.02 is skipped with a warning, and no sheet number
                // is used.
                var level = levels.FirstOrDefault(l => Math.Abs(Geo.M(l.Elevation) - group.Key) < .02);
                if (level == null)
                {
                    _r.Warnings.Add("Slabs at " + Labels.Elev(group.Key) + " have no level; their plan is not drawn. Make a level there and draw again.");
                    continue;
                }
                var name = "PLAN OF SLAB REINFORCEMENT AT ELE. " + Labels.Elev(group.Key);
                var view = PlanDrawing.Plan(_doc, level, "EMX " + name, extent, _std.SlabPlan, _std.Text);
                PlanDrawing.Dimensions(_doc, view, detail, _std.Dimension);
                foreach (var mesh in group) PlanDrawing.SlabMarks(_doc, view, mesh, _styles, _std.Text);
                PlanDrawing.SlabExtras(_doc, view, detail.SlabExtras.Where(x => group.Any(m => m.Mark == x.Mesh)), _styles, _std.Text);
                PlanDrawing.Title(_doc, view, name, _styles, _std, detail);
                var sheet = Sheet(prefix + (++n).ToString("000"), name, "slabs");
                // Center places the plan and returns its box, which SlabNotes uses to put the
                // notes beside or under it.
                SlabNotes(sheet, Center(sheet, view), PlanDrawing.SlabNotes(group, detail.SlabExtras));
            }
            _r.Log.Add("Slabs: " + detail.Slabs.Count + " meshes, " + detail.Slabs.Sum(m => m.LabelsAt.Count) + " pieces labelled.");
        }

        // ------------------------------------------------------------- schedules

        private void Schedules(Detail detail, string prefix)
        {
            // Schedule sheets are numbered from 501 upward, laid out with a 12 mm gap.
            var pack = new Packer(this, "schedules", page => (prefix + (500 + page).ToString("000"), "BAR SCHEDULES"));
            // the columns' and the beams' positions are split into a bar schedule and a stirrup schedule
            var jobs = new List<(string Title, List<SchedulePosition> Positions)>();
            foreach (var group in new[] { "columns", "beams", "slabs" })
            {
                var positions = detail.Schedule.Where(p => p.Group == group).ToList();
                if (group == "slabs")
                    jobs.Add(("Slab Rebars Schedule", positions));
                else
                {
                    var kind = group == "columns" ? "Column" : "Beam";
                    // A position whose name starts with "S" counts as a stirrup; every other
                    // column or beam position goes to the bar schedule.
                    jobs.Add((kind + " Rebars Schedule", positions.Where(p => !p.Pos.StartsWith("S")).ToList()));
                    jobs.Add((kind + " Stirrups Schedule", positions.Where(p => p.Pos.StartsWith("S")).ToList()));
                }
            }
            // Jobs with no positions are dropped; each remaining job is split into pages by
            // ScheduleDrawing.Pages, and the progress step count is the total number of pages.
            var pages = jobs.Where(j => j.Positions.Count > 0).Select(j => (j.Title, j.Positions, Pages: ScheduleDrawing.Pages(j.Positions))).ToList();
            Progress.Begin(StageSchedules, pages.Sum(j => j.Pages.Count));
            foreach (var (title, rows, groups) in pages)
            {
                for (int page = 0; page < groups.Count; page++)
                {
                    // A page number is added only when a schedule runs over more than one page, as
                    // in "Beam Rebars Schedule (2/3)".
                    var name = title + (groups.Count > 1 ? " (" + (page + 1) + "/" + groups.Count + ")" : "");
                    Progress.Item(name);
                    // Drafting views at scale 1, so sizes drawn in the draft are sheet
                    // millimetres.
                    var view = Drafting("EMX " + name, 1);
                    var draft = new Draft(_doc, view, _styles);
                    // Only the last page receives the total weight of all the job's positions;
                    // earlier pages get null.
                    ScheduleDrawing.Draw(draft, name, groups[page], page == groups.Count - 1 ? rows.Sum(p => p.Weight) : null);
                    pack.Place(view, draft, 12);
                }
            }
            _r.Log.Add("Schedules: columns " + Tonnes(detail, "columns") + ", beams " + Tonnes(detail, "beams") +
                       ", slabs " + Tonnes(detail, "slabs") + ".");
        }

        private static string Tonnes(Detail detail, string group)
        {
            // The group's schedule weight is divided by 1000 and printed with two decimals and "
            // t", with the invariant culture so the decimal sign is always a point.
            return (Schedule.Weight(detail.Schedule, group) / 1000).ToString("0.00", CultureInfo.InvariantCulture) + " t";
        }

        // ---------------------------------------------------------------- packing

        /// <summary>Places drawn details on sheets, starting a new sheet where the page is used up.</summary>
        private sealed class Packer
        {
            /// <summary>
            /// The Packer keeps a cursor: _x and _y are the top-left of the next free spot in sheet
            /// millimetres, and _rowH is the height of the tallest box in the current row.
            /// </summary>
            private readonly DrawingSet _set;
            /// <summary>
            /// Maps a page count (1, 2, …) to the sheet number and name of that page.
            /// </summary>
            private readonly Func<int, (string Number, string Name)> _next;
            private readonly string _part;
            private int _page;
            private ViewSheet? _sheet;
            private double _x, _y, _rowH;

            public Packer(DrawingSet set, string part, Func<int, (string, string)> next) { _set = set; _part = part; _next = next; }

            public ViewSheet? Current => _sheet;
            /// <summary>
            /// Each call uses the next page number and resets the cursor to the top-left of the
            /// free area.
            /// </summary>
            public void NewSheet()
            {
                var name = _next(++_page);
                _sheet = _set.Sheet(name.Number, name.Name, _part);
                _x = FreeLeft; _y = FreeTop;         // top-left of the drawable area
                _rowH = 0;
            }

            /// lays drawings row by row, below and to the right, between the bands that are free
            private List<(double X, double Y)>? Plan(IList<Draft> drafts, double gap, bool anyway, out (double x, double y, double b) end)
            {
                // Each draft gets 2 mm clear on every side, so its box is 4 mm wider and taller
                // than the drawing.
                return Plan(drafts.Select(d => (d.Width + 4, d.Height + 4)).ToList(), gap, anyway, out end);
            }

            /// <summary>
            /// Works out the box centres without changing the cursor; the caller stores the
            /// returned end state only when it really places. With anyway true, a box that
            /// overflows the bottom or hits the title block is still placed.
            /// </summary>
            private List<(double X, double Y)>? Plan(IList<(double, double)> boxes, double gap, bool anyway,
                out (double x, double y, double b) end)
            {
                // For example, from (20, 574) with gap 8, a 104 × 64 box gets centre (72, 542),
                // and the cursor moves to x = 132 with row height 64.
                var x = _x; var y = _y; var rowH = _rowH;
                var placed = new List<(double X, double Y)>();
                foreach (var (w, h) in boxes)
                {
                    // Moves to the next row while the box runs past the right edge or hits a
                    // keep-out zone; at the left edge it never wraps, so a box too wide for the
                    // sheet stays in the row.
                    while (x > FreeLeft + .000001 && (x + w > FreeRight || Blocked(x, y - h, x + w, y)))
                    {
                        x = FreeLeft; y -= rowH + gap; rowH = 0;
                    }
                    // Below the bottom margin, or still blocked at the row start, means the set
                    // does not fit on this sheet.
                    if ((y - h < FreeBottom || Blocked(x, y - h, x + w, y)) && !anyway)
                    {
                        end = default;
                        return null;
                    }
                    placed.Add((x + w / 2, y - h / 2));
                    x += w + gap; rowH = Math.Max(rowH, h);
                }
                end = (x, y, rowH);
                return placed;
            }

            /// whether the next detail would still go on the current sheet
            public bool Fits(IList<Draft> drafts, double gap)
            {
                // Always false before the first sheet exists, which makes callers start one.
                return _sheet != null && Plan(drafts, gap, false, out _) != null;
            }

            public void Place(IList<(View View, Draft Draft)> items, double gap = 10)
            {
                var drafts = items.Select(i => i.Draft).ToList();
                // A fresh sheet is started only when the current one already holds something, so
                // items too big for a page are placed on an empty page anyway instead of opening
                // endless new pages.
                if (!Fits(drafts, gap) && !Empty) NewSheet();       // fresh page, big ones go on one
                var spots = Plan(drafts, gap, true, out var end)!;
                for (int i = 0; i < items.Count; i++) _set.Put(_sheet!, items[i].View, spots[i].X, spots[i].Y);
                (_x, _y, _rowH) = end;
            }

            /// <summary>
            /// True only for an existing sheet whose cursor is still at the top-left, meaning
            /// nothing has been placed on it; false when there is no sheet.
            /// </summary>
            public bool Empty => _sheet != null && _x <= FreeLeft + .000001 && _y >= FreeTop - .000001;

            public void Place(View view, Draft d, double gap = 10) { Place(new[] { (view, d) }, gap); }

            /// <summary>Puts a column's drawings on the next free patch of sheet, elevation first,
            /// its sections beside it in columns - not on a sheet each.</summary>
            public void PlaceStacked(IList<(View View, Draft Draft)> items, double gap = 6)
            {
                // Builds the block in local millimetres first: the elevation on the left, then
                // sections stacked downward in columns no taller than the taller of the elevation
                // and the tallest section.
                var head = items[0].Draft;
                double width = head.Width + 4;
                double height = head.Height + 4;
                // With no sections, the height of the rest is 0, so the block is just the
                // elevation.
                var rest = items.Skip(1).Select(i => i.Draft.Height + 4).DefaultIfEmpty(0).Max();
                double total = Math.Max(height, rest);
                // the picture below is laid at origin (0,0); sheet placements are its boxes'
                // MIDPOINTS measured from the patch's top-left corner
                var local = new List<(double X, double Y)> { (width / 2, -height / 2) };
                double x = width + gap;
                double y = 0, column = 0;
                double tall = height;
                foreach (var (_, d) in items.Skip(1))
                {
                    double w = d.Width + 4;
                    double h = d.Height + 4;
                    // A section that would pass the block's height starts a new column right of
                    // the widest one; for example, sections 54 mm tall with gap 6 in a 204 mm
                    // block start at 0, 60 and 120, and a fourth starts a new column.
                    if (y > 0 && y + h > total) { x += column + gap; y = 0; column = 0; }
                    local.Add((x + w / 2, -(y + h / 2)));
                    y += h + gap;
                    column = Math.Max(column, w);
                    tall = Math.Max(tall, y - gap);
                }
                // The block's total width: up to the right edge of the last section column, or
                // just the elevation when there are no sections.
                double need = items.Count > 1 ? x + column : width;
                var box = new List<(double X, double Y)> { (need, tall) };   // the whole patch
                // The whole block is planned as one box, so a column's drawings always go on one
                // sheet; if it does not fit, a new sheet is started unless the current one is
                // empty.
                if ((_sheet == null || Plan(box, gap, false, out _) == null) && !Empty) NewSheet();
                var at = Plan(box, gap, true, out var end)![0];
                // Converts the block's centre back to its top-left corner, since the local
                // positions are measured from there.
                double left = at.X - need / 2, top = at.Y + tall / 2;
                for (int i = 0; i < items.Count; i++)
                    _set.Put(_sheet!, items[i].View, left + local[i].X, top + local[i].Y);
                (_x, _y, _rowH) = end;
            }
        }

        // --------------------------------------------------------------- list of drawings

        /// <summary>The index's own sheet: every sheet the set made, by number, with the notes that
        /// are printed on every structural drawing.</summary>
        private void Index(ViewSheet sheet, Detail detail)
        {
            var view = Drafting("EMX List of drawings", 1);
            var draft = new Draft(_doc, view, _styles);
            var sheets = _sheets.OrderBy(s => s.SheetNumber, StringComparer.Ordinal).ToList();
            var info = TitleStore.Load(_doc);
            // The drawing-number column appears only with the Torbelio block and a number prefix
            // set in the title information.
            var numbered = !_plainBlock && !string.IsNullOrWhiteSpace(info.NumberPrefix);
            // Column widths in millimetres, in the order of the headings below; the table is about
            // 246 or 214 mm wide.
            double[] widths = numbered ? new[] { 12.0, 22, 58, 140, 14 } : new[] { 14.0, 34, 150, 16 };
            var headings = numbered
                ? new[] { "NO.", "SHEET", "DWG NO.", "TITLE", "SIZE" }
                : new[] { "NO.", "DWG NO.", "TITLE", "SIZE" };
            const double rowH = 9.0;
            double top = 0;
            double total = widths.Sum();
            draft.Text(0, top + 6, "LIST OF DRAWINGS", 5, "left", 0, true);
            // The frame's height is the 10 mm heading band plus 9 mm per sheet; for example, 5
            // sheets give a frame from y = −55 to 0.
            draft.Rect(0, top - 10 - sheets.Count * rowH, total, top, "medium");
            double left = 0;
            for (int i = 0; i < widths.Length; i++)
            {
                draft.Text(left + widths[i] / 2, top - 7, headings[i], 3, "center", 0, true);
                left += widths[i];
                // Vertical separators go between columns only, since the frame already draws the
                // outer edges.
                if (i < widths.Length - 1) draft.Line(left, top - 10 - sheets.Count * rowH, left, top, "thin");
            }
            draft.Line(0, top - 10, total, top - 10, "medium");
            for (int r = 0; r < sheets.Count; r++)
            {
                // Row r's baseline is 9 mm lower for each row, with its text 2.8 mm above that
                // line.
                double rowTop = top - 10 - (r + 1) * rowH;
                draft.Line(0, rowTop, total, rowTop, "thin");
                string[] cells = numbered
                    ? new[] { (r + 1).ToString(CultureInfo.InvariantCulture), sheets[r].SheetNumber,
                        TitleBlock.Number(info, Facts(sheets[r], info)) + "  " + Facts(sheets[r], info).Index + "/" + Facts(sheets[r], info).Count,
                        sheets[r].Name, info.Format }
                    : new[] { (r + 1).ToString(CultureInfo.InvariantCulture), sheets[r].SheetNumber, sheets[r].Name, "A1" };
                left = 0;
                for (int c = 0; c < cells.Length; c++) { draft.Text(left + widths[c] / 2, rowTop + 2.8, cells[c], 2.5, "center", 0, false); left += widths[c]; }
            }

            // the notes a structural drawing set carries, as real text: bars, covers, laps, and
            // that the dimensions are millimetres
            var standards = detail.Rules;
            string[] notes =
            {
                "GENERAL NOTES:",
                "1- ALL DIMENSIONS AND ELEVATIONS ARE IN MILLIMETRES.",
                "2- CONCRETE COVER TO THE BARS: COLUMNS AND BEAMS " + Bars.Mm(standards.ColumnCover) + " mm, " +
                    "SLABS " + Bars.Mm(standards.SlabCover) + " mm, " +
                    "FOUNDATIONS " + Bars.Mm(standards.FoundationCover) + " mm.",
                "3- LAP AND ANCHORAGE LENGTHS AS THE LAP TABLE; COLUMN BARS ARE LAPPED ABOVE EACH FLOOR.",
                "4- STIRRUPS AND TIES Ø" + standards.StirrupBar + " WITH 135° HOOKS; " +
                    (standards.Special ? "SPECIAL" : "INTERMEDIATE") + " DUCTILITY DETAILING.",
                "5- STRUCTURE AND REINFORCEMENT FROM THE ETABS DESIGN; LEVELS AND GRIDS FROM THE ARCHITECTURAL ORDER.",
                "6- ALL DATA AND DIMENSIONS MUST BE CHECKED BEFORE CONSTRUCTION.",
            };
            double y = top - 30 - sheets.Count * rowH;
            for (int i = 0; i < notes.Length; i++) draft.Text(0, y - i * 7, notes[i], i == 0 ? 3.5 : 2.5, "left", 0, i == 0);

            // The index goes at the top-left of the free area; Put takes a centre, so half the
            // padded draft size is added to the corner.
            Put(sheet, view, FreeLeft + (draft.Width + 4) / 2, FreeTop - (draft.Height + 4) / 2);
        }
    }
}
