/*
 * Runs the console self-test, the preview command line and the preview engine on the game folder
 * in stubs/game, and moves and adds clothes variant sets in a loaded config.
 */
using System.Runtime.CompilerServices;
using WarhoundsModEditor.Core;
using WarhoundsModEditor.Preview;

namespace WarhoundsModEditor.Tests;

/// <summary>The console checks and the preview on the stand-in game in stubs/game.</summary>
public class StandInGameTests
{
    /// <summary>
    /// CallerFilePath fills in this source file's path at compile time, so the folder is found two
    /// levels up from it whatever the working directory is.
    /// </summary>
    static string Game([CallerFilePath] string here = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "stubs", "game"));

    [Fact]
    public void SelfTestPassesWithPreviewAndClothesChecks()
    {
        string report = Path.GetTempFileName();
        // Exit code 0 and the report lines below show the preview and clothes checks ran and
        // passed; no "skip" means none was left out.
        Assert.Equal(0, SelfTest.Run(Game(), Path.Combine(Game(), "Assets", "StreamingAssets", "Mods"), report));
        string text = File.ReadAllText(report);
        Assert.Contains("ok   Превью", text);
        Assert.Contains("ok   Одежда", text);
        Assert.DoesNotContain("skip", text);
        File.Delete(report);
    }

    /// <summary>The clothes panel keeps the sets it shows and edits them in place, also after the keys are reordered.</summary>
    [Fact]
    public void VariantSetsStayInTheConfigWhenKeysAreMovedOrAddedAhead()
    {
        var hat = (JObject)new GameData(GameData.FindRoot(Game())!).Load("ClothingConfig/ClothesTexturesConfigs/arafatkaHat_Hat_Male")!;
        var variants = ClothesTextures.Variants(hat, 0);
        Assert.True(ClothesTextures.MoveVariant(hat, 0, variants[3], 0, 0));
        // Assert.Same shows the moved set is the very object from the config, now keyed
        // "00"/"000", with the former first set shifted to "001".
        Assert.Same(variants[3].Set, ClothesTextures.FindSet(hat, 0, "00", "000"));
        Assert.Same(variants[0].Set, ClothesTextures.FindSet(hat, 0, "00", "001"));

        var added = ClothesTextures.NewSet(null!);
        Assert.True(ClothesTextures.AddVariant(hat, 0, 1, 0, added));
        Assert.Same(added, ClothesTextures.FindSet(hat, 0, "01", "000"));
        // Adding at group 1, slot 0 puts the new set under "01"/"000" and pushes the last variant
        // down to "001".
        Assert.Same(variants.Last().Set, ClothesTextures.FindSet(hat, 0, "01", "001"));
    }

    [Fact]
    public void PreviewCliWritesAPng()
    {
        string png = Path.GetTempFileName();
        Assert.Equal(0, PreviewCli.Run(new[] { "--preview", Game(), "arafatkaHat_Hat_Male", png, "00", "003" }));
        // GetTempFileName already made an empty file, so a positive length shows the command wrote
        // into it.
        Assert.True(new FileInfo(png).Length > 0);
        File.Delete(png);
    }

    [Fact]
    public void FrameChangesWithShaderAndBaseColor()
    {
        var game = new GameData(GameData.FindRoot(Game())!);
        var hat = (JObject)game.Load("ClothingConfig/ClothesTexturesConfigs/arafatkaHat_Hat_Male")!;
        using var engine = new PreviewEngine(new AssetResolver(game, null));
        int[] Pixels(Action<JObject> edit)
        {
            // Each render starts from its own copy of the hat, so one edit never reaches the next
            // frame.
            var config = (JObject)hat.DeepClone();
            edit(config);
            var request = new PreviewRequest { Config = config };
            request.Settings.Width = request.Settings.Height = 96;
            return engine.Render(request).Pixels!;
        }
        int[] plain = Pixels(_ => { });
        // Two renders of the unchanged config must match, so any difference below comes from the
        // edit alone.
        Assert.Equal(plain, Pixels(_ => { }));
        Assert.NotEqual(plain, Pixels(c => c["shaders"] = new JArray("HDRP/Hair")));
        Assert.NotEqual(plain, Pixels(c => c["baseTextures"]![0]!["properties"]!["colors"]!["_BaseColor"] = new JArray(0, 1, 0, 1)));
    }
}
