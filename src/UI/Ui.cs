/*
 * Builds the editor's modal WinForms dialogs, each on a shell from Ui.Dialog with a Cancel/OK bar
 * from Ui.Buttons. InputDialog and ConfigNameDialog return the typed string, or null when
 * cancelled. The JSON-editing dialogs use three kinds of result: DialogResults.Cancelled for
 * "leave the field as is", null for "remove the field", or a new token. In read-only mode they
 * show only a Close button and always return Cancelled. ObjectListDialog keeps a working copy of
 * an array, edits the selected object in a property grid through JObjectView, and hands the whole
 * array to JsonDialog for raw text edits.
 */
using Newtonsoft.Json.Linq;
using WarhoundsModEditor.Core;

namespace WarhoundsModEditor.UI;

internal static class Ui
{
    /// <summary>
    /// Moves the splitter through reflection, because the method is on a child control that
    /// PropertyGrid does not expose. If no child named "PropertyGridView" is found, or it has no
    /// "MoveSplitterTo", the null-conditional calls do nothing. Exceptions from the invoke are
    /// swallowed.
    /// </summary>
    public static void SetLabelColumnWidth(PropertyGrid grid, int width)
    {
        // PropertyGrid — обёртка; ширина колонки меняется внутренним
        // PropertyGridView, без recreate grid'а и потери scroll.
        try
        {
            var view = grid.Controls.Cast<Control>().FirstOrDefault(control => control.GetType().Name == "PropertyGridView");
            var move = view?.GetType().GetMethod(
                "MoveSplitterTo",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            move?.Invoke(view, [width]);
        }
        catch (Exception)
        {
            // Необязательная полировка; в худшем случае остаётся собственная ширина.
        }
    }

    public static Form Dialog(string title, int width, int height) => new()
    {
        Text = title,
        ClientSize = new Size(width, height),
        StartPosition = FormStartPosition.CenterParent,
        MinimizeBox = false,
        MaximizeBox = false,
        ShowInTaskbar = false,
        FormBorderStyle = FormBorderStyle.Sizable
    };

    /// <summary>
    /// The panel flows right to left, so Cancel, added first, sits at the far right and OK sits to
    /// its left. Esc maps to Cancel, and Enter maps to OK when OK is present. The panel is returned
    /// so callers can find OK among its controls.
    /// </summary>
    public static FlowLayoutPanel Buttons(Form form, bool withOk = true)
    {
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 44,
            Padding = new Padding(8)
        };
        // Without OK the single button reads "Close" but still returns DialogResult.Cancel.
        var cancel = new Button { Text = Loc.T(withOk ? "Отмена" : "Закрыть"), DialogResult = DialogResult.Cancel, Width = 100, Height = 28 };
        panel.Controls.Add(cancel);
        form.CancelButton = cancel;

        if (withOk)
        {
            var ok = new Button { Text = Loc.T("ОК"), DialogResult = DialogResult.OK, Width = 100, Height = 28 };
            panel.Controls.Add(ok);
            form.AcceptButton = ok;
        }

        form.Controls.Add(panel);
        return panel;
    }

    /// <summary>
    /// A single shared font instance, used by ConfigNameDialog and JsonDialog.
    /// </summary>
    public static readonly Font Mono = new("Consolas", 10.0f);
}

public static class InputDialog
{
    // Пустой результат намеренно отличается от отмены.
    public static string? Show(IWin32Window? owner, string title, string label, string value)
    {
        using var form = Ui.Dialog(title, 460, 130);
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        var text = new Label { Text = label, Left = 12, Top = 12, Width = 436 };
        var box = new TextBox { Left = 12, Top = 38, Width = 436, Text = value };
        form.Controls.Add(text);
        form.Controls.Add(box);
        Ui.Buttons(form);
        box.SelectAll();
        // On OK it returns the trimmed text, which can be an empty string. Only Cancel or Esc
        // gives null.
        return form.ShowDialog(owner) == DialogResult.OK ? box.Text.Trim() : null;
    }
}

public static class ConfigNameDialog
{
    /// <summary>
    /// validate returns null for an acceptable name, or a message to show. OK stays disabled while
    /// there is a message. Unlike InputDialog, the text is returned untrimmed.
    /// </summary>
    public static string? Show(
        IWin32Window? owner,
        string title,
        string label,
        string value,
        string suffix,
        Func<string, string?> validate)
    {
        using var form = Ui.Dialog(title, 520, 160);
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        var text = new Label { Text = label, Left = 12, Top = 12, Width = 496 };
        var suffixLabel = new Label
        {
            Text = suffix,
            AutoSize = true,
            Top = 42,
            Font = Ui.Mono,
            ForeColor = SystemColors.GrayText
        };
        // The box shrinks by the width of the gray suffix text so the suffix fits on the same row,
        // 2 pixels right of the box.
        var box = new TextBox { Left = 12, Top = 38, Width = 496 - suffixLabel.PreferredWidth - 4, Text = value };
        suffixLabel.Left = box.Right + 2;
        var error = new Label { Left = 12, Top = 68, Width = 496, Height = 32, ForeColor = Color.Firebrick };
        form.Controls.AddRange([text, box, suffixLabel, error]);
        var buttons = Ui.Buttons(form);
        // Found by its DialogResult. This works because Buttons is called with OK enabled by
        // default.
        var ok = buttons.Controls.OfType<Button>().First(button => button.DialogResult == DialogResult.OK);

        void update()
        {
            var message = validate(box.Text);
            error.Text = message ?? "";
            ok.Enabled = message == null;
        }

        box.TextChanged += (_, _) => update();
        // Run once before showing, so the initial value is checked and OK can start disabled.
        update();
        box.SelectAll();
        // Focus is set on Shown, once the window is visible, so the caret lands in the box.
        form.Shown += (_, _) => box.Focus();
        return form.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
    }
}

public static class StringListDialog
{
    /// <summary>
    /// Items that are not JSON strings appear as their compact JSON text. On save every entry comes
    /// back as a string value, so a number 5 returns as "5".
    /// </summary>
    public static JToken? Edit(string title, JArray? value, List<string> choices, bool readOnly)
    {
        using var form = Ui.Dialog(title, 520, 460);
        var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        if (value != null) foreach (var item in value) list.Items.Add(item.Type == JTokenType.String ? (string)item! : item.ToString(Newtonsoft.Json.Formatting.None));
        var input = new ComboBox
        {
            Dock = DockStyle.Fill,
            AutoCompleteMode = AutoCompleteMode.SuggestAppend,
            AutoCompleteSource = AutoCompleteSource.ListItems,
            DropDownStyle = ComboBoxStyle.DropDown
        };
        input.Items.AddRange(choices.Cast<object>().ToArray());
        var add = new Button { Text = Loc.T("Добавить"), Dock = DockStyle.Right, Width = 90 };
        var addPanel = new Panel { Dock = DockStyle.Top, Height = 30, Padding = new Padding(8, 4, 8, 2) };
        addPanel.Controls.Add(input);
        addPanel.Controls.Add(add);

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            Width = 110,
            FlowDirection = FlowDirection.TopDown,
            Padding = new Padding(4)
        };
        var up = new Button { Text = Loc.T("Выше"), Width = 96 };
        var down = new Button { Text = Loc.T("Ниже"), Width = 96 };
        var remove = new Button { Text = Loc.T("Убрать"), Width = 96 };
        var removeField = new Button { Text = Loc.T("Убрать поле"), Width = 96 };
        // The FlowLayoutPanel with TopDown flow stacks these buttons vertically in the side
        // column.
        actions.Controls.AddRange([up, down, remove, removeField]);

        // Swaps the selected entry one place up or down. An out-of-range target does nothing: with
        // 3 items and index 2 selected, a delta of +1 gives j = 3 and returns.
        void move(int delta)
        {
            var i = list.SelectedIndex;
            var j = i + delta;
            if (i < 0 || j < 0 || j >= list.Items.Count) return;
            var item = list.Items[i];
            list.Items.RemoveAt(i);
            list.Items.Insert(j, item);
            list.SelectedIndex = j;
        }

        var removed = false;
        add.Click += (_, _) =>
        {
            var item = input.Text.Trim();
            // Blank or whitespace-only input is ignored, so no empty entries are added.
            if (item.Length == 0) return;
            list.Items.Add(item);
            list.SelectedIndex = list.Items.Count - 1;
            input.Text = "";
            input.Focus();
        };
        up.Click += (_, _) => move(-1);
        down.Click += (_, _) => move(1);
        remove.Click += (_, _) =>
        {
            var i = list.SelectedIndex;
            if (i < 0) return;
            list.Items.RemoveAt(i);
            // Keeps a selection at the same position. Removing index 2 of 3 selects index 1.
            // Removing the only item gives Math.Min(0, -1) = -1, which clears the selection.
            list.SelectedIndex = Math.Min(i, list.Items.Count - 1);
        };
        removeField.Click += (_, _) =>
        {
            removed = true;
            // Setting DialogResult closes the modal form. The removed flag turns that OK into a
            // null result.
            form.DialogResult = DialogResult.OK;
        };
        input.KeyDown += (_, e) =>
        {
            // Enter adds the typed text. When the text is empty, the handler leaves the key alone.
            if (e.KeyCode != Keys.Enter || input.Text.Trim().Length == 0) return;
            add.PerformClick();
            e.SuppressKeyPress = true;
        };

        var listPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 2, 0, 0) };
        listPanel.Controls.Add(list);
        // Docked controls are laid out in reverse order of adding. The fill panel goes first, so
        // it gets the space left after the side column, the top input row and the bottom buttons.
        form.Controls.Add(listPanel);
        form.Controls.Add(actions);
        form.Controls.Add(addPanel);
        Ui.Buttons(form, !readOnly);
        add.Enabled = up.Enabled = down.Enabled = remove.Enabled = removeField.Enabled = !readOnly;
        // In read-only mode there is no OK button, so the result is always Cancelled.
        return form.ShowDialog() == DialogResult.OK && !readOnly
            ? removed ? null : new JArray(list.Items.Cast<string>().Select(item => new JValue(item)))
            : DialogResults.Cancelled;
    }
}

public static class JsonDialog
{
    public static JToken? Edit(string title, JToken? value, bool readOnly)
    {
        // The multiline box is added before the Top hint so the hint docks first and the box fills
        // the rest.
        using var form = Ui.Dialog(title + " — JSON", 720, 560);
        var box = new TextBox
        {
            Multiline = true,
            Dock = DockStyle.Fill,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Font = Ui.Mono,
            AcceptsTab = true,
            AcceptsReturn = true,
            MaxLength = 0,
            ReadOnly = readOnly,
            Text = value?.ToString(Newtonsoft.Json.Formatting.Indented) ?? ""
        };
        var hint = new Label
        {
            Dock = DockStyle.Top,
            Height = 24,
            Padding = new Padding(8, 5, 0, 0),
            Text = Loc.T("Пустой текст убирает поле.")
        };
        form.Controls.Add(box);
        form.Controls.Add(hint);
        Ui.Buttons(form, !readOnly);
        // Cleared so Enter inserts a line break in the text box instead of confirming the dialog.
        form.AcceptButton = null;

        // Starts as Cancelled. Only a parse on OK replaces it.
        JToken? result = DialogResults.Cancelled;
        form.FormClosing += (_, e) =>
        {
            if (form.DialogResult != DialogResult.OK) return;
            // Whitespace-only text becomes null, which removes the field. Otherwise the text is
            // parsed with JsonIo.Parse.
            try { result = string.IsNullOrWhiteSpace(box.Text) ? null : JsonIo.Parse(box.Text); }
            catch (Exception exception)
            {
                MessageBox.Show(form, Loc.T("Текст не является корректным JSON:\r\n") + exception.Message,
                    Loc.T("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Cancelling the close keeps the dialog open with the text intact, so invalid JSON
                // is never returned.
                e.Cancel = true;
            }
        };

        // Puts the caret at the start instead of leaving the text selected.
        box.Select(0, 0);
        return form.ShowDialog() == DialogResult.OK && !readOnly ? result : DialogResults.Cancelled;
    }
}

public static class ObjectListDialog
{
    // Объекты редактируются дочерней формой, а не загроможденными вложенными скобками.
    public static JToken? Edit(JFieldDescriptor descriptor, JArray? value)
    {
        var context = descriptor.Context;
        // All edits go to this deep copy. The caller's array stays untouched unless OK returns it.
        var items = value != null ? (JArray)value.DeepClone() : [];
        // A second untouched copy, used as the baseline passed to the grid for each element.
        var original = value != null ? (JArray)value.DeepClone() : null;
        var itemContext = new GridContext
        {
            Workspace = context.Workspace,
            ConfigName = context.ConfigName,
            ReadOnly = context.ReadOnly
        };

        using var form = Ui.Dialog(descriptor.Name, 900, 600);
        var split = new SplitContainer { Dock = DockStyle.Fill };
        // Applied on Load, when the split container has been sized to the form.
        form.Load += (_, _) => split.SplitterDistance = 300;
        var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        var grid = new PropertyGrid { Dock = DockStyle.Fill, ToolbarVisible = false, PropertySort = PropertySort.Categorized };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 66, Padding = new Padding(2) };
        var add = new Button { Text = Loc.T("Добавить"), Width = 90 };
        var duplicate = new Button { Text = Loc.T("Копия"), Width = 90 };
        var remove = new Button { Text = Loc.T("Убрать"), Width = 90 };
        var up = new Button { Text = Loc.T("Выше"), Width = 90 };
        var down = new Button { Text = Loc.T("Ниже"), Width = 90 };
        var json = new Button { Text = "JSON…", Width = 90 };
        buttons.Controls.AddRange([add, duplicate, remove, up, down, json]);
        split.Panel1.Controls.Add(list);
        split.Panel1.Controls.Add(buttons);
        split.Panel2.Controls.Add(grid);
        form.Controls.Add(split);
        Ui.Buttons(form, !context.ReadOnly);
        // Cleared so pressing Enter while editing in the grid or list does not confirm the dialog.
        form.AcceptButton = null;

        // Rebuilds every list line from items, then clamps the requested index. For example,
        // refresh(5) with 3 items selects 2. Changing the selection raises SelectedIndexChanged,
        // which rebinds the grid. With no items, the grid is cleared directly.
        void refresh(int select)
        {
            list.BeginUpdate();
            list.Items.Clear();
            for (var i = 0; i < items.Count; i++) list.Items.Add(Summary(items[i], i));
            list.EndUpdate();
            list.SelectedIndex = items.Count == 0 ? -1 : Math.Clamp(select, 0, items.Count - 1);
            if (items.Count == 0) grid.SelectedObject = null;
        }

        // Runs when the grid edits the current object, and refreshes only that line's summary
        // text.
        itemContext.Changed = () =>
        {
            var i = list.SelectedIndex;
            if (i >= 0) list.Items[i] = Summary(items[i], i);
        };
        list.SelectedIndexChanged += (_, _) =>
        {
            var i = list.SelectedIndex;
            // Elements that are not objects cannot be shown in the grid, so it is cleared for
            // them.
            if (i < 0 || items[i] is not JObject item)
            {
                grid.SelectedObject = null;
                return;
            }
            // The baseline is matched by position, not by identity. After a move, it is whichever
            // element originally sat at that index.
            var baseItem = original != null && i < original.Count ? original[i] as JObject : null;
            grid.SelectedObject = new JObjectView(itemContext, descriptor.Field.Child!,
                () => item, () => item, () => baseItem, false);
        };
        add.Click += (_, _) =>
        {
            items.Add(new JObject());
            refresh(items.Count - 1);
        };
        duplicate.Click += (_, _) =>
        {
            var i = list.SelectedIndex;
            if (i < 0) return;
            // The copy is inserted right after the source and becomes the selection.
            items.Insert(i + 1, items[i].DeepClone());
            refresh(i + 1);
        };
        remove.Click += (_, _) =>
        {
            var i = list.SelectedIndex;
            if (i < 0) return;
            items.RemoveAt(i);
            refresh(i);
        };
        void move(int delta)
        {
            var i = list.SelectedIndex;
            var j = i + delta;
            if (i < 0 || j < 0 || j >= items.Count) return;
            var item = items[i];
            items.RemoveAt(i);
            items.Insert(j, item);
            refresh(j);
        }
        up.Click += (_, _) => move(-1);
        down.Click += (_, _) => move(1);
        json.Click += (_, _) =>
        {
            var replacement = JsonDialog.Edit(descriptor.Name, items, false);
            if (ReferenceEquals(replacement, DialogResults.Cancelled)) return;
            // JSON that is empty or not an array becomes an empty list. The reference is replaced,
            // so later handlers use the new array.
            items = replacement as JArray ?? [];
            refresh(0);
        };
        bool readOnly = context.ReadOnly;
        add.Enabled = duplicate.Enabled = remove.Enabled = up.Enabled = down.Enabled = json.Enabled = !readOnly;
        refresh(0);
        // Returns the working copy itself, or Cancelled when the dialog is dismissed or read-only.
        // This dialog never returns null.
        return form.ShowDialog() == DialogResult.OK && !readOnly ? items : DialogResults.Cancelled;
    }

    /// <summary>
    /// Labels a list line with its 1-based number. An object shows the value of its first string or
    /// integer property, so {"id":"a","n":3} at index 0 gives "1. a". An object with no such
    /// property shows "{…}", and a non-object element is written out with JsonText.
    /// </summary>
    internal static string Summary(JToken item, int index)
    {
        if (item is not JObject value) return $"{index + 1}. {new JsonText(item)}";
        var first = value.Properties().FirstOrDefault(p => p.Value.Type is JTokenType.String or JTokenType.Integer);
        return first == null ? $"{index + 1}. {{…}}" : $"{index + 1}. {first.Value}";
    }
}
