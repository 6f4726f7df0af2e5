namespace VelneNex;

/// <summary>What the title block writes on every sheet of the set, kept with the project (TitleStore) and patched
/// field by field by the «drawings» op's «title», under these names in camelCase.</summary>
public sealed class TitleInfo
{
    public string Client { get; set; } = "";
    public string Contractor { get; set; } = "";
    public string Project { get; set; } = "";
    public string DesignedBy { get; set; } = "";
    public string DrawnBy { get; set; } = "";
    public string CheckedBy { get; set; } = "";
    public string ApprovedBy { get; set; } = "";

    /// <summary>The office's drawing number before the sheet's own (e.g. «TRB-ST-»); blank: the sheets are not numbered so.</summary>
    public string NumberPrefix { get; set; } = "";

    /// <summary>The sheet size written in the list of drawings.</summary>
    public string Format { get; set; } = "A1";

    /// <summary>The revision rows, newest last: «A  2026-01-10  first issue».</summary>
    public List<string> Revisions { get; set; } = new();
}
