/*
 * Checks the interface translation. Switching Loc to English maps Russian source texts and
 * interpolated formats to their English entries, and a text with no entry falls back to the
 * source. FieldHelp's titles and descriptions are read from a resource for the current language. A
 * scan of every .cs file under src finds each Loc.T or Loc.F call whose argument is a string
 * literal and rebuilds the key that call would look up. Strings.en.json must hold every such key.
 * Tests that switch the language set Russian back afterwards.
 */
using System.Runtime.CompilerServices;
using System.Text;
using WarhoundsModEditor.Core;

namespace WarhoundsModEditor.Tests;

/// <summary>The English interface: Strings.en.json and the field help resources.</summary>
public class LocTests
{
    [Fact]
    public void EnglishTranslatesTextsAndFormats()
    {
        Loc.SetLanguage(Loc.English);
        try
        {
            Assert.Equal("File", Loc.T("Файл"));
            // Loc.F receives a formattable string whose format is "{0}: поле не заполнено". That
            // format is the key; its English entry is filled with the argument, giving "price: the
            // field is empty".
            Assert.Equal("{0}: the field is empty".Replace("{0}", "price"), Loc.F($"{"price"}: поле не заполнено"));
            // A text with no English entry comes back unchanged.
            Assert.Equal("нет такого текста", Loc.T("нет такого текста"));
        }
        finally { Loc.SetLanguage(Loc.Russian); }
        // Once the finally has set Russian back, the source text is its own translation again.
        Assert.Equal("Файл", Loc.T("Файл"));
    }

    [Fact]
    public void FieldHelpHasTitlesAndDescriptionsInBothLanguages()
    {
        foreach (var (language, title, word) in new[] { (Loc.English, "Abilities", "localization"), (Loc.Russian, "Способности", "локализации") })
        {
            Loc.SetLanguage(language);
            // FieldHelp reads its resource once, in its type initializer; running it again reads the other language.
            typeof(FieldHelp).TypeInitializer!.Invoke(null, null);
            Assert.Equal(title, FieldHelp.Title("Abilities"));
            Assert.Contains(word, FieldHelp.Describe("Abilities", "title"));
        }
        // A field with no help entry gives null.
        Assert.Null(FieldHelp.Describe("Abilities", "noSuchField"));
    }

    [Fact]
    public void EveryTextInTheSourceHasAnEnglishEntry()
    {
        var src = Source();
        var english = JObject.Parse(File.ReadAllText(Path.Combine(src, "Strings.en.json")));
        var missing = new List<string>();
        foreach (var file in Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories))
        {
            var code = File.ReadAllText(file);
            // The loop steps past each "Loc." occurrence, and only "Loc.T(" and "Loc.F(" count.
            // The length check keeps index at+5 inside the text. A call whose argument is not a
            // literal gets a null key and is skipped.
            for (int at = code.IndexOf("Loc.", StringComparison.Ordinal); at >= 0; at = code.IndexOf("Loc.", at + 4, StringComparison.Ordinal))
                if (code.Length > at + 5 && (code[at + 4] == 'T' || code[at + 4] == 'F') && code[at + 5] == '(' && Key(code, at + 6) is { } key && english[key] is null)
                    missing.Add(Path.GetFileName(file) + ": " + key);
        }
        Assert.Empty(missing);
    }

    /// <summary>
    /// src is found from this file's compile-time path, two folders up from the test project, so
    /// the scan reads the sources and not the build output.
    /// </summary>
    static string Source([CallerFilePath] string here = "") => Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "src");

    /// <summary>The Loc key of a call's literal argument (the format of an interpolated one), joined over "+"; null when it is no literal.</summary>
    static string? Key(string code, int at)
    {
        // Examples: Loc.T("a" + "b") gives the key "ab", and Loc.F($"{n} of {total:N0}") gives
        // "{0} of {1:N0}".
        var key = new StringBuilder();
        bool any = false;
        while (true)
        {
            while (char.IsWhiteSpace(code[at])) at++;
            bool interpolated = code[at] == '$';
            if (interpolated) at++;
            if (code[at] != '"') return any ? key.ToString() : null;
            int hole = 0;
            for (at++; code[at] != '"'; at++)
            {
                char c = code[at];
                // \n, \r and \t are decoded; any other escaped character, such as \" or \\, is
                // kept as that character. This way the key equals the string's run-time value.
                if (c == '\\') { at++; key.Append(code[at] switch { 'n' => '\n', 'r' => '\r', 't' => '\t', var other => other }); }
                else if (interpolated && c == '{' && code[at + 1] == '{') { key.Append("{{"); at++; }
                else if (interpolated && c == '}' && code[at + 1] == '}') { key.Append("}}"); at++; }
                else if (interpolated && c == '{') at = Hole(code, at, hole++, key);
                else key.Append(c);
            }
            // This records that at least one literal was read, so a "+" followed by a non-literal
            // still returns the key built so far.
            any = true;
            at++;
            while (char.IsWhiteSpace(code[at])) at++;
            // Without a "+" the argument ends here; with one, the next literal is read and
            // appended to the same key.
            if (code[at] != '+') return key.ToString();
            at++;
        }
    }

    /// <summary>Writes {n[,alignment][:format]} for the hole at <paramref name="at"/>; returns the index of its closing brace.</summary>
    static int Hole(string code, int at, int number, StringBuilder key)
    {
        // The scan runs to the hole's closing brace. It skips quoted strings and characters and
        // counts nested brackets, so braces, colons and commas inside them don't end the hole. The
        // first ':' or ',' at depth 0 starts the alignment/format suffix. Example:
        // {items[i].Count,5:N0} as hole 2 writes {2,5:N0}.
        int depth = 0, end = at + 1, split = -1;
        for (; depth > 0 || code[end] != '}'; end++)
        {
            char c = code[end];
            if (c == '"') { for (end++; code[end] != '"'; end++) if (code[end] == '\\') end++; }
            else if (c == '\'') { for (end++; code[end] != '\''; end++) if (code[end] == '\\') end++; }
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}') depth--;
            else if (depth == 0 && split < 0 && (c == ':' || c == ',')) split = end;
        }
        key.Append('{').Append(number).Append(split < 0 ? "" : code.Substring(split, end - split)).Append('}');
        return end;
    }
}
