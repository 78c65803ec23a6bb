/*
 * Holds a fixed table of three shaders' editable properties, each row built by P from a name,
 * label, kind, default number or vector, range, an optional condition on another property and
 * optional choices. HDRP/Lit and HDRP/Hair open with the same rows from Surface and differ there
 * only in the alpha clipping default, while the DigitalHuman hair graph has a short list of its
 * own. The static initializer fills the table once, and after that it is only read: Get finds a
 * shader by exact name. LabelOf takes the first row with a given name across all shaders, which
 * gives one answer because every recurring name carries the same label.
 */
using K = WarhoundsModEditor.Core.ShaderPropertyKind;

namespace WarhoundsModEditor.Core;

/// <summary>Свойства шейдеров из <see cref="ClothesTextures.KnownShaders"/>: подписи, диапазоны,
/// переключатели и значения по умолчанию (равны запасным значениям MaterialBuilder). Собирается
/// один раз и не меняется: его читает и поток превью.</summary>
public static class ShaderCatalog
{
    /// <summary>
    /// These arrays are passed by reference, so every property defaulting to White, Black or Tiling
    /// shares one instance. Tiling's 1, 1, 0, 0 means a tiling of 1 on x and y and no offset on z
    /// and w.
    /// </summary>
    private static readonly float[] White = { 1, 1, 1, 1 }, Black = { 0, 0, 0, 1 }, Tiling = { 1, 1, 0, 0 };
    /// <summary>
    /// One label serves the main tiling vector of all three shaders, though each names it
    /// differently: _BaseColorMap_ST, _uvBaseST and _MainTex_ST.
    /// </summary>
    private const string UvLabel = "UV Tiling/Offset (xy tiling, zw offset)";

    /// <summary>
    /// One line per property. Choices are labels split by '|', valued 0, 1, 2… in order.
    /// </summary>
    private static ShaderProperty P(string name, string label, K kind, float number = 0, float[]? vector = null,
        float min = 0, float max = 1, string? when = null, float whenValue = 1, float? whenAlt = null,
        bool baseOnly = false, bool hdr = false, string? choices = null) => new()
    {
        Name = name, Label = label, Kind = kind, DefaultNumber = number, DefaultVector = vector ?? new float[4],
        Min = min, Max = max, WhenName = when, WhenValue = whenValue, WhenAlt = whenAlt, BaseOnly = baseOnly, Hdr = hdr,
        Choices = choices?.Split('|').Select((text, index) => new ShaderChoice { Value = index, Label = text }).ToArray()
            ?? Array.Empty<ShaderChoice>(),
    };

    /// <summary>
    /// Shared by Lit and Hair. Lit has clipping off by default; the other kinds clip unless the set says otherwise.
    /// </summary>
    private static ShaderProperty[] Surface(float clip) =>
    [
        P("_AlphaCutoffEnable", "Alpha Clipping", K.Toggle, clip),
        P("_AlphaCutoff", "Alpha Threshold", K.Range, 0.5f, when: "_AlphaCutoffEnable"),
        P("_SurfaceType", "Surface Type", K.Choice, baseOnly: true, choices: "Opaque|Transparent"),
        P("_OpaqueCullMode", "Cull Mode", K.Choice, 2, when: "_SurfaceType", whenValue: 0, baseOnly: true, choices: "Off|Front|Back"),
        P("_TransparentCullMode", "Transparent Cull Mode", K.Choice, 2, when: "_SurfaceType", baseOnly: true, choices: "Off|Front|Back"),
        P("_DoubleSidedEnable", "Double-Sided", K.Toggle, baseOnly: true),
    ];

    /// <summary>
    /// Keyed by Name with the default case-sensitive comparer, so a repeated shader name would
    /// throw while the type initializes, and Get matches only exact spelling. Spreading Surface
    /// puts its rows ahead of each shader's own. P defaults to a number of 0, an all-zero vector, a
    /// 0 to 1 range and whenValue 1, so _AlphaCutoff is tied to _AlphaCutoffEnable being 1.
    /// _OpaqueCullMode asks for _SurfaceType 0 (Opaque) and defaults to 2, which is Back in
    /// Off|Front|Back. _Thickness uses whenAlt to accept _MaterialID 0 or 5, Subsurface Scattering
    /// or Translucent.
    /// </summary>
    private static readonly Dictionary<string, ShaderDefinition> Shaders = new[]
    {
        new ShaderDefinition { Name = "HDRP/Lit", Properties =
        [
            .. Surface(0),
            P("_BaseColor", "Base Color", K.Color, vector: White),
            P("_BaseColorMap_ST", UvLabel, K.Vector, vector: Tiling),
            P("_Metallic", "Metallic", K.Range),
            P("_Smoothness", "Smoothness", K.Range, 0.5f),
            P("_SmoothnessRemapMin", "Smoothness Remap Min", K.Range),
            P("_SmoothnessRemapMax", "Smoothness Remap Max", K.Range, 1),
            P("_NormalScale", "Normal Scale", K.Range, 1, max: 8),
            P("_MaterialID", "Material Type", K.Choice, 1, baseOnly: true,
                choices: "Subsurface Scattering|Standard|Anisotropy|Iridescence|Specular Color|Translucent"),
            P("_Thickness", "Thickness", K.Range, 1, when: "_MaterialID", whenValue: 0, whenAlt: 5),
            P("_UseEmissiveIntensity", "Use Emission Intensity", K.Toggle),
            P("_EmissiveColor", "Emission Color (HDR)", K.Color, vector: Black, when: "_UseEmissiveIntensity", whenValue: 0, hdr: true),
            P("_EmissiveColorLDR", "Emission Color", K.Color, vector: White, when: "_UseEmissiveIntensity"),
            P("_EmissiveIntensityUnit", "Emission Intensity Unit", K.Choice, when: "_UseEmissiveIntensity", choices: "Nits|EV100"),
            P("_EmissiveIntensity", "Emission Intensity", K.Float, when: "_UseEmissiveIntensity"),
            P("_EmissiveColorMap", "Emission Map", K.Texture),
            P("_EmissiveColorMap_ST", "Emission Tiling/Offset", K.Vector, vector: Tiling),
            P("_TexWorldScaleEmissive", "Emission World Scale", K.Float, 1),
        ] },
        new ShaderDefinition { Name = "HDRP/Hair", Properties =
        [
            .. Surface(1),
            P("_BaseColor", "Base Color", K.Color, vector: White),
            P("_uvBaseST", UvLabel, K.Vector, vector: Tiling),
            P("_NormalScale", "Normal Scale", K.Range, 1, max: 8),
            P("_SmoothnessMin", "Smoothness Min", K.Range, 0.3f),
            P("_SmoothnessMax", "Smoothness Max", K.Range, 0.5f),
            P("_SmoothnessMask", "Smoothness Mask", K.Texture),
            P("_uvSmoothnessST", "Smoothness Mask Tiling/Offset", K.Vector, vector: Tiling),
            P("_SpecularColor", "Specular Color", K.Color, vector: White),
            P("_Specular", "Specular", K.Range, 0.5f),
            P("_SpecularShift", "Specular Shift", K.Range, min: -1),
            P("_SecondarySpecular", "Secondary Specular", K.Range, 0.5f),
            P("_SecondarySpecularShift", "Secondary Specular Shift", K.Range, min: -1),
        ] },
        new ShaderDefinition { Name = "Shader Graphs/DigitalHuman_Hair", Properties =
        [
            P("_BaseColor", "Base Color", K.Color, vector: White),
            P("_MainTex_ST", UvLabel, K.Vector, vector: Tiling),
            P("Vector1_D16DBCEB", "Alpha Clip Threshold", K.Range),
        ] },
    }.ToDictionary(shader => shader.Name);

    /// <summary>Устройство шейдера по точному имени; null — шейдер редактору не известен.</summary>
    public static ShaderDefinition? Get(string shaderName) => Shaders.TryGetValue(shaderName, out var shader) ? shader : null;

    /// <summary>Подпись свойства в любом из шейдеров, иначе null.</summary>
    public static string? LabelOf(string propertyName) =>
        Shaders.Values.SelectMany(shader => shader.Properties).FirstOrDefault(property => property.Name == propertyName)?.Label;
}
