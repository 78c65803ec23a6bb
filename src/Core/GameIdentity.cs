using Newtonsoft.Json.Linq;

namespace WarhoundsModEditor.Core;

/// <summary>Какая игра выбрана.</summary>
public static class GameIdentity
{
    public static uint AppId(GameKind kind) => kind == GameKind.Warhounds ? 3929470u : 3225010u;
    public static string DisplayName(GameKind kind) => kind == GameKind.Warhounds ? "Warhounds" : "Sparta 2035";

    /// <summary>Имя выбранной игры → к какой она принадлежит.</summary>
    public static GameKind? FromName(string name) => name switch
    {
        "Warhounds" => GameKind.Warhounds,
        "Sparta 2035" => GameKind.Sparta2035,
        _ => null,
    };

    /// <summary>
    /// По <c>StreamingAssets</c> выбранной игры — к какой игре она принадлежит.
    /// Сначала по имени exe рядом с папкой <c>*_Data</c>, потом по <c>productName</c> в
    /// <c>ProjectSettings</c> рядом с папкой <c>Assets</c>, потом по Localizations.
    /// </summary>
    public static GameKind? Detect(string streamingAssetsRoot)
    {
        // Trimming the trailing separator first keeps "…\StreamingAssets\" from yielding
        // StreamingAssets itself instead of its parent folder.
        var appDir = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(streamingAssetsRoot)));
        if (appDir is not null && appDir.EndsWith("_Data", StringComparison.OrdinalIgnoreCase))
        {
            // "Warhounds_Data" gives "Warhounds".
            var exeName = Path.GetFileName(appDir)[..^"_Data".Length];
            // Once the matching exe is found, its name alone decides: an unrecognised name returns
            // null without trying the later checks.
            if (Path.GetDirectoryName(appDir) is { } gameDir && Directory.EnumerateFiles(gameDir, exeName + ".exe").Any())
                return ByProductName(exeName);
        }
        var parentDir = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(streamingAssetsRoot)));
        var projectDir = parentDir is not null && string.Equals(Path.GetFileName(parentDir), "Assets", StringComparison.OrdinalIgnoreCase)
            ? Path.GetDirectoryName(parentDir)
            : null;
        if (projectDir is not null)
        {
            var settingsFile = Path.Combine(projectDir, "ProjectSettings", "ProjectSettings.asset");
            // Likewise, an existing settings file ends the search even when its product name is
            // unknown.
            if (File.Exists(settingsFile))
                return ByProductName(ReadProductName(settingsFile));
        }

        var localizations = Path.Combine(streamingAssetsRoot, GameData.LocalizationsFolder);
        var hasRussian = File.Exists(Path.Combine(localizations, "Russian"));
        var hasEnglish = File.Exists(Path.Combine(localizations, "English"));
        // Only one of the two files being present decides; both or neither give null.
        if (hasRussian && !hasEnglish) return GameKind.Sparta2035;
        if (hasEnglish && !hasRussian) return GameKind.Warhounds;
        return null;
    }

    /// <summary>
    /// Surrounding quotes are stripped because the value may be quoted in the asset; null or ""
    /// gives null.
    /// </summary>
    private static GameKind? ByProductName(string? name) => name?.Trim().Trim('"') switch
    {
        "Warhounds" => GameKind.Warhounds,
        "Sparta" or "Sparta 2035" or "Sparta2035" => GameKind.Sparta2035,
        _ => null,
    };

    private static string ReadProductName(string settingsPath)
    {
        try
        {
            // The key is indented under the PlayerSettings block, and the first match wins.
            foreach (var line in File.ReadLines(settingsPath).Select(line => line.TrimStart()))
                if (line.StartsWith("productName:", StringComparison.Ordinal))
                    return line["productName:".Length..].Trim();
        }
        catch { /* не читается — по ней не определить */ }
        // A missing key or unreadable file gives "", which ByProductName turns into null.
        return "";
    }
}
