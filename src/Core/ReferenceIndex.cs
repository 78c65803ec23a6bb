namespace WarhoundsModEditor.Core;

/// <summary>
/// Names a field's value can point to, by source: each config's live entry keys, the text keys
/// ("Localization"), the sprite keys ("Sprites") and the clothes config names
/// (ClothesTextures.ConfigsSource).
/// </summary>
public sealed class ReferenceIndex
{
    public Dictionary<string, HashSet<string>> Sources { get; } = new();

    /// <summary>Refills Sources in place from the workspace's current data.</summary>
    public void Rebuild(Workspace workspace)
    {
        Sources.Clear();
        foreach (var name in workspace.AllConfigNames())
        {
            // Scene configs (and the clothes ones, listed below by name) are no entry lists to point into.
            if (GameData.IsHeavy(name)) continue;
            try
            {
                // A loaded document brings its unsaved entries; others are read aside, so they stay unloaded.
                var document = workspace.IsLoaded(name) ? workspace.Open(name)
                    : new ConfigDocument(name, workspace.Game.Load(name), workspace.Mod?.ReadPatch(name));
                Sources[name] = new HashSet<string>(document.LiveKeys());
            }
            catch (Exception)
            {
                // a broken config is left out, the rest still count
            }
        }

        // The same lookup chain as Workspace.Text.
        var texts = new HashSet<string>(workspace.Game.Localization(GameData.DefaultLanguage).Keys);
        texts.UnionWith(workspace.Game.Localization(workspace.Language).Keys);
        if (workspace.Mod != null) texts.UnionWith(workspace.Mod.Localization(workspace.Language).Keys);
        Sources["Localization"] = texts;
        Sources["Sprites"] = workspace.Game.SpriteKeys;
        Sources[ClothesTextures.ConfigsSource] = new HashSet<string>(
            workspace.AllConfigNames().Where(ClothesTextures.IsConfig).Select(ClothesTextures.ShortName));
    }
}
