using System.Text.Json.Serialization;

namespace BrowserChooser.Models;

/// <summary>
/// How a URL condition compares its pattern against the chosen URL component.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<URLMatchOperator>))]
public enum URLMatchOperator
{
    [JsonStringEnumMemberName("contains")]   Contains,
    [JsonStringEnumMemberName("beginsWith")] BeginsWith,
    [JsonStringEnumMemberName("endsWith")]   EndsWith,
    /// <summary>
    /// Wire names are camelCase; the member Equals hides object.Equals on the enum type name only.
    /// </summary>
    [JsonStringEnumMemberName("equals")]     Equals,
    [JsonStringEnumMemberName("regex")]      Regex
}
