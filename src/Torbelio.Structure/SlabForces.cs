using System.Collections.Generic;
using System.Linq;

namespace Torbelio.Structure
{
   /// <summary>
   /// Slab internal forces from a finite element engine after load combination, per element and per combination.
   /// Units: kN and metres; moments kN·m per metre; shear kN per metre.
   /// </summary>
   public sealed class SlabForces
   {
      /// <summary>
      /// The default names the format; a value read from a file replaces it.
      /// </summary>
      public string Schema { get; set; } = "torbelio.slabforces/1";
      public SourceInfo Source { get; set; }
      public List<string> Combos { get; set; } = new List<string>();   // unique combo names, discovery order
      public List<SlabElement> Elements { get; set; } = new List<SlabElement>();
      /// <summary>
      /// Messages collected while the forces were read.
      /// </summary>
      public List<string> Problems { get; set; } = new List<string>();
   }

   /// <summary>One shell element of the slab: its centre, its size and local axis angle, and its moments enveloped over the combos.</summary>
   public sealed class SlabElement
   {
      public double X { get; set; }                // centre, metres
      public double Y { get; set; }
      public double Z { get; set; }
      public double Size { get; set; }             // side of the element, metres
      public double Angle { get; set; }            // local axis 1 from global X, degrees
      /// <summary>
      /// The largest and smallest M11 over all combos in Combos. Min can be negative.
      /// </summary>
      public double M11Max { get; set; }           // kN·m/m
      public double M11Min { get; set; }
      public double M22Max { get; set; }
      public double M22Min { get; set; }
      /// <summary>
      /// Only the size of the twisting moment is kept, not its sign.
      /// </summary>
      public double M12Abs { get; set; }           // the largest |M12|
   }
}
