using System.ComponentModel;
using Newtonsoft.Json.Linq;
using WarhoundsModEditor.Core;

namespace WarhoundsModEditor.UI;

/// <summary>
/// State shared by the views of one property grid.
/// </summary>
public sealed class GridContext
{
    /// <summary>
    /// This must be set before any view builds its properties, because extra fields are created
    /// with it.
    /// </summary>
    public Workspace Workspace = null!;
    public bool ReadOnly;
    public Action? Changed;
    public string ConfigName = "";
}

/// <summary>
/// A JSON value shown and edited as text in the property grid.
/// </summary>
[TypeConverter(typeof(JsonTextConverter))]
public sealed class JsonText
{
    /// <summary>
    /// JSON value being shown.
    /// </summary>
    public JToken? Token { get; }

    /// <summary>
    /// Wraps a JSON value for display.
    /// </summary>
    /// <param name="token">JSON value being shown.</param>
    public JsonText(JToken? token)
    {
        Token = token;
    }

    /// <summary>
    /// JSON literal of the value, truncated if too long for a one-line display.
    /// </summary>
    /// <returns>The JSON literal of the value.</returns>
    public override string ToString()
    {
        if (Token == null)
        {
            return "";
        }
        var text = Token.ToString(Newtonsoft.Json.Formatting.None);
        // A 250-character literal shows as its first 200 characters followed by "…", and the
        // converter refuses to save that text back.
        return text.Length > 200 ? text[..200] + "…" : text;
    }
}

/// <summary>
/// Parses text typed in the grid into a <see cref="JsonText"/>.
/// </summary>
public sealed class JsonTextConverter : TypeConverter
{
    /// <inheritdoc />
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type? sourceType)
    {
        return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
    }

    /// <inheritdoc />
    public override object? ConvertFrom(ITypeDescriptorContext? context, System.Globalization.CultureInfo? culture,
        object? value)
    {
        if (value is not string text)
        {
            return base.ConvertFrom(context, culture, value);
        }
        if (string.IsNullOrWhiteSpace(text))
        {
            // Blank input gives a JsonText with no value.
            return new JsonText(null);
        }
        if (text.EndsWith("…"))
        {
            // Text ending in the ellipsis is the truncated display, and parsing it would store a
            // cut value.
            throw new FormatException(Loc.T("Значение слишком длинное: откройте окно правки кнопкой справа"));
        }
        return new JsonText(JsonIo.Parse(text));
    }
}

/// <summary>
/// A JSON object shown in the property grid, with one property per schema field or present field.
/// </summary>
[TypeConverter(typeof(JObjectViewConverter))]
public sealed class JObjectView : ICustomTypeDescriptor
{
    private readonly Func<JObject?> getCurrent;
    private readonly Func<JObject> ensureCurrent;
    private readonly Func<JObject?> getBase;
    /// <summary>
    /// This is built on the first request and then reused, so fields added to the object later do
    /// not appear in this view.
    /// </summary>
    private PropertyDescriptorCollection? properties;

    /// <summary>
    /// Creates a view over an object reached through the given accessors.
    /// </summary>
    public JObjectView(GridContext context, SchemaNode schema, Func<JObject?> getCurrent, Func<JObject> ensureCurrent,
        Func<JObject?> getBase, bool topLevel)
    {
        Context = context;
        Schema = schema;
        this.getCurrent = getCurrent;
        this.ensureCurrent = ensureCurrent;
        this.getBase = getBase;
        TopLevel = topLevel;
        // This defaults to the grid's config name; ChildView replaces it, possibly with null.
        HintConfig = context.ConfigName;
    }

    /// <summary>
    /// Shared state.
    /// </summary>
    public GridContext Context { get; }

    /// <summary>
    /// Schema of the JSON object being displayed.
    /// </summary>
    public SchemaNode Schema { get; }

    /// <summary>
    /// Config name used to look up field hints.
    /// </summary>
    public string? HintConfig { get; init; }

    /// <summary>
    /// Whether the JSON object being displayed is the root.
    /// </summary>
    public bool TopLevel { get; }

    /// <summary>
    /// Object field whose fields are shown at this level, and the config name for their hints.
    /// </summary>
    public (string Key, string Config)? Flatten { get; init; }

    /// <summary>
    /// Current object node, or null if it does not exist.
    /// </summary>
    public JObject? Current => getCurrent();

    /// <summary>
    /// Base object node, or null if it does not exist.
    /// </summary>
    public JObject? Base => getBase();

    /// <summary>
    /// Returns the current object node, creating it if needed.
    /// </summary>
    /// <returns>Node.</returns>
    public JObject Ensure()
    {
        return ensureCurrent();
    }

    /// <summary>
    /// Child node.
    /// </summary>
    /// <param name="field">Child field schema.</param>
    /// <param name="topLevel">If this is the top level.</param>
    /// <param name="hintConfig">Config name for field hints.</param>
    /// <returns>Created child node.</returns>
    public JObjectView ChildView(FieldSchema field, bool topLevel, string? hintConfig)
    {
        // field.Child must be non-null, so this applies only to fields with a child schema.
        // Reading never creates nodes; only Ensure builds the chain of parents.
        return new JObjectView(Context, field.Child!,
            () => Current?[field.Name] as JObject,
            () =>
            {
                var parent = Ensure();
                // A value here that is not an object is replaced by an empty object.
                if (parent[field.Name] is JObject child)
                {
                    return child;
                }
                child = new JObject();
                parent[field.Name] = child;
                return child;
            },
            () => Base?[field.Name] as JObject,
            topLevel)
        {
            HintConfig = hintConfig
        };
    }

    /// <summary>
    /// Short summary of the object.
    /// </summary>
    /// <returns>Field count, or a placeholder when there is no object.</returns>
    public override string ToString()
    {
        var current = Current;
        if (current != null)
        {
            // The doubled braces print literal braces around the field count.
            return Loc.F($"{{ полей: {current.Count} }}");
        }
        return Loc.T("(нет)");
    }

    /// <summary>
    /// Property descriptors for the grid, built once.
    /// </summary>
    /// <returns>The descriptors.</returns>
    public PropertyDescriptorCollection GetProperties()
    {
        if (properties != null)
        {
            return properties;
        }
        var result = new List<PropertyDescriptor>();
        var known = new HashSet<string>();
        var flattened = new HashSet<PropertyDescriptor>();
        foreach (var field in Schema.Fields.Values)
        {
            // Names are recorded before the hidden check, so hidden schema fields are not shown
            // again as extra fields.
            known.Add(field.Name);
            if (TopLevel && Hints.IsHidden(HintConfig, field.Name))
            {
                continue;
            }
            // The flattened object gets no row of its own; its fields appear at this level, hidden
            // and sorted by the rules of a top-level view, with hints from Flatten.Config.
            if (Flatten != null && field.Name == Flatten.Value.Key && field.Kind == FieldKind.Object)
            {
                var child = ChildView(field, true, Flatten.Value.Config);
                foreach (PropertyDescriptor property in child.GetProperties())
                {
                    result.Add(property);
                    flattened.Add(property);
                }
                continue;
            }
            result.Add(new JFieldDescriptor(this, field));
        }
        var current = Current;
        if (current != null)
        {
            // Fields missing from the schema get a kind inferred from their value.
            foreach (var property in current.Properties())
            {
                if (known.Contains(property.Name))
                {
                    continue;
                }
                if (TopLevel && Hints.IsHidden(HintConfig, property.Name))
                {
                    continue;
                }
                var extra = new FieldSchema(Context.Workspace, Context.ConfigName)
                {
                    Name = property.Name, Kind = KindOf(property.Value)
                };
                result.Add(new JFieldDescriptor(this, extra));
            }
        }
        if (TopLevel)
        {
            // Own fields come before flattened ones, then Order applies; the sort is stable, so
            // ties keep their schema-then-extra order. The cast needs every descriptor to be a
            // JFieldDescriptor.
            result = result.OrderBy(property => flattened.Contains(property) ? 1 : 0)
                .ThenBy(property => ((JFieldDescriptor)property).Order)
                .ToList();
        }
        else
        {
            // In nested objects, present fields come first and absent ones after, judged by the
            // object as it was when the list was built.
            result = result.OrderBy(property => current?[property.Name] == null ? 1 : 0).ToList();
        }
        properties = new PropertyDescriptorCollection(result.ToArray(), true);
        return properties;
    }

    /// <summary>
    /// 1 gives Int and 1.5 gives Float; null, arrays and objects are edited as raw JSON.
    /// </summary>
    private static FieldKind KindOf(JToken value)
    {
        return value.Type switch
        {
            JTokenType.Boolean => FieldKind.Bool,
            JTokenType.Integer => FieldKind.Int,
            JTokenType.Float => FieldKind.Float,
            JTokenType.String => FieldKind.String,
            _ => FieldKind.Json
        };
    }

    /// <inheritdoc />
    public PropertyDescriptorCollection GetProperties(Attribute[]? attributes)
    {
        // The attribute filter is ignored, and the same cached set is returned.
        return GetProperties();
    }

    /// <inheritdoc />
    public AttributeCollection GetAttributes()
    {
        return TypeDescriptor.GetAttributes(this, true);
    }

    /// <inheritdoc />
    public string? GetClassName()
    {
        return "JObjectView";
    }

    /// <inheritdoc />
    public string? GetComponentName()
    {
        return null;
    }

    /// <inheritdoc />
    public TypeConverter? GetConverter()
    {
        return new JObjectViewConverter();
    }

    /// <inheritdoc />
    public EventDescriptor? GetDefaultEvent()
    {
        return null;
    }

    /// <inheritdoc />
    public PropertyDescriptor? GetDefaultProperty()
    {
        return null;
    }

    /// <inheritdoc />
    public object? GetEditor(Type editorBaseType)
    {
        return null;
    }

    /// <inheritdoc />
    public EventDescriptorCollection GetEvents()
    {
        return EventDescriptorCollection.Empty;
    }

    /// <inheritdoc />
    public EventDescriptorCollection GetEvents(Attribute[]? attributes)
    {
        return EventDescriptorCollection.Empty;
    }

    /// <inheritdoc />
    public object? GetPropertyOwner(PropertyDescriptor? pd)
    {
        // Descriptors get this view as their component.
        return this;
    }
}

/// <summary>
/// Expands a <see cref="JObjectView"/> into its fields in the property grid.
/// </summary>
public sealed class JObjectViewConverter : ExpandableObjectConverter
{
    /// <inheritdoc />
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type? sourceType)
    {
        // Objects are edited through their fields, not as text.
        return false;
    }

    /// <inheritdoc />
    public override object? ConvertTo(ITypeDescriptorContext? context, System.Globalization.CultureInfo? culture,
        object? value, Type? destinationType)
    {
        if (destinationType == typeof(string))
        {
            // The grid cell shows the ToString summary, either the field count or the placeholder.
            return value == null ? null : value.ToString();
        }
        return base.ConvertTo(context, culture, value, destinationType);
    }
}
