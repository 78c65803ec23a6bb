/*
 * Maps character-editor clothing configs to sprite and text keys, and registers item ids in the
 * "localization" entry of the shared CharacterRedactorItemsLocalizationAndSprites config, which is
 * opened through Workspace. Keys builds both keys from gender, category and name prefix. Add
 * writes an id-to-text-key mapping only when none exists yet.
 */
using Newtonsoft.Json.Linq;

namespace WarhoundsModEditor.Core;

/// <summary>
/// Записи одежды редактора персонажа в конфиге
/// CharacterRedactorItemsLocalizationAndSprites: localization[itemId] -> ключ текста.
/// </summary>
public static class RedactorItems
{
    public const string ConfigName = "CharacterRedactorItemsLocalizationAndSprites";
    public const string LocalizationGroup = "localization";
    const string TextKeyPrefix = "redactorItem/";

    static readonly HashSet<string> Categories = new(StringComparer.Ordinal)
    {
        "HeadSkin", "Hair", "HairUnderHat", "Hat", "HeadBottom", "Mask", "HeadMisc",
        "UpperBody", "LowerBody", "BodyMisc", "Armor", "ArmorMisc", "ClothesPatches",
        "ArmorPatches", "ArmorExoskeleton"
    };

    /// <summary>Пара (ключ спрайта, ключ текста) — либо null, если предмет не одежда персонажа</summary>
    public static (string SpriteKey, string TextKey)? Keys(string configName, JObject config)
    {
        // Gender is lowercased, so "Male" is accepted. Category matching is case-sensitive because
        // the set uses ordinal comparison.
        var gender = (config["gender"]?.ToString() ?? "").ToLowerInvariant();
        var category = config["itemCategory"]?.ToString() ?? "";
        if (gender is not ("male" or "female") || !Categories.Contains(category)) return null;
        var name = ClothesTextures.SplitName(ClothesTextures.ShortName(configName), config).Prefix;
        // For example, gender "Female", itemCategory "Hat" and prefix "Cap" give
        // ("female/Hat/Cap", "redactorItem/female/Hat/Cap"). An empty prefix gives null.
        return name.Length == 0 ? null : ($"{gender}/{category}/{name}", TextKeyPrefix + $"{gender}/{category}/{name}");
    }

    public static string? Existing(Workspace workspace, string itemId)
    {
        var localization = workspace.Open(ConfigName).Find("", LocalizationGroup)?.Current;
        return (string?)localization?[itemId];
    }

    /// <summary>Дописывает id в localization, если его там нет; возвращает ключ текста.</summary>
    public static string Add(Workspace workspace, string itemId, string textKey, out bool added)
    {
        var document = workspace.Open(ConfigName);
        // An existing mapping wins. The textKey argument is ignored and the stored key is
        // returned.
        if (Existing(workspace, itemId) is { } existing) { added = false; return existing; }
        var entry = document.Find("", LocalizationGroup);
        // The localization entry is created when it is missing or its Current is null.
        if (entry?.Current == null) entry = document.Add("", LocalizationGroup, new JObject());
        entry.Current![itemId] = textKey;
        // Touched and InvalidateReferences run only after a new id has actually been written.
        document.Touched = true;
        workspace.InvalidateReferences();
        added = true;
        return textKey;
    }
}
