/*
 * Finds and reads the game's StreamingAssets folder: FindRoot picks the first candidate folder
 * that has both Configs and Localizations, then one GameData per root serves data from it.
 * ConfigNames lists the config files once; Load reads a config by that relative name and keeps the
 * result. The outfit path sets, sprite keys and per-language localization maps are built lazily on
 * first access from Load or the localization files and then reused. A lazy field left null means
 * "not computed yet", so each is filled only once per instance.
 */
using Newtonsoft.Json.Linq;

namespace WarhoundsModEditor.Core;

/// <summary>
/// Read-only access to the StreamingAssets folder of the game: configs, localizations, resources.
/// Configs are cached here — they do not change during the session.
/// </summary>
public sealed class GameData
{
    public const string ConfigsFolder = "Configs";
    public const string LocalizationsFolder = "Localizations";
    public const string DefaultLanguage = "English";

    // Configs left out of the list.
    private static readonly HashSet<string> Forbidden = new(StringComparer.OrdinalIgnoreCase)
    {
        "DLCSliderData", "GPURanking", "Debug/PlayerAvailableItemsDebug", "BuildLocationsConfig",
    };

    // Folders of large scene/base configs.
    private static readonly string[] HeavyFolders =
    {
        "CombatMaps/", "Scenarios/", "Dialogues/", "BriefDebrief/", "ClothingConfig/", "GameTalk/",
        "VideoCall/", "BarracksDialogue/", "ObjectClick/", "videoSubtitles/", "News/", "PrefabSwitcher/",
    };

    public string Root { get; }
    public string ConfigsPath => Path.Combine(Root, ConfigsFolder);

    public GameData(string root) => Root = root;

    /// <summary>
    /// Rejects null or empty input before touching the disk; a root counts only when both the
    /// Configs and Localizations subfolders exist.
    /// </summary>
    public static bool IsValidRoot(string root) =>
        !string.IsNullOrEmpty(root)
        && Directory.Exists(Path.Combine(root, ConfigsFolder))
        && Directory.Exists(Path.Combine(root, LocalizationsFolder));

    /// <summary>Universal search: the folder itself, StreamingAssets, Assets/StreamingAssets, *_Data/StreamingAssets.</summary>
    public static string? FindRoot(string folder)
    {
        if (IsValidRoot(folder)) return folder;
        var direct = Path.Combine(folder, "StreamingAssets");
        if (IsValidRoot(direct)) return direct;
        var unity = Path.Combine(folder, "Assets", "StreamingAssets");
        if (IsValidRoot(unity)) return unity;
        // Directory.GetDirectories throws for a missing folder, so a nonexistent path returns null
        // here instead.
        if (!Directory.Exists(folder)) return null;
        foreach (var dir in Directory.GetDirectories(folder, "*_Data"))
        {
            var root = Path.Combine(dir, "StreamingAssets");
            if (IsValidRoot(root)) return root;
        }
        return null;
    }

    private List<string>? configNames;
    private HashSet<string>? spriteKeys;
    private List<string>? clothesConfigNames;
    private HashSet<string>? clothesTexturePaths, clothesModelPaths;

    public IReadOnlyList<string> ConfigNames
    {
        get
        {
            if (configNames != null)
                return configNames;

            configNames = new List<string>();
            foreach (var file in Directory.EnumerateFiles(ConfigsPath, "*.json", SearchOption.AllDirectories))
            {
                // Names are relative and use forward slashes, e.g. Configs\Debug\Foo.json becomes
                // "Debug/Foo", so they match Forbidden entries and the HeavyFolders prefixes
                // whatever the OS separator.
                var name = Path.GetRelativePath(ConfigsPath, file).Replace('\\', '/');
                name = name[..^".json".Length];
                if (!Forbidden.Contains(name))
                    configNames.Add(name);
            }
            // Sorting is case-insensitive, matching the case-insensitive lookups in Forbidden and
            // the load cache.
            configNames.Sort(StringComparer.OrdinalIgnoreCase);
            return configNames;
        }
    }

    /// <summary>Configs of character outfits with the short name for the list.</summary>
    public IReadOnlyList<string> ClothesConfigNames =>
        clothesConfigNames ??= ConfigNames.Where(ClothesTextures.IsConfig).Select(ClothesTextures.ShortName).ToList();

    /// <summary>All texture paths used by outfit configs.</summary>
    public HashSet<string> ClothesTexturePaths { get { ScanClothes(); return clothesTexturePaths!; } }
    /// <summary>Source FBX model paths of outfit configs.</summary>
    public HashSet<string> ClothesModelPaths { get { ScanClothes(); return clothesModelPaths!; } }

    /// <summary>
    /// Fills both sets in one pass; clothesTexturePaths doubles as the "already scanned" flag,
    /// which is why both sets are created before the loop. Each outfit config goes through Load and
    /// so ends up in the cache.
    /// </summary>
    private void ScanClothes()
    {
        if (clothesTexturePaths != null)
            return;
        clothesTexturePaths = new HashSet<string>(StringComparer.Ordinal);
        clothesModelPaths = new HashSet<string>(StringComparer.Ordinal);
        foreach (var name in ConfigNames.Where(ClothesTextures.IsConfig))
        {
            if (Load(name) is { } token)
            {
                ClothesTextures.CollectTexturePaths(token, clothesTexturePaths);
                // Only a string SourceFbx value is recorded; other types or a missing property add
                // nothing.
                if (token is JObject root && root[ClothesTextures.SourceFbx]?.Type == JTokenType.String)
                    clothesModelPaths.Add((string)root[ClothesTextures.SourceFbx]!);
            }
        }
    }

    /// <summary>Large scene/base config (see HeavyFolders).</summary>
    public static bool IsHeavy(string configName) =>
        HeavyFolders.Any(folder => configName.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
        || configName.StartsWith("CharacterRedactorItems", StringComparison.OrdinalIgnoreCase)
        || configName.StartsWith("PlayerDefault", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Case-insensitive like the config names; null results are stored too, so a missing or
    /// unreadable file is not retried on later calls.
    /// </summary>
    private readonly Dictionary<string, JToken?> cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The original game config. Cached, except combat maps, which are read fresh each time.</summary>
    public JToken? Load(string configName)
    {
        // TryGetValue also succeeds for a cached null, returning it without another read.
        if (cache.TryGetValue(configName, out var result))
            return result;

        var path = Path.Combine(ConfigsPath, configName + ".json");
        try
        {
            result = JsonIo.ReadFile(path);
        }
        catch (Exception)
        {
            // Any read or parse error is turned into null rather than propagated to the caller.
            result = null;
        }

        // CombatMaps/ configs are never stored, so each Load of one reads the file again.
        if (!configName.StartsWith("CombatMaps/", StringComparison.OrdinalIgnoreCase))
            cache[configName] = result;
        return result;
    }

    private readonly Dictionary<string, Dictionary<string, string>> localizations = new();

    /// <summary>
    /// One map per language name; an empty map from a missing or broken file is cached as well.
    /// </summary>
    public Dictionary<string, string> Localization(string language = DefaultLanguage)
    {
        if (localizations.TryGetValue(language, out var cached))
            return cached;
        var result = ReadLocalization(Path.Combine(Root, LocalizationsFolder, language));
        localizations[language] = result;
        return result;
    }

    /// <summary>Localization file: the path as given (without extension, like in the game) or with .json.</summary>
    public static Dictionary<string, string> ReadLocalization(string pathWithoutExtension)
    {
        Dictionary<string, string> map = new();
        // The extensionless path is preferred, e.g. Localizations/English, then
        // Localizations/English.json; if neither exists the map stays empty.
        var path = File.Exists(pathWithoutExtension) ? pathWithoutExtension : pathWithoutExtension + ".json";
        if (!File.Exists(path))
            return map;
        try
        {
            if (JsonIo.Parse(File.ReadAllText(path)) is JObject obj)
                foreach (var item in obj.Properties())
                    // unlike Value<string>(), keeps non-string values as their representation — '2025', not ''
                    map[item.Name] = item.Value.Type == JTokenType.String ? (string)item.Value! : item.Value.ToString();
        }
        catch (Exception)
        {
            // a broken translation file yields an empty map
        }
        return map;
    }

    /// <summary>
    /// Only files without an extension or with .json count, and names are returned without the
    /// extension, so English and English.json both yield "English".
    /// </summary>
    public IEnumerable<string> Languages() => Directory.EnumerateFiles(Path.Combine(Root, LocalizationsFolder))
        .Where(file => Path.GetExtension(file) is "" or ".json")
        .Select(Path.GetFileNameWithoutExtension)
        .Where(name => !string.IsNullOrEmpty(name))!;

    /// <summary>
    /// Sprite keys: the property names of the "sprites" section of Paths.json.
    /// </summary>
    public HashSet<string> SpriteKeys
    {
        get
        {
            if (spriteKeys != null)
                return spriteKeys;
            // Built from the Paths config through Load; the set stays empty when that config is
            // missing, not an object, or has no "sprites" object.
            spriteKeys = new HashSet<string>();
            if (Load("Paths") is JObject paths && paths["sprites"] is JObject sprites)
                foreach (var item in sprites.Properties())
                    spriteKeys.Add(item.Name);
            return spriteKeys;
        }
    }
}
