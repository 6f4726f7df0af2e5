using System;
using System.Collections.Generic;
using System.Linq;

namespace Torbelio.Structure
{
   /// <summary>
   /// The product's standard design model: what a transformer produces, what every check and design reads, and the canonical part of a
   /// v1 model file. Lengths metres, mm only for section dimensions and rebar. Members are identified by ETABS-style label + story
   /// (plus the native UniqueName and GlobalId when the source carries them).
   /// </summary>
   // torbelio.structure/1 is FROZEN: models already saved under this id must keep loading, so its shape must not change in place.
   // A different shape is a new schema id loaded by a new path beside this one. Additions that keep torbelio.structure/1 must stay
   // optional and additive.
   public sealed class StructureModel
   {
      public const string CurrentSchema = "torbelio.structure/1";
      public string Schema { get; set; } = CurrentSchema;  // the shape this is in
      public SourceInfo Source { get; set; } = new SourceInfo();

      public string BaseName { get; set; } = "Base";
      public double BaseElevation { get; set; }

      public List<Story> Stories { get; set; } = new List<Story>();
      public List<GridLine> Grids { get; set; } = new List<GridLine>();
      public List<Material> Materials { get; set; } = new List<Material>();
      public List<FrameSection> Sections { get; set; } = new List<FrameSection>();
      public List<AreaProperty> AreaProperties { get; set; } = new List<AreaProperty>();

      public List<Member> Members { get; set; } = new List<Member>();
      public List<Panel> Areas { get; set; } = new List<Panel>();
      public List<Support> Supports { get; set; } = new List<Support>();

      /// <summary>Verdicts from the transformer; checks add their own.</summary>
      public List<string> Problems { get; set; } = new List<string>();

      /// <summary>Design envelopes from the engine, matched to members.
      /// Null when the engine never ran.</summary>
      public DesignResults Design { get; set; }

      public Story FindStory(string name)
         => Stories.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

      public FrameSection FindSection(string name)
         => Sections.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

      public Material FindMaterial(string name)
         => Materials.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

      public AreaProperty FindAreaProperty(string name)
         => AreaProperties.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

      /// <summary>Elevation of a story, including the base, with NaN where the story is unknown.</summary>
      public double StoryElevation(string name)
      {
         if (string.Equals(name, BaseName, StringComparison.OrdinalIgnoreCase))
            return BaseElevation;
         Story story = FindStory(name);
         return story != null ? story.Elevation : double.NaN;
      }

      /// <summary>A section is structural concrete two ways a transformer may say it: an explicit <see cref="FrameSection.Concrete"/> block,
      /// or its material's kind.</summary>
      public bool IsConcrete(FrameSection section)
      {
         if (section == null) return false;
         if (section.Concrete != null) return true;
         return string.Equals(FindMaterial(section.Material)?.Kind, Material.Concrete, StringComparison.Ordinal);
      }

      /// <summary>A floor property is structural concrete when its material's kind is concrete.</summary>
      public bool IsConcrete(AreaProperty property)
      {
         if (property == null) return false;
         return string.Equals(FindMaterial(property.Material)?.Kind, Material.Concrete, StringComparison.Ordinal);
      }

      /// <summary>A floor property is a concrete SLAB: concrete, not a deck, and with a thickness.</summary>
      public bool IsConcreteSlab(AreaProperty property)
      {
         return IsConcrete(property)
             && !string.Equals(property.Kind, "deck", StringComparison.OrdinalIgnoreCase)
             && property.Thickness > 0;
      }
   }

   /// <summary>Provenance: which program and version read it, from which file, when.</summary>
   public sealed class SourceInfo
   {
      public string Program { get; set; }          // "CSI ETABS"
      public string Version { get; set; }          // "25.1.0"
      public string File { get; set; }             // the source path as given
      public string Title { get; set; }            // the model title
      public string Units { get; set; } = "kN, m"; // what the transformer wrote
      public string Exported { get; set; }         // when the numbers were read
      public string Kind { get; set; }             // what this source was to the design workflow
   }

   /// <summary>Material reduced to what the audience reads — grade, strength, weight.</summary>
   public sealed class Material
   {
      public const string Concrete = "concrete";
      public const string Steel = "steel";
      public const string Rebar = "rebar";

      public string Name { get; set; }
      public string Kind { get; set; }             // concrete | steel | rebar
      public double Fc { get; set; }               // concrete fc' (MPa)
      public double Fy { get; set; }               // steel / rebar fy (MPa)
      public double Fu { get; set; }               // steel fu (MPa)
      public double E { get; set; }                // modulus (MPa)
      public double UnitWeight { get; set; }       // weight per volume (kN/m³)
   }

   /// <summary>A frame section (column, beam, brace). Rectangular depth/width and I-beam flange/web in metres; circle diameter in <see cref="Width"/>.
   /// Concrete carries the engine's internal rebar (read-only).</summary>
   public sealed class FrameSection
   {
      public string Name { get; set; }
      public string Material { get; set; }
      public string Shape { get; set; }            // "Concrete Rectangular", "I/Wide Flange", "Concrete Circle", …
      public string Catalog { get; set; }          // steel shape name, e.g. "W18X160"; empty for rectangular/circular
      public double Depth { get; set; }            // metres, rectangular depth
      public double Width { get; set; }            // metres, rectangular width, I/wide-flange overall width, or circle diameter
      public double Tf { get; set; }               // metres, I flange thickness
      public double Tw { get; set; }               // metres, I web thickness
      public ConcreteRebar Concrete { get; set; }
   }

   /// <summary>Concrete section's internal rebar, as entered in CSI (not the result of a rebar design).</summary>
   public sealed class ConcreteRebar
   {
      public string Role { get; set; }                 // long reinforcing role (Column, Beam, Brace, Other)
      public string LongMaterial { get; set; }         // long-bar material
      public string TieMaterial { get; set; }          // tie/confinement material
      public string Pattern { get; set; }              // "rectangular" or "circle"
      public double Cover { get; set; }                // concrete cover (metres)
      public int BarsAlong3 { get; set; }              // rectangular: bar count along section 3
      public int BarsAlong2 { get; set; }              // rectangular: bar count along section 2
      public int BarsCircle { get; set; }              // circular: number of bars
      public string BarSize { get; set; }              // long bar size
      public double BarDiameter { get; set; }          // long bar diameter (metres)
      public double BarArea { get; set; }              // long bar area (m²)
      public string CornerBarSize { get; set; }        // corner bar size (when mixed)
      public double CornerBarDiameter { get; set; }    // corner bar diameter (metres)
      public double CornerBarArea { get; set; }        // corner bar area (m²)

      public bool HasCorners()
         => CornerBarDiameter > 0 && Math.Abs(CornerBarDiameter - BarDiameter) > 0.0005
            && TotalBars() >= 4 && !string.Equals(Pattern, "circle", StringComparison.OrdinalIgnoreCase);

      /// <summary>Plan text: "8Ø#10" or "4Ø#8+4Ø#10" when mixed.</summary>
      public string BarsText()
      {
         if (TotalBars() <= 0) return "";
         if (!HasCorners()) return TotalBars() + "Ø" + BarSize;
         return (TotalBars() - 4) + "Ø" + BarSize + "+4Ø" + (string.IsNullOrEmpty(CornerBarSize) ? Math.Round(CornerBarDiameter * 1000).ToString(System.Globalization.CultureInfo.InvariantCulture) : CornerBarSize);
      }
      public string TieSize { get; set; }              // tie/confinement size
      public double TieDiameter { get; set; }          // tie diameter (metres)
      public double TieSpacing { get; set; }           // tie spacing (metres)
      public int TieLegs2 { get; set; }                // tie legs along section 2
      public int TieLegs3 { get; set; }                // tie legs along section 3
      public bool ToBeDesigned { get; set; }           // true when CSI design program determined
      public double CoverTop { get; set; }             // cover at top (when modified, beam)
      public double CoverBottom { get; set; }          // cover at bottom (when modified, beam)

      /// <summary>Total bar count: circle bar count, or perimeter module 2(n+m-2) for rectangles.</summary>
      public int TotalBars()
      {
         if (string.Equals(Pattern, "circle", StringComparison.OrdinalIgnoreCase)) return BarsCircle;
         if (BarsAlong2 <= 0 || BarsAlong3 <= 0) return 0;
         return 2 * (BarsAlong2 + BarsAlong3) - 4;
      }
   }

   /// <summary>A floor's property — slab, deck or shell — reduced to kind, material and thickness.</summary>
   public sealed class AreaProperty
   {
      public string Name { get; set; }
      public string Kind { get; set; }             // "slab", "deck" or "shell"
      public string Material { get; set; }         // resolves against Materials
      public double Thickness { get; set; }        // metres
   }

   /// <summary>A member: one frame object — a beam, column or brace between two points in a story, carrying its section and label.
   /// Keyed by label + story (ETABS identity) with the native UniqueName and import GlobalId alongside when the source has them.
   /// </summary>
   public sealed class Member
   {
      public const string Column = "column";
      public const string Beam = "beam";
      public const string Brace = "brace";

      public string Key { get; set; }          // "label@story", unique per member
      public string Label { get; set; }        // ETABS frame label
      public string Story { get; set; }        // top story
      public string UniqueName { get; set; }   // ETABS native id, empty if absent
      public string Guid { get; set; }         // import id, empty if absent
      public string Kind { get; set; }         // column | beam | brace
      public string Section { get; set; }
      public Point3 I { get; set; }            // end point in its story
      public Point3 J { get; set; }
      public double Angle { get; set; }        // member rotation about its axis (degrees)
      public Point3 OffsetI { get; set; }      // structural end offset at I (metres); null when none
      public Point3 OffsetJ { get; set; }      // structural end offset at J (metres); null when none
      // The depth below the base to the bottom of the column.
      public double Below { get; set; }

      public double Length()
      {
         if (I == null || J == null) return 0;
         double dx = J.X - I.X, dy = J.Y - I.Y, dz = J.Z - I.Z;
         return Math.Sqrt(dx * dx + dy * dy + dz * dz);
      }
      public static string MakeKey(string label, string story) => label + "@" + story;
      public int Cardinal { get; set; } = 10;  // 10 when unset
   }

   /// <summary>A floor or wall: the object's outline in one story, its property, and whether it is an opening.
   /// Keyed by label + story (ETABS identity, same as members).</summary>
   public sealed class Panel
   {
      public const string Floor = "floor";
      public const string Wall = "wall";

      public string Key { get; set; }                                          // "label@story", unique per panel
      public string Label { get; set; }                                        // native area label
      public string Story { get; set; }                                        // top story
      public string UniqueName { get; set; }                                   // ETABS native id, empty if absent
      public string Guid { get; set; }                                         // import id, empty if absent
      public string Kind { get; set; }                                         // floor | wall
      public System.Collections.Generic.List<Point3> Points { get; set; } = new System.Collections.Generic.List<Point3>();
      public string Property { get; set; }                                     // resolves against AreaProperties
      public bool Opening { get; set; }                                        // true if this panel is a hole
   }

   /// <summary>A support at one point: its label, resolved position and restraints.</summary>
   public sealed class Support
   {
      public string Point { get; set; }            // label
      public Point3 At { get; set; }               // resolved position
      public bool[] Restraint { get; set; }        // [U1 U2 U3 R1 R2 R3]
   }

   /// <summary>A story: its name and the elevation of its top (metres).</summary>
   public sealed class Story
   {
      public string Name { get; set; }
      public double Elevation { get; set; }
   }

   /// <summary>A grid line. "X" and "Y" grids stand at their ordinate; a general "G" grid runs from X1,Y1 to X2,Y2.</summary>
   public sealed class GridLine
   {
      public string Label { get; set; }
      public string Axis { get; set; }             // X | Y | G
      public double Ordinate { get; set; }         // metres, the X or Y grid's coordinate
      public double X1 { get; set; }
      public double Y1 { get; set; }
      public double X2 { get; set; }
      public double Y2 { get; set; }
   }

   /// <summary>A point in the model, metres. A class, so a member's missing end or offset reads as null.</summary>
   public sealed class Point3
   {
      public double X { get; set; }
      public double Y { get; set; }
      public double Z { get; set; }

      public Point3() { }
      public Point3(double x, double y, double z) { X = x; Y = y; Z = z; }
   }
}
