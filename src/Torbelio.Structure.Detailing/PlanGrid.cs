namespace Torbelio.Structure.Detailing;

/// <summary>A grid line in the plan: it runs between A and B and
/// carries the label its members keep.</summary>
public sealed class PlanGrid
{
    public string Label { get; set; }
    public Point3 A { get; set; }
    public Point3 B { get; set; }
}
