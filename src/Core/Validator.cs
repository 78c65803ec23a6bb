/*
 * Walks every entry that has a current value in the given documents, plus every loaded document
 * when includeOpen is set, and runs up to three checks on it. General entries of clothes configs
 * get the clothes-texture check, every entry gets the per-config rules from Hints, and reference
 * fields are looked up among the workspace's known names. A local Report stamps each finding with
 * the document name and the entry's group and key, so a check supplies only a severity and a
 * message.
 */
using Newtonsoft.Json.Linq;

namespace WarhoundsModEditor.Core;

/// <summary>One finding of the check; Group and Entry lead back to the entry.</summary>
public sealed class ValidationIssue
{
    public string Config { get; set; } = "";
    public string Group { get; set; } = "";
    public string Entry { get; set; } = "";
    public IssueSeverity Severity { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>
/// Проверка конфигов на текущих значениях (с несохранёнными правками): одежда, правила из Hints и
/// ссылки на справочники.
/// </summary>
public static class Validator
{
    /// <summary>
    /// Returns the findings as one flat list in document and entry order; Distinct makes a document
    /// present in both sequences get checked once.
    /// </summary>
    public static List<ValidationIssue> Run(Workspace workspace, IEnumerable<ConfigDocument> documents, bool includeOpen)
    {
        // The list is taken before any check runs: checks may open documents.
        var all = documents.Concat(includeOpen ? workspace.LoadedDocuments : []).Distinct().ToList();
        var issues = new List<ValidationIssue>();
        foreach (var document in all)
        foreach (var entry in document.Entries.Where(entry => entry.Current != null).ToList())
        {
            void Report(IssueSeverity severity, string message) => issues.Add(new ValidationIssue
                { Config = document.Name, Group = entry.Group, Entry = entry.Key, Severity = severity, Message = message });
            var current = entry.Current!;
            if (ClothesTextures.IsConfig(document.Name) && entry.IsGeneral)
                ClothesTextures.Check(workspace, document.Name, current, Report);
            CheckRules(document.Name, current, Report);
            CheckReferences(workspace, workspace.Schema(document, entry.Group, entry.IsGeneral), current, Report);
        }
        return issues;
    }

    static void CheckRules(string configName, JObject current, Action<IssueSeverity, string> report)
    {
        // A pair is checked only when both fields hold numbers, and only a strictly greater low
        // value is an error: low 5 with high 3 reports, 3 with 3 passes, and a missing or text
        // value skips the pair.
        if (Hints.Ordered.TryGetValue(configName, out var pairs))
            foreach (var (low, high) in pairs)
                if (Number(current[low]) is { } lowValue && Number(current[high]) is { } highValue && lowValue > highValue)
                    report(IssueSeverity.Error, Loc.F($"{low} ({lowValue}) больше, чем {high} ({highValue})"));
        // A missing or non-numeric field gives null, which fails the < 0 pattern, so only real
        // negative numbers report; zero passes.
        if (Hints.NonNegative.TryGetValue(configName, out var fields))
            foreach (var field in fields)
                if (Number(current[field]) is < 0 and var value)
                    report(IssueSeverity.Error, Loc.F($"{field}: отрицательное значение {value}"));
        if (Hints.Required.TryGetValue(configName, out fields))
            foreach (var field in fields.Where(field => JsonIo.IsNullOrEmpty(current[field])))
                report(IssueSeverity.Error, Loc.F($"{field}: поле не заполнено"));
    }

    /// <summary>
    /// Only JSON integers and floats count; a numeric string such as "5" yields null and escapes
    /// the checks above.
    /// </summary>
    static double? Number(JToken? token) =>
        token?.Type is JTokenType.Integer or JTokenType.Float ? (double)token : null;

    /// <summary>Values of top-level reference fields that their source does not hold.</summary>
    static void CheckReferences(Workspace workspace, SchemaNode schema, JObject current, Action<IssueSeverity, string> report)
    {
        foreach (var field in schema.Fields.Values.Where(field => field.RefSource != null))
        {
            if (!workspace.References.Sources.TryGetValue(field.RefSource!, out var names)) continue;
            // An array field has each element checked, and any other value is wrapped as one; the
            // filter below drops missing fields, non-strings and empty strings.
            IEnumerable<JToken?> values = current[field.Name] is JArray list ? list : new[] { current[field.Name] };
            foreach (var token in values.Where(token => token?.Type == JTokenType.String && !JsonIo.IsNullOrEmpty(token)))
            {
                var value = (string)token!;
                if (names.Contains(value)) continue;
                // A missing localization key or sprite is only a warning, while a value missing
                // from any other source is an error. A sprite absent from the known names still
                // passes when the mod holds it, and with no mod loaded it is always reported.
                if (field.RefSource == "Localization")
                    report(IssueSeverity.Warning, Loc.F($"{field.Name}: нет текста для ключа «{value}»"));
                else if (field.RefSource == "Sprites")
                {
                    if (workspace.Mod?.HasSprite(value) != true)
                        report(IssueSeverity.Warning, Loc.F($"{field.Name}: картинки «{value}» нет ни в игре, ни в моде"));
                }
                else
                    report(IssueSeverity.Error, Loc.F($"{field.Name}: «{value}» нет в {field.RefSource}"));
            }
        }
    }
}
