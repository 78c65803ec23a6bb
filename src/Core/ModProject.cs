/*
 * Wraps one mod folder on disk. It holds the manifest as a JObject, which comes from Open or is
 * written at once by Create, along with patch files under Configs and localization overlays under
 * Localizations. Asset references are resolved against the parent folder of the mod. Manifest
 * edits are tracked in ManifestChanged until SaveManifest runs. Localization edits are tracked in
 * changedLanguages until SaveLocalizations runs. Localization dictionaries are loaded lazily and
 * cached per language. SetText always goes through Localization, so every language in
 * changedLanguages already has a cached dictionary when SaveLocalizations indexes it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WarhoundsModEditor.Core;

/// <summary>
/// Авторский проект мода (папка с mod.json).
/// Неизвестные поля манифеста сохраняем как есть.
/// </summary>
public sealed class ModProject
{
    public const string ManifestFileName = "mod.json";
    const string SpritesFolder = "Sprites";

    /// <summary>Папка общих ресурсов — в ссылках на ассеты модом не считается.</summary>
    public const string AssetsFolder = "Assets";

    public string Folder { get; }
    public JObject Manifest { get; private set; }
    public bool ManifestChanged { get; set; }

    /// <summary>
    /// The folder name is used when the manifest has no "name" or its value is JSON null.
    /// </summary>
    public string Name => (string)Manifest["name"] ?? Path.GetFileName(Folder);
    public string ManifestPath => Path.Combine(Folder, ManifestFileName);

    /// <summary>ID публикации в Steam (если мод загружен из мастерской).</summary>
    public ulong? WorkshopId
    {
        get
        {
            var token = Manifest["workshopId"];
            // Only integer tokens count, so a workshopId stored as a string reads as null.
            return token?.Type == JTokenType.Integer ? token.Value<ulong>() : null;
        }
        set
        {
            // Null removes the key instead of writing JSON null. Every assignment sets
            // ManifestChanged, even when the value is unchanged.
            if (value is { } id) Manifest["workshopId"] = id;
            else Manifest.Remove("workshopId");
            ManifestChanged = true;
        }
    }

    /// <summary>
    /// Caches one overlay per language after its first read. changedLanguages lists the languages
    /// edited by SetText since the last SaveLocalizations.
    /// </summary>
    readonly Dictionary<string, Dictionary<string, string>> localizations = new();
    readonly HashSet<string> changedLanguages = new();

    ModProject(string folder, JObject manifest)
    {
        Folder = folder;
        Manifest = manifest;
    }

    public static bool IsModFolder(string folder) => File.Exists(Path.Combine(folder, ManifestFileName));

    public static ModProject Open(string folder)
    {
        // Anything other than a JObject fails here, including a null result or a top-level array.
        var manifest = JsonIo.ReadFile(Path.Combine(folder, ManifestFileName)) as JObject
            ?? throw new InvalidDataException(Loc.T("mod.json не найден или повреждён"));
        return new ModProject(folder, manifest);
    }

    public static ModProject Create(string folder, string id, string name, string author, string gameVersion)
    {
        Directory.CreateDirectory(folder);
        var manifest = new JObject
        {
            ["id"] = id,
            ["name"] = name,
            ["version"] = "1.0.0",
            ["author"] = author,
            ["description"] = "",
            ["gameVersion"] = gameVersion,
            ["dependencies"] = new JArray()
        };
        // ManifestChanged is set before saving, and SaveManifest clears it again, so a new project
        // starts out saved.
        var project = new ModProject(folder, manifest) { ManifestChanged = true };
        project.SaveManifest();
        return project;
    }

    public void SaveManifest()
    {
        JsonIo.WriteFile(ManifestPath, Manifest);
        ManifestChanged = false;
    }

    /// <summary>
    /// configName may contain '/'. For example, "Weapons/Rifle" maps to
    /// Folder/Configs/Weapons/Rifle.json, which matches the names PatchedConfigs yields.
    /// </summary>
    public string PatchPath(string configName) => Path.Combine(Folder, "Configs", configName + ".json");

    public JToken? ReadPatch(string configName) => JsonIo.ReadFile(PatchPath(configName));

    /// <summary>Патч пишем только для изменённых конфигов; null — удаляем файл (патч стал пустым).</summary>
    public void WritePatch(string configName, JToken? patch)
    {
        var path = PatchPath(configName);
        // A null patch is what PatchBuilder.Build returns for an unchanged config, so the stale
        // patch file is removed.
        if (patch == null)
        {
            if (File.Exists(path)) File.Delete(path);
            return;
        }
        JsonIo.WriteFile(path, patch);
    }

    /// <summary>Какие конфиги уже перевесил мод.</summary>
    public IEnumerable<string> PatchedConfigs()
    {
        var folder = Path.Combine(Folder, "Configs");
        if (!Directory.Exists(folder)) yield break;
        foreach (var file in Directory.EnumerateFiles(folder, "*.json", SearchOption.AllDirectories))
        {
            // Separators are normalized and ".json" is cut off, so Configs/Weapons/Rifle.json
            // yields "Weapons/Rifle".
            var relative = Path.GetRelativePath(folder, file).Replace('\\', '/');
            yield return relative[..^".json".Length];
        }
    }

    /// <summary>Оверлей локализации: храним только отредактированные ключи.</summary>
    public Dictionary<string, string> Localization(string language)
    {
        if (!localizations.TryGetValue(language, out var dictionary))
        {
            // The path has no extension. SaveLocalizations and Languages accept both an
            // extensionless file and a .json file.
            dictionary = GameData.ReadLocalization(Path.Combine(Folder, "Localizations", language));
            localizations[language] = dictionary;
        }
        return dictionary;
    }

    public void SetText(string language, string key, string text)
    {
        var dictionary = Localization(language);
        // Empty text removes the key, so the overlay keeps only keys with edited text.
        if (string.IsNullOrEmpty(text)) dictionary.Remove(key);
        else dictionary[key] = text;
        changedLanguages.Add(language);
    }

    public bool LocalizationChanged => changedLanguages.Count > 0;

    public void SaveLocalizations()
    {
        foreach (var language in changedLanguages)
        {
            var basePath = Path.Combine(Folder, "Localizations", language);
            // An existing Localizations/English.json is rewritten in place. Otherwise the
            // extensionless Localizations/English is written.
            var path = File.Exists(basePath + ".json") ? basePath + ".json" : basePath;
            var dictionary = localizations[language];
            // An overlay emptied by SetText deletes its file instead of writing an empty object.
            if (dictionary.Count == 0)
            {
                if (File.Exists(path)) File.Delete(path);
                continue;
            }
            var root = new JObject();
            // Ordinal key order keeps the written file stable between saves.
            foreach (var pair in dictionary.OrderBy(pair => pair.Key, StringComparer.Ordinal))
                root[pair.Key] = pair.Value;
            JsonIo.WriteFile(path, root);
        }
        // The set is cleared only after every language is written, so an exception leaves all
        // languages pending.
        changedLanguages.Clear();
    }

    public IEnumerable<string> Languages()
    {
        var folder = Path.Combine(Folder, "Localizations");
        // Cached non-empty overlays count even before they are saved. A cached empty overlay still
        // appears if its file exists on disk.
        var found = new HashSet<string>(localizations.Where(pair => pair.Value.Count > 0).Select(pair => pair.Key));
        if (Directory.Exists(folder))
            foreach (var file in Directory.EnumerateFiles(folder))
                if (Path.GetExtension(file) is "" or ".json")
                    found.Add(Path.GetFileNameWithoutExtension(file));
        return found;
    }

    /// <summary>Папка каталога модов, в которой лежит проект, — из неё строятся все ссылки на ассеты.</summary>
    public string ModsRoot
    {
        get
        {
            // The trailing separator is trimmed so GetParent returns the catalog and not the mod
            // folder itself. For example, C:\Mods\MyMod\ gives C:\Mods. Folder is returned when
            // there is no parent.
            var trimmed = Path.GetFullPath(Folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return Directory.GetParent(trimmed)?.FullName ?? Folder;
        }
    }

    /// <summary>Имя папки мода в каталоге — первая часть ссылки вида имя_папки/ПутьКАссету.</summary>
    public string FolderName =>
        Path.GetFileName(Path.GetFullPath(Folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

    /// <summary>Проверяет путь ассета из ссылки вида имя_папки/ПутьКАссету и возвращает файл, к которому он ведёт; null — ссылка отсылает в никуда</summary>
    public string? AssetFile(string assetPath)
    {
        if (string.IsNullOrWhiteSpace(assetPath)) return null;
        var path = assetPath.Replace('\\', '/').Trim();
        var parts = path.Split('/');
        // A reference needs a mod folder plus at least one more segment. It cannot start with the
        // Assets folder, and it cannot contain empty, "." or ".." segments. So
        // "MyMod/Sprites/a.png" passes, while "MyMod", "Assets/a.png", "MyMod//a.png" and
        // "MyMod/../a.png" give null.
        if (parts.Length < 2 || string.Equals(parts[0], AssetsFolder, StringComparison.OrdinalIgnoreCase)
            || parts.Any(part => part.Length == 0 || part == ".." || part == "."))
            return null;
        // The resolved path must stay under ModsRoot/parts[0] plus a separator, compared
        // case-insensitively. Whether the file exists is not checked.
        var root = Path.GetFullPath(Path.Combine(ModsRoot, parts[0])) + Path.DirectorySeparatorChar;
        var file = Path.GetFullPath(Path.Combine(ModsRoot, path));
        return file.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? file : null;
    }

    /// <summary>Ссылка (папка мода/файл) на файл, который лежит под папкой одного из модов каталога; иначе null.</summary>
    public string? AssetPathOf(string file)
    {
        // ModsRoot is turned into a prefix that ends in exactly one separator. A file outside that
        // prefix gives null.
        var full = Path.GetFullPath(file);
        var root = Path.GetFullPath(ModsRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return null;
        // For example, C:\Mods\MyMod\Sprites\a.png becomes "MyMod/Sprites/a.png". AssetFile then
        // rejects files lying directly in ModsRoot or under Assets.
        var path = full[root.Length..].Replace('\\', '/');
        return AssetFile(path) == null ? null : path;
    }

    /// <summary>Ассеты, лежащие в папках модов каталога: папка_мода/Путь.</summary>
    public IEnumerable<string> AssetPaths(params string[] extensions)
    {
        // Every subfolder of the catalog is scanned except Assets, so assets of other mods are
        // listed too.
        var root = ModsRoot;
        if (!Directory.Exists(root)) yield break;
        foreach (var modFolder in Directory.EnumerateDirectories(root))
        {
            var modName = Path.GetFileName(modFolder);
            if (string.Equals(modName, AssetsFolder, StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var file in Directory.EnumerateFiles(modFolder, "*", SearchOption.AllDirectories))
                if (extensions.Any(extension => file.EndsWith(extension, StringComparison.OrdinalIgnoreCase)))
                    yield return modName + "/" + Path.GetRelativePath(modFolder, file).Replace('\\', '/');
        }
    }

    /// <summary>
    /// Keys may contain '/'. For example, "female/Hat/Cap" checks Sprites/female/Hat/Cap.png, which
    /// is the SpriteKey format built by RedactorItems.Keys.
    /// </summary>
    public bool HasSprite(string key) => File.Exists(Path.Combine(Folder, SpritesFolder, key + ".png"));
}
