using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using VelneNex;

namespace Torbelio.Tests;

/// <summary>
/// Reinforce, on a stand-in project with a one-storey frame imported from ETABS's JSON with its design: four
/// columns on grids A/B × 1/2, four beams between them and a slab over them.
/// </summary>
public class RebarTests
{
    // ETABS's model of the frame, as the Torbelio Link sends it: 5 × 4 m, one storey of 3.2 m.
    private const string Frame = """
    {
      "schema": "torbelio.structure/1",
      "source": { "program": "CSI ETABS", "version": "21.0", "title": "rebar frame", "kind": "live" },
      "baseName": "Base", "baseElevation": 0,
      "stories": [ { "name": "Story1", "elevation": 3.2 } ],
      "grids": [ { "label": "A", "axis": "X", "ordinate": 0 }, { "label": "B", "axis": "X", "ordinate": 5 },
                 { "label": "1", "axis": "Y", "ordinate": 0 }, { "label": "2", "axis": "Y", "ordinate": 4 } ],
      "materials": [ { "name": "C25", "kind": "concrete", "fc": 25, "unitWeight": 24 }, { "name": "A400", "kind": "rebar", "fy": 400 } ],
      "sections": [
        { "name": "C40", "material": "C25", "shape": "rect", "depth": 0.4, "width": 0.4, "concrete": { "role": "Column", "longMaterial": "A400", "toBeDesigned": true } },
        { "name": "B30x50", "material": "C25", "shape": "rect", "depth": 0.5, "width": 0.3, "concrete": { "role": "Beam", "longMaterial": "A400", "toBeDesigned": true } } ],
      "areaProperties": [ { "name": "S15", "kind": "slab", "material": "C25", "thickness": 0.15 } ],
      "members": [
        { "key": "C1@Story1", "label": "C1", "story": "Story1", "kind": "column", "section": "C40", "i": { "x": 0, "y": 0, "z": 0 }, "j": { "x": 0, "y": 0, "z": 3.2 } },
        { "key": "C2@Story1", "label": "C2", "story": "Story1", "kind": "column", "section": "C40", "i": { "x": 5, "y": 0, "z": 0 }, "j": { "x": 5, "y": 0, "z": 3.2 } },
        { "key": "C3@Story1", "label": "C3", "story": "Story1", "kind": "column", "section": "C40", "i": { "x": 0, "y": 4, "z": 0 }, "j": { "x": 0, "y": 4, "z": 3.2 } },
        { "key": "C4@Story1", "label": "C4", "story": "Story1", "kind": "column", "section": "C40", "i": { "x": 5, "y": 4, "z": 0 }, "j": { "x": 5, "y": 4, "z": 3.2 } },
        { "key": "B1@Story1", "label": "B1", "story": "Story1", "kind": "beam", "section": "B30x50", "cardinal": 8, "i": { "x": 0, "y": 0, "z": 3.2 }, "j": { "x": 5, "y": 0, "z": 3.2 } },
        { "key": "B2@Story1", "label": "B2", "story": "Story1", "kind": "beam", "section": "B30x50", "cardinal": 8, "i": { "x": 0, "y": 4, "z": 3.2 }, "j": { "x": 5, "y": 4, "z": 3.2 } },
        { "key": "B3@Story1", "label": "B3", "story": "Story1", "kind": "beam", "section": "B30x50", "cardinal": 8, "i": { "x": 0, "y": 0, "z": 3.2 }, "j": { "x": 0, "y": 4, "z": 3.2 } },
        { "key": "B4@Story1", "label": "B4", "story": "Story1", "kind": "beam", "section": "B30x50", "cardinal": 8, "i": { "x": 5, "y": 0, "z": 3.2 }, "j": { "x": 5, "y": 4, "z": 3.2 } } ],
      "areas": [ { "key": "F1@Story1", "label": "F1", "story": "Story1", "kind": "floor", "property": "S15",
                   "points": [ { "x": 0, "y": 0, "z": 3.2 }, { "x": 5, "y": 0, "z": 3.2 }, { "x": 5, "y": 4, "z": 3.2 }, { "x": 0, "y": 4, "z": 3.2 } ] } ],
      "design": {
        "code": "ACI318-14",
        "beams": [ BEAMS ],
        "columns": [ { "key": "C1@Story1", "option": "design", "as": 0.0020, "ratio": 0.6 }, { "key": "C2@Story1", "option": "design", "as": 0.0020, "ratio": 0.6 },
                     { "key": "C3@Story1", "option": "design", "as": 0.0020, "ratio": 0.6 }, { "key": "C4@Story1", "option": "design", "as": 0.0020, "ratio": 0.6 } ]
      }
    }
    """;

    // Each beam's stations: top steel over the supports, bottom steel in the span, the shear heaviest at the ends.
    private static string Beam(string key, double span) => $$"""
        { "key": "{{key}}", "stations": [
          { "x": 0, "asTop": 0.0009, "asBottom": 0.0003, "avs": 0.0006 },
          { "x": {{F(span / 4)}}, "asTop": 0.0004, "asBottom": 0.0004, "avs": 0.0004 },
          { "x": {{F(span / 2)}}, "asTop": 0.0002, "asBottom": 0.0007, "avs": 0.0002 },
          { "x": {{F(3 * span / 4)}}, "asTop": 0.0004, "asBottom": 0.0004, "avs": 0.0004 },
          { "x": {{F(span)}}, "asTop": 0.0009, "asBottom": 0.0003, "avs": 0.0006 } ] }
        """;

    private static string F(double v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private static string FrameFile()
    {
        var beams = string.Join(",", Beam("B1@Story1", 5), Beam("B2@Story1", 5), Beam("B3@Story1", 4), Beam("B4@Story1", 4));
        var path = Path.Combine(Path.GetTempPath(), "torbelio-rebar-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, Frame.Replace("BEAMS", beams));
        return path;
    }

    // The rebar reinforcing made: every Rebar and AreaReinforcement with its member, label and position.
    private static List<(Element Bars, string Member, string Label, string Position)> Made(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Element>()
            .Concat(new FilteredElementCollector(doc).OfClass(typeof(AreaReinforcement)))
            .Select(e => (e, StructureParams.Get(e, StructureParams.BarMember), StructureParams.Get(e, StructureParams.BarLabel),
                          StructureParams.Get(e, StructureParams.BarPosition)))
            .ToList();
}
