using Newtonsoft.Json.Linq;
using WarhoundsModEditor.Preview;

namespace WarhoundsModEditor.Core;

/// <summary>
/// The game's config data, the open mod and the documents loaded from them.
/// Documents are created on demand: opening an editor must not parse every
/// config that has ever been touched this session.
/// </summary>
public sealed class Workspace
{
    public GameData Game { get; }
    public ModProject? Mod { get; }

    /// <summary>Culture of the shown text. English stays the fallback inside.</summary>
    public string Language { get; set; } = GameData.DefaultLanguage;

    /// <summary>
    /// Keys ignore case, so "Items" and "items" open one shared document, and edits made through
    /// either spelling land in it.
    /// </summary>
    private readonly Dictionary<string, ConfigDocument> documents = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SchemaNode> schemas = new();

    public Workspace(GameData game, ModProject? mod)
    {
        Game = game;
        Mod = mod;
    }

    // ---- game project ----

    public bool HasGameProject => new AssetResolver(Game, null).ProjectRoot != null;

    /// <summary>
    /// A game file such as Art/Textures/Item/Icon_Backpack.png or
    /// Art/ArtResource/Character/Hero/Male/Mesh/10254.FBX, found in the game's
    /// Unity project.
    /// </summary>
    public string? GameAssetFile(string path) => AssetResolver.IsGameAssetPath(path)
        ? new AssetResolver(Game, null).Resolve(path)
        : null;

    public TextureThumbnails Thumbnails => thumbnails ??= new(new AssetResolver(Game, Mod));
    private TextureThumbnails? thumbnails;


    // ---- references between configs ----

    public ReferenceIndex References
    {
        get
        {
            if (!referencesReady)
            {
                // The flag is set before Rebuild runs. If Rebuild reads References through this
                // workspace, it gets the index back instead of recursing.
                referencesReady = true;
                references.Rebuild(this);
            }
            return references;
        }
    }

    private readonly ReferenceIndex references = new();
    private bool referencesReady;

    /// <summary>
    /// This only marks the index as stale. The rebuild waits for the next read of References.
    /// </summary>
    public void InvalidateReferences() => referencesReady = false;

    /// <summary>True when a document is already opened (no reload from the files).</summary>
    public bool IsLoaded(string configName) => documents.ContainsKey(configName);

    public IEnumerable<ConfigDocument> LoadedDocuments => documents.Values;

    public ConfigDocument Open(string configName)
    {
        // A document that is already open is returned as it is, so unsaved edits survive being
        // opened again.
        if (documents.TryGetValue(configName, out var document))
            return document;
        // Without a mod the patch is null, and the document holds the game's data alone.
        document = new(configName, Game.Load(configName), Mod?.ReadPatch(configName));
        documents[configName] = document;
        return document;
    }

    /// <summary>Game configs and the mod's own ones, in name order.</summary>
    public IEnumerable<string> AllConfigNames()
    {
        var names = new HashSet<string>(Game.ConfigNames, StringComparer.OrdinalIgnoreCase);
        if (Mod != null)
            names.UnionWith(Mod.PatchedConfigs());
        return names.OrderBy(name => name, StringComparer.OrdinalIgnoreCase);
    }

    public bool IsGameConfig(string configName) => Game.ConfigNames.Contains(configName, StringComparer.OrdinalIgnoreCase);

    /// <summary>True when any config - original or added by the mod - holds the name.</summary>
    public bool ConfigNameTaken(string configName) =>
        IsGameConfig(configName) || documents.ContainsKey(configName) ||
        (Mod is { } mod && mod.PatchedConfigs().Contains(configName, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Copy of a config under a new name; the source doesn't change on disk.
    /// The copy is written out at once - config names aren't flushed by Save.
    /// </summary>
    public ConfigDocument DuplicateConfig(string sourceName, string newName)
    {
        if (Mod == null) throw new InvalidOperationException(Loc.T("Мод не открыт"));
        if (ConfigNameTaken(newName))
            throw new InvalidOperationException(Loc.F($"Конфиг {newName} уже существует"));
        // The copy is taken from BuildCurrent, so it includes the source's unsaved edits.
        Mod!.WritePatch(newName, Open(sourceName).BuildCurrent());
        InvalidateReferences();
        return Open(newName);
    }

    /// <summary>
    /// Rename a mod config. The new PascalCase name is up to the caller.
    /// Patch first, then the delete, so a half-done rename re-reads as
    /// "old and new both exist" rather than losing the config.
    /// </summary>
    public ConfigDocument RenameConfig(string oldName, string newName)
    {
        if (Mod == null) throw new InvalidOperationException(Loc.T("Мод не открыт"));
        if (IsGameConfig(oldName))
            throw new InvalidOperationException(Loc.T("Конфиг игры переименовать нельзя"));
        // A case-only rename would find its own old name taken, so the check is skipped for it.
        var caseOnly = string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase);
        if (!caseOnly && ConfigNameTaken(newName))
            throw new InvalidOperationException(Loc.F($"Конфиг {newName} уже существует"));

        // The content is read before any file is removed, so it can't come from a half-deleted
        // config.
        var content = Open(oldName).BuildCurrent();
        // A case-only rename is one file with another name: drop the old spelling
        // first, or it keeps its place in the mod's config list along with the new one.
        if (caseOnly) Mod!.WritePatch(oldName, null);
        Mod!.WritePatch(newName, content);
        if (!caseOnly) Mod.WritePatch(oldName, null);
        // Because the keys ignore case, this also drops a case-only rename's entry. Open then
        // builds it afresh under the new spelling.
        documents.Remove(oldName);
        InvalidateReferences();
        return Open(newName);
    }

    /// <summary>Remove a config the mod added on top; the game's own files stay.</summary>
    public void DeleteConfig(string configName)
    {
        if (Mod == null) throw new InvalidOperationException(Loc.T("Мод не открыт"));
        if (IsGameConfig(configName))
            throw new InvalidOperationException(Loc.T("Конфиг игры удалить нельзя"));
        Mod!.WritePatch(configName, null);
        documents.Remove(configName);
        InvalidateReferences();
    }

    /// <summary>Schema for one group of a config, built once from every sample.</summary>
    public SchemaNode Schema(ConfigDocument document, string group, bool general)
    {
        // For example, "Items|Weapons|True". The result is cached for good, and later edits don't
        // rebuild it.
        var key = $"{document.Name}|{group}|{general}";
        if (schemas.TryGetValue(key, out var cached))
            return cached;
        // Both the original and the edited value count as samples. A missing side (null) is
        // skipped.
        var samples = document.Entries.Where(entry => entry.Group == group && entry.IsGeneral == general)
            .SelectMany(entry => new[] { entry.Base, entry.Current }).Where(sample => sample != null).Select(sample => sample!);
        return schemas[key] = SchemaNode.Build(this, document.Name, samples);
    }

    // ---- saving ----

    public bool HasUnsavedChanges => documents.Values.Any(document => document.Touched) ||
        (Mod != null && (Mod.ManifestChanged || Mod.LocalizationChanged));

    /// <summary>Write out every touched document; returns the names written.</summary>
    public List<string> Save()
    {
        var saved = new List<string>();
        // Without a mod nothing is written, and Touched flags stay set.
        if (Mod == null) return saved;
        foreach (var document in documents.Values.Where(document => document.Touched))
        {
            Mod.WritePatch(document.Name, document.BuildPatch());
            // The flag is cleared only after the write returns. If a write throws, that document
            // and the ones after it stay unsaved.
            document.Touched = false;
            saved.Add(document.Name);
        }
        if (Mod.ManifestChanged) Mod.SaveManifest();
        if (Mod.LocalizationChanged) Mod.SaveLocalizations();
        // A new config shows up in the index the moment it's written.
        InvalidateReferences();
        return saved;
    }

    /// <summary>
    /// Lookup order is: the mod in the current language, then the game in it, then the game in
    /// English. A null or empty key gives null.
    /// </summary>
    public string? Text(string? key) => string.IsNullOrEmpty(key) ? null
        : Mod is { } mod && mod.Localization(Language).TryGetValue(key!, out var mine) ? mine
        : Game.Localization(Language).TryGetValue(key!, out var theirs) ? theirs
        : Game.Localization(GameData.DefaultLanguage).TryGetValue(key!, out var english) ? english : null;
}
