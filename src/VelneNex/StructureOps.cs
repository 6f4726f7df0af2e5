/*
 * Runs the chat's structure operations on the open Revit document: importing an ETABS model,
 * reading slab moments, placing rebar and drafting sheets. Each public op reads its switches from
 * Args and builds an options object. It then hands that object and the document to an importer,
 * rebar or drawing class, and copies the returned report's log lines, warnings and element ids
 * back through OpContext. Bad switches end an op through c.Fail. Reinforce and Drawings both start
 * from the Detail that StructureRebar.DetailFor reads, and both show a progress window whose Stop
 * ends the op as a failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Torbelio.Structure;
using Torbelio.Structure.Detailing;

namespace VelneNex
{
    /// <summary>Structure: ETABS import and its drawings, run from the chat.</summary>
    internal static class StructureOps
    {
        /// <summary>"etabs" (a running model, or "file"="a .e2k"), plus the same switches the form offers.</summary>
        public static void Etabs(OpContext c, Args a)
        {
            // A "slabs" switch takes over the whole op, so none of the import switches are read.
            if (a.Has("slabs"))
            {
                Slabs(c, a);
                return;
            }
            // "source" equal to "etabs" in any case reads the running model; any other value is
            // taken as a file path, e.g. "tower.e2k" goes to FromFile("tower.e2k").
            string from = a.Str("source", false) ?? "etabs";
            // Options are read first, so a bad switch fails before any model is read, and the live
            // read is given their Design flag.
            ImportOptions opts = Options(c, a);
            StructureModel m = string.Equals(from, "etabs", StringComparison.OrdinalIgnoreCase)
                ? EtabsSource.FromEtabs(opts.Design) : EtabsSource.FromFile(from);
            StructureImport importer = new StructureImport(c.Doc);
            ImportReport report;
            try
            {
                // A preview calls Preview instead of Run, and below it reports no changed
                // elements.
                if (a.Bool("preview", false))
                    report = importer.Preview(m, opts);
                else
                {
                    // If earlier imports know what is gone from ETABS, deleting them is said out first.
                    bool asked = opts.DeleteMissing;
                    // Deleting needs both deleteMissing and confirm. For example, deleteMissing
                    // true with no confirm runs with DeleteMissing off, and if the report counts 3
                    // missing elements the op stops with NeedsConfirm naming 3.
                    opts.DeleteMissing = asked && a.Bool("confirm", false);
                    report = importer.Run(m, opts);
                    // This is thrown only when deletion was asked for, was not confirmed, and Run
                    // found missing elements; otherwise the run ends as usual.
                    if (asked && !a.Bool("confirm", false) && report.Missing > 0)
                        throw new NeedsConfirm(report.Missing + " element(s) made from ETABS before are no longer in ETABS. "
                            + "Delete them? Send the same op with \"confirm\": true to delete them; nothing was changed.");
                }
            }
            catch (ArgumentException e) { throw c.Fail(e.Message); }
            // The report's source is logged first, then its log lines in their order.
            c.Log(report.Source);
            foreach (string line in report.Log) c.Log(line);

            // Where the two models differ is the engineer's to see.
            var conflicts = report.Conflicts.Where(x => x.Severity != "info").ToList();
            // Conflicts of severity "info" are dropped; the rest are joined into one log line.
            if (conflicts.Count > 0)
                c.Log("Where ETABS and the order differ: " + string.Join(" ", conflicts.Select(x => x.Text)));
            // At most 40 warnings go to the reply; with 57 warnings, 40 are shown and then "… and
            // 17 more warnings."
            foreach (string w in report.Warnings.Take(40)) c.Reply.Warnings.Add(w);
            if (report.Warnings.Count > 40) c.Reply.Warnings.Add("… and " + (report.Warnings.Count - 40) + " more warnings.");

            // The report keeps created ids as long values, so each is wrapped in an ElementId.
            foreach (long id in report.Created) c.Created(new ElementId(id));
            // Only a real run reports updated elements; a preview changes nothing.
            if (!a.Bool("preview", false)) c.Changed(report.Updated);
        }

        /// <summary>Reads the slab model: its moments, for sizing the rebar.</summary>
        private static void Slabs(OpContext c, Args a)
        {
            // The ! relies on Etabs having checked Has("slabs") before calling here.
            JsonElement value = a.Get("slabs")!.Value;
            if (value.ValueKind == JsonValueKind.String
                && string.Equals(value.GetString(), "forget", StringComparison.OrdinalIgnoreCase))
            {
                // Saving null clears the stored slab moments.
                ModelStore.SaveSlabs(c.Doc, null);
                c.Log("The slab moments are forgotten: the slab mesh is the rules' again.");
                return;
            }
            // Any value but JSON true or the string "forget", false included, is refused.
            if (value.ValueKind != JsonValueKind.True)
                throw c.Fail("«slabs» is true (read the slab model's moments from ETABS) or \"forget\".");

            SlabForces slabs = EtabsSource.SlabsFromEtabs();
            // With no elements nothing is saved; the failure gives the reader's problems if it has
            // any, or else a general message.
            if (slabs.Elements.Count == 0)
                throw c.Fail("nothing read: " + (slabs.Problems.Count > 0
                    ? string.Join(" ", slabs.Problems)
                    : "the model open in ETABS has no floor slabs with results."));
            // Problems still become warnings when elements were read.
            ModelStore.SaveSlabs(c.Doc, slabs);
            c.Log("Slab moments read from «" + slabs.Source?.Title + "»: " + slabs.Elements.Count
                + " elements, " + slabs.Combos.Count + " combinations.");
            foreach (string p in slabs.Problems) c.Reply.Warnings.Add(p);

            // What the detailing notes say about these moments.
            try
            {
                // Only notes about the checked moments or a missing slab are logged; an ArgError
                // from DetailFor is swallowed, so the saved moments and the op's success stand.
                foreach (string n in StructureRebar.DetailFor(c.Doc).Notes
                    .Where(n => n.Contains("checked with") || n.Contains("the slab model has no slab")))
                    c.Log(n);
            }
            catch (ArgError) { }
        }

        /// <summary>The parts <c>only</c> takes: 'columns', 'beams', 'floors', 'walls'.</summary>
        public static readonly string[] Parts = { "columns", "beams", "floors", "walls" };

        /// <summary>
        /// A preview only prints the detail report; otherwise rebar is made under a progress
        /// window.
        /// </summary>
        public static void Reinforce(OpContext c, Args a)
        {
            if (a.Bool("preview", false))
            {
                // The report text is split on '\n' so that each line logs on its own.
                foreach (string l in DetailText.Report(StructureRebar.DetailFor(c.Doc)).Split('\n')) c.Log(l);
                return;
            }

            // The using disposes the progress window when the method ends, whether it returns or
            // throws.
            using var progress = Progress.Show("Torbelio — Reinforce", "Making the rebar (asked in the chat)",
                c.App.MainWindowHandle, StructureRebar.Stages(false));
            progress.Begin("Reading the design", 0, 3);
            Detail detail = StructureRebar.DetailFor(c.Doc);
            // Beams, columns and slabs default to on; without "only", Only is an empty list.
            var opts = new RebarOptions
            {
                Beams = a.Bool("beams", true), Columns = a.Bool("columns", true), Slabs = a.Bool("slabs", true),
                Only = a.Has("only") ? a.Strs("only") : new System.Collections.Generic.List<string>(),
            };
            // A mark that names nothing is refused.
            var missing = opts.Only.Where(m => !detail.Beams.Any(b => SameMark(b.Mark, m))
                && !detail.ColumnTypes.Any(t => SameMark(t.Mark, m)) && !detail.Slabs.Any(s => SameMark(s.Mark, m))).ToList();
            // Each mark in "only" must match a beam line, column type or slab mark, whatever its
            // case. For example, "B99" with beam lines B1 to B40 fails with "Beam lines are
            // B1…B40," followed by every column type and slab mesh mark.
            if (missing.Count > 0) throw c.Fail("there is no beam line, column type or slab mesh " + string.Join(", ", missing) + "."
                + (detail.Beams.Count > 0 ? " Beam lines are " + detail.Beams.First().Mark + "…" + detail.Beams.Last().Mark + "," : "")
                + " column types " + string.Join(", ", detail.ColumnTypes.Select(t => t.Mark))
                + ", slab meshes " + string.Join(", ", detail.Slabs.Select(s => s.Mark)) + ".");
            RebarReport report;
            try
            {
                // Progress is handed in so Stop can throw Stopped from inside Run.
                report = new StructureRebar(c.Doc) { Progress = progress }.Run(detail, opts);
            }
            catch (Stopped) { throw c.Fail("the engineer pressed Stop in the progress window, so nothing was changed."); }
            foreach (string line in report.Log) c.Log(line);
            // Only the first 20 warnings are passed on, with no count of the rest.
            foreach (string w in report.Warnings.Take(20)) c.Reply.Warnings.Add(w);
            c.Changed(report.Made);
        }

        /// <summary>Sets the title block's fields (kept on the document, for the next reinforcement), then drafts.</summary>
        public static void Drawings(OpContext c, Args a)
        {
            // Given title fields are merged into the stored title block and saved before drafting,
            // so they stay on the document even if the drawings are stopped.
            if (a.Get("title") is JsonElement t)
            {
                TitleInfo cur = TitleStore.Merge(TitleStore.Load(c.Doc), t);
                TitleStore.Save(c.Doc, cur);
                // The log names the fields that were set, not their values.
                c.Log("Title block: " + string.Join(", ", t.EnumerateObject().Select(p => p.Name)) + " set.");
            }

            using var progress = Progress.Show("Torbelio — Drawings", "Making the drawings (asked in the chat)",
                c.App.MainWindowHandle, DrawingSet.Stages(false, false));
            progress.Begin("Reading the design", 0, 3);
            Detail detail = StructureRebar.DetailFor(c.Doc);
            // Every kind of drawing defaults to on.
            var options = new DrawingOptions
            {
                Plans = a.Bool("plans", true), Columns = a.Bool("columns", true), Beams = a.Bool("beams", true), Slabs = a.Bool("slabs", true), Schedules = a.Bool("schedules", true),
            };
            DrawingReport report;
            try
            {
                report = new DrawingSet(c.Doc) { Progress = progress }.Run(detail, options);
            }
            catch (Stopped) { throw c.Fail("the engineer pressed Stop in the progress window, so nothing was changed."); }
            foreach (string line in report.Log) c.Log(line);
            c.Log("sheets: " + string.Join(", ", report.Sheets.Select(s => s.Number + " " + s.Name)));
            // Every drawing warning is passed on, with no cap.
            foreach (string w in report.Warnings) c.Reply.Warnings.Add(w);

            // A PDF is exported unless "pdf" is false.
            if (a.Bool("pdf", true))
            {
                string folder = StructureSteps.DefaultPdfFolder(c.Doc);
                // The document is held in a local variable so the deferred export uses it.
                Document doc = c.Doc;
                // The export is deferred through c.Later, and its result is added to the reply log
                // directly.
                c.Later(() => c.Reply.Log.Add("PDF: " + DrawingSet.ExportPdf(doc, folder, options.Prefix)));
            }
        }

        /// <summary>
        /// Design, merging floors and orderWins default to true, and deleteMissing defaults to
        /// false.
        /// </summary>
        private static ImportOptions Options(OpContext c, Args a)
        {
            var o = new ImportOptions
            {
                Design = a.Bool("design", true), MergeFloors = a.Bool("merge", true), DeleteMissing = a.Bool("deleteMissing", false),
            };
            o.Align.OrderWins = a.Bool("orderWins", true);
            if (a.Has("only"))
            {
                // Part names are trimmed and lowercased, and unknown ones fail. Given parts are
                // turned on and all others off, so "Beams , walls" sets Beams and Walls and clears
                // Columns and Floors.
                var parts = a.Strs("only").Select(s => s.Trim().ToLowerInvariant()).ToList();
                var bad = parts.Where(s => !Parts.Contains(s)).ToList();
                if (bad.Count > 0) throw c.Fail("«only» takes " + string.Join(", ", Parts) + " — not " + string.Join(", ", bad) + ".");
                o.Columns = parts.Contains("columns"); o.Beams = parts.Contains("beams");
                o.Floors = parts.Contains("floors"); o.Walls = parts.Contains("walls");
            }
            if (a.Has("stories"))
            {
                JsonElement m = a.Get("stories")!.Value;
                if (m.ValueKind != JsonValueKind.Object)
                    throw c.Fail("«stories» is an object: {\"ETABS story\": \"project level name, or its elevation in m\"}.");
                // A numeric story value becomes a round-trip invariant string (3.5 becomes "3.5");
                // any other value is read with GetString.
                foreach (JsonProperty p in m.EnumerateObject())
                    o.Align.Stories[p.Name] = p.Value.ValueKind == JsonValueKind.Number
                        ? p.Value.GetDouble().ToString("R", CultureInfo.InvariantCulture) : p.Value.GetString();
            }
            if (a.Has("grids"))
            {
                JsonElement m = a.Get("grids")!.Value;
                if (m.ValueKind != JsonValueKind.Object)
                    throw c.Fail("«grids» is an object: {\"grid label\": its place in m, in ETABS's axes}.");
                foreach (JsonProperty p in m.EnumerateObject())
                {
                    // The first grid whose value isn't a number stops the op; grids set before it
                    // stay only in this options object.
                    if (p.Value.ValueKind != JsonValueKind.Number)
                        throw c.Fail("grid «" + p.Name + "»: give a number of metres.");
                    o.Align.Grids[p.Name] = p.Value.GetDouble();
                }
            }
            return o;
        }

        /// <summary>Marks match whatever their case.</summary>
        internal static bool SameMark(string x, string y) { return string.Equals(x, y, StringComparison.OrdinalIgnoreCase); }
    }
}
