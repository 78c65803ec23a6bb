using Newtonsoft.Json.Linq;

namespace WarhoundsModEditor.Core;

/// <summary>
/// Help texts for config fields. Keys are the field names as they appear in the configs.
/// FieldHelp.json (resource, sections byConfig / common / titles) — single source of truth.
/// byConfig is the description of the field in a specific file. common — for all files at once and serves as a fallback
/// if there is no entry in byConfig. Unknown field — no hint.
/// </summary>
public static class FieldHelp
{
    private static readonly Dictionary<string, Dictionary<string, string>> ByConfig = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Config names match case-insensitively, field names case-sensitively.
    /// </summary>
    private static readonly Dictionary<string, string> Common = new();

    // headers/titles of config files
    private static readonly Dictionary<string, string> ConfigTitles = new(StringComparer.OrdinalIgnoreCase);

    static FieldHelp()
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        // A non-Russian UI prefers the English resource and falls back to FieldHelp.json.
        using var stream = (Loc.IsRussian ? null : assembly.GetManifestResourceStream("FieldHelp.en.json"))
            ?? assembly.GetManifestResourceStream("FieldHelp.json");
        // With no resource at all, every lookup returns null.
        if (stream is null) return;
        using var reader = new StreamReader(stream);
        var root = (JObject)JsonIo.Parse(reader.ReadToEnd());
        // All three sections are required. A missing one throws here, and the type is then
        // unusable for the rest of the process.
        foreach (var config in ((JObject)root["byConfig"]!).Properties())
        {
            var fields = new Dictionary<string, string>();
            foreach (var f in ((JObject)config.Value).Properties())
                fields[f.Name] = (string)f.Value!;
            ByConfig[config.Name] = fields;
        }
        foreach (var p in ((JObject)root["common"]!).Properties())
            Common[p.Name] = (string)p.Value!;
        foreach (var p in ((JObject)root["titles"]!).Properties())
            ConfigTitles[p.Name] = (string)p.Value!;
    }

    public static string? Describe(string configName, string fieldName)
    {
        // Outfit slot text overrides both byConfig and common.
        if (ClothesTextures.IsConfig(configName) && ClothesTextures.Describe(fieldName) is { } slot)
            return slot;
        if (ByConfig.TryGetValue(configName, out var fields) && fields.TryGetValue(fieldName, out var hint))
            return hint;
        return Common.TryGetValue(fieldName, out var common) ? common : null;
    }

    public static string? Title(string configName) => ConfigTitles.TryGetValue(configName, out var title) ? title : null;
}
