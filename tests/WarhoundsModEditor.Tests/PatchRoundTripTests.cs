/*
 * Checks that a ConfigDocument's edits survive the round trip. The patch it builds, merged onto a
 * copy of the game config, must equal its current content. Reopening the game config with that
 * patch must show the same entries and states. This is checked for a keyed dictionary, for a
 * config with a scalar and a group, and for a root array keyed by fields.
 */
using WarhoundsModEditor.Core;

namespace WarhoundsModEditor.Tests;

/// <summary>The patch round trip the editor rests on: game config + mod patch → edits → patch → merge.</summary>
public class PatchRoundTripTests
{
    /// <summary>
    /// The merge goes onto a deep clone, so the document's base stays as loaded for later checks.
    /// </summary>
    static JToken RoundTrip(ConfigDocument document) =>
        ConfigMerger.Merge(document.Name, document.BaseRoot.DeepClone(), document.BuildPatch()!);

    [Fact]
    public void DictionaryEditsBecomeAPatchThatMergesBack()
    {
        var game = JToken.Parse("""{"A":{"x":1,"y":"a"},"B":{"x":2},"C":{"x":3}}""");
        var document = new ConfigDocument("Abilities", game, JToken.Parse("""{"B":{"x":20}}"""));
        // B differs from the game through the starting patch, so it opens as Modified.
        Assert.Equal(EntryState.Modified, document.Find("", "B")!.State);

        document.Find("", "A")!.Current!["x"] = 10;
        document.Add("", "D", new JObject { ["x"] = 4 });
        document.Delete(document.Find("", "C")!);

        var patch = document.BuildPatch()!;
        Assert.True(JToken.DeepEquals(document.BuildCurrent(), RoundTrip(document)));
        var reopened = new ConfigDocument("Abilities", game, patch);
        // C is missing from the live keys but is kept as Removed, so the patch records the
        // deletion; D appears as added.
        Assert.Equal(new[] { "A", "B", "D" }, reopened.LiveKeys());
        Assert.Equal(EntryState.Removed, reopened.Find("", "C")!.State);
    }

    [Fact]
    public void UneditedDocumentGivesNoPatch()
    {
        var game = JToken.Parse("""{"A":{"x":1},"B":{"x":2}}""");
        Assert.Null(new ConfigDocument("Abilities", game, null).BuildPatch());
        var shop = JToken.Parse("""{"crewSalary":5,"uniqueCharacters":{"a":{"n":1},"b":{"n":2},"c":{"n":3}}}""");
        // A config that mixes a scalar field with a group of entries also gives null when nothing
        // changed.
        Assert.Null(new ConfigDocument("CharactersShop", shop, null).BuildPatch());
    }

    [Fact]
    public void KeyedRootArrayMatchesElementsByTheirKeyFields()
    {
        var game = JToken.Parse("""
            [{"SpawnType":"basic","PowerMin":0,"PowerMax":9,"FactionName":"Daamat","AreaSpawnPacks":["p1"]},
             {"SpawnType":"basic","PowerMin":10,"PowerMax":19,"FactionName":"Daamat","AreaSpawnPacks":["p2"]}]
            """);
        var document = new ConfigDocument("AreaSpawnEnemyPowerConfig", game, null);
        Assert.Equal(ConfigShape.KeyedArray, document.Shape);
        // The key joins SpawnType, PowerMin, PowerMax and FactionName with " | "; AreaSpawnPacks
        // is not part of it.
        Assert.Equal("basic | 0 | 9 | Daamat", document.Entries[0].Key);

        ((JArray)document.Entries[1].Current!["AreaSpawnPacks"]!).Add("p3");
        // The new element's key fields differ from both game elements, so the merge adds it as a
        // third element.
        document.Add("", "new", JObject.Parse("""{"SpawnType":"elite","PowerMin":0,"PowerMax":9,"FactionName":"Daamat"}"""));

        var merged = RoundTrip(document);
        Assert.True(JToken.DeepEquals(document.BuildCurrent(), merged));
        Assert.Equal(3, ((JArray)merged).Count);
        // Element 1 keeps its key fields, so reopening matches it to the game's element and marks
        // it Modified because of the added pack.
        Assert.Equal(EntryState.Modified, new ConfigDocument(document.Name, game, document.BuildPatch()).Entries[1].State);
    }
}
