/*
 * Builds one RenderMaterial per material slot for the preview by merging shader property values in
 * three layers: defaults from the shader declaration, then the slot's default set, then the chosen
 * tier and colour variant when both keys are given. Base, mask and normal texture paths come from
 * the variant first and fall back to the default set, while emissive and smoothness maps are named
 * by properties in the merged bag. Configure then converts sRGB colours to linear, reads property
 * names that depend on the shader kind, derives alpha, culling and emissive settings, and
 * precomputes per-map LOD offsets. Texture load failures go into the shared messages list without
 * duplicates.
 */
using System.Numerics;
using Newtonsoft.Json.Linq;
using WarhoundsModEditor.Core;

namespace WarhoundsModEditor.Preview;

/// <summary>
/// For Lit shaders Configure never touches the specular fields, so their initializers here are the
/// values the renderer receives.
/// </summary>
public sealed class RenderMaterial
{
    public int Slot;
    /// <summary>Подсветить слот в превью.</summary>
    public bool Highlight;
    public string ShaderName = "";
    public PreviewShaderKind Kind;
    public Vector4 BaseColor = Vector4.One;
    /// <summary>
    /// X and Y are the tiling scale that LodOffset multiplies; (1,1,0,0) leaves tiling unchanged.
    /// </summary>
    public Vector4 BaseSt = new(1, 1, 0, 0);
    public Vector4 EmissiveSt = new(1, 1, 0, 0);
    public Vector4 SmoothnessSt = new(1, 1, 0, 0);
    public float SmoothnessMin;
    public float SmoothnessMax = 1f;
    public float DefaultSmoothness = 0.5f;
    public float DefaultMetallic;
    public float NormalScale = 1f;
    public Vector3 EmissiveColor;
    /// <summary>
    /// A map stays null when Load returns null, and LodOffset then gives that map an offset of 0.
    /// </summary>
    public TextureData? Base, Mask, Normal, Emissive, Smoothness;
    public Vector3 SpecularColor = Vector3.One;
    public float Specular = 0.5f;
    public float SpecularShift;
    public float SecondarySpecularShift;
    public float SecondarySpecular = 0.5f;
    public bool AlphaClip;
    public float AlphaThreshold = 0.5f;
    public bool Transparent;
    public bool DoubleSided;

    /// <summary>Альфа-тест: отсечение включено, материал непрозрачный и есть базовая текстура.</summary>
    public bool NeedsAlphaTest => AlphaClip && !Transparent && Base != null;

    /// <summary>
    /// Сдвиги LOD каждой карты по её размеру и тайлингу (MaterialBuilder.LodOffset).
    /// </summary>
    public float BaseLodOffset, MaskLodOffset, NormalLodOffset;
    public float EmissiveLodOffset, SmoothnessLodOffset;
}

/// <summary>
/// Материалы слотов для превью: текстуры и свойства шейдера из наборов конфигурации,
/// недостающие значения — из объявления шейдера.
/// </summary>
public static class MaterialBuilder
{
    /// <summary>
    /// Returns exactly slotCount materials indexed by slot; a highlightSlot that matches no slot
    /// (for example -1) highlights nothing. The messages list is appended to, never cleared.
    /// </summary>
    public static RenderMaterial[] Build(JObject config, string? tierKey, string? colorKey,
        int slotCount, TextureStore store, int highlightSlot, List<string> messages)
    {
        var materials = new RenderMaterial[slotCount];

        for (var slot = 0; slot < slotCount; slot++)
        {
            var defaults = ClothesTextures.DefaultSet(config, slot);
            // The variant is looked up only when both keys are non-null; otherwise only the
            // default set and shader defaults apply.
            var variant = tierKey == null || colorKey == null
                ? null
                : ClothesTextures.FindSet(config, slot, tierKey, colorKey);

            var shaderName = ClothesTextures.ShaderName(config, slot);
            // An empty name falls back to the default shader so the catalog lookup and the kind
            // test below always have a name.
            if (shaderName.Length == 0) shaderName = ClothesTextures.DefaultShader;

            var bag = new Properties();
            // Значения по умолчанию берутся из объявления шейдера, затем их
            // перекрывают набор по умолчанию и выбранный вариант.
            bag.SeedDefaults(ShaderCatalog.Get(shaderName));
            bag.Apply(defaults?["properties"] as JObject);
            bag.Apply(variant?["properties"] as JObject);

            // DigitalHuman is tested before Hair, so a name containing both words counts as
            // DigitalHuman; any other name is Lit.
            var kind = shaderName.Contains("DigitalHuman", StringComparison.OrdinalIgnoreCase)
                ? PreviewShaderKind.DigitalHuman
                : shaderName.Contains("Hair", StringComparison.OrdinalIgnoreCase)
                    ? PreviewShaderKind.Hair
                    : PreviewShaderKind.Lit;

            RenderMaterial m = new()
            {
                Slot = slot, ShaderName = shaderName, Highlight = slot == highlightSlot, Kind = kind,
            };

            // The variant's field wins only if it is a non-empty string; a variant baseTexture of
            // "" falls back to the default set's path.
            string? Path(string field) => Text(variant?[field]) ?? Text(defaults?[field]);
            m.Base = Load(store, Path("baseTexture"), messages);
            m.Mask = Load(store, Path("maskTexture"), messages);
            m.Normal = Load(store, Path("normalTexture"), messages);
            // These two paths come from the merged bag, so a variant overrides them through its
            // properties rather than through top-level fields.
            m.Emissive = Load(store, bag.Texture("_EmissiveColorMap"), messages);
            m.Smoothness = Load(store, bag.Texture("_SmoothnessMask"), messages);

            // Must run after the textures are assigned, because the LOD offsets read their sizes.
            Configure(m, bag);
            materials[slot] = m;
        }

        return materials;
    }

    /// <summary>
    /// Non-string and empty-string tokens both yield null, so callers treat them as absent.
    /// </summary>
    private static string? Text(JToken? token) =>
        token is { Type: JTokenType.String } && (string)token! is { Length: > 0 } s ? s : null;

    /// <summary>Ошибка загрузки текстуры попадает в сообщения один раз.</summary>
    private static TextureData? Load(TextureStore store, string? path, List<string> messages)
    {
        var texture = store.Get(path, out var failure);
        // Only new messages are added, so the same failing texture shared by several slots is
        // reported once.
        if (failure != null && !messages.Contains(failure)) messages.Add(failure);
        return texture;
    }

    private static void Configure(RenderMaterial m, Properties bag)
    {
        var isLit = m.Kind == PreviewShaderKind.Lit;
        var isHair = m.Kind == PreviewShaderKind.Hair;

        // Цвета в конфигурации заданы в sRGB, превью считает в линейном цвете.
        var baseRaw = bag.Vector("_BaseColor", Vector4.One);
        // Only RGB is linearised; alpha is copied unchanged.
        m.BaseColor = new Vector4(Srgb.ToLinear(baseRaw.X), Srgb.ToLinear(baseRaw.Y), Srgb.ToLinear(baseRaw.Z), baseRaw.W);
        // Lit reads _BaseColorMap_ST, Hair reads _uvBaseST and DigitalHuman reads _MainTex_ST.
        m.BaseSt = bag.Vector(isLit ? "_BaseColorMap_ST" : isHair ? "_uvBaseST" : "_MainTex_ST", new Vector4(1, 1, 0, 0));
        m.EmissiveSt = bag.Vector("_EmissiveColorMap_ST", new Vector4(1, 1, 0, 0));
        m.SmoothnessSt = bag.Vector("_uvSmoothnessST", new Vector4(1, 1, 0, 0));
        m.NormalScale = bag.Float("_NormalScale", 1f);

        if (isLit)
        {
            m.SmoothnessMin = bag.Float("_SmoothnessRemapMin", 0f);
            m.SmoothnessMax = bag.Float("_SmoothnessRemapMax", 1f);
            m.DefaultSmoothness = bag.Float("_Smoothness", 0.5f);
            m.DefaultMetallic = bag.Float("_Metallic", 0f);
        }
        else
        {
            // Без _Smoothness: гладкость берётся серединой диапазона.
            m.SmoothnessMin = bag.Float("_SmoothnessMin", 0.3f);
            m.SmoothnessMax = bag.Float("_SmoothnessMax", 0.5f);
            // With the fallbacks 0.3 and 0.5 this gives 0.4.
            m.DefaultSmoothness = (m.SmoothnessMin + m.SmoothnessMax) * 0.5f;
            var spec = bag.Vector("_SpecularColor", Vector4.One);
            m.SpecularColor = new Vector3(Srgb.ToLinear(spec.X), Srgb.ToLinear(spec.Y), Srgb.ToLinear(spec.Z));
            m.Specular = bag.Float("_Specular", 0.5f);
            m.SpecularShift = bag.Float("_SpecularShift", 0f);
            m.SecondarySpecular = bag.Float("_SecondarySpecular", 0.5f);
            m.SecondarySpecularShift = bag.Float("_SecondarySpecularShift", 0f);
        }

        // When the property is absent, clipping defaults to off for Lit and on for Hair and
        // DigitalHuman; any value of 0.5 or more counts as on.
        m.AlphaClip = bag.Float("_AlphaCutoffEnable", isLit ? 0f : 1f) >= 0.5f;
        // _AlphaClipThreshold is used when present as a number, otherwise _AlphaCutoff, otherwise
        // 0.5.
        m.AlphaThreshold = bag.Has("_AlphaClipThreshold") ? bag.Float("_AlphaClipThreshold", 0.5f) : bag.Float("_AlphaCutoff", 0.5f);
        m.Transparent = bag.Float("_SurfaceType", 0f) >= 0.5f;
        // Двусторонний: явный флаг или отключённое отсечение граней для своего типа поверхности.
        m.DoubleSided = bag.Float("_DoubleSidedEnable", 0f) >= 0.5f ||
            (bag.Has("_OpaqueCullMode") && bag.Float("_OpaqueCullMode", 2f) < 0.5f && !m.Transparent) ||
            (m.Transparent && bag.Has("_TransparentCullMode") && bag.Float("_TransparentCullMode", 2f) < 0.5f);

        if (bag.Float("_UseEmissiveIntensity", 0f) >= 0.5f)
        {
            var ldr = bag.Vector("_EmissiveColorLDR", Vector4.One);
            // При _EmissiveIntensityUnit = 1 интенсивность задана в стопах экспозиции.
            var intensity = bag.Float("_EmissiveIntensity", 0f);
            // With the unit flag on, intensity 3 gives 2^3 * 12.5 = 100, so the colour is scaled
            // by 100 / 200 = 0.5; with the flag off, an intensity of 100 gives the same 0.5.
            var weight = bag.Float("_EmissiveIntensityUnit", 0f) >= 0.5f
                ? MathF.Pow(2f, intensity) * 12.5f
                : intensity;
            m.EmissiveColor = new Vector3(Srgb.ToLinear(ldr.X), Srgb.ToLinear(ldr.Y), Srgb.ToLinear(ldr.Z)) * (weight / 200f);
        }
        else
        {
            // This colour is used without sRGB conversion and scaled by 0.2; the zero fallback
            // means no emission.
            var e = bag.Vector("_EmissiveColor", Vector4.Zero);
            m.EmissiveColor = new Vector3(e.X, e.Y, e.Z) * 0.2f;
        }

        m.BaseLodOffset = LodOffset(m.Base, m.BaseSt);
        // Mask and normal maps share the base tiling, while emissive and smoothness use their own.
        m.MaskLodOffset = LodOffset(m.Mask, m.BaseSt);
        m.NormalLodOffset = LodOffset(m.Normal, m.BaseSt);
        m.EmissiveLodOffset = LodOffset(m.Emissive, m.EmissiveSt);
        m.SmoothnessLodOffset = LodOffset(m.Smoothness, m.SmoothnessSt);
    }

    /// <summary>0.5 * log2(width*height * |scale.x*scale.y|).</summary>
    private static float LodOffset(TextureData? texture, Vector4 st)
    {
        if (texture == null) return 0f;
        // Example: a 1024x1024 map at tiling (2,2) gives area 4194304, log2 22, offset 11. The
        // 1e-6 floor keeps Log2 finite when a scale is 0, and Abs handles negative scales.
        var area = texture.Width * (float)texture.Height * MathF.Max(1e-6f, MathF.Abs(st.X * st.Y));
        return 0.5f * MathF.Log2(area);
    }

    /// <summary>
    /// Плоский набор значений свойств шейдера: каждый следующий набор
    /// перекрывает предыдущие по имени свойства.
    /// </summary>
    private sealed class Properties
    {
        /// <summary>
        /// Keyed by property name; the last write for a name wins.
        /// </summary>
        private readonly Dictionary<string, JToken> values = new();

        public void SeedDefaults(ShaderDefinition? shader)
        {
            // A shader missing from the catalog leaves the bag empty, so every fallback in
            // Configure applies.
            if (shader == null) return;
            foreach (var property in shader.Properties)
            {
                // Section entries, pseudo properties, textures and diffusion profiles are skipped,
                // so texture names come only from configuration sets.
                if (property.Section != null || property.Pseudo || property.Kind is ShaderPropertyKind.Texture or ShaderPropertyKind.DiffusionProfile)
                    continue;
                values[property.Name] = property.Kind is ShaderPropertyKind.Color or ShaderPropertyKind.Vector
                    ? ShaderValues.Vector(property.DefaultVector)
                    : ShaderValues.Number(property.DefaultNumber);
            }
        }

        public void Apply(JObject? properties)
        {
            if (properties == null) return;
            // Only nested objects stored under the names in PropertyGroups are read; when several
            // groups define one name, the later group in that order wins.
            foreach (var group in ClothesTextures.PropertyGroups)
            {
                if (properties[group] is not JObject keyed) continue;
                foreach (var p in keyed.Properties()) values[p.Name] = p.Value;
            }
        }

        /// <summary>
        /// Only numeric tokens count, so a string value is treated as absent here and in Float.
        /// </summary>
        public bool Has(string name) => values.TryGetValue(name, out var token) &&
            token.Type is JTokenType.Float or JTokenType.Integer;

        public float Float(string name, float fallback) =>
            values.TryGetValue(name, out var token) && token.Type is JTokenType.Float or JTokenType.Integer
                ? (float)token
                : fallback;

        public Vector4 Vector(string name, Vector4 fallback)
        {
            // Fewer than three components returns the fallback. Otherwise a missing W becomes 1
            // and a non-numeric component becomes 0, so [0.2, 0.4, 0.6] yields (0.2, 0.4, 0.6, 1).
            if (!values.TryGetValue(name, out var token) || token is not JArray array || array.Count < 3) return fallback;
            return new Vector4(At(0, 0), At(1, 0), At(2, 0), At(3, 1));

            float At(int index, float defaultValue) =>
                index < array.Count && array[index].Type is JTokenType.Float or JTokenType.Integer
                    ? (float)array[index]
                    : defaultValue;
        }

        public string? Texture(string name) =>
            values.TryGetValue(name, out var token) && token.Type == JTokenType.String && (string)token! is { Length: > 0 } s ? s : null;
    }
}
