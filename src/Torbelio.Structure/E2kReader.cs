/*
 * Turns the lines of an ETABS text export into a StructureModel in kN, metres and MPa. ReadFile
 * loads the text, refuses a file with no STORY record and hands the lines to a Reader. The Reader
 * first files every line that is not blank or a comment under its first word. Model then works
 * through the keywords in a fixed order: units before any scaled number, stories before anything
 * placed on them, bar definitions and frame sections before the concrete rebar that looks them up,
 * and points before members, panels and supports. A line that cannot be read or placed adds a
 * message to the model's Problems and is skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Torbelio.Structure
{
   /// <summary>
   /// Reads ETABS's text export (.e2k; a .$et is the same text) into the standard model, in kN and metres. A text file holds the
   /// model as drawn and no design. What cannot be placed goes into Problems; only a file that is no ETABS model at all is refused.
   /// </summary>
   public static class E2kReader
   {
      /// <summary>
      /// Any failure to read the file, and a file without a STORY record, comes out as a
      /// VelneNex.ArgError naming only the file. Every later difficulty is only listed in Problems.
      /// </summary>
      public static StructureModel ReadFile(string path)
      {
         string[] text;
         try { text = File.ReadAllLines(path); }
         catch (Exception e) { throw new VelneNex.ArgError("«" + Path.GetFileName(path) + "» could not be read: " + e.Message); }

         // The constructor only indexes the lines, so the STORY check below costs no parsing of
         // the rest.
         var reader = new Reader(text);
         // This check guards Stories, which takes the last STORY record as the base and would fail
         // on an empty list.
         if (reader.Records("STORY").Count == 0)
            throw new VelneNex.ArgError("«" + Path.GetFileName(path) + "» is not an ETABS model: it has no stories. Export it from ETABS with File ▸ Export ▸ ETABS .e2k Text File.");

         StructureModel m = reader.Model();
         m.Source.File = path;
         // A file without a TITLE1 record is named after the file, so "tower.e2k" gets the title
         // "tower".
         if (string.IsNullOrEmpty(m.Source.Title)) m.Source.Title = Path.GetFileNameWithoutExtension(path);
         return m;
      }

      /// <summary>
      /// One line of the file: its 1-based line number for messages, and its words as Split gives
      /// them, the keyword first.
      /// </summary>
      private sealed class Record
      {
         public int Line;
         public List<string> Words;

         /// <summary>The KEY value pairs from a word on; the first of a key wins.</summary>
         public Dictionary<string, string> Pairs(int from)
         {
            var pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Words are taken two at a time from the given word on; a last word with no partner is
            // dropped. Example: from word 2 of "STORY S1 HEIGHT 3 ELEV" only HEIGHT → 3 is kept.
            for (int i = from; i + 1 < Words.Count; i += 2)
               if (!pairs.ContainsKey(Words[i])) pairs[Words[i]] = Words[i + 1];
            return pairs;
         }
      }

      /// <summary>
      /// A LINE record's connectivity, kept until its LINEASSIGN records place it at a story.
      /// </summary>
      private sealed class Line
      {
         public string Kind;
         public string I, J;
         public int Below;    // stories under the line's story at which I stands
      }

      /// <summary>
      /// An AREA record's corners; Below[k] counts the stories under the assigned story at which
      /// Points[k] stands, as Line.Below does for I.
      /// </summary>
      private sealed class Area
      {
         public string Kind;
         public List<string> Points = new List<string>();
         public List<int> Below = new List<int>();
      }

      /// <summary>
      /// Holds all state for one file; a Reader is made per file and Model is meant to run once,
      /// since it appends to the model it builds.
      /// </summary>
      private sealed class Reader
      {
         private readonly Dictionary<string, List<Record>> _records = new Dictionary<string, List<Record>>(StringComparer.OrdinalIgnoreCase);
         private readonly StructureModel _m = new StructureModel();
         /// <summary>
         /// Factors that turn the file's force and length units into kN and metres, set by UNITS;
         /// both stay 1 until a UNITS record is read.
         /// </summary>
         private double _force = 1, _length = 1;   // the file's units in kN and metres

         /// <summary>
         /// Names every STORY record in file order, the base included; At counts stories downward
         /// by index in this list.
         /// </summary>
         private readonly List<string> _storyOrder = new List<string>();   // from the top, the base last
         /// <summary>
         /// Plan coordinates already in metres, with Dz, the drop below the story's level at which
         /// the point hangs.
         /// </summary>
         private readonly Dictionary<string, (double X, double Y, double Dz)> _points = new Dictionary<string, (double, double, double)>(StringComparer.OrdinalIgnoreCase);
         private readonly Dictionary<string, (double Area, double Diameter)> _bars = new Dictionary<string, (double, double)>(StringComparer.OrdinalIgnoreCase);

         public Reader(string[] text)
         {
            for (int n = 0; n < text.Length; n++)
            {
               string line = text[n].Trim();
               // Checked before the comment skip below because this header line itself starts with
               // '$'; the text after " saved " (7 characters) is kept as the export stamp.
               if (line.StartsWith("$ File ", StringComparison.OrdinalIgnoreCase) && line.IndexOf(" saved ", StringComparison.OrdinalIgnoreCase) is int at and > 0)
                  _m.Source.Exported = line.Substring(at + 7).Trim();
               if (line.Length == 0 || line[0] == '$') continue;
               var words = Split(line);
               // Records are grouped by their first word, matched without regard to case, in file
               // order within each keyword.
               if (!_records.TryGetValue(words[0], out var list)) _records[words[0]] = list = new List<Record>();
               list.Add(new Record { Line = n + 1, Words = words });
            }
         }

         public List<Record> Records(string keyword)
            => _records.TryGetValue(keyword, out var list) ? list : new List<Record>();

         /// <summary>
         /// The order of these steps matters: UNITS first so every later length and stress is
         /// scaled, Stories before At, REBARDEFINITION and FRAMESECTION before CONCRETESECTION, and
         /// POINT before Members, Panels and Support.
         /// </summary>
         public StructureModel Model()
         {
            _m.Source.Kind = "file";
            Each("PROGRAM", r => { _m.Source.Program = r.Words[1]; _m.Source.Version = r.Pairs(2).GetValueOrDefault("VERSION"); });
            Each("TITLE1", r => _m.Source.Title = r.Words[1]);
            Each("UNITS", Units);
            Stories();
            Each("GRID", Grid);
            Each("REBARDEFINITION", r =>
            {
               var p = r.Pairs(2);
               // AREA scales by length squared and DIA by length, so a bar given in mm² and mm
               // becomes m² and m.
               _bars[r.Words[1]] = (Num(p, "AREA") * _length * _length, Num(p, "DIA") * _length);
            });
            Named("MATERIAL", Material);
            Named("FRAMESECTION", Section);
            Named("CONCRETESECTION", Rebar);
            Named("SHELLPROP", Shell);
            // The fourth number is optional; when it is missing or not a number the point hangs at
            // its story's level with no drop.
            Each("POINT", r => _points[r.Words[1]] = (Number(r.Words[2]) * _length, Number(r.Words[3]) * _length,
               r.Words.Count > 4 && double.TryParse(r.Words[4], NumberStyles.Float, CultureInfo.InvariantCulture, out double dz) ? dz * _length : 0));
            Members();
            Panels();
            Each("POINTASSIGN", Support);
            return _m;
         }

         /// <summary>
         /// Each UNITS record replaces the factors of any before it. Example: "UNITS KGF CM" gives
         /// _force 0.00980665 and _length 0.01.
         /// </summary>
         private void Units(Record r)
         {
            double? force = r.Words[1].ToUpperInvariant() switch
            {
               "KN" => 1, "N" => 0.001, "KGF" => 0.00980665, "TONF" => 9.80665, "LB" => 0.0044482216, "KIP" => 4.4482216, _ => null,
            };
            double? length = r.Words[2].ToUpperInvariant() switch
            {
               "M" => 1, "CM" => 0.01, "MM" => 0.001, "IN" => 0.0254, "FT" => 0.3048, _ => null,
            };
            if (force == null || length == null)
               _m.Problems.Add($"The units «{r.Words[1]} {r.Words[2]}» are not known; the numbers are read as kN and metres.");
            // An unknown name of either unit falls back to 1 for both, together with the single
            // problem reported above.
            _force = force ?? 1;
            _length = length ?? 1;
         }

         /// <summary>ETABS lists the stories from the top with their heights, the base last with its elevation.</summary>
         private void Stories()
         {
            // ETABS writes the stories top-down, so the loop walks from the last record, the base,
            // upward, carrying the level of the story just below.
            var records = Records("STORY");
            var baseStory = records[records.Count - 1];
            _m.BaseName = baseStory.Words[1];
            double below = 0;
            var up = new List<Story>();
            for (int n = records.Count - 1; n >= 0; n--)
            {
               var p = records[n].Pairs(2);
               double elevation = below;
               // The base always takes its ELEV, 0 when it has none. A story above takes ELEV when
               // given, otherwise the level below plus HEIGHT, with a missing HEIGHT counting as
               // 0. Example: base ELEV 0, then HEIGHT 3 and HEIGHT 3.2 give 3 and 6.2.
               try { elevation = p.ContainsKey("ELEV") || n == records.Count - 1 ? Length(p, "ELEV") : below + Length(p, "HEIGHT"); }
               catch (FormatException) { _m.Problems.Add($"Story «{records[n].Words[1]}» (line {records[n].Line}) has no elevation that can be read; it is taken as level with the one below."); }
               // The base is not added to Stories; it only sets BaseElevation and the starting
               // level for the next story up.
               if (n == records.Count - 1) { _m.BaseElevation = below = elevation; continue; }
               up.Add(new Story { Name = records[n].Words[1], Elevation = elevation });
               below = elevation;
            }
            // The stories were gathered bottom-up, so reversing puts them top-first, in the file's
            // order.
            up.Reverse();
            _m.Stories.AddRange(up);
            _storyOrder.AddRange(records.Select(r => r.Words[1]));
         }

         private void Grid(Record r)
         {
            var p = r.Pairs(2);
            string label = p.GetValueOrDefault("LABEL") ?? r.Words[1];
            // A grid with X1 is a general line given by its two end points and gets axis "G"; its
            // four coordinates must all be present or the record becomes a problem.
            if (p.ContainsKey("X1"))
            {
               _m.Grids.Add(new GridLine
               {
                  Label = label, Axis = "G",
                  X1 = Num(p, "X1") * _length, Y1 = Num(p, "Y1") * _length, X2 = Num(p, "X2") * _length, Y2 = Num(p, "Y2") * _length,
               });
               return;
            }
            // Any other grid must name DIR X or Y and a COORD, its one ordinate.
            string axis = (p.GetValueOrDefault("DIR") ?? "").ToUpperInvariant();
            if (axis != "X" && axis != "Y")
            {
               _m.Problems.Add($"Grid «{label}» (line {r.Line}) is not along X or Y; it is left out.");
               return;
            }
            _m.Grids.Add(new GridLine { Label = label, Axis = axis, Ordinate = Num(p, "COORD") * _length });
         }

         private void Material(string name, Dictionary<string, string> p)
         {
            string kind = (p.GetValueOrDefault("TYPE") ?? p.GetValueOrDefault("DESIGNTYPE") ?? "").ToLowerInvariant();
            // Stresses come out in MPa. Example: FC 250 in KGF and CM: 250 × 0.00980665 / 0.01² /
            // 1000 ≈ 24.52 MPa. The weight per volume divides by length cubed, giving kN/m³.
            _m.Materials.Add(new Material
            {
               Name = name,
               Kind = kind,
               Fc = Stress(p, "FC"), Fy = Stress(p, "FY"), Fu = Stress(p, "FU"), E = Stress(p, "E"),
               UnitWeight = (p.ContainsKey("WEIGHTPERVOLUME") ? Num(p, "WEIGHTPERVOLUME") : p.ContainsKey("W") ? Num(p, "W") : 0) * _force / (_length * _length * _length),
            });
         }

         private void Section(string name, Dictionary<string, string> p)
         {
            string shape = p.GetValueOrDefault("SHAPE") ?? "";
            var section = new FrameSection { Name = name, Material = p.GetValueOrDefault("MATERIAL"), Shape = shape };
            // Rectangles and circles are given the short shapes "rect" and "circle"; any other
            // shape keeps ETABS's name with its flange and web sizes, and a missing dimension
            // reads as 0.
            switch (shape.ToLowerInvariant())
            {
               case "concrete rectangular":
               case "rectangular":
                  section.Shape = "rect";
                  section.Depth = Length(p, "D");
                  section.Width = Length(p, "B");
                  break;
               // A circle's diameter goes into Width; Depth is left as it was.
               case "concrete circle":
               case "circle":
                  section.Shape = "circle";
                  section.Width = Length(p, "D");
                  break;
               default:
                  section.Depth = Length(p, "D");
                  section.Width = Length(p, "B");
                  section.Tf = Length(p, "TF");
                  section.Tw = Length(p, "TW");
                  section.Catalog = p.GetValueOrDefault("SECTIONINFILE");
                  break;
            }
            _m.Sections.Add(section);
         }

         /// <summary>A concrete section's rebar as entered in ETABS, onto the frame section of the same name.</summary>
         private void Rebar(string name, Dictionary<string, string> p)
         {
            var section = _m.FindSection(name);
            if (section == null)
            {
               _m.Problems.Add($"Concrete section «{name}» has no frame section; its rebar is left out.");
               return;
            }
            // A pattern starting "circ" is circular, any other non-empty one rectangular, and no
            // pattern leaves it null.
            string pattern = (p.GetValueOrDefault("PATTERN") ?? "").ToLowerInvariant();
            var bars = new ConcreteRebar
            {
               Role = p.GetValueOrDefault("TYPE"),
               LongMaterial = p.GetValueOrDefault("LONGBARMATERIAL"),
               TieMaterial = p.GetValueOrDefault("CONFINEBARMATERIAL"),
               Pattern = pattern.StartsWith("circ") ? "circle" : pattern.Length > 0 ? "rectangular" : null,
               Cover = Length(p, "COVER"),
               BarsAlong3 = Count(p, "NUMBARS3DIR"),
               BarsAlong2 = Count(p, "NUMBARS2DIR"),
               BarsCircle = Count(p, "NUMBARSCIRC"),
               BarSize = p.GetValueOrDefault("BARSIZE"),
               CornerBarSize = p.GetValueOrDefault("CORNERBARSIZE"),
               TieSize = p.GetValueOrDefault("CONFINEBARSIZE"),
               TieSpacing = Length(p, "SPACINGC"),
               TieLegs2 = Count(p, "NUMCBARS2"),
               TieLegs3 = Count(p, "NUMCBARS3"),
               ToBeDesigned = string.Equals(p.GetValueOrDefault("REINF"), "Design", StringComparison.OrdinalIgnoreCase),
               CoverTop = Length(p, "COVERTOP"),
               CoverBottom = Length(p, "COVERBOTTOM"),
            };
            (bars.BarArea, bars.BarDiameter) = Bar(name, bars.BarSize);
            (bars.CornerBarArea, bars.CornerBarDiameter) = Bar(name, bars.CornerBarSize);
            (_, bars.TieDiameter) = Bar(name, bars.TieSize);
            section.Concrete = bars;
         }

         /// <summary>
         /// An empty size gives zeros with no message; an unknown size gives zeros and a problem.
         /// </summary>
         private (double Area, double Diameter) Bar(string section, string size)
         {
            if (string.IsNullOrEmpty(size)) return (0, 0);
            if (_bars.TryGetValue(size, out var bar)) return bar;
            _m.Problems.Add($"Bar size «{size}» of section «{section}» is not among the file's rebar definitions.");
            return (0, 0);
         }

         private void Shell(string name, Dictionary<string, string> p)
         {
            // The kind is kept lowercased, except that a wall becomes "shell"; a kind other than
            // slab, wall or deck keeps no thickness from the file.
            string type = (p.GetValueOrDefault("PROPTYPE") ?? "").ToLowerInvariant();
            var property = new AreaProperty { Name = name, Kind = type == "wall" ? "shell" : type, Material = p.GetValueOrDefault("MATERIAL") };
            if (type == "slab") property.Thickness = Length(p, "SLABTHICKNESS");
            else if (type == "wall") property.Thickness = Length(p, "WALLTHICKNESS");
            else if (type == "deck")
            {
               // A deck's concrete is named apart from its steel sheet; its depth is the topping over the ribs.
               property.Material = p.GetValueOrDefault("CONCMATERIAL");
               property.Thickness = Length(p, "DECKSLABDEPTH") + Length(p, "DECKRIBDEPTH");
            }
            _m.AreaProperties.Add(property);
         }

         private void Members()
         {
            var lines = new Dictionary<string, Line>(StringComparer.OrdinalIgnoreCase);
            // Connectivity comes first so every LINEASSIGN, wherever it stands in the file, finds
            // its frame; a later LINE with the same label replaces an earlier one.
            Each("LINE", r => lines[r.Words[1]] = new Line
            {
               Kind = r.Words[2].ToLowerInvariant(), I = r.Words[3], J = r.Words[4], Below = (int)Number(r.Words[5]),
            });

            Each("LINEASSIGN", r =>
            {
               string label = r.Words[1], story = r.Words[2];
               var p = r.Pairs(3);
               if (!lines.TryGetValue(label, out var line))
               {
                  _m.Problems.Add($"Frame «{label}» at «{story}» has no connectivity; it is left out.");
                  return;
               }
               // Line kinds are lowercased above, so they are compared with Member's column, beam
               // and brace kinds.
               if (line.Kind != Member.Column && line.Kind != Member.Beam && line.Kind != Member.Brace)
               {
                  _m.Problems.Add($"Frame «{label}» at «{story}» is a {line.Kind}; only columns, beams and braces are read.");
                  return;
               }
               var i = At(line.I, story, line.Below);
               var j = i == null ? null : At(line.J, story, 0);
               if (j == null) return;
               var member = new Member
               {
                  Key = Member.MakeKey(label, story), Label = label, Story = story, Kind = line.Kind,
                  Section = p.GetValueOrDefault("SECTION"), I = i, J = j,
                  Angle = p.ContainsKey("ANG") ? Num(p, "ANG") : 0,
                  OffsetI = Offset(p, "I"), OffsetJ = Offset(p, "J"),
               };
               // Cardinal is set only when the assignment names it, otherwise it is left as it
               // was.
               if (p.ContainsKey("CARDINALPT")) member.Cardinal = Count(p, "CARDINALPT");
               // A frame whose section the file does not define is still kept, with a problem.
               if (_m.FindSection(member.Section) == null)
                  _m.Problems.Add($"Frame {member.Key} has section «{member.Section}», which the file does not define.");
               _m.Members.Add(member);
            });
         }

         private void Panels()
         {
            var areas = new Dictionary<string, Area>(StringComparer.OrdinalIgnoreCase);
            // Word 3 is the corner count n, words 4 to 3+n the point names and the next n words,
            // when present, the stories below for each corner.
            Each("AREA", r =>
            {
               int n = (int)Number(r.Words[3]);
               var area = new Area { Kind = r.Words[2].ToUpperInvariant() };
               for (int k = 0; k < n; k++)
               {
                  area.Points.Add(r.Words[4 + k]);
                  area.Below.Add(r.Words.Count > 4 + n + k ? (int)Number(r.Words[4 + n + k]) : 0);
               }
               areas[r.Words[1]] = area;
            });

            Each("AREAASSIGN", r =>
            {
               string label = r.Words[1], story = r.Words[2];
               var p = r.Pairs(3);
               if (!areas.TryGetValue(label, out var area))
               {
                  _m.Problems.Add($"Area «{label}» at «{story}» has no connectivity; it is left out.");
                  return;
               }
               // Null areas only divide the model; they are no structure.
               if (area.Kind == "NULL") return;

               // An opening keeps its geometry but no property, as does a panel whose section is
               // "None".
               bool opening = string.Equals(p.GetValueOrDefault("OPENING"), "Yes", StringComparison.OrdinalIgnoreCase);
               string property = p.GetValueOrDefault("SECTION");
               var panel = new Panel
               {
                  Key = Member.MakeKey(label, story), Label = label, Story = story,
                  Kind = area.Kind == "PANEL" ? Panel.Wall : Panel.Floor,
                  Property = opening || string.Equals(property, "None", StringComparison.OrdinalIgnoreCase) ? null : property,
                  Opening = opening,
               };
               for (int k = 0; k < area.Points.Count; k++)
               {
                  var point = At(area.Points[k], story, area.Below[k]);
                  // One corner that cannot be placed drops the whole panel; At has already
                  // recorded why.
                  if (point == null) return;
                  panel.Points.Add(point);
               }
               _m.Areas.Add(panel);
            });
         }

         private void Support(Record r)
         {
            var p = r.Pairs(3);
            // Point assignments without RESTRAINT, such as those giving only other properties, add
            // no support.
            if (!p.TryGetValue("RESTRAINT", out string restraint)) return;
            var at = At(r.Words[1], r.Words[2], 0);
            if (at == null) return;
            // The restraint value is one quoted word like "UX UY UZ"; it becomes six flags in the
            // order UX, UY, UZ, RX, RY, RZ.
            var restrained = restraint.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            _m.Supports.Add(new Support
            {
               Point = r.Words[1], At = at,
               Restraint = new[] { "UX", "UY", "UZ", "RX", "RY", "RZ" }.Select(d => restrained.Contains(d, StringComparer.OrdinalIgnoreCase)).ToArray(),
            });
         }

         /// <summary>A point where it stands at a story, or so many stories below it; a point hangs below its story by its own drop.</summary>
         private Point3 At(string point, string story, int below)
         {
            int index = _storyOrder.FindIndex(s => string.Equals(s, story, StringComparison.OrdinalIgnoreCase));
            // Because the base is last in _storyOrder, a story plus its count below may reach the
            // base but no further.
            if (index < 0 || index + below >= _storyOrder.Count)
            {
               _m.Problems.Add($"«{point}» at «{story}»{(below > 0 ? $" and {below} below" : "")}: there is no such story; what stands on it is left out.");
               return null;
            }
            if (!_points.TryGetValue(point, out var p))
            {
               _m.Problems.Add($"Point «{point}» at «{story}» has no coordinates; what stands on it is left out.");
               return null;
            }
            // Example: a point with drop 0.5 at a story at 6.2 m stands at z = 5.7.
            return new Point3(p.X, p.Y, _m.StoryElevation(_storyOrder[index + below]) - p.Dz);
         }

         /// <summary>A frame's insertion offset at one end, null where it has none.</summary>
         private Point3 Offset(Dictionary<string, string> p, string end)
         {
            double x = Length(p, "OFFSETX" + end), y = Length(p, "OFFSETY" + end), z = Length(p, "OFFSETZ" + end);
            // All three offsets at zero count as none, so a frame without offsets carries null.
            return x == 0 && y == 0 && z == 0 ? null : new Point3(x, y, z);
         }

         /// <summary>Runs a step on every record of a keyword; a record that cannot be read becomes a problem.</summary>
         private void Each(string keyword, Action<Record> step)
         {
            foreach (var r in Records(keyword))
            {
               // Only FormatException, from a missing key or a number that does not parse, and
               // ArgumentOutOfRangeException, from a record with too few words, are turned into
               // problems; any other exception leaves the reader.
               try { step(r); }
               catch (Exception e) when (e is FormatException || e is ArgumentOutOfRangeException)
               {
                  _m.Problems.Add($"Line {r.Line} («{string.Join(" ", r.Words)}») could not be read; it is left out.");
               }
            }
         }

         /// <summary>Runs a step on every name of a keyword, its lines brought together: ETABS writes a material or section over
         /// several.</summary>
         private void Named(string keyword, Action<string, Dictionary<string, string>> step)
         {
            var merged = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Each(keyword, r =>
            {
               if (!merged.TryGetValue(r.Words[1], out var pairs))
                  merged[r.Words[1]] = pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
               // Across the lines of one name, the first value of each key wins, as within one
               // line in Pairs.
               foreach (var kv in r.Pairs(2)) if (!pairs.ContainsKey(kv.Key)) pairs[kv.Key] = kv.Value;
            });
            // The whole merged name fails as one, so one bad number drops the material or section
            // and yields one problem.
            foreach (var kv in merged)
            {
               try { step(kv.Key, kv.Value); }
               catch (FormatException) { _m.Problems.Add($"«{kv.Key}» ({keyword}) could not be read; it is left out."); }
            }
         }

         /// <summary>
         /// A missing key reads as 0; only a value that is present but not a number throws.
         /// </summary>
         private double Length(Dictionary<string, string> p, string key) => p.ContainsKey(key) ? Num(p, key) * _length : 0;

         /// <summary>A stress in MPa.</summary>
         private double Stress(Dictionary<string, string> p, string key) => p.ContainsKey(key) ? Num(p, key) * _force / (_length * _length) / 1000 : 0;

         /// <summary>
         /// Counts are read as numbers and rounded, so "4.0" gives 4.
         /// </summary>
         private static int Count(Dictionary<string, string> p, string key) => p.ContainsKey(key) ? (int)Math.Round(Num(p, key)) : 0;

         /// <summary>
         /// Throwing on a missing key lets Each and Named report the record instead of reading a
         /// silent 0.
         /// </summary>
         private static double Num(Dictionary<string, string> p, string key)
            => p.TryGetValue(key, out string value) ? Number(value) : throw new FormatException(key + " is missing");

         /// <summary>
         /// InvariantCulture keeps the decimal point a point whatever the machine's culture.
         /// </summary>
         private static double Number(string text) => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

         /// <summary>The words of a line, a quoted name being one word.</summary>
         private static List<string> Split(string line)
         {
            // Example: FRAMESECTION "B 30x50" MATERIAL "C25" splits into FRAMESECTION, B 30x50,
            // MATERIAL and C25.
            var words = new List<string>();
            for (int i = 0; i < line.Length;)
            {
               if (char.IsWhiteSpace(line[i])) { i++; continue; }
               int start = i;
               // Only a word that starts with a quote is read as quoted; a quote inside a word
               // stays part of it, and "" gives an empty word.
               if (line[i] == '"')
               {
                  int end = line.IndexOf('"', i + 1);
                  // A quote with no closing partner takes the rest of the line as one word.
                  if (end < 0) end = line.Length;
                  words.Add(line.Substring(start + 1, end - start - 1));
                  i = end + 1;
               }
               else
               {
                  while (i < line.Length && !char.IsWhiteSpace(line[i])) i++;
                  words.Add(line.Substring(start, i - start));
               }
            }
            return words;
         }
      }
   }
}
