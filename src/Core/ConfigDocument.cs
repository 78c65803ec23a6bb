using Newtonsoft.Json.Linq;

namespace WarhoundsModEditor.Core;

/// <summary>
/// Single entry of a collection file. Base = null → added entry,
/// Current = null → deleted entry. Can be a top-level entry (Group==""), inner collection element (Group==section) or the general entry.
/// </summary>
public sealed class ConfigEntry
{
    public string Key = "";
    public string Group = "";
    public JObject? Base;
    public JObject? Current;

    /// <summary>
    /// The pseudo entry "(общие настройки)": all the fields of the object that are not collections themselves.
    /// </summary>
    public bool IsGeneral => Key == ConfigDocument.GeneralKey && Group.Length == 0;

    public EntryState State =>
        Current is null ? EntryState.Removed :
        Base is null ? EntryState.Added :
        JToken.DeepEquals(Base, Current) ? EntryState.Unchanged : EntryState.Modified;
}

/// <summary>
/// The document of the editor: the merged game config is split into logical entries with original and edited content.
/// It remembers the shape of the file so that BuildCurrent() rebuilds it in the original form and order.
/// </summary>
public sealed class ConfigDocument
{
    public const string GeneralKey = "(общие настройки)";

    public string Name { get; }
    public ConfigShape Shape { get; private set; }
    public JToken BaseRoot { get; }

    /// <summary>All entries in file order; for objects, Groups holds the names of the nested collections.</summary>
    public List<ConfigEntry> Entries { get; } = new();
    public List<string> Groups { get; } = new();

    public JToken? RawCurrent; // ConfigShape.Raw
    public bool Touched;
    private readonly string[]? rootKeyFields;

    // Smallest nested collection: a sub-object with at least this many properties, all of them objects.
    private const int MinCollectionSize = 3;

    public ConfigDocument(string name, JToken? baseRoot, JToken? patch)
    {
        Name = name;
        // BaseRoot is null when the game has no such config. Split and HasChanges both allow for
        // that despite the non-nullable type.
        BaseRoot = baseRoot!;
        rootKeyFields = ConfigMerger.GetRootKeyFields(name);
        // Merging works on a clone. Base entries point into BaseRoot and Current entries into the
        // merged tree, so the two must stay separate trees.
        var merged = baseRoot?.DeepClone();
        if (patch is not null)
            merged = merged is null ? patch.DeepClone() : ConfigMerger.Merge(name, merged, patch);
        Split(merged ?? new JObject());
    }

    public bool HasChanges => Shape == ConfigShape.Raw
        ? !JToken.DeepEquals(BaseRoot, RawCurrent)
        : Entries.Any(entry => entry.State != EntryState.Unchanged);

    private void Split(JToken merged)
    {
        // The game's file decides the shape when it exists. The merged tree decides it only for
        // configs the patch adds.
        Shape = DetectShape(BaseRoot ?? merged);
        switch (Shape)
        {
            case ConfigShape.Dictionary:
                AddDictionaryEntries("", BaseRoot as JObject, (JObject)merged);
                break;
            case ConfigShape.KeyedArray:
                AddArrayEntries(BaseRoot as JArray, (JArray)merged);
                break;
            case ConfigShape.Object:
                SplitObject(BaseRoot as JObject, (JObject)merged);
                break;
            default:
                // Raw shape has no entries; the whole tree lives in RawCurrent.
                RawCurrent = merged;
                break;
        }
    }

    // Root arrays are split only when the file has key fields in RootArrayKeys; keyless arrays stay raw.
    private ConfigShape DetectShape(JToken root)
    {
        if (root is JArray)
            return rootKeyFields is null ? ConfigShape.Raw : ConfigShape.KeyedArray;
        if (root is not JObject obj)
            return ConfigShape.Raw;
        // A root of at least two properties, all objects, is a dictionary. A single object-valued
        // property makes it a plain Object.
        return IsCollection(obj, 2) ? ConfigShape.Dictionary : ConfigShape.Object;
    }

    private static bool IsCollection(JObject obj, int minSize) =>
        obj.Count >= minSize && obj.Properties().All(property => property.Value is JObject);

    private void AddDictionaryEntries(string group, JObject? baseObject, JObject current)
    {
        HashSet<string> seen = new();
        if (baseObject is not null)
            foreach (var property in baseObject.Properties())
                if (property.Value is JObject item)
                {
                    // Only object-valued base properties become entries; other base properties are
                    // not kept.
                    seen.Add(property.Name);
                    Entries.Add(new ConfigEntry { Key = property.Name, Group = group, Base = item,
                        Current = current[property.Name] as JObject });
                }

        // New keys follow the base ones, in file order.
        foreach (var property in current.Properties())
            if (!seen.Contains(property.Name) && property.Value is JObject item)
                Entries.Add(new ConfigEntry { Key = property.Name, Group = group, Current = item });
    }

    private void AddArrayEntries(JArray? baseArray, JArray current)
    {
        // Reference set of merged elements already bound to a base element. Each merged element
        // backs at most one entry.
        HashSet<JObject> used = new();
        if (baseArray is not null)
            foreach (var item in baseArray.OfType<JObject>())
            {
                var found = ConfigMerger.FindByKey(current, rootKeyFields!, item);
                if (found is not null && !used.Add(found))
                    found = (JObject)item.DeepClone(); // two base elements share a key — the second gets its own copy
                Entries.Add(new ConfigEntry { Key = ArrayKey(item), Base = item, Current = found });
            }

        foreach (var item in current.OfType<JObject>())
            if (!used.Contains(item) && (baseArray is null || ConfigMerger.FindByKey(baseArray, rootKeyFields!, item) is null))
                Entries.Add(new ConfigEntry { Key = ArrayKey(item), Current = item });
    }

    /// <summary>Key of the array element built from its key fields. Duplicates are not separated.</summary>
    public string ArrayKey(JObject item) =>
        string.Join(" | ", rootKeyFields!.Select(field => item[field]?.ToString() ?? ""));

    // Object: nested collections (sub-objects whose properties are all objects) — the groups in the file.
    // The rest (strings, numbers, other sub-objects) — "general settings" in one entry.
    private void SplitObject(JObject? baseObject, JObject current)
    {
        // Groups come from the base object when there is one, so a patch cannot create a new
        // group.
        foreach (var node in (baseObject ?? current).Properties())
            if (node.Value is JObject sub && IsCollection(sub, MinCollectionSize))
                Groups.Add(node.Name);

        // The general entry is always Entries[0]; BuildCurrent relies on this.
        Entries.Add(new ConfigEntry { Key = GeneralKey,
            Base = baseObject is null ? null : WithoutGroups(baseObject), Current = WithoutGroups(current) });

        foreach (var group in Groups)
            AddDictionaryEntries(group, baseObject?[group] as JObject, current[group] as JObject ?? new JObject());
    }

    private JObject WithoutGroups(JObject obj)
    {
        var rest = new JObject();
        foreach (var node in obj.Properties())
            if (!Groups.Contains(node.Name))
                rest[node.Name] = node.Value.DeepClone();
        return rest;
    }

    public ConfigEntry? Find(string group, string key) => Entries.FirstOrDefault(entry => entry.Group == group && entry.Key == key);

    /// <summary>Adds a new entry or replaces the existing one with the same key.</summary>
    public ConfigEntry Add(string group, string key, JObject value)
    {
        var existing = Find(group, key);
        if (existing is not null)
        {
            // Replacing keeps Base, so a re-added deleted entry reads as Modified or Unchanged
            // rather than Added.
            existing.Current = value;
            Touched = true;
            return existing;
        }
        var entry = new ConfigEntry { Key = key, Group = group, Current = value };
        Entries.Add(entry);
        Touched = true;
        return entry;
    }

    /// <summary>Delete: new entries cease to exist, others are marked as deleted (the patch will say {"x": null}).</summary>
    public void Delete(ConfigEntry entry)
    {
        if (entry.Base is null)
            Entries.Remove(entry);
        else
            entry.Current = null;
        Touched = true;
    }

    /// <summary>Discards local changes: deleted entries return, new ones disappear, changed ones return to the game's version.</summary>
    public void Revert(ConfigEntry entry)
    {
        if (entry.Base is null)
            Entries.Remove(entry);
        else
            entry.Current = (JObject)entry.Base.DeepClone();
        Touched = true;
    }

    /// <summary>Collects the edited entries into original form, in the same order as in the original file.</summary>
    public JToken BuildCurrent()
    {
        switch (Shape)
        {
            case ConfigShape.Dictionary:
                return BuildDictionary("");
            case ConfigShape.KeyedArray:
                JArray array = new();
                // Output order is base elements first, then new ones; deleted entries are skipped.
                foreach (var entry in Entries.Where(entry => entry.Current is not null))
                    array.Add(entry.Current!.DeepClone());
                return array;
            case ConfigShape.Object:
                // Groups are set after the general fields, so in the output every group follows
                // the plain properties.
                var root = (JObject)Entries[0].Current!.DeepClone();
                foreach (var group in Groups)
                    root[group] = BuildDictionary(group);
                return root;
            default:
                return RawCurrent!.DeepClone();
        }
    }

    private JObject BuildDictionary(string group)
    {
        JObject dict = new();
        // The IsGeneral filter keeps the pseudo entry out of the root dictionary, where its group
        // is also "".
        foreach (var entry in Entries.Where(entry => entry.Group == group && entry.Current is not null && !entry.IsGeneral))
            dict[entry.Key] = entry.Current!.DeepClone();
        return dict;
    }

    public JToken BuildPatch() => PatchBuilder.Build(Name, BaseRoot, BuildCurrent());

    /// <summary>
    /// Deleted entries and the general pseudo entry are not live keys.
    /// </summary>
    public IEnumerable<string> LiveKeys() => Entries.Where(entry => entry.Current is not null && !entry.IsGeneral).Select(entry => entry.Key);
}
