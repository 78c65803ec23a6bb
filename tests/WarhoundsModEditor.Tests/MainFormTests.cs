using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using WarhoundsModEditor.Core;
using WarhoundsModEditor.UI;

namespace WarhoundsModEditor.Tests;

/// <summary>The main window's jobs through its test hooks on the stand-in game with a copy of its sample mod,
/// and the --uitest mode run as a user starts the program.</summary>
public class MainFormTests
{
    const string Clothes = "ClothingConfig/ClothesTexturesConfigs/";

    /// <summary>
    /// The path comes from this file's compile-time location: two folders up from the test project,
    /// then stubs/game.
    /// </summary>
    static string Game([CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "stubs", "game"));

    static string SampleMod => Path.Combine(Game(), "Assets", "StreamingAssets", "Mods", "SampleMod");

    /// <summary>The shown window on the stand-in game with a fresh copy of the sample mod in <paramref name="mod"/>.</summary>
    static MainForm Open(out string mod)
    {
        AppSettings.Persist = false;
        // Each call makes a new folder, so tests never share or alter the sample mod itself.
        mod = Path.Combine(Path.GetTempPath(), "mainform-" + Guid.NewGuid().ToString("N"));
        foreach (string file in Directory.GetFiles(SampleMod, "*", SearchOption.AllDirectories))
        {
            string target = mod + file.Substring(SampleMod.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        var form = new MainForm();
        form.Show();
        form.OpenForTest(GameData.FindRoot(Game())!, ModProject.Open(mod));
        return form;
    }

    [Theory]
    [InlineData("Abilities", "", "AccurateShot", "rechargeDuration")]
    [InlineData("CharactersShop", "uniqueCharacters", "shamanCharacter", "characterClass")]
    public void OpeningAnEntryShowsItsFields(string config, string group, string key, string field)
    {
        using var form = Open(out _);
        // A non-null property is the whole check: the entry opened and lists that field.
        Assert.NotNull(UiTest.Prop(form.TestOpen(config, group, key)!, field));
    }

    [Fact]
    public void AnEditedFieldIsMarkedAndSavedAsAPatch()
    {
        using var form = Open(out string mod);
        var editor = form.TestOpen("Abilities", "", "AccurateShot")!;
        var recharge = UiTest.Prop(editor, "rechargeDuration")!;
        // The starting value comes from the game config and is shown as text.
        Assert.Equal("3", recharge.GetValue(null));
        recharge.SetValue(null, "5");
        // PropertyGrid shows a value in bold when ShouldSerializeValue is true, so true here means
        // the field is marked as edited.
        Assert.True(recharge.ShouldSerializeValue(editor.Grid.SelectedObject));

        form.TestWorkspace!.Save();
        // The save writes a patch into the mod's Configs/Abilities.json, with the edited number
        // stored as JSON 5 under the entry key.
        Assert.Equal(5, (int)JObject.Parse(File.ReadAllText(Path.Combine(mod, "Configs", "Abilities.json")))["AccurateShot"]!["rechargeDuration"]!);
    }

    [Fact]
    public void AFailedSaveOnClosingKeepsTheWindowAndTheEdits()
    {
        using var form = Open(out string mod);
        UiTest.Prop(form.TestOpen("Abilities", "", "AccurateShot")!, "rechargeDuration")!.SetValue(null, "5");
        // A file where the patch folder belongs makes the save fail.
        Directory.Delete(Path.Combine(mod, "Configs"), true);
        File.WriteAllText(Path.Combine(mod, "Configs"), "");
        // The first box asks to save (Yes), the next one reports the failure (OK).
        var boxes = new List<Form>();
        using var driver = new System.Windows.Forms.Timer { Interval = 50 };
        // Every 50 ms, the first open form that is neither the window nor an already-answered box
        // gets its answer. Setting DialogResult closes a modal box. The ticks keep arriving
        // because Close shows the boxes modally and their message loops keep dispatching timer
        // messages.
        driver.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && !boxes.Contains(f)) is { } box)
            {
                boxes.Add(box);
                box.DialogResult = boxes.Count == 1 ? DialogResult.Yes : DialogResult.OK;
            }
        };
        driver.Start();
        // Close returns only after both boxes are answered. The failed save cancels the close.
        form.Close();
        Assert.Equal(2, boxes.Count);
        Assert.False(form.IsDisposed);
        Assert.True(form.TestWorkspace!.HasUnsavedChanges);
    }

    [Fact]
    public void AClothesConfigIsDuplicatedRenamedAndDeletedInTheModOnly()
    {
        using var form = Open(out string mod);
        string folder = Path.Combine(mod, "Configs", "ClothingConfig", "ClothesTexturesConfigs");
        // The game's hat config is copied into the mod under a new name, as a new file in the
        // mod's clothes folder.
        form.TestDuplicate(Clothes + "arafatkaHat_Hat_Male", Clothes + "myHat_Hat_Male");
        Assert.True(File.Exists(Path.Combine(folder, "myHat_Hat_Male.json")));

        // arafatkaHat exists only in the game, so renaming it throws here, as deleting it does
        // below.
        Assert.Throws<InvalidOperationException>(() => form.TestRename(Clothes + "arafatkaHat_Hat_Male", Clothes + "other_Hat_Male"));
        form.TestRename(Clothes + "myHat_Hat_Male", Clothes + "myCap_Hat_Male");
        // The rename moves the mod's file, leaving only the new name in the folder.
        Assert.Equal(new[] { "myCap_Hat_Male.json" }, Directory.GetFiles(folder).Select(Path.GetFileName));
        // A clothes config opens under the empty group with ConfigDocument.GeneralKey.
        Assert.NotNull(form.TestOpen(Clothes + "myCap_Hat_Male", "", ConfigDocument.GeneralKey));

        Assert.Throws<InvalidOperationException>(() => form.TestDelete(Clothes + "arafatkaHat_Hat_Male"));
        form.TestDelete(Clothes + "myCap_Hat_Male");
        Assert.Empty(Directory.GetFiles(folder));
        // After the delete, the name is free for a new config.
        Assert.False(form.TestWorkspace!.ConfigNameTaken(Clothes + "myCap_Hat_Male"));
    }

    [Fact]
    public void ThePreviewDrawsTheOpenClothesConfigAndCloses()
    {
        using var form = Open(out _);
        form.TestOpen(Clothes + "arafatkaHat_Hat_Male", "", ConfigDocument.GeneralKey);
        form.TestShowPreview();
        var preview = form.TestPreview!;
        Assert.Contains("arafatkaHat_Hat_Male", preview.Text);
        var watch = Stopwatch.StartNew();
        // The loop pumps window messages while waiting, for up to 30 seconds, for a drawn frame
        // that has pixels.
        while (preview.LastFrame?.Pixels is null && watch.Elapsed.TotalSeconds < 30) { Application.DoEvents(); Thread.Sleep(20); }
        Assert.NotNull(preview.LastFrame?.Pixels);

        preview.Close();
        // The close is handled through the message queue. Once it is processed, the window's
        // preview reference is null.
        Application.DoEvents();
        Assert.Null(form.TestPreview);
    }

    [Fact]
    public void TheUiTestModeRunsToTheEndWithoutFailures()
    {
        string output = Path.Combine(Path.GetTempPath(), "uitest-" + Guid.NewGuid().ToString("N"));
        // The program as built in src, with the user32 stand-in beside it; the same configuration as this test.
        string configuration = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(typeof(MainFormTests).Assembly.Location)))!;
        // Game() is <repo>/stubs/game, so two folders up is the repository root.
        string exe = Path.Combine(Game(), "..", "..", "src", "bin", configuration, "net48", "WarhoundsModEditor.exe");
        using var run = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" --uitest \"{Game()}\" \"{SampleMod}\" \"{output}\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // Both streams are drained in the background, so the child never stalls writing to a full
        // pipe.
        run.StandardOutput.ReadToEndAsync();
        run.StandardError.ReadToEndAsync();
        // The wait lasts at most five minutes.
        Assert.True(run.WaitForExit(300_000));
        // The program writes uitest.txt into the output folder passed as its last argument. The
        // report must hold no FAIL and must end with the summary that reports no errors.
        string report = File.ReadAllText(Path.Combine(output, "uitest.txt"));
        Assert.DoesNotContain("FAIL", report);
        Assert.Contains("ИТОГ: ошибок нет", report);
        Assert.Equal(0, run.ExitCode);
        Directory.Delete(output, true);
    }
}
