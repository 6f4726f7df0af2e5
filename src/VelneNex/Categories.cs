/*
 * Turns an everyday word for a Revit category, in English or Persian, into the name of the
 * built-in category it stands for. Alias passes the word through Names.Loose and looks the result
 * up in one shared table. If that fails, it tries the word again without a plural ending. Several
 * words lead to the same category name.
 */
namespace VelneNex;

/// <summary>
/// The everyday words for Revit's categories, in English and Persian: «window», «پنجره» and «Windows» are one
/// category, and «column» in a structural office is a structural column.
/// </summary>
internal static class Categories
{
    /// <summary>
    /// The table uses the default case-sensitive comparer, so a word finds its entry only when the
    /// result of Names.Loose spells the key exactly as written here.
    /// </summary>
    private static readonly Dictionary<string, string> Words = new()
    {
        ["wall"] = "OST_Walls", ["دیوار"] = "OST_Walls",
        ["door"] = "OST_Doors", ["در"] = "OST_Doors",
        ["window"] = "OST_Windows", ["پنجره"] = "OST_Windows",
        ["floor"] = "OST_Floors", ["slab"] = "OST_Floors", ["کف"] = "OST_Floors", ["دال"] = "OST_Floors",
        ["roof"] = "OST_Roofs", ["بام"] = "OST_Roofs",
        ["ceiling"] = "OST_Ceilings", ["سقفکاذب"] = "OST_Ceilings",
        ["column"] = "OST_StructuralColumns", ["structuralcolumn"] = "OST_StructuralColumns", ["ستون"] = "OST_StructuralColumns",
        ["architecturalcolumn"] = "OST_Columns",
        ["beam"] = "OST_StructuralFraming", ["framing"] = "OST_StructuralFraming", ["structuralframing"] = "OST_StructuralFraming", ["تیر"] = "OST_StructuralFraming",
        ["foundation"] = "OST_StructuralFoundation", ["footing"] = "OST_StructuralFoundation", ["فونداسیون"] = "OST_StructuralFoundation", ["پی"] = "OST_StructuralFoundation",
        ["rebar"] = "OST_Rebar", ["bar"] = "OST_Rebar", ["میلگرد"] = "OST_Rebar",
        ["room"] = "OST_Rooms", ["اتاق"] = "OST_Rooms", ["فضا"] = "OST_Rooms",
        ["grid"] = "OST_Grids", ["محور"] = "OST_Grids",
        ["level"] = "OST_Levels", ["تراز"] = "OST_Levels", ["طبقه"] = "OST_Levels",
        ["sheet"] = "OST_Sheets", ["شیت"] = "OST_Sheets",
        ["view"] = "OST_Views", ["نما"] = "OST_Views",
        ["stair"] = "OST_Stairs", ["پله"] = "OST_Stairs",
        ["railing"] = "OST_StairsRailing", ["نرده"] = "OST_StairsRailing",
        ["furniture"] = "OST_Furniture", ["مبلمان"] = "OST_Furniture",
        ["genericmodel"] = "OST_GenericModel", ["generic"] = "OST_GenericModel",
        ["text"] = "OST_TextNotes", ["textnote"] = "OST_TextNotes", ["note"] = "OST_TextNotes", ["متن"] = "OST_TextNotes",
        ["dimension"] = "OST_Dimensions", ["اندازه"] = "OST_Dimensions",
        ["titleblock"] = "OST_TitleBlocks",
        ["line"] = "OST_Lines", ["خط"] = "OST_Lines",
        ["casework"] = "OST_Casework",
        ["mass"] = "OST_Mass",
    };

    /// <summary>The built-in category's name a word means, or null when it is no everyday word for one.</summary>
    public static string? Alias(string word)
    {
        var w = Names.Loose(word);
        // The whole word is tried first, so «mass», which ends in s, is found as it is and is
        // never cut down to «mas».
        if (Words.TryGetValue(w, out var name)) return name;
        // plurals: «walls», «grids», «ستون‌ها»
        if (w.EndsWith("es") && Words.TryGetValue(w[..^2], out name)) return name;
        if (w.EndsWith("s") && Words.TryGetValue(w[..^1], out name)) return name;
        // The Persian plural ending ها is two characters long, so two characters are cut.
        if (w.EndsWith("ها") && Words.TryGetValue(w[..^2], out name)) return name;
        return null;
    }
}
