/*
 * Checks reading and writing of shader property values in a properties object grouped as "floats"
 * and "colors", and that MaterialBuilder fills preview materials from the catalog's defaults and
 * from a set _BaseColor. Both HDRP/Lit properties are looked up once and shared by all tests.
 */
using Newtonsoft.Json;
using WarhoundsModEditor.Core;
using WarhoundsModEditor.Preview;

namespace WarhoundsModEditor.Tests;

/// <summary>Shader property values in a set and the catalog's defaults in the preview materials.</summary>
public class ShaderTests
{
    static readonly ShaderProperty Smoothness = ShaderCatalog.Get("HDRP/Lit")!.Find("_Smoothness");
    static readonly ShaderProperty BaseColor = ShaderCatalog.Get("HDRP/Lit")!.Find("_BaseColor");

    [Fact]
    public void ReadsTheStoredValueElseTheDefault()
    {
        var props = JObject.Parse("""{"floats":{"_Smoothness":0.8},"colors":{"_BaseColor":[0.2,"x"]}}""");
        Assert.Equal(0.8f, ShaderValues.Number(props, Smoothness));
        // With no stored value the catalog default comes back, 0.5 for _Smoothness.
        Assert.Equal(0.5f, ShaderValues.Number(new JObject(), Smoothness));
        // Only 0.2 is readable; the string and the two missing components each come out as 1.
        Assert.Equal(new[] { 0.2f, 1, 1, 1 }, ShaderValues.Vector(props, BaseColor));
    }

    [Fact]
    public void SetCreatesTheGroupAndRemoveDropsIt()
    {
        var props = new JObject();
        ShaderValues.Set(props, Smoothness, ShaderValues.Number(0.1f));
        Assert.Equal("""{"floats":{"_Smoothness":0.1}}""", JsonConvert.SerializeObject(props));
        // Removing the last key drops the emptied floats group too, so props ends empty and a
        // second Remove finds nothing.
        Assert.True(ShaderValues.Remove(props, "floats", "_Smoothness"));
        Assert.Empty(props);
        Assert.False(ShaderValues.Remove(props, "floats", "_Smoothness"));
    }

    /// <summary>
    /// With $$ only double braces interpolate, so single braces stay JSON; one shader and one base
    /// texture yield one material, taken at [0].
    /// </summary>
    static RenderMaterial Material(string shader, string properties = "{}") =>
        MaterialBuilder.Build(JObject.Parse($$"""{"shaders":["{{shader}}"],"baseTextures":[{"properties":{{properties}}}]}"""),
            null, null, 1, new TextureStore(null!), -1, new List<string>())[0];

    /// <summary>Each known shader seeds its defaults; an unknown shader of the same kind gets MaterialBuilder's fallbacks, and they agree.</summary>
    [Theory]
    [InlineData("HDRP/Lit", "Custom/Lit")]
    [InlineData("HDRP/Hair", "Custom/Hair")]
    [InlineData("Shader Graphs/DigitalHuman_Hair", "Custom/DigitalHuman")]
    public void ConfigWithoutOverridesGetsTheShaderDefaults(string known, string unknown)
    {
        // Reflection takes every public field but ShaderName, so a field added to RenderMaterial
        // joins the comparison on its own.
        static object?[] Fields(RenderMaterial m) =>
            typeof(RenderMaterial).GetFields().Where(f => f.Name != "ShaderName").Select(f => f.GetValue(m)).ToArray();
        Assert.NotNull(ShaderCatalog.Get(known));
        Assert.Null(ShaderCatalog.Get(unknown));
        Assert.Equal(Fields(Material(unknown)), Fields(Material(known)));
    }

    [Fact]
    public void BaseColorChangesTheMaterial()
    {
        var tinted = Material("HDRP/Lit", """{"colors":{"_BaseColor":[0,1,0,1]}}""");
        Assert.Equal(new System.Numerics.Vector4(0, 1, 0, 1), tinted.BaseColor);
        Assert.NotEqual(Material("HDRP/Lit").BaseColor, tinted.BaseColor);
    }
}
