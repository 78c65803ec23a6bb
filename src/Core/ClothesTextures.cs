using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WarhoundsModEditor.Preview;
using WarhoundsModEditor.Rig;
namespace WarhoundsModEditor.Core
{
/// <summary>
/// Specification of the ".*.ClothesTextures.json" config files.
///
/// A config describes one piece of clothing: how it is shown, how it is
/// used, and which materials with which textures the character gets when
/// some variants are equipped at the same time.
/// </summary>
public static class ClothesTextures
{
public const string Folder = "ClothingConfig/ClothesTexturesConfigs/";
public const string HintConfig = "ClothingConfig/ClothesTexturesConfigs";
public const string ConfigsSource = "ClothesTexturesConfigs";
public const string Materials = "materials";
public const string BaseTextures = "baseTextures";
public const string Shaders = "shaders";
public const string CanBeUsedOnlyWith = "canBeUsedOnlyWith";
public const string Properties = "properties";
public const string BaseTexture = "baseTexture";
public const string MaskTexture = "maskTexture";
public const string NormalTexture = "normalTexture";
public const string SourceFbx = "sourceFbx";
public const string PaintableMesh = "paintableMesh";
public static readonly string[] PropertyGroups =
{
"textures",
"floats",
"colors",
"vectors",
"diffusionProfiles",
};
public static readonly string[] TextureFields = { BaseTexture, MaskTexture, NormalTexture };
static readonly string[] ImageExtensions =
{
".png", ".tga", ".jpg", ".jpeg", ".exr", ".psd", ".tif", ".tiff", ".hdr", ".bmp",
};
static readonly string[] CategoriesWithParents =
{
"ClothesPatches", "HairUnderHat", "ArmorMisc", "ArmorPatches",
};
// A name ending in tier and color can be used for an item even without variants.
static readonly Regex TierColorName = new(@"_(\d{2}|0\d{2})_\d{3}$");
// Formats accepted for a texture dropped onto a field.
public static readonly string[] TextureExtensions =
{ ".png", ".jpg", ".jpeg", ".tga", ".psd", ".bmp", ".tif", ".tiff" };
// Keys: "None" is how the game itself writes a material without a part,
// the rest are enum BodySnapTypes from the game's assembly.
public static readonly string[] BodyParts =
{
"None",
"Head",
"UpperBody",
"Back",
"Hips",
"LeftArm",
"LeftForearm",
"RightArm",
"RightForearm",
"LeftThigh",
"LeftLowerLeg",
"RightThigh",
"RightLowerLeg",
};
public static readonly string[] KnownShaders =
{
"HDRP/Lit",
"HDRP/Hair",
"Shader Graphs/DigitalHuman_Hair",
};
// Texture formats the game reads from a mod folder, and model formats it imports.
static readonly string[] ModTextureExtensions = { ".png", ".jpg", ".jpeg" };
public static readonly string[] ModelExtensions = { ".fbx", ".obj", ".glb", ".gltf" };
static string RelativeToRoot(string root, string full)
{
// The separator is appended so that "C:\Game\Mods2" is not taken for a child of "C:\Game\Mods".
// Example: root "C:\Game\Mods" and "C:\Game\Mods\a\b.png" give "a/b.png". The match ignores case,
// and full must already be a full path.
string prefix = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
if (!full.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
return null;
return full.Substring(prefix.Length).Replace('\\', '/');
}
/// <summary>Where an asset's file lives, for the check's report.</summary>
public enum AssetSource
{
/// <summary>the current mod's folder</summary>
Mod,
/// <summary>Unity project or bundled asset: shipped with the game</summary>
Game,
/// <summary>a path spelled out from the project root or from a mod's root instead of from the Mods folder</summary>
ThroughProject,
Missing,
}
public sealed class Variant
{
public int Material;
public string TierKey = "";
public string ColorKey = "";
public JObject Set;
/// <summary>
/// A key that does not parse sorts after all numbered ones.
/// </summary>
public int Tier => TryParseKey(TierKey, out int value) ? value : int.MaxValue;
public int Color => TryParseKey(ColorKey, out int value) ? value : int.MaxValue;
}
public static bool IsConfig(string configName) =>
configName.StartsWith(Folder, System.StringComparison.OrdinalIgnoreCase);
/// <summary>Config name without the configs folder prefix.</summary>
public static string ShortName(string configName) =>
IsConfig(configName) ? configName.Substring(Folder.Length) : configName;
/// <summary>Splits a short name into the variant prefix and the ending
/// derived from itemCategory and gender ("" when absent). Third and
/// fourth names consist of prefix + category + gender; bare names have
/// no ending and the whole name is the prefix.</summary>
public static (string Prefix, string Suffix) SplitName(string shortName, JObject config)
{
string category = config?["itemCategory"]?.ToString() ?? "";
string gender = config?["gender"]?.ToString() ?? "";
// The ending exists only when both category and gender are set. Example: "Tata_Hat_Male" with Hat
// and Male gives ("Tata", "_Hat_Male").
string suffix = category.Length > 0 && gender.Length > 0 ? "_" + category + "_" + gender : "";
// A name that is only the ending stays whole as the prefix, so the prefix is never empty.
if (suffix.Length > 0 && shortName.Length > suffix.Length &&
shortName.EndsWith(suffix, System.StringComparison.Ordinal))
return (shortName.Substring(0, shortName.Length - suffix.Length), suffix);
return (shortName, "");
}
/// <summary>Why a name part cannot be used as a config file name, or null
/// when it is valid. The part is what the user writes: the rest of the
/// file name is the suffix.</summary>
public static string NamePartError(string prefix)
{
if (string.IsNullOrWhiteSpace(prefix))
return Loc.T("Имя не может быть пустым");
// Windows drops a trailing dot from file names, so such a name would not round-trip.
if (prefix != prefix.Trim() || prefix.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
prefix.EndsWith('.'))
return Loc.T("В имени нельзя использовать пробелы по краям, точку в конце и символы \\ / : * ? \" < > |");
return null;
}
/// <summary>A short name, taken from names that are already used, derived
/// from <paramref name="prefix"/>: tata -> tataCopy -> tataCopy2 -> ...</summary>
public static string SuggestCopyPrefix(string prefix, string suffix, System.Func<string, bool> taken)
{
string candidate = prefix + "Copy";
// Candidates are checked as full config names, Folder + candidate + suffix. The bare "Copy" is
// tried first, then numbering starts at 2.
for (int i = 2; taken(Folder + candidate + suffix); i++)
candidate = prefix + "Copy" + i;
return candidate;
}
/// <summary>Top-level fields that live in their own panels below the table.</summary>
public static bool IsPanelField(string fieldName) =>
fieldName == Materials || fieldName == BaseTextures || fieldName == PaintableMesh ||
fieldName == Shaders || fieldName == CanBeUsedOnlyWith || fieldName == SourceFbx;
/// <summary>
/// Non-string entries are kept as their JSON text instead of being dropped.
/// </summary>
public static List<string> GetParents(JObject config) =>
(config[CanBeUsedOnlyWith] as JArray)?.Select(parent =>
parent.Type == JTokenType.String ? (string)parent : parent.ToString()).ToList()
?? new List<string>();
public static void SetParents(JObject config, IEnumerable<string> parents)
{
// Duplicates are dropped ignoring case, keeping the first spelling. An empty list removes the key
// instead of writing [].
var distinct = parents.Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
if (distinct.Count == 0)
config.Remove(CanBeUsedOnlyWith);
else
config[CanBeUsedOnlyWith] = new JArray(distinct.Select(parent => new JValue(parent)));
}
/// <summary>Categories whose items the game drops without canBeUsedOnlyWith.</summary>
public static string[] ParentCategories(string itemCategory) => itemCategory switch
{
"ClothesPatches" => new[] { "UpperBody" },
"ArmorMisc" or "ArmorPatches" => new[] { "Armor" },
_ => null,
};
/// <summary>Category part of a short name: "KievskayaView_ArmorMisc_Male" -> "ArmorMisc".</summary>
public static string CategoryOfName(string shortName)
{
string[] parts = shortName.Split('_');
// The category is the second-to-last token. Names with fewer than three parts give "", e.g. "A_B".
return parts.Length >= 3 ? parts[^2] : "";
}
/// <summary>Configs of the same gender, not already among the parents, whose category
/// can be a parent of this one.</summary>
public static List<string> ParentCandidates(Workspace workspace, string ownShortName, JObject config)
{
var result = new List<string>();
if (!workspace.References.Sources.TryGetValue(ConfigsSource, out var configs))
return result;
var parents = GetParents(config);
string gender = config["gender"]?.ToString() ?? "";
string genderSuffix = gender.Length > 0 ? "_" + gender : "";
string[] categories = ParentCategories(config["itemCategory"]?.ToString() ?? "");
foreach (string name in configs.OrderBy(name => name, System.StringComparer.OrdinalIgnoreCase))
{
if (string.Equals(name, ownShortName, System.StringComparison.OrdinalIgnoreCase) ||
parents.Contains(name, System.StringComparer.OrdinalIgnoreCase))
continue;
// Candidates are filtered by gender only when this config has one.
if (genderSuffix.Length > 0 && !name.EndsWith(genderSuffix, System.StringComparison.OrdinalIgnoreCase))
continue;
if (categories != null && !categories.Contains(CategoryOfName(name), System.StringComparer.Ordinal))
continue;
result.Add(name);
}
return result;
}
/// <summary>New full config name when itemCategory or gender changed and the old ending of the
/// name matches the old value, so that the engine will still accept the config;
/// null otherwise.</summary>
public static string NameAfterIdentityChange(string configName, JObject config,
string changedField, string oldValue)
{
string shortName = ShortName(configName);
string category = config["itemCategory"]?.ToString() ?? "";
string gender = config["gender"]?.ToString() ?? "";
// The old ending is rebuilt from the unchanged field plus the previous value. Example: Hat -> Mask
// on "Tata_Hat_Male" gives ".../Tata_Mask_Male".
string oldCategory = changedField == "itemCategory" ? oldValue : category;
string oldGender = changedField == "gender" ? oldValue : gender;
string oldEnding = "_" + oldCategory + "_" + oldGender;
// The result is null when the new category or gender is empty, the name does not end with the old
// ending, or the name is nothing but that ending.
if (category.Length == 0 || gender.Length == 0 || shortName.Length <= oldEnding.Length ||
!shortName.EndsWith(oldEnding, System.StringComparison.Ordinal))
return null;
string newShort = shortName.Substring(0, shortName.Length - oldEnding.Length) + "_" + category + "_" + gender;
return newShort == shortName ? null : Folder + newShort;
}
/// <summary>Asset path for a file dropped onto a texture or model field:
/// mod files are referenced from the Mods folder and assets of the game's
/// own projects from their project root. Otherwise the problem is
/// returned: the field takes nothing else.</summary>
public static string PathFromDroppedFile(Workspace workspace, string file, bool model, out string problem)
{
problem = null;
string extension = Path.GetExtension(file).ToLowerInvariant();
if (!(model ? ModelExtensions : TextureExtensions).Contains(extension))
{
problem = model
? Loc.F($"«{Path.GetFileName(file)}»: это не модель. Модель — файл fbx, obj, glb или gltf.")
: Loc.F($"«{Path.GetFileName(file)}»: это не текстура. Текстура — файл png, jpg, tga или psd.");
return null;
}
var full = Path.GetFullPath(file);
// The Mods folder is checked first. A file under Mods but in no mod is rejected rather than tried
// as a project asset.
if (workspace.Mod != null && RelativeToRoot(workspace.Mod.ModsRoot, full) != null)
{
string assetPath = workspace.Mod.AssetPathOf(file);
if (assetPath == null)
{
problem = Loc.T("Файл лежит в папке Mods, но не внутри папки какого-либо мода: положите его в папку мода.");
return null;
}
return assetPath;
}
var resolver = new AssetResolver(workspace.Game, workspace.Mod);
string projectRoot = resolver.ProjectRoot;
// ProjectRoot is null when the game copy has no Unity project. Then only mod files can be
// referenced.
string gamePath = projectRoot == null ? null : RelativeToRoot(projectRoot, full);
if (gamePath != null)
{
if (!AssetResolver.IsGameAssetPath(gamePath))
{
problem = Loc.F($"Файл лежит в StreamingAssets проекта Unity, но не в той папке Mods, где лежит открытый мод: путь к нему игра не найдёт. Положите файл в папку мода.");
return null;
}
return gamePath;
}
problem = projectRoot == null
? Loc.T("Файл лежит вне папки Mods, а проекта Unity у этой копии игры нет: ассеты игры в ней упакованы и файлами не лежат. Положите файл в папку мода.")
: Loc.T("Файл лежит вне папки Mods и вне проекта Unity. Положите файл в папку мода.");
return null;
}
/// <summary>Key of a body part in the variant sets: the "None" in the
/// game's own JSON stands for an empty part list.</summary>
public static string BodyPartKey(string part) =>
part == BodyParts[0] ? "" : part;
public static List<string> GetBodyParts(JObject config, int material)
{
// An out-of-range index or a missing array gives an empty list; nothing is created.
var materialParts = config[PaintableMesh] is JArray meshes && material >= 0 && material < meshes.Count
? meshes[material] as JArray
: null;
return materialParts?.Select(token => token.Type == JTokenType.String ? (string)token : token.ToString()).ToList()
?? new List<string>();
}
/// <summary>
/// The material index is not checked against the count; the padding loop makes it valid.
/// </summary>
public static void SetBodyParts(JObject config, int material, IEnumerable<string> parts)
{
if (config[PaintableMesh] is not JArray meshes)
{
meshes = new JArray();
config[PaintableMesh] = meshes;
}
// Pads to cover both the target index and every existing material, so paintableMesh stays aligned.
// Example: 3 materials, setting material 0 on a missing array gives three lists, two of them
// empty.
while (meshes.Count <= System.Math.Max(material, MaterialCount(config) - 1))
meshes.Add(new JArray());
// Order follows BodyParts, and unknown names go last in ordinal order. Distinct is case-sensitive,
// so "head" and "Head" both stay.
var ordered = parts.Distinct()
.OrderBy(part => { int index = System.Array.IndexOf(BodyParts, part); return index >= 0 ? index : int.MaxValue; })
.ThenBy(part => part, System.StringComparer.Ordinal);
meshes[material] = new JArray(ordered.Select(part => new JValue(part)));
}
/// <summary>Adds a material: it continues the previous one in every array of the config.</summary>
public static int AddMaterial(JObject config)
{
// Padding every array to the material count first makes the new entry land at index count in each
// of them. The new default set copies the previous set's properties but not its texture paths,
// which NewSet(null) leaves null.
int count = MaterialCount(config);
PadMaterialArrays(config, count);
((JArray)config[Materials]).Add(new JObject());
var previousSet = count > 0 ? ((JArray)config[BaseTextures])[count - 1] as JObject : null;
var set = NewSet(null);
if (previousSet?[Properties] is JObject properties)
set[Properties] = properties.DeepClone();
((JArray)config[BaseTextures]).Add(set);
string previousShader = count > 0 ? ((JArray)config[Shaders])[count - 1]?.ToString() : null;
((JArray)config[Shaders]).Add(new JValue(string.IsNullOrEmpty(previousShader) ? DefaultShader : previousShader));
// paintableMesh is optional and is only extended when it already exists.
if (config[PaintableMesh] is JArray meshes)
meshes.Add(new JArray());
return count;
}
public static void RemoveMaterial(JObject config, int material)
{
// Each array loses the index only if it is long enough, so shorter arrays are left as they are.
foreach (string name in new[] { Materials, BaseTextures, Shaders, PaintableMesh })
if (config[name] is JArray array && material >= 0 && material < array.Count)
array.RemoveAt(material);
}
static void PadMaterialArrays(JObject config, int count)
{
Pad(config, Materials, count, () => new JObject());
Pad(config, BaseTextures, count, () => NewSet(null));
Pad(config, Shaders, count, () => new JValue(DefaultShader));
if (config[PaintableMesh] is JArray)
Pad(config, PaintableMesh, count, () => new JArray());
}
static void Pad(JObject config, string field, int count, System.Func<JToken> create)
{
if (config[field] is not JArray array)
{
array = new JArray();
config[field] = array;
}
while (array.Count < count)
array.Add(create());
}
/// <summary>Whether the value of this config field is a file name that lives in another
/// config of the project (canBeUsedOnlyWith).</summary>
public static string ReferenceSource(string configName, string fieldName)
{
if (!IsConfig(configName) || fieldName != CanBeUsedOnlyWith)
return null;
return ConfigsSource;
}
/// <summary>JSON key of a tier number: two digits, padded with zeros.</summary>
public static string TierKey(int tier) => tier.ToString(TierFormat, CultureInfo.InvariantCulture);
/// <summary>JSON key of a color number: three digits, padded with zeros.</summary>
public static string ColorKey(int color) => color.ToString(ColorFormat, CultureInfo.InvariantCulture);
const string TierFormat = "D2";
const string ColorFormat = "D3";
/// <summary>Number of a tier or color key; rejects anything a player cannot read back.</summary>
public static bool TryParseKey(string text, out int value)
{
value = 0;
text = text?.Trim();
// Only ASCII digits are allowed, and NumberStyles.None also rejects signs. Leading zeros parse
// ("007" -> 7), and a value past int range fails.
return !string.IsNullOrEmpty(text) && text.All(char.IsAsciiDigit) &&
int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
}
public static bool TryParsePair(string text, out int tier, out int color)
{
tier = color = 0;
// Any run of non-digits separates the two numbers: "2 / 15" and "2-15" both give tier 2, color 15.
var match = Regex.Match(text, @"^\s*(\d+)\D+(\d+)\s*$");
return match.Success && TryParseKey(match.Groups[1].Value, out tier) && TryParseKey(match.Groups[2].Value, out color);
}
/// <summary>
/// Only materials and baseTextures decide the count; shaders and paintableMesh follow it.
/// </summary>
public static int MaterialCount(JObject config) =>
System.Math.Max((config[Materials] as JArray)?.Count ?? 0,
(config[BaseTextures] as JArray)?.Count ?? 0);
/// <summary>Preset for a new material.</summary>
public static string DefaultShader => KnownShaders[0];
/// <summary>Sets the shader name of one material; other materials keep their shaders.</summary>
public static void SetShaderName(JObject config, int material, string name)
{
if (config[Shaders] is not JArray shaders)
{
shaders = new JArray();
config[Shaders] = shaders;
}
// Earlier gaps are filled with the default shader so that no index is left null.
while (shaders.Count <= material)
shaders.Add(new JValue(DefaultShader));
shaders[material] = new JValue(name);
}
public static string ShaderName(JObject config, int material) =>
(config[Shaders] as JArray) is { } shaders && material < shaders.Count &&
shaders[material].Type == JTokenType.String ? (string)shaders[material] : "";
/// <summary>Set written under baseTextures: what the character shows right away.</summary>
public static JObject DefaultSet(JObject config, int material) =>
(config[BaseTextures] as JArray) is { } sets && material >= 0 && material < sets.Count
? sets[material] as JObject : null;
public static List<Variant> Variants(JObject config, int material)
{
var result = new List<Variant>();
if (!(config[Materials] is JArray materials) || material < 0 || material >= materials.Count ||
materials[material] is not JObject tiers)
return result;
foreach (JProperty tier in tiers.Properties())
{
if (tier.Value is not JObject colors)
continue;
foreach (JProperty color in colors.Properties())
if (color.Value is JObject set)
result.Add(new Variant { Material = material, TierKey = tier.Name, ColorKey = color.Name, Set = set });
}
// Numeric order comes first, then raw key text, so "01" and "1" (both tier 1) keep a stable order
// with "01" first. Keys that do not parse sort last.
return result
.OrderBy(variant => variant.Tier).ThenBy(variant => variant.Color)
.ThenBy(variant => variant.TierKey, System.StringComparer.Ordinal)
.ThenBy(variant => variant.ColorKey, System.StringComparer.Ordinal)
.ToList();
}
public static JObject FindSet(JObject config, int material, string tierKey, string colorKey)
{
if (config[Materials] is not JArray materials || material < 0 || material >= materials.Count)
return null;
// Lookup uses the exact key text: "1" does not find "01".
return (materials[material] as JObject)?[tierKey] is JObject tier ? tier[colorKey] as JObject : null;
}
public static JObject NewSet(JObject source)
{
var set = new JObject();
foreach (string field in TextureFields)
set[field] = source?[field]?.DeepClone() ?? JValue.CreateNull();
return set;
}
/// <summary>Adds a set under the given tier and color; false when the material
/// does not exist or that tier and color are already taken.</summary>
public static bool AddVariant(JObject config, int material, int tier, int color, JObject set)
{
if (material < 0 || material >= MaterialCount(config))
return false;
// MaterialCount also counts baseTextures, so materials may be shorter and is padded before
// indexing.
Pad(config, Materials, material + 1, () => new JObject());
if (((JArray)config[Materials])[material] is not JObject tiers)
return false;
// The duplicate test compares numbers, not key text, so an existing key "1" blocks adding tier 1
// as "01".
if (Variants(config, material).Any(variant => variant.Tier == tier && variant.Color == color))
return false;
// New keys are always written canonically: tier 3, color 7 become "03" and "007".
if (tiers[TierKey(tier)] is not JObject colors)
{
colors = new JObject();
tiers[TierKey(tier)] = colors;
}
colors[ColorKey(color)] = set;
SortKeys(tiers);
return true;
}
/// <summary>Removes a set; a tier left without colors goes too.</summary>
public static void RemoveVariant(JObject config, int material, string tierKey, string colorKey)
{
if (config[Materials] is not JArray materials || material < 0 || material >= materials.Count ||
materials[material] is not JObject tiers)
return;
if (tiers[tierKey] is not JObject colors)
return;
colors.Remove(colorKey);
// A tier left without colors is removed with its last set.
if (colors.Count == 0)
tiers.Remove(tierKey);
}
/// <summary>Moves a set to another tier and color; false when another set is already there.</summary>
public static bool MoveVariant(JObject config, int material, Variant variant, int tier, int color)
{
// Another set is told apart by reference, so moving a set onto its own tier and color succeeds.
// Removing first and adding canonical keys means a move to the same numbers rewrites "1"/"7" as
// "01"/"007".
if (Variants(config, material).Any(other => other.Set != variant.Set && other.Tier == tier && other.Color == color))
return false;
RemoveVariant(config, material, variant.TierKey, variant.ColorKey);
// The removed set still hangs on its detached property, and Json.NET would store a copy of a
// parented token: the set is freed first, so the caller's reference stays the one in the config.
((JProperty)variant.Set.Parent!).Value = JValue.CreateNull();
AddVariant(config, material, tier, color, variant.Set);
return true;
}
static void SortKeys(JObject tiers)
{
foreach (JProperty tier in tiers.Properties().ToList())
if (tier.Value is JObject colors)
Reorder(colors);
Reorder(tiers);
}
static void Reorder(JObject obj)
{
var ordered = obj.Properties()
.OrderBy(property => TryParseKey(property.Name, out int number) ? number : int.MaxValue)
.ThenBy(property => property.Name, System.StringComparer.Ordinal)
.ToList();
// Rewriting is skipped when the order is already right, so an unchanged object keeps its property
// objects. Otherwise every property is detached and added back in the new order, because a JObject
// keeps insertion order; the properties themselves go back, so their values are not copied.
if (ordered.Select(property => property.Name).SequenceEqual(obj.Properties().Select(property => property.Name)))
return;
foreach (JProperty property in obj.Properties().ToList())
property.Remove();
foreach (JProperty property in ordered)
obj.Add(property);
}
/// <summary>Number of shader properties a set overrides, over all property groups.</summary>
public static int PropertyCount(JObject set)
{
if (set[Properties] is not JObject properties)
return 0;
return PropertyGroups.Sum(group => (properties[group] as JObject)?.Count ?? 0);
}
/// <summary>Every string value in the token that names an image file.</summary>
public static void CollectTexturePaths(JToken token, ISet<string> result)
{
if (token is JValue value)
{
// Property names are never collected, only string values, including those inside shader
// properties.
if (value.Type == JTokenType.String && IsImagePath((string)value.Value))
result.Add((string)value.Value);
}
else if (token is JContainer container)
{
foreach (JToken child in container.Children())
CollectTexturePaths(child, result);
}
}
/// <summary>
/// The match is by ending only and ignores case.
/// </summary>
public static bool IsImagePath(string text) =>
ImageExtensions.Any(extension => text.EndsWith(extension, System.StringComparison.OrdinalIgnoreCase));
/// <summary>Text on the right for a fixed config field; some fields are named for the
/// benefit of whoever writes them, and the name alone does not say what engine
/// behaviour the field changes.</summary>
public static string Describe(string fieldName)
{
switch (fieldName)
{
case "spawnFromAddressables":
return Loc.T("Брать префаб из Addressables (адрес в prefabAddressable), а не собирать из исходного fbx.");
case "prefabAddressable":
return Loc.T("Адрес префаба в Addressables. Нужен, когда включено spawnFromAddressables.");
case SourceFbx:
return Loc.T("Путь к fbx префаба. Модель игры — путь от корня проекта Unity («Assets/ProjectAssets/…»). Своя модель мода (бинарный FBX 7.x, OBJ, glTF или GLB, лучше со скином на скелете игры) — путь от папки Mods («папка_мода/…», файл лежит где угодно внутри папки мода), можно и в чужой мод; пути вида «Assets/StreamingAssets/Mods/…» игра не найдёт.");
case "gender":
return Loc.T("Пол персонажа, для которого эта одежда. Должен совпадать с окончанием имени файла: «…_Hat_Male».");
case "itemCategory":
return Loc.T("Категория предмета (шапка, верх, броня…). Должна совпадать с именем файла: «…_Hat_Male».");
case CanBeUsedOnlyWith:
return Loc.T("Конфиги, вместе с предметами которых можно использовать эту одежду (нашивки, волосы под шапку, обвесы брони). Без родителей такие предметы в игру не попадают.");
case Shaders:
return Loc.T("Шейдер каждого материала префаба, по элементу на материал (в том же порядке, что и materials).");
case PaintableMesh:
return Loc.T("Части тела, на которых можно рисовать по каждому материалу (татуировки). Список по материалам.");
case Materials:
return Loc.T("По материалу: тир -> цвет -> текстуры. Правится в панели под таблицей.");
case BaseTextures:
return Loc.T("Текстуры по умолчанию для каждого материала. Правятся в панели под таблицей.");
default:
return null;
}
}
public static void Check(Workspace workspace, string configName, JObject config, System.Action<IssueSeverity, string> report)
{
string shortName = ShortName(configName);
string category = (string)config["itemCategory"] ?? "";
string gender = (string)config["gender"] ?? "";
string expectedEnding = "_" + category + "_" + gender;
// The engine finds the config only when the name ends with these three tokens.
if (!shortName.EndsWith(expectedEnding, System.StringComparison.Ordinal) ||
shortName.Length == expectedEnding.Length)
report(IssueSeverity.Error, Loc.F($"имя конфига «{shortName}» должно оканчиваться на «{expectedEnding}» (itemCategory и gender): иначе игра пропустит конфиг"));
int expected = MaterialCount(config);
// -1 marks an absent array, which is not reported as a mismatch.
int baseCount = (config[BaseTextures] as JArray)?.Count ?? -1;
if (baseCount >= 0 && baseCount != expected)
report(IssueSeverity.Warning, Loc.F($"baseTextures: {baseCount} элементов, а материалов {expected}"));
int shaderCount = (config[Shaders] as JArray)?.Count ?? -1;
if (shaderCount >= 0 && shaderCount != expected)
report(IssueSeverity.Warning, Loc.F($"shaders: {shaderCount} элементов, а материалов {expected}"));
if (config[PaintableMesh] is JArray paintableMesh)
{
if (paintableMesh.Count != expected)
report(IssueSeverity.Warning, Loc.F($"paintableMesh: {paintableMesh.Count} элементов, а материалов {expected}"));
for (int material = 0; material < paintableMesh.Count; material++)
{
if (paintableMesh[material] is not JArray parts)
{
report(IssueSeverity.Error, Loc.F($"paintableMesh[{material}] должен быть списком частей тела"));
continue;
}
foreach (var part in parts)
{
string text = part.Type == JTokenType.String ? (string)part : part.ToString();
if (System.Array.IndexOf(BodyParts, text) < 0)
report(IssueSeverity.Error, Loc.F($"paintableMesh[{material}]: «{text}» — не часть тела (допустимы {string.Join(", ", BodyParts.Skip(1))}), игра не прочитает конфиг"));
}
}
}
if (config[Shaders] as JArray is { } shaders)
for (int index = 0; index < shaders.Count; index++)
if (shaders[index].Type == JTokenType.String &&
(string)shaders[index] is { Length: > 0 } shader &&
System.Array.IndexOf(KnownShaders, shader) < 0)
report(IssueSeverity.Warning, Loc.F($"shaders[{index}]: шейдера «{shader}» нет в списке игры ({string.Join(", ", KnownShaders)}), игра подставит {DefaultShader}"));
// Pairs are gathered across all materials; only whether any exist is used.
var pairs = new HashSet<(int Tier, int Color)>();
for (int material = 0; material < expected; material++)
{
foreach (Variant variant in Variants(config, material))
{
string id = Loc.F($"материал {material}, тир {variant.TierKey}, цвет {variant.ColorKey}");
if (!TryParseKey(variant.TierKey, out int tier) ||
!TryParseKey(variant.ColorKey, out int color))
report(IssueSeverity.Error, Loc.F($"{id}: тир и цвет должны быть числами"));
else
{
// Keys must match the D2/D3 form exactly. "1" and "7" parse but are reported, because "01" and
// "007" are expected.
if (variant.TierKey != TierKey(tier) || variant.ColorKey != ColorKey(color))
report(IssueSeverity.Error, Loc.F($"{id}: ключи должны быть записаны как «{TierKey(tier)}» и «{ColorKey(color)}», иначе игра не найдёт текстуры"));
pairs.Add((tier, color));
}
}
}
// The name without its ending may itself carry tier and color, e.g. "Coat_02_005". Such a name
// passes the regex and raises no warning even with no variants.
string name = shortName.EndsWith(expectedEnding, System.StringComparison.Ordinal)
? shortName.Substring(0, shortName.Length - expectedEnding.Length)
: shortName;
if (pairs.Count == 0 && !TierColorName.IsMatch(name))
report(IssueSeverity.Warning, Loc.T("в materials нет ни одного варианта «тир / цвет»: предмет в игре не появится"));
if (System.Array.IndexOf(CategoriesWithParents, category) >= 0 &&
(config[CanBeUsedOnlyWith] as JArray is not { Count: > 0 }))
report(IssueSeverity.Warning, Loc.F($"{category}: без canBeUsedOnlyWith такие предметы в игру не попадают"));
var missing = new SortedSet<string>(System.StringComparer.Ordinal);
var unsupported = new SortedSet<string>(System.StringComparer.Ordinal);
var images = new HashSet<string>();
CollectTexturePaths(config, images);
// Paths are visited in ordinal order so the report is stable. Game assets are not checked for
// format.
foreach (string path in images.OrderBy(path => path, System.StringComparer.Ordinal))
{
switch (ClassifyAsset(workspace, path, false))
{
case AssetSource.Mod:
if (!ModTextureExtensions.Any(extension => path.EndsWith(extension, System.StringComparison.OrdinalIgnoreCase)))
unsupported.Add(path);
break;
case AssetSource.ThroughProject:
report(IssueSeverity.Error, ThroughProjectMessage(workspace, path));
break;
case AssetSource.Missing:
missing.Add(path);
break;
}
}
if (missing.Count > 0)
{
// At most three paths are shown; the total is reported separately.
string shown = string.Join(", ", missing.Take(3)) + (missing.Count > 3 ? "…" : "");
report(IssueSeverity.Warning, Loc.F($"текстур, которых нет ни в игре, ни в папках модов: {missing.Count} ({shown}). Файл мода кладут в папку мода и указывают путь от папки Mods («папка мода/…»), ассет игры — путь от корня проекта Unity"));
}
if (unsupported.Count > 0)
{
string shown = string.Join(", ", unsupported.Take(3)) + (unsupported.Count > 3 ? "…" : "");
report(IssueSeverity.Warning, Loc.F($"текстуры мода не в формате png или jpg: {unsupported.Count} ({shown}). Игра читает из мода только эти форматы"));
}
CheckModel(workspace, config, report);
}
/// <summary>Where a texture or model path is resolved: a bundled asset file,
/// a mod folder, a path spelled out from the project root or from a mod's
/// root, or nowhere. Bundled paths are resolved without an open project
/// and with one, so they classify the same way here as in the preview.</summary>
public static AssetSource ClassifyAsset(Workspace workspace, string path, bool model)
{
// A file that exists in the current mod wins over every other reading of the path.
if (workspace.Mod?.AssetFile(path) is { } modFile && File.Exists(modFile))
return AssetSource.Mod;
// Any path that is neither an existing mod file nor accepted by IsGameAssetPath is ThroughProject.
// An accepted path must start with "Assets/". It counts as Game when it is in the game's known
// list, when there is no project to look in, or when the project holds the file.
if (AssetResolver.IsGameAssetPath(path))
return path.Replace('\\', '/').Trim().StartsWith("Assets/", System.StringComparison.OrdinalIgnoreCase)
? (model ? workspace.Game.ClothesModelPaths : workspace.Game.ClothesTexturePaths).Contains(path) ||
!workspace.HasGameProject || workspace.GameAssetFile(path) != null
? AssetSource.Game
: AssetSource.Missing
: AssetSource.Missing;
return AssetSource.ThroughProject;
}
/// <summary>Problem preventing the asset from loading, or null when the
/// game will find the file.</summary>
public static string AssetProblem(Workspace workspace, string path, bool model) =>
ClassifyAsset(workspace, path, model) switch
{
AssetSource.ThroughProject => ThroughProjectMessage(workspace, path),
AssetSource.Missing => MissingMessage(workspace, path),
_ => null,
};
static string MissingMessage(Workspace workspace, string path)
{
// Mod files were referenced from the whole Mods folder before mods
// could be resolved from their own folder.
string legacy = LegacyModPath(workspace, path);
return legacy == null
? Loc.F($"«{path}»: такого файла нет ни в папках модов (путь «папка мода/…» от папки Mods), ни среди ассетов игры")
: Loc.F($"«{path}»: файлы модов теперь указываются от папки Mods, начиная с папки мода: «{legacy}»");
}
/// <summary>The same path under the current mod's folder,
/// relative to the Mods folder, or null.</summary>
public static string LegacyModPath(Workspace workspace, string path)
{
if (workspace.Mod == null)
return null;
string relative = path.Replace('\\', '/').Trim();
if (!relative.StartsWith("Assets/", System.StringComparison.OrdinalIgnoreCase))
return null;
// Example: mod folder "MyMod" and path "Assets/Tex/a.png" give "MyMod/Assets/Tex/a.png", returned
// only if that file exists.
string modPath = workspace.Mod.FolderName + "/" + relative;
string file = workspace.Mod.AssetFile(modPath);
return file != null && File.Exists(file) ? modPath : null;
}
/// <summary>The same file under the current mod's folder, relative to the
/// Mods folder, or null when there is no such file.</summary>
public static string ModRelativePath(Workspace workspace, string path)
{
if (workspace.Mod == null)
return null;
// The Mods folder is located relative to the game root. A result starting with ".." means Mods
// lies outside it, so no project path can point into it. Example: root C:\G and Mods C:\G\Mods
// give "Assets/StreamingAssets/Mods/". "Assets/StreamingAssets/Mods/MyMod/t.png" then becomes
// "MyMod/t.png".
string prefix = Path.GetRelativePath(workspace.Game.Root, workspace.Mod.ModsRoot).Replace('\\', '/');
if (prefix.StartsWith("..", System.StringComparison.Ordinal))
return null;
string modAsset = "Assets/StreamingAssets/" + prefix.TrimEnd('/') + "/";
string relative = path.Replace('\\', '/').Trim();
if (!relative.StartsWith(modAsset, System.StringComparison.OrdinalIgnoreCase))
return null;
string inMod = relative.Substring(modAsset.Length);
return workspace.Mod.AssetFile(inMod) != null ? inMod : null;
}
static string ThroughProjectMessage(Workspace workspace, string path)
{
string modsPath = ModRelativePath(workspace, path);
return modsPath == null
? Loc.F($"путь «{path}» ведёт в StreamingAssets проекта Unity: там лежат моды, а не ассеты игры. Файлы модов указываются от папки Mods («папка мода/…»)")
: Loc.F($"путь «{path}» отсчитан от проекта Unity, а файлы модов указываются от папки Mods: «{modsPath}»");
}
static void CheckModel(Workspace workspace, JObject config, System.Action<IssueSeverity, string> report)
{
string path = (string)config[SourceFbx];
// With spawnFromAddressables the game takes the prefab from Addressables
// and does not read sourceFbx.
if (string.IsNullOrEmpty(path) || config["spawnFromAddressables"] is { Type: JTokenType.Boolean } && (bool)config["spawnFromAddressables"])
return;
switch (ClassifyAsset(workspace, path, true))
{
case AssetSource.Game:
return;
case AssetSource.Mod:
CheckModModel(config, path, workspace.Mod.AssetFile(path), report);
return;
case AssetSource.ThroughProject:
report(IssueSeverity.Error, ThroughProjectMessage(workspace, path));
return;
}
report(IssueSeverity.Warning, Loc.F($"модели «{path}» нет ни в игре, ни в папках модов: положите файл в мод и укажите путь от папки Mods («папка мода/…»)"));
}
static void CheckModModel(JObject config, string path, string file, System.Action<IssueSeverity, string> report)
{
string extension = Path.GetExtension(file).ToLowerInvariant();
switch (extension)
{
case ".fbx":
if (!IsBinaryFbx7(file))
report(IssueSeverity.Error, Loc.F($"модель мода «{path}» — не бинарный FBX версии 7.x: игра не прочитает её (ASCII FBX и старые версии не поддерживаются)"));
return;
case ".obj":
report(IssueSeverity.Warning, Loc.F($"модель «{path}» в формате OBJ без скина: игра привяжет её жёстко к {RigidBone(config)}, она не будет гнуться с персонажем. Перенесите модель на скелет игры: WarhoundsModEditor.exe --prepare-fbx"));
return;
case ".glb":
case ".gltf":
CheckGltf(config, path, file, report);
return;
}
report(IssueSeverity.Error, Loc.F($"модель мода «{path}»: формат «{extension}» игра не читает. Поддерживаются {string.Join(", ", ModelExtensions)}"));
}
/// <summary>BoneMapper.AssignFbx rigid-binds an unskinned mesh to the bone
/// with these names, not to the root.</summary>
static string RigidBone(JObject config) =>
(config["itemCategory"]?.ToString() ?? "") switch
{
"HeadSkin" or "HeadMisc" or "Hair" or "Mask" or "HairUnderHat" or "Hat" or "HeadBottom" => "Head",
_ => "Hips",
};
static void CheckGltf(JObject config, string path, string file, System.Action<IssueSeverity, string> report)
{
var gltf = ReadGltfJson(file);
// Only the version's first character is checked: anything starting with "2" passes.
if (gltf == null || !((string)gltf["asset"]?["version"] ?? "").StartsWith("2", System.StringComparison.Ordinal))
{
report(IssueSeverity.Error, Loc.F($"модель мода «{path}» — не glTF 2.0: игра не прочитает её"));
return;
}
var nodes = gltf["nodes"] as JArray ?? new JArray();
var joints = new SortedSet<string>(System.StringComparer.Ordinal);
foreach (var skin in gltf["skins"] as JArray ?? new JArray())
foreach (var joint in skin["joints"] as JArray ?? new JArray())
{
// Joint indices outside the node list are skipped, and unnamed joints are recorded as "".
int index = (int)joint;
if (index >= 0 && index < nodes.Count)
joints.Add((string)nodes[index]["name"] ?? "");
}
if (joints.Count == 0)
{
report(IssueSeverity.Warning, Loc.F($"модель «{path}» без скина: игра привяжет её жёстко к {RigidBone(config)}, она не будет гнуться с персонажем. Перенесите модель на скелет игры: WarhoundsModEditor.exe --prepare-fbx"));
return;
}
// Any gender other than Female, compared ignoring case, uses the male rig, including a missing
// one.
string gender = config["gender"]?.ToString().Equals("Female", System.StringComparison.OrdinalIgnoreCase) == true ? "female" : "male";
var rig = RigDefinition.Load(gender);
var missing = joints.Where(name => !rig.Has(name)).ToList();
if (missing.Count > 0)
{
string shown = string.Join(", ", missing.Take(4)) + (missing.Count > 4 ? "…" : "");
report(IssueSeverity.Warning, Loc.F($"кости модели «{path}», которых нет в скелете игры, не привяжутся к персонажу: {missing.Count} из {joints.Count} ({shown}). Перенесите модель на скелет игры: WarhoundsModEditor.exe --prepare-fbx"));
}
}
static JObject ReadGltfJson(string file)
{
try
{
byte[] data = File.ReadAllBytes(file);
string json;
// A binary GLB has a 12-byte header, then a chunk length at offset 12 and a chunk type at 16, with
// the JSON chunk data from 20. A file without this header is read whole as glTF text.
if (data.Length >= 20 && System.BitConverter.ToUInt32(data, 0) == 0x46546C67)
{
int jsonLength = (int)System.BitConverter.ToUInt32(data, 12);
// The first chunk must be the JSON chunk and must fit inside the file.
if (System.BitConverter.ToUInt32(data, 16) != 0x4E4F534A || 20 + jsonLength > data.Length)
return null;
json = Encoding.UTF8.GetString(data, 20, jsonLength);
}
else
json = Encoding.UTF8.GetString(data);
return JsonIo.Parse(json) as JObject;
}
catch (System.Exception)
{
return null;
}
}
static bool IsBinaryFbx7(string file)
{
try
{
using var stream = File.OpenRead(file);
var head = new byte[27];
if (stream.Read(head, 0, head.Length) != head.Length)
return false;
// The header is compared byte by byte against the magic. The version is an int32 at offset 23, so
// 7000–7999 passes (e.g. 7400) and anything else is treated as not 7.x.
const string magic = "Kaydara FBX Binary  \0";
for (int i = 0; i < magic.Length; i++)
if (head[i] != magic[i])
return false;
int version = System.BitConverter.ToInt32(head, 23);
return version >= 7000 && version < 8000;
}
catch (IOException)
{
return false;
}
}
}
}
