using System;
using System.Text.Json.Serialization;

namespace BrowserChooser.Models;

/// <summary>
/// Where an incoming URL came from. Wire strings: <c>"protocolActivation"</c>,
/// <c>"commandLineArgs"</c>, <c>"testHarness"</c>.
/// </summary>
[JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<IncomingURLSource>))]
public enum IncomingURLSource
{
    /// <summary>
    /// Wire strings are persisted with the last-open record; renaming breaks reading saved state.
    /// </summary>
    [JsonStringEnumMemberName("protocolActivation")] ProtocolActivation,
    [JsonStringEnumMemberName("commandLineArgs")]    CommandLineArgs,
    [JsonStringEnumMemberName("testHarness")]        TestHarness
}

/// <summary>
/// Persisted record of the last URL this app opened.
/// </summary>
public class LastOpenRecord
{
    /// <summary>
    /// Defaults to empty strings so a partial record deserializes without nulls.
    /// </summary>
    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("browserName")]
    public string BrowserName { get; set; } = "";

    [JsonPropertyName("browserID")]
    public string BrowserID { get; set; } = "";

    /// <summary>
    /// Where the URL came from.
    /// </summary>
    [JsonPropertyName("source")]
    public IncomingURLSource Source { get; set; }

    /// <summary>
    /// When the routing decision was made.
    /// </summary>
    [JsonPropertyName("decidedAt")]
    public DateTime DecidedAt { get; set; }

    /// <summary>
    /// Parameterless constructor for JSON deserialization.
    /// </summary>
    public LastOpenRecord() { }

    /// <summary>
    /// Stores values as given; no checks on empty url or browser fields.
    /// </summary>
    public LastOpenRecord(
        string url,
        string browserName,
        string browserID,
        IncomingURLSource source,
        DateTime decidedAt)
    {
        Url         = url;
        BrowserName = browserName;
        BrowserID   = browserID;
        Source      = source;
        DecidedAt   = decidedAt;
    }
}
