/*
 * Keeps the editor's preferences as one JSON file in the user's roaming AppData and reads it back
 * at startup. Load and Save both do nothing when Persist is off, and both swallow every exception,
 * so a missing, corrupt or unwritable file never stops the editor. Fields absent from the file
 * keep their initializer values.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using WarhoundsModEditor.Core;

namespace WarhoundsModEditor.UI;

public sealed class AppSettings
{
    public string GameRoot = "";
    public string LastMod = "";
    public string Language = GameData.DefaultLanguage;
    public string UiLanguage = "";   // язык интерфейса редактора ("" — язык системы)
    public string GameChoice = "";

    /// <summary>Persist=false — тестовый прогон (--uitest): настройки не трогают реальный AppData.</summary>
    public static bool Persist = true;

    /// <summary>
    /// Resolves to a settings.json file under a WarhoundsModEditor folder in AppData.
    /// </summary>
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WarhoundsModEditor", "settings.json");

    public static AppSettings Load()
    {
        if (!Persist)
            return new AppSettings();
        try
        {
            // A file containing the JSON literal null deserializes to null, hence the fallback to
            // defaults.
            if (File.Exists(FilePath))
                return JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch (Exception)
        {
            // битые настройки — работаем без них.
        }

        return new AppSettings();
    }

    public void Save()
    {
        if (!Persist)
            return;
        try
        {
            // Creates the folder on the first save; an existing folder is left as is.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
        catch (Exception)
        {
            // ничего — настройки не критичны
        }
    }
}
