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
      public string Schema { get; set; } = "torbelio.slabforces/1";
      public SourceInfo Source { get; set; }
      public List<string> Combos { get; set; } = new List<string>();   // unique combo names, discovery order
      public List<SlabElement> Elements { get; set; } = new List<SlabElement>();
      public List<string> Problems { get; set; } = new List<string>();
   }
}
