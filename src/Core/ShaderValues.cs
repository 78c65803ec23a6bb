using System.Globalization;
using Newtonsoft.Json.Linq;

namespace WarhoundsModEditor.Core;

/// <summary>Значения свойств шейдера в «properties» набора: props[группа][имя], группа — <see cref="ShaderProperty.Group"/>.</summary>
public static class ShaderValues
{
    /// <summary>Записанное значение как есть или null; записанный JSON null — тоже значение.</summary>
    public static JToken? Get(JObject? props, ShaderProperty property) => (props?[property.Group] as JObject)?[property.Name];

    public static bool Has(JObject? props, ShaderProperty property) => Get(props, property) != null;

    /// <summary>Записанное число, иначе значение шейдера по умолчанию.</summary>
    public static float Number(JObject? props, ShaderProperty property) =>
        Get(props, property) is { Type: JTokenType.Float or JTokenType.Integer } token ? (float)token : property.DefaultNumber;

    /// <summary>Число для JSON коротко: 0.1, а не 0.10000000149 от float.</summary>
    public static JToken Number(float value) =>
        new JValue(double.Parse(value.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture));

    /// <summary>
    /// A new array of four: stored numeric parts, the rest from the default vector.
    /// </summary>
    public static float[] Vector(JObject? props, ShaderProperty property)
    {
        var vector = (float[])property.DefaultVector.Clone();
        if (Get(props, property) is JArray array)
            for (int i = 0; i < 4 && i < array.Count; i++)
                if (array[i].Type is JTokenType.Float or JTokenType.Integer) vector[i] = (float)array[i];
        return vector;
    }

    public static JArray Vector(float[] value) => new(value.Take(4).Select(part => Number(part)));

    /// <summary>Записанная строка (путь текстуры), иначе null.</summary>
    public static string? Text(JObject? props, ShaderProperty property) =>
        Get(props, property) is { Type: JTokenType.String } token ? (string?)token : null;

    /// <summary>Пишет значение, создавая группу при необходимости.</summary>
    public static void Set(JObject props, ShaderProperty property, JToken value)
    {
        if (props[property.Group] is not JObject group) props[property.Group] = group = new JObject();
        group[property.Name] = value;
    }

    /// <summary>False, если снимать было нечего; опустевшая группа убирается.</summary>
    public static bool Remove(JObject props, string group, string name)
    {
        if (props[group] is not JObject values || !values.Remove(name)) return false;
        if (values.Count == 0) props.Remove(group);
        return true;
    }
}
