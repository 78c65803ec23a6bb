using System.Windows.Forms;
using WarhoundsModEditor.Core;
using WarhoundsModEditor.UI;

namespace WarhoundsModEditor.Tests;

/// <summary>Publishing through the publish dialog into the local Workshop folder.</summary>
public class PublishTests : IDisposable
{
    static readonly uint App = GameIdentity.AppId(GameKind.Warhounds);
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets a fresh temp folder.
    /// </summary>
    readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "publish-" + Guid.NewGuid())).FullName;
    string Workshop => Path.Combine(temp, "workshop");
    string Item(ulong id) => Path.Combine(Workshop, App.ToString(), id.ToString());

    public void Dispose()
    {
        Steam.Shutdown();
        Directory.Delete(temp, true);
    }

    ModProject CopySampleMod()
    {
        var repo = typeof(PublishTests).Assembly.Location;
        while (!Directory.Exists(Path.Combine(repo, "stubs", "game"))) repo = Path.GetDirectoryName(repo)!;
        var source = Path.Combine(repo, "stubs", "game", "Assets", "StreamingAssets", "Mods", "SampleMod");
        var mod = Path.Combine(temp, "SampleMod");
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var copy = mod + file.Substring(source.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        return ModProject.Open(mod);
    }

    void StartSteam()
    {
        Steam.Shutdown();
        Environment.SetEnvironmentVariable("WARHOUNDS_WORKSHOP_DIR", Directory.CreateDirectory(Workshop).FullName);
        Assert.True(Steam.EnsureInit(App, out var message), message);
    }

    /// <summary>Opens the dialog, types the note, clicks its publish button and answers "No" to opening the page.</summary>
    static void Publish(ModProject mod, string? note = null)
    {
        Form? dialog = null;
        using var driver = new System.Windows.Forms.Timer { Interval = 50 };
        driver.Tick += (_, _) =>
        {
            var forms = Application.OpenForms.Cast<Form>().ToList();
            // The publish dialog is recognised by its progress bar. The note goes in its last text
            // box, and its publish button is the last one in its button row. Any other form that
            // appears is answered No.
            if (dialog == null && forms.FirstOrDefault(f => f.Controls.OfType<ProgressBar>().Any()) is { } opened)
            {
                dialog = opened;
                if (note != null) dialog.Controls.OfType<TextBox>().Last().Text = note;
                dialog.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Last().PerformClick();
            }
            else if (forms.FirstOrDefault(f => f != dialog) is { } box) box.DialogResult = DialogResult.No;
        };
        driver.Start();
        // Show returns once the dialog has closed; it is given no owner.
        PublishDialog.Show(null!, new Workspace(new GameData(mod.Folder), mod), GameKind.Warhounds);
    }

    [Fact]
    public void FirstPublishWritesTheWorkshopIdAndTheItemHoldsTheMod()
    {
        var mod = CopySampleMod();
        StartSteam();
        Publish(mod);

        Assert.Equal(1ul, mod.WorkshopId);
        Assert.Equal(1ul, ModProject.Open(mod.Folder).WorkshopId);
        var content = Path.Combine(Item(1), "content");
        // The item's content folder holds a copy of the mod, manifest included.
        Assert.Equal(File.ReadAllText(mod.ManifestPath), File.ReadAllText(Path.Combine(content, "mod.json")));
        Assert.True(File.Exists(Path.Combine(content, "Configs", "Modules", "WeaponModuleConfig.json")));
        Assert.Equal("Sample mod", (string?)JObject.Parse(File.ReadAllText(Path.Combine(Item(1), "item.json")))["title"]);
    }

    [Fact]
    public void UpdateKeepsTheIdAndRecordsTheChangeNote()
    {
        var mod = CopySampleMod();
        StartSteam();
        Publish(mod);
        Publish(ModProject.Open(mod.Folder), "Cheaper rifle");

        Assert.Equal(1ul, ModProject.Open(mod.Folder).WorkshopId);
        // The update created no second item.
        Assert.False(Directory.Exists(Item(2)));
        Assert.Equal("Cheaper rifle", (string?)JObject.Parse(File.ReadAllText(Path.Combine(Item(1), "item.json")))["changeNote"]);
    }

    [Fact]
    public void TheGameIsDetectedFromTheProductNameInTheProjectSettings()
    {
        var repo = typeof(PublishTests).Assembly.Location;
        while (!Directory.Exists(Path.Combine(repo, "stubs", "game"))) repo = Path.GetDirectoryName(repo)!;
        Assert.Equal(GameKind.Warhounds, GameIdentity.Detect(GameData.FindRoot(Path.Combine(repo, "stubs", "game"))!));
    }

    [Fact]
    public void EnsureInitFailsWithItsMessageWithoutTheWorkshopSetting()
    {
        Steam.Shutdown();
        Environment.SetEnvironmentVariable("WARHOUNDS_WORKSHOP_DIR", null);
        Assert.False(Steam.EnsureInit(App, out var message));
        // The failure message names the app id.
        Assert.Contains(App.ToString(), message);
    }

    [Fact]
    public void SteamStartedForOneGameRefusesTheOther()
    {
        StartSteam();
        Assert.True(Steam.EnsureInit(App, out _));
        // With Steam started for Warhounds, asking for Sparta2035 fails and gives a message.
        Assert.False(Steam.EnsureInit(GameIdentity.AppId(GameKind.Sparta2035), out var message));
        Assert.NotEmpty(message);
    }
}
