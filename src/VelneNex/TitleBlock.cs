using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace VelneNex;

/// <summary>
/// The Torbelio A1 title block: a family of its own, drawn once into the project — the sheet's frame and a panel of
/// captioned cells in its bottom-right corner. What each sheet says in those cells is written onto the sheet as text,
/// from the project's title fields and the sheet's own facts. Everything is in sheet millimetres from the block's
/// lower-left corner.
/// </summary>
internal static class TitleBlock
{
    public const string FamilyName = "Torbelio A1";
    /// <summary>
    /// 841 × 594 is the A1 sheet in millimetres. Right works out at 831.
    /// </summary>
    private const double Width = 841, Height = 594, Margin = 10;
    // the panel, and its rows from the bottom up
    private const double Left = 651, Right = Width - Margin, Bottom = Margin, Top = 280;
    /// <summary>
    /// The table spans 152 to 264 in 7 mm rows, 16 rows in all. The top row holds the headings.
    /// </summary>
    private const double RevisionsTop = 264, RevisionRow = 7, RevisionsBottom = 152;
    /// <summary>
    /// These are column edges. The outer two are the panel's sides, and the first four are where
    /// the headings start.
    /// </summary>
    private static readonly double[] RevisionColumns = { Left, 666, 696, 801, Right };

    /// <summary>The sheet rectangles the block covers (x0, y0, x1, y1): drawings keep out of them.</summary>
    public static List<(double, double, double, double)> KeepOut { get; } = new() { (Left, Bottom, Right, Top) };

    // the panel's cells: caption, corners, and what is written in it
    private static readonly (string Caption, double X0, double Y0, double X1, double Y1, string Key)[] Cells =
    {
        ("DRAWING NO.", Left, Bottom, 771, 28, "number"), ("SHEET", 771, Bottom, Right, 28, "sheet"),
        ("SCALE", Left, 28, 711, 42, "scale"), ("SIZE", 711, 28, 771, 42, "format"), ("DATE", 771, 28, Right, 42, "date"),
        ("DRAWING TITLE", Left, 42, Right, 68, "title"),
        ("DESIGNED", Left, 68, 696, 88, "designedBy"), ("DRAWN", 696, 68, 741, 88, "drawnBy"),
        ("CHECKED", 741, 68, 786, 88, "checkedBy"), ("APPROVED", 786, 68, Right, 88, "approvedBy"),
        ("PROJECT", Left, 88, Right, 108, "project"),
        ("CONTRACTOR", Left, 108, Right, 124, "contractor"),
        ("CLIENT", Left, 124, Right, 140, "client"),
        ("GENERAL NOTES", Left, 140, Right, RevisionsBottom, "notes"),
        ("REVISIONS", Left, RevisionsTop, Right, Top, ""),
    };
    private static readonly string[] RevisionHeads = { "REV.", "DATE", "DESCRIPTION", "BY" };

    /// <summary>The Torbelio A1 title block type, drawn and loaded into the project when it has none.</summary>
    public static ElementId Ensure(Document doc)
    {
        // The family is found by family name, not by type name, since a loaded type is renamed
        // "A1".
        var symbol = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_TitleBlocks)
            .Cast<FamilySymbol>().FirstOrDefault(s => s.FamilyName == FamilyName);
        if (symbol == null)
        {
            var app = doc.Application;
            var family = app.NewFamilyDocument(Path.Combine(app.FamilyTemplatePath, "Titleblocks", "A1 metric.rft"));
            string file;
            try
            {
                // The family document needs its own transaction. It is saved to a file before
                // closing, because loading reads the file.
                using (var t = new Transaction(family, FamilyName)) { t.Start(); Draw(family); t.Commit(); }
                file = FamilyLoader.SaveApart(family, FamilyName);
            }
            finally { family.Close(false); }
            if (!doc.LoadFamily(file, out var loaded) || loaded == null)
                throw new ArgError("the title block «" + FamilyName + "» could not be loaded into the project.");
            symbol = (FamilySymbol)doc.GetElement(loaded.GetFamilySymbolIds().First());
            symbol.Name = "A1";
        }
        // A symbol must be active before it can be placed on a sheet.
        if (!symbol.IsActive) symbol.Activate();
        return symbol.Id;
    }

    /// <summary>
    /// Sheet millimetres go to metres before Geo.Ft. 841 becomes 0.841.
    /// </summary>
    private static XYZ At(double x, double y) => new XYZ(Geo.Ft(x / 1000), Geo.Ft(y / 1000), 0);

    // the frame, the panel's lines and its captions, in the family's own view
    private static void Draw(Document family)
    {
        // Everything is drawn in the family's first non-template view.
        var view = new FilteredElementCollector(family).OfClass(typeof(View)).Cast<View>().First(v => !v.IsTemplate);
        void Line(double x0, double y0, double x1, double y1) =>
            family.FamilyCreate.NewDetailCurve(view, Autodesk.Revit.DB.Line.CreateBound(At(x0, y0), At(x1, y1)));
        void Rect(double x0, double y0, double x1, double y1)
        {
            Line(x0, y0, x1, y0); Line(x1, y0, x1, y1); Line(x1, y1, x0, y1); Line(x0, y1, x0, y0);
        }
        Rect(0, 0, Width, Height);                                    // the paper's edge, where it is cut
        Rect(Margin, Margin, Width - Margin, Height - Margin);
        foreach (var c in Cells) Rect(c.X0, c.Y0, c.X1, c.Y1);
        Rect(Left, RevisionsBottom, Right, RevisionsTop);
        // The lines fall at 257, 250 … 159, fifteen in all. The tolerance stops one being drawn
        // over the bottom edge, which the rectangle already draws.
        for (double y = RevisionsTop - RevisionRow; y > RevisionsBottom + 1e-6; y -= RevisionRow) Line(Left, y, Right, y);
        // Only the inner dividers are drawn. The outer edges come from the rectangle.
        for (int i = 1; i < RevisionColumns.Length - 1; i++) Line(RevisionColumns[i], RevisionsBottom, RevisionColumns[i], RevisionsTop);

        var text = new FilteredElementCollector(family).OfClass(typeof(TextNoteType)).FirstElementId();
        // Without a text type the frame and lines stay but the captions are left out.
        if (text == ElementId.InvalidElementId) return;
        var top = new TextNoteOptions(text) { HorizontalAlignment = HorizontalTextAlignment.Left, VerticalAlignment = VerticalTextAlignment.Top };
        // Captions hang from the cell's top, 1.5 mm in and 1.2 mm down.
        foreach (var c in Cells) TextNote.Create(family, view.Id, At(c.X0 + 1.5, c.Y1 - 1.2), c.Caption, top);
        for (int i = 0; i < RevisionHeads.Length; i++)
            TextNote.Create(family, view.Id, At(RevisionColumns[i] + 1.5, RevisionsTop - 1.2), RevisionHeads[i], top);
    }

    /// <summary>Writes the project's title fields and the sheet's facts into the block on <paramref name="sheet"/>,
    /// whose lower-left corner is at <paramref name="origin"/>.</summary>
    public static void Fill(Document doc, ViewSheet sheet, XYZ origin, TitleInfo info, SheetFacts facts, Styles styles)
    {
        void Write(double x, double y, string? text, double size, bool bold)
        {
            // Empty or blank values write nothing, so unset fields leave the cell bare.
            if (string.IsNullOrWhiteSpace(text)) return;
            var options = new TextNoteOptions(styles.Text(size, bold))
            { HorizontalAlignment = HorizontalTextAlignment.Left, VerticalAlignment = VerticalTextAlignment.Bottom };
            TextNote.Create(doc, sheet.Id, origin + At(x, y), text, options);
        }
        foreach (var c in Cells.Where(c => c.Key != ""))
        {
            // Sizes are sheet millimetres: the number at 5 bold, the title at 3.5 bold, all else
            // at 2.5.
            var (size, bold) = c.Key switch { "number" => (5.0, true), "title" => (3.5, true), _ => (2.5, false) };
            Write(c.X0 + 2, c.Y0 + 2.5, Value(c.Key, info, facts), size, bold);
        }
        // the latest revisions, as many as the table holds
        var rows = (int)Math.Round((RevisionsTop - RevisionsBottom) / RevisionRow) - 1;
        // rows comes to round(112 / 7) − 1 = 15. Only the last 15 revisions are kept, or all of
        // them when there are fewer. Row r is written 2 mm above its bottom line, so the first
        // entry sits at 252.
        var revisions = info.Revisions.Skip(Math.Max(0, info.Revisions.Count - rows)).ToList();
        for (int r = 0; r < revisions.Count; r++)
        {
            // a row is written «A  2026-01-10  first issue»: its cells are set apart by two spaces or more; a row of
            // one cell is a description
            var y = RevisionsTop - (r + 2) * RevisionRow + 2;
            var cells = Regex.Split(revisions[r].Trim(), @"\s{2,}");
            var last = RevisionHeads.Length - 1;
            // Cells beyond four are joined, two spaces apart, into the fourth column, BY.
            if (cells.Length > RevisionHeads.Length) cells = cells.Take(last).Append(string.Join("  ", cells.Skip(last))).ToArray();
            if (cells.Length == 1) Write(RevisionColumns[2] + 1.5, y, cells[0], 2, false);
            else for (int i = 0; i < cells.Length; i++) Write(RevisionColumns[i] + 1.5, y, cells[i], 2, false);
        }
    }

    /// <summary>
    /// The date is the day the block is filled, not a stored one. Notes are left empty when no
    /// notes drawing is named, except on the index part.
    /// </summary>
    private static string? Value(string key, TitleInfo info, SheetFacts facts) => key switch
    {
        "number" => Number(info, facts),
        "sheet" => facts.Index + " / " + facts.Count,
        "scale" => facts.Scale,
        "format" => string.IsNullOrWhiteSpace(info.Format) ? "A1" : info.Format,
        "date" => DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        "title" => facts.Name,
        "designedBy" => info.DesignedBy,
        "drawnBy" => info.DrawnBy,
        "checkedBy" => info.CheckedBy,
        "approvedBy" => info.ApprovedBy,
        "project" => info.Project,
        "contractor" => info.Contractor,
        "client" => info.Client,
        "notes" => facts.Part == "index" ? "ON THIS DRAWING" : facts.NotesDrawing == null ? null : "SEE DRAWING " + facts.NotesDrawing,
        _ => null,
    };

    /// <summary>The drawing number: the project's prefix and the sheet's number in the set (S-101 → PRJ-ST-101);
    /// the sheet's own number when no prefix was set.</summary>
    public static string Number(TitleInfo info, SheetFacts facts)
    {
        var number = facts.Number ?? "";
        var prefix = (info.NumberPrefix ?? "").Trim();
        if (prefix.Length == 0) return number;
        // This takes the first run of digits: "S-101" gives "101". A number with no digits is used
        // whole, and a missing one becomes empty.
        var digits = new string(number.SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray());
        // A hyphen is added only when the prefix ends in a letter or digit. "PRJ-ST" gives
        // "PRJ-ST-101", and "PRJ-ST-" gives the same.
        return prefix + (char.IsLetterOrDigit(prefix[^1]) ? "-" : "") + (digits.Length > 0 ? digits : number);
    }
}
