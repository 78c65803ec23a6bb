using Newtonsoft.Json.Linq;
using WarhoundsModEditor.Core;

namespace WarhoundsModEditor.UI;

/// <summary>
/// Наборы врагов правила спавна (AreaSpawnPacks): что в каждом наборе, добавление и удаление
/// набора из существующих ключей AreaSpawnPackConfig, переход к набору.
/// </summary>
public sealed class SpawnPanel : UserControl
{
    const string PacksField = "AreaSpawnPacks";

    readonly Workspace workspace;
    readonly ListView list;
    readonly ComboBox packBox;
    readonly Button addButton, removeButton, openButton;
    ConfigEntry? entry;
    bool readOnly;

    /// <summary>Панель сама изменила entry.Current.</summary>
    public event Action? Changed;
    /// <summary>Запрос открыть набор: конфиг и ключ.</summary>
    public event Action<string, string>? Navigate;

    public static bool Supports(string configName) => configName == Hints.SpawnPower;

    /// <summary>
    /// Text of a rule in the entry list, e.g. "basic: Daamat, сила 0–9". An empty SpawnType reads
    /// "(без типа)", other missing fields "?".
    /// </summary>
    public static string RuleTitle(JObject rule)
    {
        string Field(string name, string empty) => rule[name]?.ToString() is { Length: > 0 } text ? text : empty;
        return Loc.F($"{Field("SpawnType", Loc.T("(без типа)"))}: {Field("FactionName", "?")}, сила {Field("PowerMin", "?")}–{Field("PowerMax", "?")}");
    }

    public SpawnPanel(Workspace workspace)
    {
        this.workspace = workspace;
        Name = "spawnPanel";
        Dock = DockStyle.Right;
        Width = 380;
        Padding = new Padding(6, 4, 6, 4);

        var title = new Label
        {
            Dock = DockStyle.Top, Height = 24, Font = new Font(Font, FontStyle.Bold),
            Text = Loc.T("Наборы врагов на выбор")
        };
        list = new ListView
        {
            Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false,
            MultiSelect = false, Name = "packsList"
        };
        list.Columns.Add(Loc.T("Набор"), 130);
        list.Columns.Add(Loc.T("Состав"), 220);
        packBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160, Name = "packBox" };
        addButton = new Button { Text = Loc.T("Добавить"), AutoSize = true, Name = "packAdd" };
        removeButton = new Button { Text = Loc.T("Убрать"), AutoSize = true, Name = "packRemove" };
        openButton = new Button { Text = Loc.T("Открыть"), AutoSize = true, Name = "packOpen" };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = true };
        bar.Controls.AddRange(new Control[] { packBox, addButton, removeButton, openButton });
        // The fill list is added first, so it gets what the title and the bar leave.
        Controls.Add(list);
        Controls.Add(bar);
        Controls.Add(title);

        list.SelectedIndexChanged += (_, _) => UpdateButtons();
        list.DoubleClick += (_, _) => Open();
        packBox.SelectedIndexChanged += (_, _) => UpdateButtons();
        addButton.Click += (_, _) => Edit(packs => packs.Add(packBox.SelectedItem!.ToString()!));
        removeButton.Click += (_, _) => Edit(packs => packs.RemoveAt(list.SelectedIndices[0]));
        openButton.Click += (_, _) => Open();
    }

    /// <summary>null скрывает панель; иначе она заново строится из JSON правила.</summary>
    public void ShowEntry(ConfigDocument document, ConfigEntry? entry, bool readOnly)
    {
        this.entry = entry;
        this.readOnly = readOnly;
        Visible = entry != null;
        if (entry != null) Rebuild(entry);
    }

    void Rebuild(ConfigEntry entry)
    {
        // Read on every call from the workspace's document, so unsaved packs of the mod count.
        var packs = workspace.Open(Hints.SpawnPacks);
        string? chosen = packBox.SelectedItem as string;
        packBox.Items.Clear();
        packBox.Items.AddRange(packs.Entries.Where(pack => pack.Group.Length == 0 && pack.Current != null)
            .Select(pack => (object)pack.Key).OrderBy(key => key).ToArray());
        packBox.SelectedItem = chosen;
        if (packBox.SelectedIndex < 0 && packBox.Items.Count > 0) packBox.SelectedIndex = 0;

        list.BeginUpdate();
        list.Items.Clear();
        // Every array item gets a row, so a row index is also the index in the array.
        foreach (JToken item in (entry.Current ?? entry.Base)?[PacksField] as JArray ?? new JArray())
        {
            string key = item.ToString();
            JObject? pack = item.Type == JTokenType.String ? packs.Find("", key)?.Current : null;
            list.Items.Add(new ListViewItem(new[] { key, pack != null ? Holds(pack) : Loc.T("нет такого набора") })
            {
                ForeColor = pack != null ? SystemColors.WindowText : Color.Firebrick, Tag = pack
            });
        }
        list.EndUpdate();
        UpdateButtons();
    }

    /// <summary>What a pack spawns, e.g. "до 4: daamat_rifleman_T1 ×2, daamat_sniper_T1".</summary>
    static string Holds(JObject pack)
    {
        var names = (pack["ForceSpawnTemplateNames"] as JArray ?? new JArray())
            .GroupBy(name => name.ToString())
            .Select(group => group.Count() > 1 ? $"{group.Key} ×{group.Count()}" : group.Key);
        return Loc.F($"до {pack["MaxSpawnCount"]?.ToString() ?? "?"}: {string.Join(", ", names)}");
    }

    /// <summary>Правка списка наборов правила; список, которого нет или который не массив, создаётся заново.</summary>
    void Edit(Action<JArray> edit)
    {
        if (entry?.Current is not { } rule || readOnly) return;
        if (rule[PacksField] is not JArray packs) rule[PacksField] = packs = new JArray();
        edit(packs);
        Rebuild(entry);
        Changed?.Invoke();
    }

    void Open()
    {
        if (list.SelectedItems.Count > 0 && list.SelectedItems[0].Tag != null)
            Navigate?.Invoke(Hints.SpawnPacks, list.SelectedItems[0].Text);
    }

    void UpdateButtons()
    {
        bool picked = list.SelectedItems.Count > 0;
        packBox.Enabled = !readOnly;
        addButton.Enabled = !readOnly && packBox.SelectedIndex >= 0;
        removeButton.Enabled = !readOnly && picked;
        openButton.Enabled = picked && list.SelectedItems[0].Tag != null;
    }
}
