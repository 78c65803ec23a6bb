using Newtonsoft.Json.Linq;

namespace WarhoundsModEditor.Core;

/// <summary>
/// Overlay of a mod patch onto a game config.
/// Objects are merged recursively; arrays listed in ArrayKeys work as dictionaries by key —
/// the element is found by the value of its key field, not by index.
/// A null value removes the property; an array element with "_remove": true removes the matching element.
/// </summary>
public static class ConfigMerger
{
    public const string RemoveItemProperty = "_remove";

    // config → { array property → element key field }.
    private static readonly Dictionary<string, Dictionary<string, string>> ArrayKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["CharactersLevelsData"] = new() { ["LevelsData"] = "Level" },
    };

    // file → key field(s) of its root array.
    private static readonly Dictionary<string, string> RootArrayKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["RandomEvents"] = "Id",
        ["AreaSpawnEnemyPowerConfig"] = "SpawnType+PowerMin+PowerMax+FactionName",
    };

    // Joins several key fields into one key; empty parts are kept, an empty field is also a value.
    private const char KeyFieldSeparator = '+';

    /// <summary>
    /// Shared empty map for configs without array keys; callers must not add to it.
    /// </summary>
    private static readonly Dictionary<string, string> NoArrayKeys = new();

    public static Dictionary<string, string> GetArrayKeys(string configName) =>
        ArrayKeys.TryGetValue(configName, out var keys) ? keys : NoArrayKeys;

    public static string[]? GetRootKeyFields(string configName) =>
        RootArrayKeys.TryGetValue(configName, out var field) ? SplitKey(field) : null;

    /// <summary>
    /// "SpawnType+PowerMin" gives ["SpawnType","PowerMin"]; "Id" gives ["Id"].
    /// </summary>
    public static string[] SplitKey(string keyField) => keyField.Split(KeyFieldSeparator);

    public static JToken Merge(string configName, JToken target, JToken patch)
    {
        var arrayKeys = GetArrayKeys(configName);

        // Root arrays merge by key only for files in RootArrayKeys. Otherwise the check below
        // makes the patch replace the array whole.
        if (target is JArray targetArray && patch is JArray patchArray && RootArrayKeys.TryGetValue(configName, out var keyField))
        {
            MergeArray(targetArray, patchArray, keyField, arrayKeys);
            return target;
        }

        if (target is not JObject targetObject || patch is not JObject patchObject)
            return patch.DeepClone();

        MergeObject(targetObject, patchObject, arrayKeys);
        return target;
    }

    private static void MergeObject(JObject target, JObject patch, Dictionary<string, string> arrayKeys)
    {
        foreach (var property in patch.Properties())
        {
            var value = property.Value;
            var existing = target[property.Name];
            // A null for a property the target lacks changes nothing.
            if (value.Type == JTokenType.Null)
            {
                target.Remove(property.Name);
                continue;
            }
            if (value is JObject vObject && existing is JObject eObject)
            {
                MergeObject(eObject, vObject, arrayKeys);
                continue;
            }
            // Arrays without a key field fall through and are replaced wholesale.
            if (value is JArray vArray && existing is JArray eArray && arrayKeys.TryGetValue(property.Name, out var keyField))
            {
                MergeArray(eArray, vArray, keyField, arrayKeys);
                continue;
            }
            target[property.Name] = value.DeepClone();
        }
    }

    private static void MergeArray(JArray target, JArray patch, string keyField, Dictionary<string, string> arrayKeys)
    {
        foreach (var item in patch)
        {
            if (item is JObject pattern)
            {
                var found = FindByKey(target, SplitKey(keyField), pattern);
                // Only a JSON boolean true removes; "true" or 1 does not.
                var remove = pattern[RemoveItemProperty] is JValue { Type: JTokenType.Boolean } marker && (bool)marker;

                if (remove)
                {
                    // A remove marker with no matching element does nothing.
                    found?.Remove();
                    continue;
                }
                if (found is not null)
                {
                    MergeObject(found, pattern, arrayKeys);
                    continue;
                }
            }
            // Non-object items and unmatched objects are appended at the end.
            target.Add(item.DeepClone());
        }
    }

    /// <summary>Finds the array element whose key fields all equal those of the pattern.</summary>
    public static JObject? FindByKey(JArray array, string[] fields, JObject pattern)
    {
        // A pattern lacking any key field never matches, so it is appended as a new element. An
        // explicit JSON null still counts as present.
        foreach (var field in fields)
            if (pattern[field] is null)
                return null;

        foreach (var item in array)
        {
            if (item is not JObject candidate)
                continue;
            var match = true;
            foreach (var field in fields)
                match &= JToken.DeepEquals(candidate[field], pattern[field]);
            if (match)
                return candidate;
        }
        return null;
    }
}
