/*
 * Computes the delta between a vanilla config and its edited form, using ConfigMerger's key
 * definitions. Arrays of objects are compared item by item by key instead of being replaced whole.
 * Deleted object properties are written as JSON null. Deleted array items become key-only objects
 * flagged with ConfigMerger.RemoveItemProperty. A null result means nothing changed, and
 * ModProject.WritePatch then deletes the patch file.
 */
using Newtonsoft.Json.Linq;

namespace WarhoundsModEditor.Core;

/// <summary>
/// Строит патч из изменений относительно ванильного конфига. Патч — это дельта, а не снимок.
/// Понимает ключи массивов и удаление по ключу.
/// </summary>
public static class PatchBuilder
{
    /// <summary>Возвращает дельту или null, если конфиг не изменился</summary>
    public static JToken? Build(string configName, JToken? baseRoot, JToken current)
    {
        // With no vanilla config, the whole current config is the patch.
        if (baseRoot == null) return current.DeepClone();

        var arrayKeys = ConfigMerger.GetArrayKeys(configName);
        var rootKeyFields = ConfigMerger.GetRootKeyFields(configName);

        // A root array is diffed by key only when the config defines root key fields. Otherwise it
        // falls through to the whole-value comparison at the end.
        if (baseRoot is JArray baseArray && current is JArray currentArray && rootKeyFields != null)
        {
            var diff = DiffKeyedArray(baseArray, currentArray, rootKeyFields, arrayKeys);
            return diff.Count == 0 ? null : diff;
        }
        if (baseRoot is JObject baseObject && current is JObject currentObject)
        {
            var diff = DiffObject(baseObject, currentObject, arrayKeys);
            return diff.Count == 0 ? null : diff;
        }
        // Mismatched root types and unkeyed root arrays are replaced whole if they differ at all.
        return JToken.DeepEquals(baseRoot, current) ? null : current.DeepClone();
    }

    static JObject DiffObject(JObject baseObject, JObject current, Dictionary<string, string> arrayKeys)
    {
        var patch = new JObject();
        foreach (var property in current.Properties())
        {
            var baseValue = baseObject[property.Name];
            var value = property.Value;
            if (baseValue == null)
            {
                // A new property that is JSON null is skipped, because null in a patch means
                // deletion.
                if (value.Type != JTokenType.Null) patch[property.Name] = value.DeepClone();
                continue;
            }
            // The same arrayKeys map is looked up by property name at every depth of nesting.
            if (baseValue is JObject baseChild && value is JObject childCurrent)
            {
                var childDiff = DiffObject(baseChild, childCurrent, arrayKeys);
                if (childDiff.Count > 0) patch[property.Name] = childDiff;
                continue;
            }
            if (baseValue is JArray baseChildArray && value is JArray currentChildArray
                && arrayKeys.TryGetValue(property.Name, out var keyField))
            {
                // The key field string may name several fields. SplitKey turns it into the key
                // array used for matching.
                var childDiff = DiffKeyedArray(baseChildArray, currentChildArray, ConfigMerger.SplitKey(keyField), arrayKeys);
                if (childDiff.Count > 0) patch[property.Name] = childDiff;
                continue;
            }
            // Scalars and unkeyed arrays are replaced whole when they differ.
            if (!JToken.DeepEquals(baseValue, value)) patch[property.Name] = value.DeepClone();
        }
        // For example, base {a:1,b:2} and current {a:1} give {b:null}. A base property that was
        // already null produces no entry.
        foreach (var property in baseObject.Properties())
            if (current[property.Name] == null && property.Value.Type != JTokenType.Null)
                patch[property.Name] = JValue.CreateNull();
        return patch;
    }

    static JArray DiffKeyedArray(JArray baseArray, JArray current, string[] keyFields, Dictionary<string, string> arrayKeys)
    {
        var patch = new JArray();
        var handled = new HashSet<JObject>();
        foreach (var item in current)
        {
            // Non-object items are copied into the patch whether or not they changed.
            if (item is not JObject currentItem) { patch.Add(item.DeepClone()); continue; }
            var baseItem = ConfigMerger.FindByKey(baseArray, keyFields, currentItem);
            if (baseItem == null) { patch.Add(currentItem.DeepClone()); continue; }
            // When several current items match the same base item, only the first is diffed and
            // the rest are dropped.
            if (!handled.Add(baseItem)) continue;
            var diff = DiffObject(baseItem, currentItem, arrayKeys);
            if (diff.Count == 0) continue;
            var itemPatch = new JObject();
            // Key fields go first so the merger can find the target. For example, base
            // {id:"a",hp:1} and current {id:"a",hp:2} give {id:"a",hp:2}.
            foreach (var field in keyFields) itemPatch[field] = currentItem[field]!.DeepClone();
            foreach (var property in diff.Properties()) itemPatch[property.Name] = property.Value;
            patch.Add(itemPatch);
        }
        foreach (var item in baseArray)
        {
            if (item is not JObject baseItem || handled.Contains(baseItem)) continue;
            // A base item left unmatched becomes a removal marker such as {id:"b",
            // RemoveItemProperty: true}.
            if (ConfigMerger.FindByKey(current, keyFields, baseItem) != null) continue;
            var removal = new JObject();
            foreach (var field in keyFields) if (baseItem[field] is { } key) removal[field] = key.DeepClone();
            // Base items that lack any key field are skipped, since a removal could not address
            // them.
            if (removal.Count != keyFields.Length) continue;
            removal[ConfigMerger.RemoveItemProperty] = true;
            patch.Add(removal);
        }
        return patch;
    }
}
