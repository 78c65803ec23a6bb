/*
 * Checks the references the workspace finds between configs and what Validator reports on the game
 * in stubs/game: reference sources, a clean run, rule checks on one weapon, broken references and
 * icons with a mod folder, and a missing clothes texture. Edits go into the live entry objects the
 * workspace holds, so each test builds its own workspace to keep them apart.
 */
using System.Runtime.CompilerServices;
using WarhoundsModEditor.Core;

namespace WarhoundsModEditor.Tests;

/// <summary>References between configs and the check (F5), on the stand-in game in stubs/game.</summary>
public class ValidationTests
{
    const string Hat = "ClothingConfig/ClothesTexturesConfigs/arafatkaHat_Hat_Male";

    /// <summary>
    /// CallerFilePath locates stubs/game from this source file; the mod project is optional and
    /// null by default.
    /// </summary>
    static Workspace StandIn(ModProject? mod = null, [CallerFilePath] string here = "") =>
        new(new GameData(GameData.FindRoot(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "stubs", "game"))!), mod);

    /// <summary>
    /// Returns the live object of the entry in group "", so writes to it are what the validator
    /// later reads.
    /// </summary>
    static JObject Entry(Workspace workspace, string config, string key) => workspace.Open(config).Find("", key)!.Current!;

    [Fact]
    public void FieldOfAnotherConfigsKeysIsAReferenceAndSeesNewEntries()
    {
        var workspace = StandIn();
        var abilities = workspace.Open("Abilities");
        Assert.Equal("StatusEffects", workspace.Schema(abilities, "", false).Fields["statusEffects"].RefSource);
        Assert.Contains("Burning", workspace.References.Sources["StatusEffects"]);
        Assert.Contains("beret_Hat_Male", workspace.References.Sources[ClothesTextures.ConfigsSource]);
        // Reference sources list the keys of StatusEffects without opening that config.
        Assert.False(workspace.IsLoaded("StatusEffects"));

        workspace.Open("StatusEffects").Add("", "Frost", new JObject());
        // The source lists are cached: the new key shows up only after InvalidateReferences.
        Assert.DoesNotContain("Frost", workspace.References.Sources["StatusEffects"]);
        workspace.InvalidateReferences();
        Assert.Contains("Frost", workspace.References.Sources["StatusEffects"]);
    }

    [Fact]
    public void CleanStandInDataGivesNoIssues()
    {
        var workspace = StandIn();
        // Every config is opened and checked, and none reports an issue.
        Assert.Empty(Validator.Run(workspace, workspace.AllConfigNames().Select(workspace.Open).ToList(), includeOpen: false));
    }

    [Fact]
    public void RuleTablesReportOnTheEntry()
    {
        var workspace = StandIn();
        var weapon = Entry(workspace, Hints.Weapons, "SniperRifleT1");
        weapon["maxDamage"] = 1;
        weapon["charges"] = -1;
        weapon["itemIcon"] = "";

        // No documents are passed, yet includeOpen: true still checks the open Weapons config.
        var issues = Validator.Run(workspace, [], includeOpen: true);
        // One issue per bad field: maxDamage 1 is reported against minDamage, and charges -1 and
        // the empty itemIcon each on their own.
        Assert.Equal(3, issues.Count);
        // Each issue's config, group and entry lead back to the same weapon object.
        Assert.All(issues, issue => Assert.Same(weapon, workspace.Open(issue.Config).Find(issue.Group, issue.Entry)!.Current));
        Assert.All(new[] { "minDamage", "charges", "itemIcon" }, field => Assert.Contains(issues, issue => issue.Message.Contains(field)));
    }

    [Fact]
    public void BrokenReferencesAreReported()
    {
        var folder = Path.Combine(Path.GetTempPath(), "ValidationTests_" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(Path.Combine(folder, "Sprites"));
            File.WriteAllText(Path.Combine(folder, ModProject.ManifestFileName), "{}");
            var workspace = StandIn(ModProject.Open(folder));
            // The schema is built when the editor shows the config, before the edit (three values here: one stray would sink the match).
            workspace.Schema(workspace.Open("Abilities"), "", false);
            var ability = Entry(workspace, "Abilities", "AccurateShot");
            ability["statusEffects"] = new JArray("Frost");
            ability["title"] = "no/such/text";
            ability["icon"] = "my_icon";
            Entry(workspace, "ClothingConfig/ClothesTexturesConfigs/flagPatch_ClothesPatches_Male", ConfigDocument.GeneralKey)["canBeUsedOnlyWith"] = new JArray("gone_UpperBody_Male");

            var issues = Validator.Run(workspace, workspace.LoadedDocuments, includeOpen: false);
            // Unknown keys in reference fields are errors, while an unknown text key and an
            // unknown icon are only warnings.
            Assert.Equal(4, issues.Count);
            Assert.Equal(IssueSeverity.Error, issues.Single(issue => issue.Message.Contains("Frost")).Severity);
            Assert.Equal(IssueSeverity.Error, issues.Single(issue => issue.Message.Contains("gone_UpperBody_Male")).Severity);
            Assert.Equal(IssueSeverity.Warning, issues.Single(issue => issue.Message.Contains("no/such/text")).Severity);
            Assert.Equal(IssueSeverity.Warning, issues.Single(issue => issue.Message.Contains("my_icon")).Severity);

            // A sprite of the mod's own counts.
            File.WriteAllBytes(Path.Combine(folder, "Sprites", "my_icon.png"), [1]);
            Assert.DoesNotContain(Validator.Run(workspace, workspace.LoadedDocuments, includeOpen: false), issue => issue.Message.Contains("my_icon"));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void ClothesCheckNamesTheMissingTexture()
    {
        var workspace = StandIn();
        ((JObject)Entry(workspace, Hat, ConfigDocument.GeneralKey)["baseTextures"]![0]!)["baseTexture"] = "Assets/Content/none/gone_D.png";
        // Only the clothes config is passed, and it yields a single warning naming the missing
        // file.
        var issue = Assert.Single(Validator.Run(workspace, [workspace.Open(Hat)], includeOpen: false));
        Assert.Equal((Hat, IssueSeverity.Warning), (issue.Config, issue.Severity));
        Assert.Contains("gone_D.png", issue.Message);
    }
}
