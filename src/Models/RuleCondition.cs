using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrowserChooser.Models;

/// <summary>
/// A modifier key a rule can require to be held.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ModifierKey>))]
public enum ModifierKey
{
    /// <summary>
    /// Wire names follow the rule file's vocabulary, so Alt is written as "option" and Command as
    /// "command".
    /// </summary>
    [JsonStringEnumMemberName("shift")]   Shift,
    [JsonStringEnumMemberName("control")] Control,
    [JsonStringEnumMemberName("option")]  Alt,
    [JsonStringEnumMemberName("command")] Command
}

/// <summary>
/// Routing rule condition decoder. Accepts both shapes the rule can be encoded in:
/// the current array shape — <c>urlConditions: [{...}, {...}]</c> — and the legacy
/// flat shape where a match lives directly under a single <c>url:</c> key. The app
/// always writes the array form; the legacy shape is only read, so rules saved by
/// older builds keep decoding.
/// </summary>
public class RuleConditionConverter : JsonConverter<RuleCondition>
{
    public override RuleCondition Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;
        var condition = new RuleCondition();

        // A null sourceBundleID leaves the property unset rather than storing null from GetString.
        if (root.TryGetProperty("sourceBundleID", out var sourceEl) && sourceEl.ValueKind != JsonValueKind.Null)
            condition.SourceBundleID = sourceEl.GetString();

        if (root.TryGetProperty("requiredModifiers", out var modEl))
        {
            // Present even when the array is empty, so a written empty list reads back as empty,
            // not as missing.
            condition.RequiredModifiers = new List<ModifierKey>();
            foreach (var item in modEl.EnumerateArray())
            {
                var name = item.GetString();
                // "option" does not parse as an enum member name, so it is mapped to Alt by hand
                // before TryParse.
                if (string.Equals(name, "option", StringComparison.OrdinalIgnoreCase))
                    name = nameof(ModifierKey.Alt);
                // Unknown modifier names are dropped silently instead of failing the whole rule.
                if (Enum.TryParse<ModifierKey>(name, ignoreCase: true, out var mod))
                    condition.RequiredModifiers.Add(mod);
            }
        }

        if (root.TryGetProperty("apiMethod", out var apiEl) && apiEl.ValueKind != JsonValueKind.Null)
            condition.ApiMethod = apiEl.GetString();

        if (root.TryGetProperty("shortURLOnly", out var shortEl))
            condition.ShortURLOnly = shortEl.GetBoolean();

        if (root.TryGetProperty("runningBrowserOnly", out var runEl))
            condition.RunningBrowserOnly = runEl.GetBoolean();

        // Legacy single-criterion `url:` coexists with the array. Stash it on `Url` and
        // seed UrlConditions with it; a later urlConditions array replaces that list.
        if (root.TryGetProperty("url", out var urlEl) && urlEl.ValueKind != JsonValueKind.Null)
        {
            var legacy = JsonSerializer.Deserialize<URLCondition>(urlEl.GetRawText(), options);
            if (legacy != null)
            {
                condition.Url = legacy;
                condition.UrlConditions = new List<URLCondition> { legacy };
            }
        }

        // Read after the legacy url key, so when both are present the array wins and Url keeps
        // only the legacy value.
        if (root.TryGetProperty("urlConditions", out var urlsEl) && urlsEl.ValueKind == JsonValueKind.Array)
        {
            var list = JsonSerializer.Deserialize<List<URLCondition>>(urlsEl.GetRawText(), options);
            if (list != null) condition.UrlConditions = list;
        }

        return condition;
    }

    public override void Write(Utf8JsonWriter writer, RuleCondition value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();

        // Url is always written, as null when unset, so output keeps the legacy key for older
        // readers.
        writer.WritePropertyName("url");
        if (value.Url != null)
            JsonSerializer.Serialize(writer, value.Url, options);
        else
            writer.WriteNullValue();

        writer.WritePropertyName("urlConditions");
        JsonSerializer.Serialize(writer, value.UrlConditions, options);

        writer.WritePropertyName("sourceBundleID");
        if (value.SourceBundleID != null)
            writer.WriteStringValue(value.SourceBundleID);
        else
            writer.WriteNullValue();

        writer.WritePropertyName("requiredModifiers");
        JsonSerializer.Serialize(writer, value.RequiredModifiers, options);

        writer.WritePropertyName("apiMethod");
        if (value.ApiMethod != null)
            writer.WriteStringValue(value.ApiMethod);
        else
            writer.WriteNullValue();

        writer.WritePropertyName("shortURLOnly");
        writer.WriteBooleanValue(value.ShortURLOnly);

        writer.WritePropertyName("runningBrowserOnly");
        writer.WriteBooleanValue(value.RunningBrowserOnly);

        writer.WriteEndObject();
    }
}
