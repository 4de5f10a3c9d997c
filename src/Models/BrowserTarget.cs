/*
 * Describes a browser entry that the router can open, plus an optional profile whose directory
 * becomes a launch argument. Both types read and write JSON under the names in their attributes.
 * The name shown to users is derived from the alias and is not stored.
 */
using System.Text.Json.Serialization;

namespace BrowserChooser.Models;

public class BrowserProfile
{
    [JsonPropertyName("directory")]
    public string Directory { get; set; } = "";
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    public BrowserProfile() { }
    public BrowserProfile(string directory, string name)
    {
        Directory = directory;
        Name = name;
    }
}

public class BrowserTarget
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";
    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "";
    [JsonPropertyName("registryKey")]
    public string? RegistryKey { get; set; }
    [JsonPropertyName("executablePath")]
    public string? ExecutablePath { get; set; }
    [JsonPropertyName("profile")]
    public BrowserProfile? Profile { get; set; }
    [JsonPropertyName("isHidden")]
    public bool IsHidden { get; set; }
    [JsonPropertyName("sortIndex")]
    public int SortIndex { get; set; }
    [JsonPropertyName("alias")]
    public string? Alias { get; set; }

    /// <summary>
    /// Alias wins only when it has visible text. Alias "Work" gives "Work", while null, "" or "   "
    /// fall back to DisplayName. Being ignored in JSON, the value is recomputed after every load.
    /// </summary>
    [JsonIgnore]
    public string EffectiveDisplayName => string.IsNullOrWhiteSpace(Alias) ? DisplayName : Alias!;

    public BrowserTarget() { }

    public BrowserTarget(string id, string displayName, string? registryKey = null, string? executablePath = null, BrowserProfile? profile = null, bool isHidden = false, int sortIndex = 0, string? alias = null)
    {
        Id = id;
        DisplayName = displayName;
        RegistryKey = registryKey;
        ExecutablePath = executablePath;
        Profile = profile;
        IsHidden = isHidden;
        SortIndex = sortIndex;
        Alias = alias;
    }

    /// <summary>
    /// Sets only id, name and sort order, leaving registry key, executable path and profile null.
    /// With no executable, launching such a target goes straight to the router's fallback search.
    /// </summary>
    public static BrowserTarget Mock(string id, string name, int sortIndex) =>
        new(id, name, sortIndex: sortIndex);

    /// <summary>
    /// Copies every field and rebuilds the profile as a new object, so editing the copy's profile
    /// leaves the source unchanged. The strings are shared, since they cannot change.
    /// </summary>
    public BrowserTarget Clone()
    {
        return new BrowserTarget
        {
            Id = Id,
            DisplayName = DisplayName,
            RegistryKey = RegistryKey,
            ExecutablePath = ExecutablePath,
            Profile = Profile != null ? new BrowserProfile(Profile.Directory, Profile.Name) : null,
            IsHidden = IsHidden,
            SortIndex = SortIndex,
            Alias = Alias
        };
    }
}
