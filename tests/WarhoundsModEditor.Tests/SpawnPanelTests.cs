/*
 * Drives SpawnPanel through its named child controls against a game folder written to a temp
 * directory, with one spawn rule and the packs "a" and "b". The tests add and remove packs on the
 * rule, check how each pack row is described or flagged, and check the rule title text.
 */
using System.Drawing;
using System.Windows.Forms;
using WarhoundsModEditor.Core;
using WarhoundsModEditor.UI;

namespace WarhoundsModEditor.Tests;

/// <summary>The spawn rule panel driven through its own controls on a small temp game folder.</summary>
public class SpawnPanelTests
{
    /// <summary>Game with one rule and the packs "a" and "b"; the panel shows the rule, editable.</summary>
    static (SpawnPanel Panel, ConfigEntry Rule, Workspace Workspace) Open(string rule)
    {
        string root = Path.Combine(Path.GetTempPath(), "spawn-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, GameData.LocalizationsFolder));
        Directory.CreateDirectory(Path.Combine(root, GameData.ConfigsFolder));
        // The configs are JSON files named after the Hints keys; the rule file is an array holding
        // just the given rule, which becomes Entries[0].
        File.WriteAllText(Path.Combine(root, GameData.ConfigsFolder, Hints.SpawnPower + ".json"), "[" + rule + "]");
        File.WriteAllText(Path.Combine(root, GameData.ConfigsFolder, Hints.SpawnPacks + ".json"),
            """{"a":{"MaxSpawnCount":2,"ForceSpawnTemplateNames":["x","x","y"]},"b":{"MaxSpawnCount":1}}""");
        var workspace = new Workspace(new GameData(root), null);
        var document = workspace.Open(Hints.SpawnPower);
        var panel = new SpawnPanel(workspace);
        // Mono's ListView keeps a selection only once its handle exists.
        panel.CreateControl();
        panel.ShowEntry(document, document.Entries[0], false);
        return (panel, document.Entries[0], workspace);
    }

    /// <summary>
    /// Searches nested controls too; Single throws when the name matches no control or several.
    /// </summary>
    static T Find<T>(Control panel, string name) where T : Control => (T)panel.Controls.Find(name, true).Single();

    [Fact]
    public void AddingAndRemovingAPackEditsTheRuleAndRaisesChanged()
    {
        // The rule has no pack list yet; the unsaved pack "c" is offered too.
        var (panel, rule, workspace) = Open("""{"SpawnType":"basic","PowerMin":0,"PowerMax":9,"FactionName":"D"}""");
        // Pack "c" exists only in the open document, not on disk; showing the rule again lets the
        // panel offer it.
        workspace.Open(Hints.SpawnPacks).Add("", "c", new JObject());
        panel.ShowEntry(workspace.Open(Hints.SpawnPower), rule, false);
        int changed = 0;
        panel.Changed += () => changed++;

        Find<ComboBox>(panel, "packBox").SelectedItem = "c";
        Find<Button>(panel, "packAdd").PerformClick();
        // Adding to a rule without AreaSpawnPacks creates the array and raises Changed once.
        Assert.Equal(new[] { "c" }, rule.Current!["AreaSpawnPacks"]!.Values<string>());
        Assert.Equal(1, changed);

        Find<ListView>(panel, "packsList").Items[0].Selected = true;
        Find<Button>(panel, "packRemove").PerformClick();
        // Removing the only pack leaves an empty array rather than deleting the key.
        Assert.Empty(rule.Current!["AreaSpawnPacks"]!);
        Assert.Equal(2, changed);
    }

    [Fact]
    public void AMissingPackKeyIsFlagged()
    {
        var (panel, _, _) = Open("""{"SpawnType":"basic","PowerMin":0,"PowerMax":9,"FactionName":"D","AreaSpawnPacks":["a","gone",5]}""");
        var rows = Find<ListView>(panel, "packsList").Items;
        // Pack "a" is summarized from its MaxSpawnCount 2 and its templates x, x, y, where the
        // repeated x is counted as ×2.
        Assert.Equal("до 2: x ×2, y", rows[0].SubItems[1].Text);
        Assert.Equal(Color.Firebrick, rows[1].ForeColor);
        Assert.Equal("нет такого набора", rows[1].SubItems[1].Text);
        // The entry 5 is not a string, so it is flagged in the same colour as a missing key.
        Assert.Equal(Color.Firebrick, rows[2].ForeColor);
    }

    [Fact]
    public void RuleTitleReadsTheFourKeyFields()
    {
        Assert.Equal("basic: Daamat, сила 0–9",
            SpawnPanel.RuleTitle(JObject.Parse("""{"SpawnType":"basic","PowerMin":0,"PowerMax":9,"FactionName":"Daamat"}""")));
        // An empty SpawnType shows a placeholder and a missing PowerMax shows "?".
        Assert.Equal("(без типа): G9, сила 10–?",
            SpawnPanel.RuleTitle(JObject.Parse("""{"SpawnType":"","PowerMin":10,"FactionName":"G9"}""")));
    }
}
