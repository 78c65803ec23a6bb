using Newtonsoft.Json.Linq;

namespace WarhoundsModEditor.Core;

/// <summary>
/// Перевод интерфейса. Исходные тексты — по-русски; для английского — встроенный ресурс Strings.en.json.
/// </summary>
public static class Loc
{
    public const string Russian = "ru";
    public const string English = "en";

    /// <summary>Пока перевод не загружен, возвращается исходный русский текст.</summary>
    static Dictionary<string, string> strings = new();

    public static bool IsRussian => Language == Russian;
    public static string Language { get; private set; } = Russian;

    /// <summary>Язык по умолчанию, если в настройках не выбран иной.</summary>
    public static string SystemDefault => English;

    public static void SetLanguage(string language)
    {
        // Any code other than "en" falls back to Russian.
        Language = language == English ? English : Russian;
        // The table is replaced before loading, so switching back to Russian drops the old
        // translations.
        strings = new Dictionary<string, string>();
        if (IsRussian) return;
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Strings.en.json");
        // Without the resource, English is selected but every text stays Russian.
        if (stream is null) return;
        using var reader = new StreamReader(stream);
        // Keys are the Russian source texts; the resource root must be a JSON object.
        foreach (var prop in ((JObject)JsonIo.Parse(reader.ReadToEnd())!).Properties())
            strings[prop.Name] = (string)prop.Value!;
    }

    /// <summary>Текст по-русски — ключ. Подстановки — через <see cref="F"/>.</summary>
    public static string T(string text) => strings.TryGetValue(text, out var t) ? t : text;

    /// <summary>Текст с подстановками: ключом служит формат с <c>{0}</c>, части ключа переводятся отдельно.</summary>
    public static string F(FormattableString text)
    {
        // The lookup key is the format with its placeholders, so the Russian format with {0} is
        // looked up, not the filled text. Arguments go in untranslated and are formatted with the
        // current culture.
        var format = strings.TryGetValue(text.Format, out var t) ? t : text.Format;
        return string.Format(System.Globalization.CultureInfo.CurrentCulture, format, text.GetArguments());
    }
}
