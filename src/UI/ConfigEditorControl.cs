/*
 * Edits one game config document in a split view: a filtered list of entries on the left, and on
 * the right a PropertyGrid over the selected entry, with an optional spawn or clothes panel, a
 * localization text panel, and a raw JSON box for configs of Raw shape. Picking an entry goes
 * through SelectEntry, which commits pending text and wraps the entry's Current (or Base when
 * Current is null) in a JObjectView bound to the shared GridContext. Grid edits return through
 * that context's Changed callback into OnValueChanged. Structural edits such as add, clone,
 * delete, revert, rename and whole-entry JSON end in AfterStructureChange, which rebuilds the list
 * and reselects. Text edits are committed on Leave, on a selection change, or through Commit.
 */
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using WarhoundsModEditor.Core;

namespace WarhoundsModEditor.UI;

/// <summary>Редактор одного конфига игры; для мода - полный рабочий инструмент.</summary>
public sealed class ConfigEditorControl : UserControl
{
    /// <summary>
    /// Initial splitter distance for ordinary configs; clothes configs use ClothesListWidth
    /// instead, leaving more room for the clothes panel.
    /// </summary>
    const int ListWidth = 340;
    /// <summary>
    /// ResizeColumns subtracts this from the list width, so the key column takes whatever remains.
    /// </summary>
    const int StateColumnWidth = 76;
    const int LabelColumnWidth = 260;
    /// <summary>
    /// Fixed grid height when the clothes panel fills the space below the grid.
    /// </summary>
    const int ClothesGridHeight = 190;
    const int ClothesListWidth = 200;

    readonly Workspace workspace;
    readonly ConfigDocument document;
    /// <summary>
    /// Shared by every JObjectView this control creates; SelectEntry resets ReadOnly per entry, and
    /// Changed routes grid edits to OnValueChanged.
    /// </summary>
    readonly GridContext context;
    readonly ListView list;
    readonly TextBox search;
    readonly ComboBox filter;
    readonly ComboBox groupFilter;
    readonly PropertyGrid grid;
    readonly Label header;
    readonly TextBox rawBox;
    readonly Panel textPanel;
    readonly Label textLabel;
    readonly TextBox textBox;
    readonly ToolStripButton addButton, cloneButton, deleteButton, revertButton, renameButton, jsonButton;
    /// <summary>
    /// Each panel exists only when its Supports check accepts this config name, so every use goes
    /// through a null-conditional call.
    /// </summary>
    readonly SpawnPanel? spawnPanel;
    readonly ClothesPanel? clothesPanel;
    /// <summary>
    /// RebuildList and RefreshSelectedItem find the row for the shown entry by reference, not by
    /// key.
    /// </summary>
    ConfigEntry? selected;
    /// <summary>
    /// Localization key whose text is in textBox; null means CommitText has nothing to save.
    /// </summary>
    string? textKey;

    static readonly Color AddedColor = Color.FromArgb(0x00, 0x80, 0x00);
    static readonly Color ModifiedColor = Color.FromArgb(0xB4, 0x6E, 0x00);
    static readonly Color RemovedColor = Color.Gray;

    /// <summary>
    /// Always item 0 of groupFilter; index 0 means no group filter.
    /// </summary>
    static string AllGroups => Loc.T("(все группы)");

    /// <summary>Правка изменила конфиг или тексты мода.</summary>
    public event Action? Changed;
    /// <summary>Запрос перейти к связанной записи другого конфига.</summary>
    public event Action<string, string>? Navigate;
    /// <summary>Запрос предпросмотра наряда.</summary>
    public event Action? PreviewRequested;
    /// <summary>Запрос правки текстов локализации наряда.</summary>
    public event Action<string>? LocalizationRequested;
    /// <summary>У наряда сменилось поле gender или itemCategory: конфиг, поле, прежнее значение.</summary>
    public event Action<string, string, string>? ClothesIdentityChanged;

    public ConfigDocument Document => document;
    internal PropertyGrid Grid => grid;
    internal ClothesPanel? Clothes => clothesPanel;

    /// <summary>
    /// Builds the controls and wires their events, then shows either the raw box or the entry list,
    /// depending on the document shape.
    /// </summary>
    public ConfigEditorControl(Workspace workspace, ConfigDocument document)
    {
        this.workspace = workspace;
        this.document = document;
        Dock = DockStyle.Fill;
        context = new GridContext
        {
            Workspace = workspace, ConfigName = document.Name,
            ReadOnly = workspace.Mod == null,
            Changed = OnValueChanged,
        };

        var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
        // The splitter is placed once, on the first resize where the split is at least twice the
        // list width (680 px for a 340 px list). Later resizes leave the user's splitter position
        // alone.
        bool placed = false;
        int listWidth = ClothesPanel.Supports(document.Name) ? ClothesListWidth : ListWidth;
        split.SizeChanged += (_, _) =>
        {
            if (placed || split.Width < listWidth * 2) return;
            placed = true;
            split.SplitterDistance = listWidth;
            ResizeColumns();
            Ui.SetLabelColumnWidth(grid, LabelColumnWidth);
        };

        var toolbar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
        addButton = new ToolStripButton(Loc.T("Добавить")) { ToolTipText = Loc.T("Новая запись") };
        cloneButton = new ToolStripButton(Loc.T("Клон"))
        {
            ToolTipText = Loc.T("Копия выбранной записи под новым идентификатором")
        };
        deleteButton = new ToolStripButton(Loc.T("Удалить"))
        {
            ToolTipText = Loc.T("Мод уберёт запись из конфига игры")
        };
        revertButton = new ToolStripButton(Loc.T("Вернуть"))
        {
            ToolTipText = Loc.T("Отменить все правки записи: вернуть как в игре")
        };
        renameButton = new ToolStripButton(Loc.T("Имя…"))
        {
            ToolTipText = Loc.T("Переименовать запись, добавленную модом")
        };
        jsonButton = new ToolStripButton("JSON…")
        {
            ToolTipText = Loc.T("Править запись целиком как текст")
        };
        toolbar.Items.AddRange(new ToolStripItem[]
            { addButton, cloneButton, deleteButton, revertButton, renameButton, jsonButton });
        // Only Revert and JSON stay visible for clothes configs.
        if (ClothesPanel.Supports(document.Name))
        {
            // у нарядов записи не добавляют, не клонируют, не удаляют и не переименовывают
            (addButton.Visible, cloneButton.Visible, deleteButton.Visible, renameButton.Visible)
                = (false, false, false, false);
        }

        search = new TextBox { Dock = DockStyle.Top, PlaceholderText = Loc.T("Поиск по идентификатору") };
        filter = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
        filter.Items.AddRange(new object[] { Loc.T("Все записи"), Loc.T("Только изменённые модом") });
        filter.SelectedIndex = 0;
        // Hidden when the document has no groups, but it still holds the all-groups item, so
        // CurrentGroup stays "".
        groupFilter = new ComboBox
        {
            Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, Visible = document.Groups.Count > 0
        };
        groupFilter.Items.Add(AllGroups);
        groupFilter.Items.AddRange(document.Groups.Cast<object>().ToArray());
        groupFilter.SelectedIndex = 0;

        list = new ListView
        {
            Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
            HideSelection = false, MultiSelect = false, HeaderStyle = ColumnHeaderStyle.None
        };
        list.Columns.Add(Loc.T("Запись"), 210);
        list.Columns.Add(Loc.T("Состояние"), StateColumnWidth);
        list.SizeChanged += (_, _) => ResizeColumns();
        // WinForms docks controls in reverse order of addition, so the toolbar added last sits at
        // the very top, followed by search, filter and groupFilter. The Fill list added first
        // takes the remaining space.
        split.Panel1.Controls.Add(list);
        split.Panel1.Controls.Add(groupFilter);
        split.Panel1.Controls.Add(filter);
        split.Panel1.Controls.Add(search);
        split.Panel1.Controls.Add(toolbar);

        header = new Label
        {
            Dock = DockStyle.Top, Height = 44, Padding = new Padding(6, 6, 6, 0),
            Font = new Font(Font, FontStyle.Bold), AutoEllipsis = true
        };
        grid = new PropertyGrid
        {
            Dock = DockStyle.Fill, ToolbarVisible = false, PropertySort = PropertySort.Categorized,
            HelpVisible = true
        };
        // MaxLength 0 lifts the TextBox length limit so a whole config fits; the box stays hidden
        // unless the document is Raw.
        rawBox = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false,
            Font = Ui.Mono, MaxLength = 0, Visible = false, ReadOnly = context.ReadOnly
        };
        textPanel = new Panel { Dock = DockStyle.Bottom, Height = 92, Padding = new Padding(6), Visible = false };
        textLabel = new Label { Dock = DockStyle.Top, Height = 20, AutoEllipsis = true };
        textBox = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical,
            ReadOnly = context.ReadOnly
        };
        textPanel.Controls.Add(textBox);
        textPanel.Controls.Add(textLabel);
        split.Panel2.Controls.Add(grid);
        split.Panel2.Controls.Add(rawBox);
        split.Panel2.Controls.Add(textPanel);
        // Panel edits refresh the grid, because the panel changes the same JObject the grid shows.
        if (SpawnPanel.Supports(document.Name))
        {
            spawnPanel = new SpawnPanel(workspace) { Visible = false };
            spawnPanel.Changed += () => { grid.Refresh(); OnValueChanged(); };
            spawnPanel.Navigate += (config, key) => Navigate?.Invoke(config, key);
            split.Panel2.Controls.Add(spawnPanel);
        }
        if (ClothesPanel.Supports(document.Name))
        {
            clothesPanel = new ClothesPanel(workspace) { Visible = false, ConfigName = document.Name };
            clothesPanel.Changed += () => { grid.Refresh(); OnValueChanged(); };
            clothesPanel.PreviewRequested += () => PreviewRequested?.Invoke();
            clothesPanel.LocalizationRequested += () => LocalizationRequested?.Invoke(document.Name);
            // сетка сверху фиксированной высоты, под ней разделитель,
            // остальное место занимает панель нарядов
            grid.Dock = DockStyle.Top;
            grid.Height = ClothesGridHeight;
            var separator = new Splitter
            {
                Dock = DockStyle.Top, Height = 6, MinSize = 80, MinExtra = 150,
                BackColor = SystemColors.ControlLight, Cursor = Cursors.HSplit
            };
            split.Panel2.Controls.Add(clothesPanel);
            split.Panel2.Controls.Add(separator);
            // Moving the clothes panel and separator to the front of the collection makes them
            // dock last. The header goes on top, then the grid at fixed height, then the
            // separator, and the clothes panel takes what is left.
            split.Panel2.Controls.SetChildIndex(clothesPanel, 0);
            split.Panel2.Controls.SetChildIndex(separator, 1);
        }
        split.Panel2.Controls.Add(header);
        Controls.Add(split);

        search.TextChanged += (_, _) => RebuildList();
        filter.SelectedIndexChanged += (_, _) => RebuildList();
        groupFilter.SelectedIndexChanged += (_, _) => RebuildList();
        // Clearing the selection passes null, which blanks the grid and panels.
        list.SelectedIndexChanged += (_, _) => SelectEntry(list.SelectedItems.Count > 0
            ? (ConfigEntry?)list.SelectedItems[0].Tag : null);
        grid.SelectedGridItemChanged += (_, e) => ShowText(e.NewSelection);
        // For clothes configs, a change to gender or itemCategory raises ClothesIdentityChanged
        // with the old value as a string ("" when it was null). The side panels are then reshown
        // so they reflect the edited entry.
        grid.PropertyValueChanged += (_, e) =>
        {
            string? name = e.ChangedItem?.PropertyDescriptor?.Name;
            if (ClothesPanel.Supports(document.Name)
                && name is "gender" or "itemCategory")
                ClothesIdentityChanged?.Invoke(document.Name, name, e.OldValue?.ToString() ?? "");
            grid.Refresh();
            spawnPanel?.ShowEntry(document, selected, context.ReadOnly);
            clothesPanel?.ShowEntry(selected, context.ReadOnly);
        };
        // Leaving the box is the commit point for localization text; typing alone changes nothing
        // in the mod.
        textBox.Leave += (_, _) => CommitText();
        rawBox.Leave += (_, _) => CommitRaw();
        addButton.Click += (_, _) => AddEntry(false);
        cloneButton.Click += (_, _) => AddEntry(true);
        deleteButton.Click += (_, _) => DeleteEntry();
        revertButton.Click += (_, _) => RevertEntry();
        renameButton.Click += (_, _) => RenameEntry();
        jsonButton.Click += (_, _) => EditEntryJson();

        // A Raw document never fills the list; ShowRaw replaces the grid with the text box.
        if (document.Shape == ConfigShape.Raw) ShowRaw();
        else RebuildList();
        UpdateButtons();
    }

    /// <summary>
    /// The first column fills the list minus the state column and a 4 px margin, with a 120 px
    /// minimum: a client width of 340 gives 340 − 76 − 4 = 260.
    /// </summary>
    void ResizeColumns()
    {
        if (list.Columns.Count == 2)
            list.Columns[0].Width = Math.Max(120, list.ClientSize.Width - StateColumnWidth - 4);
    }

    /// <summary>
    /// Returns "" both for the all-groups item (index 0) and for no selection (−1).
    /// </summary>
    string CurrentGroup => groupFilter.SelectedIndex <= 0 ? "" : (string)groupFilter.SelectedItem!;

    /// <summary>
    /// Label priority: a spawn-power rule uses its rule title from Current or Base, a keyed array
    /// uses the key derived from Current, and anything else uses Key. With all groups shown and a
    /// grouped entry, the result gets a group prefix, e.g. "Weapons / Rifle".
    /// </summary>
    string DisplayKey(ConfigEntry entry)
    {
        string key = entry.IsGeneral ? Loc.T("(общие настройки)") : entry.Key;
        if (document.Name == Hints.SpawnPower
            && (entry.Current ?? entry.Base) is { } rule)
            key = SpawnPanel.RuleTitle(rule);
        else if (document.Shape == ConfigShape.KeyedArray && entry.Current != null)
            key = document.ArrayKey(entry.Current);
        return entry.Group.Length > 0 && groupFilter.SelectedIndex == 0 ? entry.Group + " / " + key : key;
    }

    static string StateText(EntryState state) => state switch
    {
        EntryState.Added => Loc.T("новая"),
        EntryState.Modified => Loc.T("изменена"),
        EntryState.Removed => Loc.T("удалена"),
        _ => ""
    };

    static Color StateColor(EntryState state) => state switch
    {
        EntryState.Added => AddedColor,
        EntryState.Modified => ModifiedColor,
        EntryState.Removed => RemovedColor,
        _ => SystemColors.WindowText
    };

    /// <summary>
    /// Filters apply in order: state, group, then a case-insensitive substring of the display
    /// label. With all groups shown, the search therefore also matches the group prefix.
    /// </summary>
    void RebuildList()
    {
        string query = search.Text.Trim();
        bool onlyChanged = filter.SelectedIndex == 1;
        string group = CurrentGroup;
        bool allGroups = groupFilter.SelectedIndex == 0;
        list.BeginUpdate();
        list.Items.Clear();
        foreach (ConfigEntry entry in document.Entries)
        {
            EntryState state = entry.State;
            if (onlyChanged && state == EntryState.Unchanged) continue;
            if (!allGroups && entry.Group != group) continue;
            string key = DisplayKey(entry);
            if (query.Length > 0 && key.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0) continue;
            var item = new ListViewItem(new[] { key, StateText(state) })
                { Tag = entry, ForeColor = StateColor(state) };
            list.Items.Add(item);
            if (ReferenceEquals(entry, selected)) item.Selected = true;
        }
        list.EndUpdate();
        // When the previous selection was filtered out, a list narrowed to one row selects that
        // row. Otherwise the selection is cleared, e.g. a search leaving one match opens it at
        // once.
        if (list.SelectedItems.Count > 0) list.SelectedItems[0].EnsureVisible();
        else if (selected != null || list.Items.Count == 1)
            SelectEntry(list.Items.Count == 1 ? (ConfigEntry)list.Items[0].Tag! : null);
    }

    /// <summary>Открывает запись по ссылке из другого конфига: группа и ключ.</summary>
    public void Select(string group, string key)
    {
        // Unknown references are ignored. Resetting all three filters makes the target row present
        // after the rebuild; setting selected beforehand lets RebuildList mark that row.
        ConfigEntry? entry = document.Find(group, key);
        if (entry == null) return;
        search.Text = "";
        filter.SelectedIndex = 0;
        groupFilter.SelectedIndex = 0;
        selected = entry;
        RebuildList();
        SelectEntry(entry);
    }

    /// <summary>
    /// Pending text is committed first, because textKey still belongs to the previously shown
    /// field.
    /// </summary>
    void SelectEntry(ConfigEntry? entry)
    {
        CommitText();
        selected = entry;
        textPanel.Visible = false;
        textKey = null;
        if (entry == null)
        {
            spawnPanel?.ShowEntry(document, null, true);
            clothesPanel?.ShowEntry(null, true);
            grid.SelectedObject = null;
            header.Text = document.Entries.Count > 0 ? Loc.T("Выберите запись в списке слева") : Loc.T("В конфиге нет записей");
            UpdateButtons();
            return;
        }
        SchemaNode schema = workspace.Schema(document, entry.Group, entry.IsGeneral);
        // A removed entry (Current null) is shown read-only from its Base, just as when no mod is
        // open.
        context.ReadOnly = workspace.Mod == null || entry.Current == null;
        JObject shown = entry.Current ?? entry.Base!;
        // Both accessors reread entry.Current on each call and fall back to the object shown at
        // selection time.
        grid.SelectedObject = new JObjectView(context, schema,
            () => entry.Current ?? shown, () => entry.Current ?? shown, () => entry.Base, topLevel: true)
        {
            Flatten = Hints.Flatten.TryGetValue(document.Name, out var flatten) ? flatten : null
        };
        spawnPanel?.ShowEntry(document, entry, context.ReadOnly);
        clothesPanel?.ShowEntry(entry, context.ReadOnly);
        // Expanding everything first creates the grid items that CollapseNested then walks.
        grid.ExpandAllGridItems();
        CollapseNested();
        Ui.SetLabelColumnWidth(grid, LabelColumnWidth);
        UpdateHeader();
        UpdateButtons();
    }

    /// <summary>После полного раскрытия сворачивает поля внутри категорий,
    /// чтобы вложенные объекты не загромождали сетку.</summary>
    void CollapseNested()
    {
        // Climbs from whichever item is selected to the root; with categorized sorting, the root's
        // children are categories.
        GridItem? root = grid.SelectedGridItem;
        while (root?.Parent != null) root = root.Parent;
        if (root == null) return;
        foreach (GridItem category in root.GridItems)
            foreach (GridItem child in category.GridItems)
                if (child.Expandable) child.Expanded = false;
    }

    /// <summary>
    /// The second header line is the localized text of the first field among these names that holds
    /// a string with a known text. A "title" whose key has no text is skipped in favour of
    /// "itemName", and so on.
    /// </summary>
    void UpdateHeader()
    {
        if (selected == null) return;
        JObject? data = selected.Current ?? selected.Base;
        string key = DisplayKey(selected);
        string? body = null;
        foreach (string field in new[] { "title", "itemName", "name", "TitleKey", "factionTitle" })
        {
            if (data?[field]?.Type == JTokenType.String
                && workspace.Text((string)data[field]!) is { } text)
            {
                body = text;
                break;
            }
        }
        string state = StateText(selected.State);
        header.Text = key + (state.Length > 0 ? "   [" + state + "]" : "") + (body != null ? "\r\n" + body : "");
        header.ForeColor = StateColor(selected.State);
    }

    /// <summary>
    /// Add needs a mod, a non-Raw shape, and for Object shape at least one group. Clone and delete
    /// need a non-general entry that still has Current. Revert needs any state other than
    /// Unchanged. Rename is limited to mod-added entries outside keyed arrays, whose labels come
    /// from their data. JSON depends only on the entry having data.
    /// </summary>
    void UpdateButtons()
    {
        bool edit = workspace.Mod != null && document.Shape != ConfigShape.Raw;
        bool entryEdit = selected is { IsGeneral: false };
        addButton.Enabled = edit && (document.Shape != ConfigShape.Object || document.Groups.Count > 0);
        cloneButton.Enabled = edit && entryEdit && selected!.Current != null;
        deleteButton.Enabled = edit && entryEdit && selected!.Current != null;
        revertButton.Enabled = edit && selected != null && selected.State != EntryState.Unchanged;
        renameButton.Enabled = edit && entryEdit && selected!.State == EntryState.Added
            && document.Shape != ConfigShape.KeyedArray;
        jsonButton.Enabled = selected?.Current != null || selected?.Base != null;
    }

    /// <summary>
    /// Marks the document as edited and updates only the selected row, the header and the buttons,
    /// without a full list rebuild.
    /// </summary>
    void OnValueChanged()
    {
        document.Touched = true;
        RefreshSelectedItem();
        UpdateHeader();
        UpdateButtons();
        Changed?.Invoke();
    }

    /// <summary>
    /// The filters are not reapplied here, so an entry edited back to Unchanged keeps its row under
    /// the changed-only filter until the next rebuild.
    /// </summary>
    void RefreshSelectedItem()
    {
        if (selected == null) return;
        foreach (ListViewItem item in list.Items)
        {
            if (!ReferenceEquals(item.Tag, selected)) continue;
            EntryState state = selected.State;
            item.Text = DisplayKey(selected);
            item.SubItems[1].Text = StateText(state);
            item.ForeColor = StateColor(state);
            break;
        }
    }

    /// <summary>
    /// Setting selected before RebuildList lets the rebuild reselect the entry. References are
    /// invalidated because keys or whole entries may have changed.
    /// </summary>
    void AfterStructureChange(ConfigEntry? select)
    {
        document.Touched = true;
        workspace.InvalidateReferences();
        selected = select;
        RebuildList();
        SelectEntry(select);
        Changed?.Invoke();
    }

    /// <summary>
    /// An Object-shaped config needs a group: with exactly one group it is used, otherwise the user
    /// must pick one in groupFilter first. The data comes from, in order, a deep copy for clone,
    /// the config's template, a copy of the selected sibling in the same group, or an empty object.
    /// </summary>
    void AddEntry(bool clone)
    {
        string group = clone && selected != null ? selected.Group : CurrentGroup;
        if (document.Shape == ConfigShape.Object && group.Length == 0)
        {
            if (document.Groups.Count != 1)
            {
                MessageBox.Show(this, Loc.T("Выберите группу записей в списке над таблицей."), Loc.T("Новая запись"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            group = document.Groups[0];
        }
        JObject data;
        if (clone && selected?.Current != null)
            data = (JObject)selected.Current.DeepClone();
        else if (Hints.NewEntryTemplate(document.Name) is { } template)
            data = (JObject)JsonIo.Parse(template); // шаблон заодно показывает состав записи
        else if (selected?.Current != null && !selected.IsGeneral && selected.Group == group)
            data = (JObject)selected.Current.DeepClone();
        else
            data = [];

        // Keyed-array entries skip the key prompt: their label comes from the data plus a "new"
        // suffix, and they are appended directly to Entries.
        if (document.Shape == ConfigShape.KeyedArray)
        {
            var entry = new ConfigEntry { Key = document.ArrayKey(data) + Loc.T(" (новая)"), Current = data };
            document.Entries.Add(entry);
            AfterStructureChange(entry);
            return;
        }
        // Cloning "Rifle" suggests "Rifle_Clone".
        string name = clone && selected != null ? selected.Key + "_Clone" : "NewEntry";
        string? key = AskKey(group, name);
        if (key == null) return;
        // A string ident field is kept equal to the entry key.
        if (data["ident"]?.Type == JTokenType.String) data["ident"] = key;
        AfterStructureChange(document.Add(group, key, data));
    }

    /// <summary>
    /// Loops until the user enters a free key or cancels; an empty answer counts as cancel.
    /// </summary>
    string? AskKey(string group, string suggestion, ConfigEntry? renaming = null)
    {
        for (;;)
        {
            string? key = InputDialog.Show(this, Loc.T("Идентификатор записи"),
                Loc.T("Латиница, цифры, подчёркивание. По нему на запись ссылаются другие конфиги."), suggestion);
            if (string.IsNullOrEmpty(key)) return null;
            ConfigEntry? existing = document.Find(group, key);
            // A key held only by a removed entry (Current null) counts as free, so a removed game
            // entry can be re-added under its old key; so does the key of the entry being renamed.
            if (existing == null || existing.Current == null || existing == renaming) return key;
            MessageBox.Show(this, Loc.F($"Запись «{key}» уже есть."), Loc.T("Идентификатор"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // The rejected key becomes the next suggestion, so the user can amend it instead of
            // retyping.
            suggestion = key;
        }
    }

    /// <summary>
    /// Deleting a game entry keeps it in the list as Removed and keeps it selected. A mod-added
    /// entry, with no Base, disappears, so the selection is cleared.
    /// </summary>
    void DeleteEntry()
    {
        if (selected == null) return;
        string warning = selected.Base == null
            ? Loc.F($"Удалить запись «{selected.Key}», добавленную модом?")
            : Loc.F($"Мод уберёт запись «{selected.Key}» из конфига игры. Если на неё ссылаются другие записи, игра может работать неверно. Продолжить?");
        if (MessageBox.Show(this, warning, Loc.T("Удаление"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        ConfigEntry entry = selected;
        document.Delete(entry);
        AfterStructureChange(entry.Base != null ? entry : null);
    }

    /// <summary>
    /// As with delete, an entry with no game version has nothing to return to and leaves the
    /// selection.
    /// </summary>
    void RevertEntry()
    {
        if (selected == null) return;
        if (MessageBox.Show(this, Loc.F($"Отменить все правки записи «{selected.Key}»?"), Loc.T("Вернуть как в игре"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        ConfigEntry entry = selected;
        document.Revert(entry);
        AfterStructureChange(entry.Base != null ? entry : null);
    }

    /// <summary>
    /// Confirming the same key is a no-op and does not mark the document as edited.
    /// </summary>
    void RenameEntry()
    {
        if (selected == null) return;
        string? key = AskKey(selected.Group, selected.Key, selected);
        if (key == null || key == selected.Key) return;
        selected.Key = key;
        if (selected.Current?["ident"]?.Type == JTokenType.String) selected.Current["ident"] = key;
        AfterStructureChange(selected);
    }

    /// <summary>
    /// Editing is read-only without a mod or for a removed entry. Cancel is recognised by reference
    /// against the DialogResults.Cancelled object, and non-object JSON is rejected before Current
    /// is replaced.
    /// </summary>
    void EditEntryJson()
    {
        if (selected == null) return;
        bool readOnly = workspace.Mod == null || selected.Current == null;
        JToken? edited = JsonDialog.Edit(DisplayKey(selected), selected.Current ?? selected.Base!, readOnly);
        if (ReferenceEquals(edited, DialogResults.Cancelled)) return;
        if (edited is not JObject obj)
        {
            MessageBox.Show(this, Loc.T("Запись должна быть объектом JSON: { ... }"), "JSON", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        selected.Current = obj;
        AfterStructureChange(selected);
    }

    /// <summary>
    /// The previous text is committed before the panel switches. The panel opens only for a field
    /// whose descriptor flags it as a localization key and whose value is a non-empty string.
    /// </summary>
    void ShowText(GridItem? item)
    {
        CommitText();
        textKey = null;
        if (item?.PropertyDescriptor is JFieldDescriptor { IsLocalizationKey: true }
            && item.Value is string key && key.Length > 0)
        {
            textKey = key;
            textLabel.Text = Loc.F($"Текст «{key}» ({workspace.Language})") + (workspace.Mod == null ? "" : Loc.T(" — правка сохраняется в локализацию мода"));
            textBox.Text = workspace.Text(key) ?? "";
            textPanel.Visible = true;
            return;
        }
        textPanel.Visible = false;
    }

    /// <summary>
    /// Nothing is written when the text equals what the workspace already shows for the key.
    /// </summary>
    void CommitText()
    {
        if (textKey == null || workspace.Mod == null) return;
        string text = textBox.Text;
        if (text == (workspace.Text(textKey) ?? "")) return;
        // When the typed text matches the game's own localization, SetText receives null instead
        // of the text: reverting "Gun" back to the game's "Rifle" passes null.
        workspace.Game.Localization(workspace.Language).TryGetValue(textKey, out string? original);
        workspace.Mod.SetText(workspace.Language, textKey, text == original ? null : text);
        workspace.InvalidateReferences();
        UpdateHeader();
        Changed?.Invoke();
    }

    /// <summary>Конфиг без схемы показывают и правят целиком как текст.</summary>
    void ShowRaw()
    {
        // The list, search and filter are disabled because a Raw config has no entries to pick.
        list.Enabled = search.Enabled = filter.Enabled = false;
        grid.Visible = false;
        rawBox.Visible = true;
        // A null RawCurrent shows as an empty box.
        rawBox.Text = document.RawCurrent?.ToString(Newtonsoft.Json.Formatting.Indented) ?? "";
        header.Text = Loc.T("Этот конфиг правится целиком как текст JSON.\r\nМод заменит весь конфиг игры своим содержимым.");
    }

    /// <summary>
    /// A parse failure shows a warning and leaves the document untouched, while the box keeps the
    /// user's text. Text that parses to the same JSON as before changes nothing.
    /// </summary>
    void CommitRaw()
    {
        if (document.Shape != ConfigShape.Raw || workspace.Mod == null) return;
        try
        {
            JToken parsed = JsonIo.Parse(rawBox.Text);
            if (JToken.DeepEquals(parsed, document.RawCurrent)) return;
            document.RawCurrent = parsed;
            document.Touched = true;
            Changed?.Invoke();
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, Loc.T("Текст не является корректным JSON, правка не принята:\r\n") + exception.Message,
                "JSON", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Переносит в документ незавершённую правку текста.</summary>
    public void Commit()
    {
        // Each commit checks its own preconditions, so calling both is harmless for any document
        // shape.
        CommitText();
        CommitRaw();
    }
}
