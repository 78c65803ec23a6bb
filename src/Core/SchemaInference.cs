/*
 * Infers field types from sample records. SchemaNode.Build walks every property of every sample
 * and classifies each non-null value. Along the way it collects up to MaxDistinctValues distinct
 * strings per field, plus nested object samples. Each field's set of kinds is then resolved to one
 * FieldKind, and string fields get a reference source. Nested schemas are built lazily from the
 * collected child samples through FieldSchema.Child, using the same workspace and config name.
 */
using Newtonsoft.Json.Linq;

namespace WarhoundsModEditor.Core;

/// <summary>Определяет типы полей по всем записям конфига (без встроенной JSON-схемы) и ищет ссылки на справочники.</summary>

public sealed class FieldSchema
{
    public string Name = "";
    public FieldKind Kind;
    public List<string> Values = new();   // различные значения строковых полей
    public string? RefSource;             // справочник, на который ссылается поле
    public int Count;                     // в скольких записях встречается
    /// <summary>
    /// True when the distinct-value cap was reached, so Values may be missing some strings.
    /// </summary>
    public bool ValuesTruncated;

    readonly List<JObject> childSamples = new();
    private SchemaNode? child;
    readonly Workspace workspace;
    readonly string configName;

    public FieldSchema(Workspace workspace, string configName) => (this.workspace, this.configName) = (workspace, configName);

    public void AddChildSample(JObject sample) => childSamples.Add(sample);
    /// <summary>
    /// Built once, on first access, from samples of nested objects and object-list items across all
    /// records. Samples added after that are not included.
    /// </summary>
    public SchemaNode Child => child ??= SchemaNode.Build(workspace, configName, childSamples);
}

public sealed class SchemaNode
{
    public Dictionary<string, FieldSchema> Fields { get; } = new();

    const int MaxDistinctValues = 400;
    const double RefMatchShare = 0.8;   // справочник считается ссылочным, если совпало не меньше этой доли значений
    const int MinConfigRefValues = 3;   // для ссылок внутрь конфига слишком мало значений — не повод

    public static SchemaNode Build(Workspace workspace, string configName, IEnumerable<JObject> samples)
    {
        var node = new SchemaNode();
        var kinds = new Dictionary<string, HashSet<FieldKind>>();
        var distinct = new Dictionary<string, HashSet<string>>();

        foreach (var sample in samples)
        foreach (var property in sample.Properties())
        {
            var value = property.Value;
            // Skipped nulls add nothing to Count or to the set of kinds.
            if (value.Type == JTokenType.Null) continue;   // пустая клетка — не сигнал о типе

            if (!node.Fields.TryGetValue(property.Name, out var field))
            {
                field = new FieldSchema(workspace, configName) { Name = property.Name };
                node.Fields[property.Name] = field;
                kinds[property.Name] = new HashSet<FieldKind>();
                distinct[property.Name] = new HashSet<string>();
            }
            field.Count++;
            kinds[property.Name].Add(Classify(value, field, distinct[property.Name]));
        }

        foreach (var field in node.Fields.Values)
        {
            field.Kind = Resolve(kinds[field.Name]);
            var values = distinct[field.Name];
            // The flag is set for every field, but Values and RefSource are filled only for string
            // kinds.
            field.ValuesTruncated = values.Count >= MaxDistinctValues;
            if (field.Kind is FieldKind.String or FieldKind.StringList)
            {
                field.Values = values.OrderBy(v => v, StringComparer.OrdinalIgnoreCase).ToList();
                // A source from ClothesTextures.ReferenceSource takes precedence. Detection runs
                // only when it returns null.
                field.RefSource = ClothesTextures.ReferenceSource(configName, field.Name) ?? DetectReference(workspace, configName, field, values);
            }
        }
        return node;
    }

    static FieldKind Classify(JToken value, FieldSchema field, HashSet<string> distinct)
    {
        switch (value.Type)
        {
            case JTokenType.Boolean: return FieldKind.Bool;
            case JTokenType.Integer: return FieldKind.Int;
            case JTokenType.Float: return FieldKind.Float;
            case JTokenType.String:
                Remember(distinct, (string)value!);
                return FieldKind.String;
            case JTokenType.Object:
                field.AddChildSample((JObject)value);
                return FieldKind.Object;
            case JTokenType.Array:
            {
                var array = (JArray)value;
                if (array.Count == 0) return FieldKind.StringList;   // пустой список неотличим: считаем списком строк
                if (array.All(item => item.Type == JTokenType.String))
                {
                    foreach (var item in array) Remember(distinct, (string)item!);
                    return FieldKind.StringList;
                }
                if (array.All(item => item is JObject))
                {
                    foreach (var item in array) field.AddChildSample((JObject)item);
                    return FieldKind.ObjectList;
                }
                return FieldKind.Json;   // смешанный список
            }
            default: return FieldKind.Json;
        }
    }

    static void Remember(HashSet<string> distinct, string value)
    {
        // Empty strings are never kept. Once the set holds 400 values, later values are dropped.
        if (distinct.Count < MaxDistinctValues && !string.IsNullOrEmpty(value)) distinct.Add(value);
    }

    static FieldKind Resolve(HashSet<FieldKind> kinds)
    {
        // Examples: {Int,Float} gives Float, {String,Bool} gives String, {StringList,ObjectList}
        // gives ObjectList, and {Bool,Int} or {Object,String} give Json.
        if (kinds.Count == 1) return kinds.First();
        // целые вместе с дробными — дробное поле
        if (kinds.SetEquals(new[] { FieldKind.Int, FieldKind.Float })) return FieldKind.Float;
        // строка вместе с числами или флагами — строка
        if (kinds.Contains(FieldKind.String)
            && kinds.All(kind => kind is FieldKind.Bool or FieldKind.Int or FieldKind.Float or FieldKind.String))
            return FieldKind.String;
        if (kinds.Count == 2 && kinds.Contains(FieldKind.StringList))
        {
            // пустой список рядом со списком объектов — это список объектов
            if (kinds.Contains(FieldKind.ObjectList)) return FieldKind.ObjectList;
        }
        return FieldKind.Json;
    }

    /// <summary>
    /// Поле — ссылка, если его значения почти все есть в каком-то справочнике.
    /// </summary>
    static string? DetectReference(Workspace workspace, string configName, FieldSchema field, HashSet<string> values)
    {
        // Identifier fields and fields with no distinct strings are never treated as references.
        if (values.Count == 0 || field.Name is "ident" or "Id" or "scenarioId") return null;
        string? best = null;
        // The share must exceed 0.8 strictly. A tie counts only against an existing best, so 4 of
        // 5 values (0.8) fails, while 5 of 6 (about 0.83) passes.
        double bestShare = RefMatchShare;
        foreach (var source in workspace.References.Sources)
        {
            var isTextOrSprite = source.Key is "Localization" or "Sprites";
            // Config sources need at least 3 distinct values. Localization and Sprites may match
            // with fewer.
            if (!isTextOrSprite && values.Count < MinConfigRefValues) continue;
            var matched = values.Count(source.Value.Contains);
            if (matched == 0) continue;
            var share = (double)matched / values.Count;
            // Equal shares, within 0.0001, go to the smaller source, which is taken as the more
            // specific match.
            if (share > bestShare || Math.Abs(share - bestShare) < 0.0001 && best != null && source.Value.Count < workspace.References.Sources[best].Count)
            {
                best = source.Key;
                bestShare = share;
            }
        }
        return best;
    }
}
