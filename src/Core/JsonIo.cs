using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WarhoundsModEditor.Core;

/// <summary>Чтение и запись JSON-данных игры так, чтобы не трогать то, что не менялось.</summary>
public static class JsonIo
{
    public static JToken Parse(string text)
    {
        using var reader = new JsonTextReader(new StringReader(text))
        {
            // Иначе строки, похожие на даты, приводятся к DateTime и потом записываются в другом формате.
            DateParseHandling = DateParseHandling.None,
        };
        return JToken.Load(reader);
    }

    public static JToken? ReadFile(string path) =>
        File.Exists(path) ? Parse(File.ReadAllText(path)) : null;

    public static void WriteFile(string path, JToken token)
    {
        // Creates missing folders so a file can be saved into a folder that does not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Output is always re-indented and written as UTF-8 without a byte-order mark; values are
        // kept, the file's original whitespace is not. The converters overload is the one older
        // Newtonsoft.Json builds have too (the test host loads its own 13.0.3).
        File.WriteAllText(path, token.ToString(Formatting.Indented, Array.Empty<JsonConverter>()), new UTF8Encoding(false));
    }

    /// <summary>
    /// JSON null and "" count as empty; a string of spaces, 0 or an empty array do not.
    /// </summary>
    public static bool IsNullOrEmpty(JToken? token) =>
        token == null || token.Type == JTokenType.Null ||
        (token.Type == JTokenType.String && string.IsNullOrEmpty((string)token!));
}
