/*
 * Holds the catalog of accepted operations as two case-insensitive tables, Model for edits and Ui
 * for view commands, each mapping an operation name to the keys it takes, plus a separate array of
 * list names. Known, IsUi and Keys look a name up in these tables, and All joins their names. A
 * null name is handled before any lookup: it gives false or an empty key array, never an
 * exception. Lists is not consulted by Known or All, so a list name such as "types" counts as
 * unknown there. No name appears in both Model and Ui, so checking Model first never hides a Ui
 * entry.
 */
using System.Collections.Generic;
using System.Linq;

namespace VelneNex
{
    /// <summary>
    /// The advertised operations and the keys each accepts.
    /// </summary>
    public static class OpCatalog
    {
        /// <summary>Model operations. Value is the key list.</summary>
        public static readonly Dictionary<string, string[]> Model = new Dictionary<string, string[]>(System.StringComparer.OrdinalIgnoreCase)
        {
            // ── making and changing elements ──
            ["set"]      = new[] { "select", "param", "value", "add", "multiply", "onType" },
            ["retype"]   = new[] { "select", "type" },      // change an element's type
            ["move"]     = new[] { "select", "by" },
            ["copy"]     = new[] { "select", "by", "count" },
            ["rotate"]   = new[] { "select", "angle", "about", "each" },
            ["mirror"]   = new[] { "select", "axis", "copy" },
            ["delete"]   = new[] { "select", "confirm" },
            ["rename"]   = new[] { "select", "name", "find", "replace", "prefix", "suffix" },
            ["number"]   = new[] { "select", "param", "prefix", "suffix", "start", "step", "digits", "order" },
            ["color"]    = new[] { "select", "color", "by", "view", "fill", "transparency", "halftone", "clear" },
            ["levels"]   = new[] { "count", "height", "start", "at", "names", "prefix", "plans" },
            ["grids"]    = new[] { "x", "y", "origin", "extend", "startX", "startY" },
            ["walls"]    = new[] { "rect", "path", "closed", "lines", "level", "top", "height", "type", "structural", "baseOffset", "topOffset", "line" },
            ["floor"]    = new[] { "rect", "path", "rooms", "level", "type", "offset", "structural" },
            ["ceiling"]  = new[] { "rect", "path", "rooms", "level", "type", "offset" },
            ["columns"]  = new[] { "at", "grid", "base", "top", "height", "type", "structural", "baseOffset", "topOffset" },
            ["beams"]    = new[] { "from", "to", "lines", "grid", "level", "type", "offset" },
            ["place"]    = new[] { "type", "category", "at", "level", "wall", "offset", "sill", "rotation" },
            ["rooms"]    = new[] { "level", "at", "name", "number" },
            ["view"]     = new[] { "kind", "level", "name", "template", "scale", "open" },
            ["duplicate"]= new[] { "select", "mode", "name", "suffix" },
            // ── documents ──
            ["sheet"]    = new[] { "number", "name", "titleblock", "views", "open" },
            ["schedule"] = new[] { "category", "name", "fields", "sort", "filter", "open" },
            ["tag"]      = new[] { "select", "category", "view", "leader" },
            // ── structural: ETABS import, reinforcement, drawings ──
            ["etabs"]    = new[] { "source", "preview", "stories", "grids", "only", "orderWins", "design", "merge", "deleteMissing", "confirm", "slabs" },
            ["reinforce"]= new[] { "preview", "only", "beams", "columns", "slabs" },
            ["drawings"] = new[] { "pdf", "plans", "columns", "beams", "slabs", "schedules", "title" },
        };

        /// <summary>View commands: the UI only, not model edits.</summary>
        public static readonly Dictionary<string, string[]> Ui = new Dictionary<string, string[]>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["show"] = new[] { "select", "zoom", "isolate" },
            ["open"] = new[] { "view" },  // activate a view
        };

        /// <summary>Read-only lists that can be asked for by name.</summary>
        public static readonly string[] Lists =
        {
            "types", "params", "levels", "views", "sheets", "schedules", "families", "categories", "rooms", "materials", "titleblocks", "templates", "grids", "phases",
        };

        /// <summary>Is this a known op at all?</summary>
        public static bool Known(string op) => op != null && (Model.ContainsKey(op) || Ui.ContainsKey(op));
        /// <summary>
        /// True only for names in the Ui table, compared case-insensitively: "SHOW" and "open" give
        /// true, while "set" and null give false.
        /// </summary>
        public static bool IsUi(string op) => op != null && Ui.ContainsKey(op);
        /// <summary>
        /// Tries Model, then Ui, and falls back to an empty array for a null or unknown name, so
        /// callers can always iterate the result. For example, "Move" gives { "select", "by" }. A
        /// found entry returns the catalog's own array instance, the same one on every call.
        /// </summary>
        public static string[] Keys(string op) => op == null ? System.Array.Empty<string>() : Model.TryGetValue(op, out var k) ? k : Ui.TryGetValue(op, out k) ? k : System.Array.Empty<string>();
        /// <summary>
        /// Lists the 27 Model names followed by the 2 Ui names, 29 in all. The sequence is rebuilt
        /// lazily each time it is enumerated, and it leaves out the entries of Lists.
        /// </summary>
        public static IEnumerable<string> All => Model.Keys.Concat(Ui.Keys);
    }
}
