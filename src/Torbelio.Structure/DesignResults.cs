using System;
using System.Collections.Generic;
using System.Linq;

namespace Torbelio.Structure
{
   /// <summary>
   /// Design envelopes taken from the engine, matched to a StructureModel's members: per station and per end, the governing
   /// As, Av/s and torsion, with the combo that governs.
   /// </summary>
   public sealed class DesignResults
   {
      public string Code { get; set; }             // ACI318-19 / ACI318-14 / ACI318-11 / ACI318-08 / AISC360-16
      public List<BeamDesign> Beams { get; set; } = new List<BeamDesign>();
      public List<ColumnDesign> Columns { get; set; } = new List<ColumnDesign>();
      public List<string> Problems { get; set; } = new List<string>();

      public BeamDesign Beam(string key) => Beams.FirstOrDefault(b => b.Key == key);
      public ColumnDesign Column(string key) => Columns.FirstOrDefault(c => c.Key == key);
   }

   /// <summary>One concrete beam's design result: stations along the span and ends at supports.</summary>
   public sealed class BeamDesign
   {
      public string Key { get; set; }              // matches Member.Key
      public string Label { get; set; }            // ETABS frame label
      public string Story { get; set; }            // top story
      public string UniqueName { get; set; }       // ETABS native id, empty if absent
      public string Section { get; set; }          // resolved from frame sections
      public List<BeamStation> Stations { get; set; } = new List<BeamStation>();
      public List<BeamEnd> Ends { get; set; } = new List<BeamEnd>();
      public List<string> Warnings { get; set; } = new List<string>();
      public List<string> Errors { get; set; } = new List<string>();

      public BeamEnd End(string where)
         => Ends.FirstOrDefault(e => string.Equals(e.Location, where, StringComparison.OrdinalIgnoreCase));

      public double MaxTop()
         => Stations.Count > 0 ? Stations.Max(s => s.AsTop) : Ends.Select(e => e.AsTop).DefaultIfEmpty(0).Max();
      public double MaxBottom()
         => Stations.Count > 0 ? Stations.Max(s => s.AsBottom) : Ends.Select(e => e.AsBottom).DefaultIfEmpty(0).Max();
      public double MaxShear()
         => Stations.Count > 0 ? Stations.Max(s => s.Avs) : Ends.Select(e => e.Avs).DefaultIfEmpty(0).Max();
   }

   /// <summary>Reinforcement envelope at a station along the span, with the combo that governs each face.</summary>
   public sealed class BeamStation
   {
      public double X { get; set; }                // distance along span, metres
      public double AsTop { get; set; }            // longitudinal area needed (m²)
      public double AsBottom { get; set; }
      public double AsMinTop { get; set; }         // minimum area (m²)
      public double AsMinBottom { get; set; }
      public double Avs { get; set; }              // shear reinforcing (m²/m)
      public double TorsionLong { get; set; }      // longitudinal from torsion (m²)
      public double TorsionHoops { get; set; }     // closed stirrups from torsion (m²/m)
      // Totals: demand plus detailing.
      public double TotalTop { get; set; }
      public double TotalBottom { get; set; }
      public double TotalShear { get; set; }
      public string ComboTop { get; set; }         // load combo governing the top bar
      public string ComboBottom { get; set; }
   }

   /// <summary>Reinforcement envelope at one support end.</summary>
   public sealed class BeamEnd
   {
      public string Location { get; set; }         // "Start" / "End"
      public double AsTop { get; set; }
      public double AsBottom { get; set; }
      public double MomentTop { get; set; }        // enveloped joint moments (kN·m)
      public double MomentBottom { get; set; }
      public double Avs { get; set; }
      public double Shear { get; set; }            // enveloped joint shear (kN)
   }

   /// <summary>One concrete column's design result: a check of its own bars (Option "check") or the steel a design asks for.</summary>
   public sealed class ColumnDesign
   {
      public string Key { get; set; }              // matches Member.Key
      public string Option { get; set; }           // "check" or "design"
      public string Combo { get; set; }            // load combo governing the P-M-M ratio
      public double As { get; set; }               // longitudinal area needed (m²)
      public double AvMajor { get; set; }          // shear reinforcing along the major axis (m²/m)
      public double AvMinor { get; set; }          // and along the minor axis (m²/m)
      public double Ratio { get; set; }            // P-M-M ratio of the check
      public List<string> Warnings { get; set; } = new List<string>();
      public List<string> Errors { get; set; } = new List<string>();
   }
}
