using System.Text.Json;

namespace VelneNex;

/// <summary>
/// The one JSON shape of every wire and every store: camelCase names, public fields as well as properties
/// (the replies are fields), and names read in any case.
/// </summary>
public static class Wire
{
    public static JsonSerializerOptions Options { get; } = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        IncludeFields = true,
        PropertyNameCaseInsensitive = true,
    };
}
