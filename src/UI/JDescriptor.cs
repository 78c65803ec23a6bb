using System.ComponentModel;
using System.Drawing.Design;
using Newtonsoft.Json.Linq;
using WarhoundsModEditor.Core;

namespace WarhoundsModEditor.UI;

/// <summary>Одно поле записи JSON в таблице свойств. У строки подобранный по виду поля тип:
/// логическое получает выпадающий список, ссылка на конфиг — выбор из записей конфига,
/// списки и вложенный JSON — свой редактор, остальное — текст. Подсказка и описание — из Hints / FieldHelp.</summary>
public sealed class JFieldDescriptor : PropertyDescriptor
{
    public FieldSchema Field { get; }
    /// <summary>Если вариантов больше этого числа, список выбора не показывается.</summary>
    private const int MaxDropDownValues = 3000;
    private readonly JObjectView owner;
    private JObjectView childView;

    public JFieldDescriptor(JObjectView owner, FieldSchema field) : base(field.Name, null)
    {
        this.owner = owner;
        Field = field;
    }

    public GridContext Context => owner.Context;

    public bool IsLocalizationKey => Field.RefSource == "Localization";

    public override Type ComponentType => typeof(JObjectView);

    public override bool IsReadOnly => Context.ReadOnly;

    public override Type PropertyType => Field.Kind switch
    {
        FieldKind.Object => typeof(JObjectView),
        FieldKind.StringList or FieldKind.ObjectList or FieldKind.Json => typeof(JsonText),
        _ => typeof(string),
    };

    public override string Category => Hints.Category(owner.HintConfig, Field, owner.TopLevel);

    public int Order => Hints.Order(owner.HintConfig, Field.Name);

    /// <summary>Подсказка под таблицей: пояснение, текст ключа и строка «В игре» записи-основы.</summary>
    public override string Description
    {
        get
        {
            var lines = new List<string>();
            var hint = Core.FieldHelp.Describe(owner.HintConfig, Field.Name);
            if (hint != null) lines.Add(hint);
            var value = owner.Current?[Field.Name];
            // Only a string value can be looked up as a text key.
            if (IsLocalizationKey && value != null && value.Type == JTokenType.String)
            {
                var text = Context.Workspace.Text((string)value);
                lines.Add(text != null
                    ? Loc.F($"Текст: «{text}»")
                    : Loc.T("Текста с таким ключом пока нет — введите его в поле под таблицей."));
            }
            else if (Field.RefSource == "Sprites")
                lines.Add(Loc.T("Ключ картинки. Свою картинку положите в папку мода: Sprites/<ключ>.png"));
            else if (Field.RefSource != null)
                lines.Add(Loc.F($"Ссылка на запись конфига {Field.RefSource}."));
            var origin = owner.Base?[Field.Name];
            // The "in game" line appears only when the value differs; for an unchanged field it
            // would repeat the cell.
            if (ShouldSerializeValue(owner))
                lines.Add(origin == null
                    ? Loc.T("В игре этого поля у записи нет.")
                    : Loc.F($"В игре: {new JsonText(origin)}"));
            return string.Join("\r\n", lines);
        }
    }

    public override TypeConverter Converter => Field.Kind switch
    {
        FieldKind.Object => new JObjectViewConverter(),
        FieldKind.StringList or FieldKind.ObjectList or FieldKind.Json => new JsonTextConverter(),
        _ => new ChoiceConverter(Choices()),
    };

    public override object GetEditor(Type editorBaseType)
    {
        if (editorBaseType == typeof(UITypeEditor) && PropertyType == typeof(JsonText))
            return new JsonValueEditor();
        return base.GetEditor(editorBaseType);
    }

    /// <summary>Варианты к полю: true/false; известные значения перечисления; имена записей конфига,
    /// на который ссылается поле (кроме текстов и картинок); значения поля из конфигов.
    /// Пустой список — свободный ввод.</summary>
    public List<string> Choices()
    {
        if (Field.Kind == FieldKind.Bool) return new List<string> { "true", "false" };
        if (Field.Kind is not (FieldKind.String or FieldKind.StringList)) return new List<string>();
        // Case-insensitive, so "Fire" and "fire" collapse into one entry. The first spelling added
        // is kept, which means enum values win over config values.
        var known = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        if (Hints.EnumValues.TryGetValue(Field.Name, out var enumValues)) known.UnionWith(enumValues);
        var textOrSprite = Field.RefSource == "Localization" || Field.RefSource == "Sprites";
        // Text keys and picture keys are excluded, and an oversized name list is skipped entirely
        // rather than emptying the whole dropdown.
        if (Field.RefSource != null && !textOrSprite && Context.Workspace.References.Sources.TryGetValue(Field.RefSource, out var names)
            && names.Count <= MaxDropDownValues)
            known.UnionWith(names);
        // When the field's reference names are truncated, the config values are skipped because
        // the names already cover it. A truncated list is still offered for fields without a
        // reference.
        if (!Field.ValuesTruncated || Field.RefSource == null) known.UnionWith(Field.Values);
        // If there are too many options, an empty list is returned, so the grid falls back to free
        // input rather than a partial dropdown.
        return known.Count > MaxDropDownValues ? new List<string>() : known.ToList();
    }

    public override object GetValue(object component)
    {
        var value = owner.Current?[Field.Name];
        return Field.Kind switch
        {
            FieldKind.Object => childView ?? (childView = owner.ChildView(Field, false, owner.HintConfig)),
            FieldKind.StringList or FieldKind.ObjectList or FieldKind.Json => new JsonText(value),
            _ => ScalarText(value),
        };
    }

    private static string ScalarText(JToken token)
    {
        // A missing field and an explicit JSON null both show as an empty cell.
        if (token == null || token.Type == JTokenType.Null) return "";
        return token.Type switch
        {
            JTokenType.Boolean => (bool)token ? "true" : "false",
            JTokenType.Float => ((double)token).ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            JTokenType.String => (string)token,
            _ => token.ToString(Newtonsoft.Json.Formatting.None),
        };
    }

    /// <summary>value — строка из поля или JsonText из редактора.</summary>
    public override void SetValue(object component, object value)
    {
        JToken token;
        if (value is JsonText json) token = json.Token;
        else if (value is JObjectView) return; // вложенная запись редактируется по своим полям
        else token = ParseScalar(value as string ?? "");
        var item = owner.Ensure();
        // A null token means the user cleared the cell, so the key is removed and the record falls
        // back to the game's value.
        if (token == null) item.Remove(Field.Name);
        else item[Field.Name] = token;
        Context.Changed?.Invoke();
    }

    private JToken ParseScalar(string text)
    {
        // A cell holding only spaces counts as empty.
        text = text.Trim();
        if (text.Length == 0)
        {
            // Пустая строка только когда у основы поле и так пустое: `"Bark": ""`, введённое у записи
            // без поля, в конфиге — лишняя строка, для игры равная ее отсутствию.
            var baseValue = owner.Base?[Field.Name];
            return baseValue != null && baseValue.Type == JTokenType.String && (string)baseValue == ""
                ? new JValue("") : null;
        }
        switch (Field.Kind)
        {
            case FieldKind.Bool:
                if (bool.TryParse(text, out var b))
                    return new JValue(b);
                throw new FormatException(Loc.T("Допустимые значения: true или false"));
            case FieldKind.Int:
                if (long.TryParse(text, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var n))
                    return new JValue(n);
                // Input an integer field can't take as a long is stored as a double. For example,
                // "2.5" stays 2.5 and "1e3" becomes 1000.0.
                if (TryParseDouble(text, out var intAsDouble))
                    return new JValue(intAsDouble);
                throw new FormatException(Loc.T("Нужно число"));
            case FieldKind.Float:
                if (TryParseDouble(text, out var d))
                    return new JValue(d);
                throw new FormatException(Loc.T("Нужно число, дробная часть через точку"));
            default:
                return new JValue(text); // строки
        }
    }

    /// <summary>
    /// A comma is read as the decimal separator, so "1,5" gives 1.5 whatever the system culture.
    /// </summary>
    private static bool TryParseDouble(string text, out double value) =>
        double.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out value);

    /// <summary>Есть что откатывать: значение не совпадает с записью-основой (или поля там нет вовсе).</summary>
    public override bool CanResetValue(object component) => !Context.ReadOnly && ShouldSerializeValue(component);

    /// <summary>Возвращает поле к записи-основе; поля не было в основе — поле убирается из записи.</summary>
    public override void ResetValue(object component)
    {
        var origin = owner.Base?[Field.Name];
        // With no base value the key is dropped. If Current is null, there is nothing to drop.
        if (origin == null) owner.Current?.Remove(Field.Name);
        else owner.Ensure()[Field.Name] = origin.DeepClone();
        Context.Changed?.Invoke();
    }

    /// <summary>Полужирным в таблице выделены значения, отличающиеся от записи-основы;
    /// то же сравнение решает, попадет ли поле в файл модификации.</summary>
    public override bool ShouldSerializeValue(object component) =>
        !JToken.DeepEquals(owner.Current?[Field.Name], owner.Base?[Field.Name]);
}

/// <summary>Подмешивает к штатному преобразователю строки список подходящих значений. Список есть не
/// всегда; вводить можно и значения не из списка.</summary>
public sealed class ChoiceConverter : StringConverter
{
    private readonly List<string> choices;

    public ChoiceConverter(List<string> choices) => this.choices = choices;

    public override bool GetStandardValuesSupported(ITypeDescriptorContext context) => choices.Count > 0;

    /// <summary>
    /// Not exclusive, so values outside the list are accepted.
    /// </summary>
    public override bool GetStandardValuesExclusive(ITypeDescriptorContext context) => false;

    public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context) =>
        new StandardValuesCollection(choices);
}

/// <summary>Кнопка «…» в строке поля со списком или вложенным JSON.</summary>
public sealed class JsonValueEditor : UITypeEditor
{
    public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context) => UITypeEditorEditStyle.Modal;

    public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
    {
        if (context?.PropertyDescriptor is not JFieldDescriptor field) return value;
        var token = (value as JsonText)?.Token;
        JToken result = field.Field.Kind switch
        {
            FieldKind.StringList => StringListDialog.Edit(field.Name, token as JArray, field.Choices(), field.Context.ReadOnly),
            FieldKind.ObjectList => ObjectListDialog.Edit(field, token as JArray),
            _ => JsonDialog.Edit(field.Name, token, field.Context.ReadOnly),
        };
        // Cancel is detected by reference against the sentinel, so the original value is returned
        // and no SetValue change is made.
        return ReferenceEquals(result, DialogResults.Cancelled) ? value : new JsonText(result);
    }
}
