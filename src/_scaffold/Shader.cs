// TEMPORARY scaffold (issue 6): signatures only; replaced by the real classes.
using Newtonsoft.Json.Linq;
namespace WarhoundsModEditor.Core
{
    public static class ShaderCatalog
    {
        public static ShaderDefinition? Get(string shaderName) => null;
        public static string? LabelOf(string propertyName) => null;
    }
    public static class ShaderValues
    {
        public static JToken? Get(JObject? props, ShaderProperty property) => null;
        public static bool Has(JObject? props, ShaderProperty property) => false;
        public static float Number(JObject? props, ShaderProperty property) => 0;
        public static JToken Number(float value) => new JValue(value);
        public static float[] Vector(JObject? props, ShaderProperty property) => new float[4];
        public static JArray Vector(float[] value) => new JArray(value);
        public static string? Text(JObject? props, ShaderProperty property) => null;
        public static void Set(JObject props, ShaderProperty property, JToken value) { }
        public static bool Remove(JObject props, string group, string name) => false;
    }
}
namespace WarhoundsModEditor.UI
{
    public sealed class TextureThumb : Control
    {
        public Preview.TextureThumbnails? Service { get; set; }
        public string TexturePath { get; set; } = "";
    }
    public static class DropFiles
    {
        public static void Enable(Control control, Func<bool> canDrop, Action<string> onDrop) { }
        public static string? First(IDataObject? data) => null;
    }
}
