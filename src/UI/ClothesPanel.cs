/*
 * Edits the clothing data of one config entry in a WinForms panel. ShowEntry takes an entry and
 * fills the model path and parent list. Rebuild and FillRows then refill the material slot list,
 * shader, body parts, the variant grid and the shader properties panel from the same JSON. Each
 * edit made here changes the entry's Current JSON object in place, either directly or through
 * ClothesTextures helpers, and then calls RaiseChanged; a change of selection only raises
 * PreviewStateChanged. While code refills lists and the grid it sets the shared loading flag, so
 * the handlers wired in the constructor neither write back nor rebuild halfway through a refill.
 * Rows and cells are colored by comparing each texture set with the matching one in the entry's
 * Base object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using WarhoundsModEditor.Core;
using WarhoundsModEditor.Preview;

namespace WarhoundsModEditor.UI;

/// <summary>
/// Редактор одежды персонажа — главный режим мода на одежду и новые цвета одежды/кожи.
/// Сверху — модель, материалы, шейдеры и где одежду можно рисовать; ниже — свойства выбранной
/// строки и варианты «тир / цвет» с текстурами: каждая пара это отдельный предмет в редакторе персонажа.
/// Шейдер у материала общий для всех тиров и цветов.
/// </summary>
public sealed class ClothesPanel : UserControl
{
    /// <summary>
    /// Static check that hands the config name straight to ClothesTextures.IsConfig.
    /// </summary>
    public static bool Supports(string configName) => ClothesTextures.IsConfig(configName);

    internal DataGridView Table => table;

    internal ComboBox ShaderBox => shaderBox;

    /// <summary>Превью-состояние одежды (null — конфиг не выбран).</summary>
    public ClothesPreviewState GetPreviewState()
    {
        // Config falls back to Base when the entry has no Current, so a read-only game config can
        // still be previewed.
        JObject config = Config;
        if (config == null) return null;
        ClothesTextures.Variant variant = SelectedInfo?.Variant;
        // The config is deep-cloned, so later edits in the panel do not change a state that was
        // already handed out. The default row has no Variant, so both keys are null for it, and
        // Slot is the selected slot or 0.
        return new ClothesPreviewState
        {
            ConfigName = ConfigName, Config = (JObject)config.DeepClone(), Slot = Material,
            TierKey = variant?.TierKey, ColorKey = variant?.ColorKey
        };
    }

    /// <summary>
    /// These strings are the grid columns' Name keys, and the painting, drop and commit handlers
    /// compare against them to tell texture columns from key columns.
    /// </summary>
    private const string TierColumn = "tier", ColorColumn = "color",
        BaseColumn = "base", MaskColumn = "mask", NormalColumn = "normal", PropsColumn = "props";
    /// <summary>
    /// Static readonly, so every size goes through S once, when the type is first used, and is not
    /// recomputed later.
    /// </summary>
    private static readonly int SectionGap = S(8), PropertiesMinHeight = S(380), VariantsMinHeight = S(280), ThumbSize = S(36), ThumbGap = S(6);
    /// <summary>
    /// Fraction of the body height given to the properties row. The constructor uses it both for
    /// the row style and for the body's minimum height.
    /// </summary>
    private const float PropertiesShare = 0.58f;
    /// <summary>
    /// Foreground colors returned by StateColor for a row with no counterpart in Base (added) and
    /// for one whose set differs from it (modified).
    /// </summary>
    private static readonly Color AddedColor = Color.FromArgb(0, 128, 0), ModifiedColor = Color.FromArgb(180, 110, 0);

    private readonly Workspace workspace;
    private readonly Label title;
    private readonly ComboBox materialBox, shaderBox;
    private readonly DataGridView table;
    private readonly Button addButton, cloneButton, removeButton;
    private readonly ShaderPropertiesPanel propsPanel;
    private readonly Button slotAddButton, slotRemoveButton, partAddButton, partRemoveButton, previewButton;
    private readonly ListBox partsList;
    private readonly ComboBox partBox;
    private readonly TextBox modelBox;
    private readonly Button localizationButton;
    private readonly ListBox parentsList;
    private readonly ComboBox parentBox;
    private readonly Button parentAddButton, parentRemoveButton;
    /// <summary>
    /// Built lazily on first use and then cached for the panel's lifetime: modelSource in
    /// FillModel, pathSource in PathSource.
    /// </summary>
    private AutoCompleteStringCollection pathSource, modelSource;
    private readonly ToolTip tips = new();
    /// <summary>
    /// Entry being shown. Current is the editable JSON and Base the comparison original; either can
    /// be null.
    /// </summary>
    private ConfigEntry entry;
    /// <summary>
    /// First sentence of the title. CommitShader reuses it to append a notice after the shader
    /// changes.
    /// </summary>
    private string summary;
    /// <summary>
    /// loading is true while code refills controls, so SelectedIndexChanged, SelectionChanged and
    /// CurrentCellChanged handlers skip committing or rebuilding.
    /// </summary>
    private bool readOnly, loading;
    /// <summary>
    /// Row index the properties panel was last built for, with -1 for none. CurrentCellChanged
    /// compares against it so the panel is rebuilt only when the row really changes.
    /// </summary>
    private int propertiesRow = -1;

    /// <summary>
    /// Shortcut to the shared DPI scaling helper, so sizes here match the properties panel.
    /// </summary>
    private static int S(int pixels) => ShaderPropertiesPanel.Scaled(pixels);

    /// <summary>
    /// Used as the preview state's name, and its short form is passed to
    /// ClothesTextures.ParentCandidates.
    /// </summary>
    public string ConfigName { get; init; } = "";

    public event Action Changed;

    /// <summary>Меняется всё, из чего собирается превью одежды — правки, отмена и смена выбора.</summary>
    public event Action PreviewStateChanged;

    /// <summary>Запрос 3D-превью выбранной одежды.</summary>
    public event Action PreviewRequested;

    /// <summary>
    /// Each edit raises both events, because an edit changes both the saved data and what the
    /// preview shows.
    /// </summary>
    private void RaiseChanged()
    {
        Changed?.Invoke();
        PreviewStateChanged?.Invoke();
    }

    /// <summary>Запрос на добавление предмета в локализацию.</summary>
    public event Action LocalizationRequested;

    /// <summary>
    /// The constructor builds the controls top to bottom, docks them, and then wires every event.
    /// Nothing is loaded until ShowEntry is called.
    /// </summary>
    public ClothesPanel(Workspace workspace)
    {
        this.workspace = workspace;
        Name = "clothesPanel";
        Dock = DockStyle.Fill;
        Padding = new Padding(6, 4, 6, 4);

        // Высота заголовка — две с половиной строки текста.
        title = new Label { Dock = DockStyle.Top };
        title.Height = (int)Math.Ceiling(title.Font.GetHeight() * 2.5);

        table = new DataGridView
        {
            Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = SystemColors.Window, BorderStyle = BorderStyle.FixedSingle,
            AllowDrop = true
        };
        // Row height is the thumbnail plus a scaled 8 px. PaintTexturePath draws min(ThumbSize,
        // height - S(6)), so the full thumbnail fits. If S returned its input, a 44 px row would
        // hold a 36 px picture centred 4 px from the top and the bottom.
        table.RowTemplate.Height = ThumbSize + S(8);
        // Tier and color size to their contents, and the three texture columns share the remaining
        // width equally by FillWeight 30. The property count column cannot be edited.
        table.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = TierColumn, HeaderText = Loc.T("Тир"), AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells
        });
        table.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = ColorColumn, HeaderText = Loc.T("Цвет"), AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells
        });
        table.Columns.Add(new DataGridViewTextBoxColumn
            { Name = BaseColumn, HeaderText = Loc.T("Base текстура"), FillWeight = 30 });
        table.Columns.Add(new DataGridViewTextBoxColumn
            { Name = MaskColumn, HeaderText = Loc.T("Mask текстура"), FillWeight = 30 });
        table.Columns.Add(new DataGridViewTextBoxColumn
            { Name = NormalColumn, HeaderText = Loc.T("Normal текстура"), FillWeight = 30 });
        table.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = PropsColumn, HeaderText = Loc.T("Свойства"), ReadOnly = true,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells
        });
        // Отступ слева — место под миниатюру текстуры.
        foreach (string name in new[] { BaseColumn, MaskColumn, NormalColumn })
            table.Columns[name].DefaultCellStyle.Padding = new Padding(ThumbSize + ThumbGap + S(8), 0, 0, 0);

        // Полоска модели: путь к fbx и кнопка локализации.
        Panel modelBar = new() { Dock = DockStyle.Top };
        // Docked right; the label docks left and the text box fills what remains.
        localizationButton = ToolButton(Loc.T("Добавить локализацию"));
        localizationButton.Dock = DockStyle.Right;
        localizationButton.Name = "localizationButton";
        modelBox = new TextBox { Dock = DockStyle.Fill };
        modelBox.Name = "modelBox";
        Label modelLabel = new()
        {
            Text = Loc.T("Модель:"), Dock = DockStyle.Left,
            TextAlign = ContentAlignment.MiddleLeft, AutoSize = false,
            Width = TextRenderer.MeasureText(Loc.T("Модель:"), Font).Width + S(8)
        };
        // The bar is as tall as the taller of the text box and the button, plus 10 scaled pixels,
        // split into 4 px padding above and below.
        modelBar.Height = Math.Max(modelBox.PreferredHeight, localizationButton.PreferredSize.Height) + S(10);
        modelBar.Padding = new Padding(0, S(4), 0, S(4));
        // WinForms docks controls in reverse order of the Controls collection. The button added
        // last therefore takes the right edge first, the label the left, and the Fill text box is
        // laid out last over the rest.
        modelBar.Controls.Add(modelBox);
        modelBar.Controls.Add(modelLabel);
        modelBar.Controls.Add(localizationButton);
        tips.SetToolTip(modelBox, Loc.T("Путь к модели (sourceFbx): файл мода от папки Mods («папка_мода/…»), модель игры от корня проекта Unity. Файл можно бросить из проводника."));
        tips.SetToolTip(localizationButton, Loc.T("Добавляет предмет в CharacterRedactorItemsLocalizationAndSprites и ключ его названия в тексты мода, затем открывает тексты"));

        // Items are the slot indices as strings, so SelectedIndex equals the material index used
        // everywhere through Material.
        materialBox = new WheelSafeComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 60, Name = "materialBox" };
        shaderBox = new WheelSafeComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 250 };
        slotAddButton = ToolButton(Loc.T("Добавить слот"));
        slotRemoveButton = ToolButton(Loc.T("Убрать слот"));
        previewButton = ToolButton(Loc.T("3D-превью…"));
        FlowLayoutPanel slotBar = Bar();
        slotBar.Controls.Add(Group(BarLabel(Loc.T("Материал:")), materialBox, slotAddButton, slotRemoveButton));
        slotBar.Controls.Add(Group(BarLabel(Loc.T("Шейдер:")), shaderBox));
        slotBar.Controls.Add(previewButton);

        // Где можно рисовать: части тела материала.
        partsList = new() { Width = 190, IntegralHeight = false, Name = "partsList" };
        // Three and a third item heights: three parts are fully visible and the cut-off fourth row
        // shows that the list scrolls.
        partsList.Height = (int)Math.Ceiling(partsList.ItemHeight * 3.3);
        partBox = new WheelSafeComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170, Name = "partBox" };
        // Offers each body part key from ClothesTextures.BodyParts. The first item is preselected
        // here, and again on each FillParts.
        partBox.Items.AddRange(ClothesTextures.BodyParts.Select(ClothesTextures.BodyPartKey).Cast<object>().ToArray());
        partBox.SelectedIndex = 0;
        partAddButton = ToolButton(Loc.T("Добавить часть"));
        partRemoveButton = ToolButton(Loc.T("Убрать часть"));
        FlowLayoutPanel partsBar = Bar();
        partsBar.Controls.Add(BarLabel(Loc.T("Где можно рисовать:")));
        partsBar.Controls.Add(partsList);
        partsBar.Controls.Add(Group(partBox, partAddButton, partRemoveButton));
        partsBar.Padding = new Padding(0, SectionGap / 2, 0, SectionGap / 2);
        slotBar.Padding = new Padding(0, SectionGap / 2, 0, SectionGap / 2);

        // Родители: предметы, вместе с которыми эту одежду можно использовать
        // (canBeUsedOnlyWith): нашивки на форму, волосы под шапку, обвесы. Без родителей
        // такие предметы в игру не попадают. Выбор — из конфигов мода и игры.
        parentsList = new() { Width = 260, IntegralHeight = false, Name = "parentsList" };
        parentsList.Height = (int)Math.Ceiling(parentsList.ItemHeight * 3.3);
        // Editable drop-down that autocompletes from its own items. AddParent accepts the typed
        // text only if it matches one of those items, ignoring case.
        parentBox = new WheelSafeComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDown, Width = 260, Name = "parentBox",
            DropDownWidth = 420, AutoCompleteMode = AutoCompleteMode.SuggestAppend,
            AutoCompleteSource = AutoCompleteSource.ListItems
        };
        parentAddButton = ToolButton(Loc.T("Добавить родителя"));
        parentAddButton.Name = "parentAdd";
        parentRemoveButton = ToolButton(Loc.T("Убрать родителя"));
        parentRemoveButton.Name = "parentRemove";
        Label parentsLabel = BarLabel(Loc.T("Только вместе с:"));
        tips.SetToolTip(parentsLabel, Loc.T(
            "canBeUsedOnlyWith: предметы, вместе с которыми можно использовать эту одежду (нашивки, волосы под шапку, обвесы). Без родителей такие предметы в игру не попадают."));
        FlowLayoutPanel parentsBar = Bar();
        parentsBar.Controls.Add(parentsLabel);
        parentsBar.Controls.Add(parentsList);
        parentsBar.Controls.Add(Group(parentBox, parentAddButton, parentRemoveButton));
        parentsBar.Padding = new Padding(0, SectionGap / 2, 0, SectionGap / 2);

        addButton = ToolButton(Loc.T("Добавить"));
        cloneButton = ToolButton(Loc.T("Клон"));
        removeButton = ToolButton(Loc.T("Убрать"));
        Panel tableSide = new() { Dock = DockStyle.Fill };
        FlowLayoutPanel tableBar = Bar();
        tableBar.Controls.Add(BarLabel(Loc.T("Варианты слота:")));
        tableBar.Controls.AddRange(new Control[] { addButton, cloneButton, removeButton });
        // The properties panel shares the workspace thumbnail cache. Files dropped on it are
        // resolved as textures, since model is false.
        propsPanel = new ShaderPropertiesPanel { Thumbnails = workspace.Thumbnails, DroppedPath = file => ResolveDroppedPath(file, false) };
        // The Fill grid is added before its Top bar, so the bar docks first and the grid takes the
        // space under it.
        tableSide.Controls.Add(table);
        tableSide.Controls.Add(tableBar);

        // Свойства выбранной строки сверху, таблица вариантов снизу; ниже своей минимальной
        // высоты область не сжимается — тогда прокручивается вся панель.
        TableLayoutPanel body = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Name = "clothesBody", Margin = Padding.Empty };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Rows split the body 58 / 42 between properties and variants.
        body.RowStyles.Add(new RowStyle(SizeType.Percent, PropertiesShare * 100));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 42));
        propsPanel.Dock = DockStyle.Fill;
        propsPanel.Margin = Padding.Empty;
        tableSide.Margin = Padding.Empty;
        body.Controls.Add(propsPanel, 0, 0);
        body.Controls.Add(tableSide, 0, 1);
        // The minimum height gives each row at least its own minimum at that split. If S returned
        // its input: 380 / 0.58 ≈ 655 and 280 / 0.42 ≈ 666, so the body cannot be shorter than 666
        // px.
        body.MinimumSize = new Size(0, Math.Max((int)(PropertiesMinHeight / PropertiesShare),
            (int)(VariantsMinHeight / (1 - PropertiesShare))));

        // Минимальная высота прокрутки: все полоски сверху плюс минимум области свойств и вариантов.
        AutoScroll = true;
        // Re-run whenever a top bar changes size, for example when a flow bar wraps to another
        // line on a narrow panel, so the scroll range keeps up.
        void UpdateScrollSize()
        {
            int bars = title.Height + modelBar.Height + slotBar.Height +
                partsBar.Height + parentsBar.Height;
            // Width 0 means no horizontal scroll minimum. Height is all bars, the body minimum and
            // the panel's vertical padding.
            AutoScrollMinSize = new Size(0, bars + body.MinimumSize.Height + Padding.Vertical);
        }
        foreach (Control control in new Control[] { title, modelBar, slotBar, partsBar, parentsBar })
            control.SizeChanged += (_, _) => UpdateScrollSize();
        UpdateScrollSize();

        // Dock добавлением: верхние полоски встают над таблицей и друг над другом.
        Controls.Add(body);
        Controls.Add(parentsBar);
        Controls.Add(partsBar);
        Controls.Add(slotBar);
        Controls.Add(modelBar);
        Controls.Add(title);

        // Switching slot rebuilds the grid. It is skipped during loading because Rebuild sets the
        // selection itself and calls FillRows once afterwards.
        materialBox.SelectedIndexChanged += (_, _) => { if (!loading) FillRows(null); };
        // FillShaders changes the selection under loading, so only a user choice reaches
        // CommitShader.
        shaderBox.SelectedIndexChanged += (_, _) => { if (!loading) CommitShader(); };
        slotAddButton.Click += (_, _) => AddSlot();
        slotRemoveButton.Click += (_, _) => RemoveSlot();
        partAddButton.Click += (_, _) => AddPart();
        partRemoveButton.Click += (_, _) => RemovePart();
        partsList.SelectedIndexChanged += (_, _) => UpdateButtons();
        addButton.Click += (_, _) => AddVariant(false);
        cloneButton.Click += (_, _) => AddVariant(true);
        removeButton.Click += (_, _) => RemoveVariant();
        // The properties panel's request for raw JSON opens EditProperties for the current row.
        propsPanel.JsonRequested += EditProperties;
        // Правка свойств обновляет строку таблицы: счётчик свойств и подсветку.
        propsPanel.Changed += () =>
        {
            if (table.CurrentRow != null) RefreshRow(table.CurrentRow);
            RaiseChanged();
        };
        // Every finished cell edit goes through Commit, which decides between a texture path and a
        // variant key by the column name.
        table.CellEndEdit += (_, e) => Commit(e.RowIndex, e.ColumnIndex);
        // Копируется только значение текущей ячейки (Ctrl+C, Ctrl+Insert).
        table.ClipboardCopyMode = DataGridViewClipboardCopyMode.Disable;
        // With built-in copying disabled, this handler is the only way the grid copies, and it
        // copies a single value.
        table.KeyDown += CopyCell;
        // During a refill FillRows raises PreviewStateChanged itself at the end, so the handler
        // skips it while loading.
        table.SelectionChanged += (_, _) =>
        {
            UpdateButtons();
            if (!loading) PreviewStateChanged?.Invoke();
        };
        table.CurrentCellChanged += (_, _) =>
        {
            UpdateButtons();
            // Панель свойств пересобирается только при смене строки.
            int row = table.CurrentCell?.RowIndex ?? -1;
            // While loading, FillRows calls UpdatePropertiesPanel itself after the grid is
            // rebuilt.
            if (loading || row == propertiesRow) return;
            propertiesRow = row;
            UpdatePropertiesPanel();
        };

        previewButton.Click += (_, _) => PreviewRequested?.Invoke();
        localizationButton.Click += (_, _) => LocalizationRequested?.Invoke();
        // Autocomplete is reconfigured each time an editor appears, because the same kind of
        // editor serves both key and texture columns.
        table.EditingControlShowing += (_, e) => AttachSuggestions(e.Control as TextBox);
        table.CellPainting += PaintTexturePath;
        // Repaints the grid when thumbnails finish loading, so placeholders are replaced. Dispose
        // removes this handler.
        workspace.Thumbnails.Loaded += table.Invalidate;
        modelBox.Leave += (_, _) => CommitModel(modelBox.Text);
        // Enter commits the model path just as leaving the box does. SuppressKeyPress keeps the
        // key from reaching the text box.
        modelBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = e.Handled = true;
            CommitModel(modelBox.Text);
        };
        // Dropping a file on the model box resolves it as a model (true), shows the path and
        // commits it. Drops are accepted only while CanEdit is true.
        DropFiles.Enable(modelBox, () => CanEdit, file =>
        {
            string path = ResolveDroppedPath(file, true);
            if (path == null) return;
            modelBox.Text = path;
            CommitModel(path);
        });
        parentAddButton.Click += (_, _) => AddParent();
        parentRemoveButton.Click += (_, _) => RemoveParent();
        parentsList.SelectedIndexChanged += (_, _) => UpdateButtons();
        // Файл текстуры можно бросить на ячейку пути.
        table.DragEnter += OnTableDragEnter;
        // DragOver uses the same check as DragEnter, so the allowed effect updates as the cursor
        // moves between texture and other cells.
        table.DragOver += OnTableDragEnter;
        table.DragDrop += (_, e) =>
        {
            // CanEdit and the target cell are checked again on drop; a drop outside a texture cell
            // is ignored.
            string file = DropFiles.First(e.Data);
            var cell = CanEdit ? TextureCellAt(e) : null;
            if (file != null && cell != null)
                DropTexture(file, cell.RowIndex, cell.ColumnIndex);
        };
    }

    /// <summary>
    /// Removes the handler added in the constructor so the shared thumbnail cache no longer refers
    /// to this grid, and disposes the tooltip component.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            workspace.Thumbnails.Loaded -= table.Invalidate;
            tips.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>Бросок файла текстуры на ячейку пути: путь записывается в ячейку и в конфиг.</summary>
    internal void DropTexture(string file, int rowIndex, int columnIndex)
    {
        // Rows outside the grid are ignored. The path goes into the cell and then through Commit,
        // exactly like a typed edit, so it gets the same trimming, no-change check and CanEdit
        // guard.
        string path = ResolveDroppedPath(file, false);
        if (path == null || rowIndex < 0 || rowIndex >= table.Rows.Count) return;
        table.Rows[rowIndex].Cells[columnIndex].Value = path;
        Commit(rowIndex, columnIndex);
    }

    /// <summary>Путь мода для брошенного файла или null; если файл не подходит, показывается объяснение.</summary>
    private string ResolveDroppedPath(string file, bool model)
    {
        // A null path with a null message rejects the file silently; only a rejection with a
        // message shows a warning.
        string path = ClothesTextures.PathFromDroppedFile(workspace, file, model, out string message);
        if (path == null && message != null)
            MessageBox.Show(this, message, Loc.T("Файл не подходит"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return path;
    }

    // --- Модель ------------------------------------------------------------

    private void FillModel(JObject config)
    {
        // A missing sourceFbx shows as an empty box, and the box is read-only unless the entry can
        // be edited.
        modelBox.Text = config["sourceFbx"]?.ToString() ?? "";
        modelBox.ReadOnly = !CanEdit;
        UpdateModelColor();
        // Built once: game model paths plus the mod's model assets, deduplicated with ordinal
        // comparison and sorted ignoring case.
        if (modelSource == null)
        {
            modelSource = new AutoCompleteStringCollection();
            HashSet<string> paths = new(workspace.Game.ClothesModelPaths, StringComparer.Ordinal);
            if (workspace.Mod != null) paths.UnionWith(workspace.Mod.AssetPaths(ClothesTextures.ModelExtensions));
            modelSource.AddRange(paths.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray());
        }
        // Autocomplete is attached only when the entry is editable.
        if (CanEdit)
        {
            modelBox.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            modelBox.AutoCompleteSource = AutoCompleteSource.CustomSource;
            modelBox.AutoCompleteCustomSource = modelSource;
        }
    }

    /// <summary>Путь к модели с ошибкой выделяется красным, подсказка объясняет, что с ним не так.</summary>
    private void UpdateModelColor()
    {
        string text = modelBox.Text.Trim();
        // An empty path is not checked and shows in the normal color with the general tooltip.
        string problem = text.Length > 0 ? ClothesTextures.AssetProblem(workspace, text, true) : null;
        modelBox.ForeColor = problem != null ? Color.Firebrick : SystemColors.WindowText;
        tips.SetToolTip(modelBox, problem ?? Loc.T("Путь к модели (sourceFbx): файл мода от папки Mods («папка_мода/…»), модель игры от корня проекта Unity. Файл можно бросить из проводника."));
    }

    /// <summary>
    /// Runs on leave, on Enter and after a drop.
    /// </summary>
    private void CommitModel(string text)
    {
        JObject config = entry?.Current;
        if (config == null || !CanEdit) return;
        text = text.Trim();
        // The trimmed text goes back into the box, so the box shows exactly what is stored.
        modelBox.Text = text; // поле показывает то, что записано
        UpdateModelColor();
        // A missing key compares as an empty string, so leaving an empty box does not add
        // "sourceFbx". Likewise " a/b.fbx " over a stored "a/b.fbx" changes nothing and raises no
        // event.
        if ((config["sourceFbx"]?.ToString() ?? "") == text) return;
        config["sourceFbx"] = text;
        RaiseChanged();
    }

    private void FillParents(JObject config)
    {
        // Runs under loading so clearing and refilling the list does not trigger selection
        // handlers.
        loading = true;
        parentsList.Items.Clear();
        foreach (string parent in ClothesTextures.GetParents(config))
            parentsList.Items.Add(parent);
        parentBox.Items.Clear();
        // Candidates come from ClothesTextures using this config's short name. Typed text is
        // cleared so every add starts empty.
        parentBox.Items.AddRange(ClothesTextures.ParentCandidates(workspace, ClothesTextures.ShortName(ConfigName), config).Cast<object>().ToArray());
        parentBox.Text = "";
        loading = false;
    }

    private void AddParent()
    {
        JObject config = entry?.Current;
        string typed = parentBox.Text.Trim();
        // Empty input, a missing Current or a read-only entry do nothing.
        if (config == null || !CanEdit || typed.Length == 0) return;
        // Регистр набранного значения не важен: записывается имя из списка.
        string parent = parentBox.Items.Cast<string>().FirstOrDefault(item =>
            string.Equals(item, typed, StringComparison.OrdinalIgnoreCase));
        if (parent == null)
        {
            MessageBox.Show(this, Loc.F($"Конфига одежды «{typed}» нет в игре и в моде, или он не подходит этому предмету (другой пол или категория, это сам предмет)."),
                Loc.T("Родитель"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The list is read from the config, extended, and written back whole through SetParents.
        // It is then refilled and the new parent selected.
        List<string> parents = ClothesTextures.GetParents(config);
        parents.Add(parent);
        ClothesTextures.SetParents(config, parents);
        FillParents(config);
        parentsList.SelectedItem = parent;
        UpdateButtons();
        RaiseChanged();
    }

    private void RemoveParent()
    {
        // The selected name is read before the list is refilled, because FillParents clears it.
        if (entry?.Current is not { } config || !CanEdit) return;
        if (parentsList.SelectedItem is not string parent) return;
        int removedIndex = parentsList.SelectedIndex;
        KeepScroll(() =>
        {
            List<string> parents = ClothesTextures.GetParents(config);
            // Removes every entry equal to the selected name, ignoring case.
            parents.RemoveAll(item => string.Equals(item, parent, StringComparison.OrdinalIgnoreCase));
            ClothesTextures.SetParents(config, parents);
            FillParents(config);
            // Selection moves to the item that took the removed one's place, or to the new last
            // item. Removing index 2 of 3 leaves 2 items, and min(2, 1) selects index 1.
            int neighbour = NeighbourIndex(removedIndex, parentsList.Items.Count);
            if (neighbour >= 0) parentsList.SelectedIndex = neighbour;
            UpdateButtons();
            RaiseChanged();
        });
    }

    /// <summary>
    /// Ctrl+C / Ctrl+Insert копируют значение текущей ячейки; в режиме правки копирует само поле ввода.
    /// </summary>
    private void CopyCell(object sender, KeyEventArgs e)
    {
        bool copy = e.Control && (e.KeyCode == Keys.Insert || e.KeyCode == Keys.C);
        // While a cell is being edited the key is left to the edit box, which copies its own
        // selected text.
        if (!copy || table.IsCurrentCellInEditMode) return;
        e.SuppressKeyPress = e.Handled = true;
        CopyCurrentCell();
    }

    /// <summary>Копирует значение текущей ячейки в буфер обмена.</summary>
    internal void CopyCurrentCell()
    {
        string text = table.CurrentCell?.Value?.ToString() ?? "";
        // An empty cell leaves the clipboard as it was.
        if (text.Length == 0) return;
        // Clipboard.SetText throws ExternalException when the clipboard cannot be opened; the copy
        // is then simply dropped.
        try { Clipboard.SetText(text); }
        catch (System.Runtime.InteropServices.ExternalException) { }
    }

    /// <summary>Полоска с переносом рядов; всё, что не влезает по ширине, перейдёт на следующую строку.</summary>
    private static FlowLayoutPanel Bar() => new()
    {
        Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true
    };

    /// <summary>Группа в одну строку: при нехватке ширины переносится целиком.</summary>
    private static FlowLayoutPanel Group(params Control[] controls)
    {
        // WrapContents false keeps a label, its box and its buttons on one line, so the outer
        // wrapping bar moves the group as a whole.
        FlowLayoutPanel group = new() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = Padding.Empty };
        group.Controls.AddRange(controls);
        return group;
    }

    /// <summary>
    /// The 5 px top padding lines the label text up with the 26 px buttons built by ToolButton.
    /// </summary>
    private static Label BarLabel(string text) => new()
    {
        Text = text, AutoSize = true, Height = 26, Padding = new Padding(0, 5, 0, 0)
    };

    private static Button ToolButton(string text) => new()
    {
        Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(0, 26)
    };

    // --- Таблица -----------------------------------------------------------

    /// <summary>Миниатюра текстуры и путь в ячейке; в режиме правки путь показывает поле ввода.</summary>
    private void PaintTexturePath(object sender, DataGridViewCellPaintingEventArgs e)
    {
        // Only data cells of the three texture columns are painted here; headers and other columns
        // keep the default painting.
        if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
        string column = table.Columns[e.ColumnIndex].Name;
        if (column != BaseColumn && column != MaskColumn && column != NormalColumn) return;

        // Background, border and selection are painted as usual; only the content is left out and
        // drawn below.
        e.Paint(e.CellBounds, e.PaintParts & ~DataGridViewPaintParts.ContentForeground);
        string path = e.FormattedValue as string ?? "";
        Graphics graphics = e.Graphics;
        int size = Math.Min(ThumbSize, e.CellBounds.Height - S(6));
        Rectangle picture = new(e.CellBounds.X + S(6), e.CellBounds.Y + (e.CellBounds.Height - size) / 2, size, size);
        // A path with no cached thumbnail gets the shared placeholder, and a later Loaded event
        // repaints the cell with the real picture.
        TextureThumb.Draw(graphics, workspace.Thumbnails.Get(path) ?? TextureThumbnails.Placeholder, picture);
        // While a cell is being edited its editor shows the text, so only the thumbnail is drawn
        // under it. The cell padding set in the constructor keeps that editor to the right of the
        // thumbnail.
        bool editing = table.IsCurrentCellInEditMode && table.CurrentCell?.RowIndex == e.RowIndex && table.CurrentCell.ColumnIndex == e.ColumnIndex;
        if (path.Length > 0 && !editing)
        {
            bool selected = (e.State & DataGridViewElementStates.Selected) != 0;
            // Text starts 6 px right of the picture and is at least 1 px wide, so a very narrow
            // column does not produce a negative width.
            Rectangle textBounds = new(picture.Right + S(6), e.CellBounds.Y, Math.Max(1, e.CellBounds.Right - picture.Right - S(10)), e.CellBounds.Height);
            Font font = e.CellStyle.Font;
            TextFormatFlags flags = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
            // FitPath shortens the middle of the path, and EndEllipsis clips anything that is
            // still too wide.
            TextRenderer.DrawText(graphics, FitPath(path, font, textBounds.Width), font, textBounds, selected ? e.CellStyle.SelectionForeColor : e.CellStyle.ForeColor, flags);
        }
        // Handled stops the grid from drawing the text a second time over the custom content.
        e.Handled = true;
    }

    /// <summary>
    /// Сокращает путь многоточием в середине: начало пути остаётся, насколько влезает,
    /// а имя файла в конце — всегда.
    /// </summary>
    private static string FitPath(string text, Font font, int width)
    {
        // Measured without padding and with an unbounded size, so the width is that of the single
        // line of text alone.
        TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
        int widthOf(string candidate) => TextRenderer.MeasureText(candidate, font, new Size(int.MaxValue, int.MaxValue), flags).Width;
        if (widthOf(text) <= width) return text;
        int slash = text.LastIndexOf('/');
        // Only '/' is treated as a separator. With none, or only a leading one, the text is
        // returned whole and left to EndEllipsis.
        if (slash <= 0) return text;
        string tail = text[(slash + 1)..];

        // Двоичный поиск длины начала пути, которое ещё влезает в ширину.
        int low = 0, high = slash;
        // If even "…/" plus the file name is too wide, this shortest form is returned and
        // EndEllipsis cuts it further.
        string best = "…/" + tail;
        while (low <= high)
        {
            // Searches prefix lengths 0..slash. For "Assets/Tex/a.png" (slash at 10) it tries
            // prefixes such as "Asset…/a.png" and keeps the longest one that fits.
            int mid = (low + high) / 2;
            string candidate = text[..mid] + "…/" + tail;
            if (widthOf(candidate) <= width)
            {
                best = candidate;
                low = mid + 1;
            }
            else high = mid - 1;
        }
        return best;
    }

    /// <summary>
    /// Current is preferred; Base alone means the entry is shown read-only.
    /// </summary>
    private JObject Config => entry?.Current ?? entry?.Base;

    /// <summary>
    /// A slot box with no selection (-1) maps to slot 0, so callers must also check that
    /// materialBox has items.
    /// </summary>
    private int Material => Math.Max(0, materialBox.SelectedIndex);

    /// <summary>
    /// Editing needs both a writable view and a Current object.
    /// </summary>
    private bool CanEdit => !readOnly && entry?.Current != null;

    private RowInfo SelectedInfo => table.CurrentRow?.Tag as RowInfo;

    /// <summary>
    /// The previously selected slot index is kept across entries. Rebuild falls back to 0 when it
    /// is out of range for the new config.
    /// </summary>
    public void ShowEntry(ConfigEntry selected, bool isReadOnly)
    {
        entry = selected;
        readOnly = isReadOnly;
        JObject config = Config;
        // With no config the whole panel is hidden and nothing else is refilled.
        if (config == null) { Visible = false; return; }
        Visible = true;
        FillModel(config);
        FillParents(config);
        Rebuild(materialBox.SelectedIndex);
    }

    // --- Слоты / материалы ---------------------------------------------------

    /// <summary>Перезаполняет список слотов и таблицу вариантов выбранного слота.</summary>
    private void Rebuild(int select)
    {
        JObject config = Config;
        if (config == null) return;
        loading = true;
        // Refilled under loading so that setting the selection does not run FillRows a second
        // time.
        materialBox.Items.Clear();
        int count = ClothesTextures.MaterialCount(config);
        for (int index = 0; index < count; index++) materialBox.Items.Add(index.ToString());
        // With zero slots nothing is selected. Material then reads 0, and the other methods check
        // for an empty slot list.
        if (count > 0) materialBox.SelectedIndex = select >= 0 && select < count ? select : 0;
        loading = false;
        FillRows(null);
    }

    private void AddSlot()
    {
        JObject config = entry?.Current;
        if (config == null || !CanEdit) return;
        // AddMaterial returns the new slot's index, which is selected after the rebuild.
        int material = ClothesTextures.AddMaterial(config);
        Rebuild(material);
        RaiseChanged();
    }

    private void RemoveSlot()
    {
        JObject config = entry?.Current;
        if (config == null || !CanEdit || materialBox.Items.Count == 0) return;
        int material = Material;
        // The variant count is shown in the confirmation so the user sees how much is deleted with
        // the slot.
        int count = ClothesTextures.Variants(config, material).Count;
        DialogResult answer = MessageBox.Show(this,
            Loc.F($"Убрать слот материала {material} вместе с его вариантами ({count}), шейдером и частями тела? Слоты после него сдвинутся на один: порядок слотов должен совпадать с порядком материалов в fbx."),
            Loc.T("Удаление"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (answer != DialogResult.Yes) return;
        ClothesTextures.RemoveMaterial(config, material);
        // Keeps the same index, now holding the next slot, or moves to the new last slot. When
        // none remain, -1 leaves nothing selected.
        Rebuild(Math.Min(material, ClothesTextures.MaterialCount(config) - 1));
        RaiseChanged();
    }

    // --- Части тела ------------------------------------------------------------

    private void FillParts(JObject config)
    {
        loading = true;
        partsList.Items.Clear();
        // With no slots the list stays empty instead of reading slot 0.
        if (materialBox.Items.Count > 0)
            foreach (string part in ClothesTextures.GetBodyParts(config, Material))
                partsList.Items.Add(part);
        partBox.SelectedIndex = 0;
        loading = false;
    }

    private void AddPart()
    {
        JObject config = entry?.Current;
        string part = partBox.SelectedItem as string ?? "";
        if (config == null || !CanEdit || materialBox.Items.Count == 0 || part.Length == 0) return;
        List<string> parts = ClothesTextures.GetBodyParts(config, Material);
        // A part that is already listed is ignored without a message.
        if (parts.Contains(part)) return;
        parts.Add(part);
        ClothesTextures.SetBodyParts(config, Material, parts);
        FillParts(config);
        partsList.SelectedItem = part;
        UpdateButtons();
        RaiseChanged();
    }

    private void RemovePart()
    {
        if (entry?.Current is not { } config || !CanEdit) return;
        if (partsList.SelectedItem is not string part) return;
        int removedIndex = partsList.SelectedIndex;
        KeepScroll(() =>
        {
            List<string> parts = ClothesTextures.GetBodyParts(config, Material);
            // Removes the first exact match of the selected part.
            parts.Remove(part);
            ClothesTextures.SetBodyParts(config, Material, parts);
            FillParts(config);
            int neighbour = NeighbourIndex(removedIndex, partsList.Items.Count);
            if (neighbour >= 0) partsList.SelectedIndex = neighbour;
            UpdateButtons();
            RaiseChanged();
        });
    }

    // --- Варианты слота: с таблицей, подсветкой и правками ---------------------

    /// <summary>Таблица пересобирается с нуля; reselect — вариант, который выбрать после пересборки.</summary>
    private void FillRows(RowInfo reselect)
    {
        JObject config = Config;
        if (config == null) return;
        // The keys and the scroll position are captured before Rows.Clear, which discards the rows
        // and their tags.
        string selectTier = reselect?.Variant?.TierKey;
        string selectColor = reselect?.Variant?.ColorKey;
        int scrollRow = table.FirstDisplayedScrollingRowIndex;
        loading = true;
        table.ReadOnly = readOnly;
        table.Rows.Clear();
        int material = Material;
        List<ClothesTextures.Variant> variants = ClothesTextures.Variants(config, material);
        JObject defaultSet = ClothesTextures.DefaultSet(config, material);
        // The default set, if present, is the first row; its RowInfo has no Variant.
        if (defaultSet != null) AddRow(new RowInfo { Set = defaultSet });
        foreach (ClothesTextures.Variant variant in variants)
            AddRow(new RowInfo { Variant = variant, Set = variant.Set });
        loading = false;
        if (table.Rows.Count > 0)
        {
            int row = 0;
            if (selectTier != null)
            {
                // If several rows match, the last one wins; if none matches, row 0 is selected.
                foreach (DataGridViewRow candidate in table.Rows)
                    if (candidate.Tag is RowInfo info && info.Variant is { } variant &&
                        variant.TierKey == selectTier && variant.ColorKey == selectColor)
                        row = candidate.Index;
            }
            else if (scrollRow >= 0 && scrollRow < table.Rows.Count)
                table.FirstDisplayedScrollingRowIndex = scrollRow;
            // Set after loading is cleared, so the grid's selection handlers do run for it.
            table.CurrentCell = table.Rows[row].Cells[BaseColumn];
        }
        FillShaders(config);
        FillParts(config);
        UpdateSummary(config);
        UpdateButtons();
        // Called again even if the handler already ran, because after a slot switch the current
        // row index can stay the same while its contents differ.
        UpdatePropertiesPanel();
        PreviewStateChanged?.Invoke();
    }

    private void UpdateSummary(JObject config)
    {
        int material = Material;
        List<ClothesTextures.Variant> variants = ClothesTextures.Variants(config, material);
        // Counts distinct tier keys. Variants 00/001, 00/002 and 01/001 give 3 variants and 2
        // tiers.
        int tiers = variants.Select(variant => variant.TierKey).Distinct().Count();
        summary = materialBox.Items.Count == 0
            ? Loc.T("В конфиге нет материалов.")
            : Loc.F($"Материал {material}: вариантов «тир / цвет»: {variants.Count}, тиров: {tiers}.");
        title.Text = summary + " " + Loc.T("Каждая пара — отдельный предмет в редакторе персонажа. Текстуры игры указываются путём от корня проекта Unity («Assets/ProjectAssets/…»), свои текстуры (png, jpg) лежат где угодно в папке мода, и путь к ним отсчитывается от папки Mods («папка_мода/…»), можно и из другого мода.");
    }

    /// <summary>Сохраняет прокрутку панели при правке — сразу и ещё раз после отложенной раскладки.</summary>
    private void KeepScroll(Action edit)
    {
        // The AutoScrollPosition getter returns negative offsets and the setter takes positive
        // ones, so the saved point is negated.
        Point saved = new(-AutoScrollPosition.X, -AutoScrollPosition.Y);
        edit();
        // Restored at once, then once more after queued layout. A later layout pass could
        // otherwise move the panel back to the focused control or to the top.
        ScrollClient();
        if (IsHandleCreated) BeginInvoke(new Action(ScrollClient));

        void ScrollClient()
        {
            // Skips the reset when the position is already right, and does nothing once the panel
            // is disposed.
            if (!IsDisposed && !(AutoScrollPosition.X == -saved.X && AutoScrollPosition.Y == -saved.Y))
                AutoScrollPosition = saved;
        }
    }

    /// <summary>
    /// -1 when nothing remains, otherwise the same index clamped to the new last item.
    /// </summary>
    private static int NeighbourIndex(int removedIndex, int remainingCount)
        => remainingCount == 0 ? -1 : Math.Min(removedIndex, remainingCount - 1);

    // --- Свойства выбранной строки -----------------------------------------

    /// <summary>
    /// Панель свойств пересобирается только при смене строки или слота: правки не отбирают фокус
    /// у полей панели.
    /// </summary>
    private void UpdatePropertiesPanel()
    {
        // Recorded here as well, so the next CurrentCellChanged on the same row does not rebuild
        // the panel again.
        propertiesRow = table.CurrentCell?.RowIndex ?? -1;
        RowInfo info = SelectedInfo;
        JObject config = Config;
        if (info == null || config == null || materialBox.Items.Count == 0)
        {
            propsPanel.ShowNothing();
            return;
        }
        int material = Material;
        string shader = ClothesTextures.ShaderName(config, material);
        // An empty shader name means the default shader. The heading shows the effective name, but
        // the raw name, empty or not, is what ShowSet receives.
        string effective = shader.Length == 0 ? ClothesTextures.DefaultShader : shader;
        ClothesTextures.Variant variant = info.Variant;
        string heading = variant == null
            ? Loc.F($"Свойства шейдера {effective} — по умолчанию")
            : Loc.F($"Свойства шейдера {effective} — подмена {variant.TierKey} {variant.ColorKey}");
        JObject original = null;
        // The matching set from Base, if any, is passed as the original for comparison: the
        // default set for the default row, otherwise the set with the same tier and color.
        if (entry?.Base is JObject basis)
            original = variant == null ? ClothesTextures.DefaultSet(basis, material)
                : ClothesTextures.FindSet(basis, material, variant.TierKey, variant.ColorKey);
        // Properties of the current default set go along with a flag telling whether this row is
        // the default itself.
        JObject defaultProperties = ClothesTextures.DefaultSet(config, material)?["properties"] as JObject;
        propsPanel.ShowSet(info.Set, original, defaultProperties, shader, variant == null, heading, CanEdit, PathSource);
    }

    /// <summary>Подсказки путей текстур: текстуры игры и картинки мода.</summary>
    private AutoCompleteStringCollection PathSource()
    {
        // Built once: game texture paths plus the mod's png and jpg files, deduplicated and sorted
        // ignoring case. The same collection serves the grid editors and the properties panel.
        if (pathSource == null)
        {
            pathSource = new AutoCompleteStringCollection();
            HashSet<string> paths = new(workspace.Game.ClothesTexturePaths, StringComparer.Ordinal);
            if (workspace.Mod != null) paths.UnionWith(workspace.Mod.AssetPaths(new[] { ".png", ".jpg", ".jpeg" }));
            pathSource.AddRange(paths.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray());
        }
        return pathSource;
    }

    /// <summary>Шейдер материала: известные шейдеры и уже указанный в конфиге.</summary>
    private void FillShaders(JObject config)
    {
        loading = true;
        shaderBox.Items.Clear();
        // The list is the known shaders; a configured shader not among them is added, so the
        // current value can be shown and kept.
        shaderBox.Items.AddRange(ClothesTextures.KnownShaders.Cast<object>().ToArray());
        string shader = ClothesTextures.ShaderName(config, Material);
        if (shader.Length == 0) shader = ClothesTextures.DefaultShader;
        if (!shaderBox.Items.Contains(shader)) shaderBox.Items.Add(shader);
        shaderBox.SelectedItem = shader;
        // Disabled when the entry cannot be edited or there is no slot.
        shaderBox.Enabled = CanEdit && materialBox.Items.Count > 0;
        loading = false;
    }

    private void CommitShader()
    {
        JObject config = entry?.Current;
        if (config == null || !CanEdit || shaderBox.SelectedItem is not string shader || materialBox.Items.Count == 0) return;
        int material = Material;
        // Пустое имя шейдера означает шейдер по умолчанию
        string current = ClothesTextures.ShaderName(config, material);
        // Choosing the default shader for a slot with no shader name counts as no change, so no
        // name is written.
        if (current == shader || current.Length == 0 && shader == ClothesTextures.DefaultShader) return;
        ClothesTextures.SetShaderName(config, material, shader);
        // The notice replaces the usual title text until the next UpdateSummary.
        title.Text = summary + " " + Loc.T("Свойства прежнего шейдера остались в конфиге: лишние игра пропустит с предупреждением в логе, уберите их в списке свойств.");
        // The properties panel is rebuilt for the new shader; the stored property values stay in
        // the config.
        UpdatePropertiesPanel();
        RaiseChanged();
    }

    /// <summary>
    /// Tag stored on each grid row. Commit writes texture fields straight into Set and raises
    /// Changed without writing anything else back, so Set is treated as the set held inside the
    /// config.
    /// </summary>
    private sealed class RowInfo
    {
        public ClothesTextures.Variant Variant; // null у строки «по умолчанию»
        public JObject Set;
    }

    private void AddRow(RowInfo info)
    {
        // The tag must be in place before RefreshRow, which reads it.
        int index = table.Rows.Add();
        DataGridViewRow row = table.Rows[index];
        row.Tag = info;
        RefreshRow(row);
    }

    /// <summary>Выводит состав и подсветку строки: чем она отличается от конфига игры.</summary>
    private void RefreshRow(DataGridViewRow row)
    {
        RowInfo info = (RowInfo)row.Tag;
        JObject set = info.Set;
        bool fallback = info.Variant == null;
        // The default row shows a dash and a default label instead of keys, and those two cells
        // cannot be edited, so its keys cannot be changed.
        row.Cells[TierColumn].Value = fallback ? "—" : info.Variant.TierKey;
        row.Cells[ColorColumn].Value = fallback ? Loc.T("по умолч.") : info.Variant.ColorKey;
        row.Cells[TierColumn].ReadOnly = row.Cells[ColorColumn].ReadOnly = fallback;
        row.Cells[BaseColumn].Value = (string)set["baseTexture"] ?? "";
        row.Cells[MaskColumn].Value = (string)set["maskTexture"] ?? "";
        row.Cells[NormalColumn].Value = (string)set["normalTexture"] ?? "";
        int properties = ClothesTextures.PropertyCount(set);
        // A zero count is shown as an empty cell.
        row.Cells[PropsColumn].Value = properties > 0 ? properties.ToString() : "";

        // Every cell first gets the row's state color. Texture cells with a path problem are then
        // turned red, and the key cells of the default row gray.
        Color color = StateColor(info);
        foreach (DataGridViewCell cell in row.Cells)
        {
            cell.Style.ForeColor = color;
            string column = cell.OwningColumn.Name;
            if (column == BaseColumn || column == MaskColumn || column == NormalColumn)
            {
                string text = cell.Value as string;
                // Only non-empty paths are checked. The tooltip is cleared when there is no
                // problem, so an old message does not remain.
                string problem = text is { Length: > 0 } ? ClothesTextures.AssetProblem(workspace, text, false) : null;
                if (problem != null) cell.Style.ForeColor = Color.Firebrick;
                // Подсказка объясняет, что не так с путём
                cell.ToolTipText = problem ?? "";
            }
        }
        if (fallback) row.Cells[TierColumn].Style.ForeColor = row.Cells[ColorColumn].Style.ForeColor = Color.Gray;
    }

    /// <summary>Зелёным выделена строка, которой в конфиге игры не было; оранжевым — изменённая.</summary>
    private Color StateColor(RowInfo info)
    {
        JObject original = entry?.Base;
        // Without Base there is nothing to compare with, so every row gets the normal color.
        if (original == null) return SystemColors.WindowText;
        // The lookup uses the selected slot, which is the slot the grid was filled from.
        JObject match = info.Variant == null
            ? ClothesTextures.DefaultSet(original, Material)
            : ClothesTextures.FindSet(original, Material, info.Variant.TierKey, info.Variant.ColorKey);
        if (match == null) return AddedColor;
        // DeepEquals compares the JSON structure, so a set edited back to its original values
        // returns to the normal color.
        return JToken.DeepEquals(match, info.Set) ? SystemColors.WindowText : ModifiedColor;
    }

    private void UpdateButtons()
    {
        // Slot, part, variant and shader actions also need at least one slot; parents,
        // localization and adding a slot need only an editable entry.
        bool editable = CanEdit && materialBox.Items.Count > 0;
        slotAddButton.Enabled = CanEdit;
        slotRemoveButton.Enabled = editable;
        partBox.Enabled = partAddButton.Enabled = editable;
        partRemoveButton.Enabled = editable && partsList.SelectedItem != null;
        parentBox.Enabled = parentAddButton.Enabled = CanEdit;
        parentRemoveButton.Enabled = CanEdit && parentsList.SelectedItem != null;
        localizationButton.Enabled = CanEdit;
        addButton.Enabled = editable;
        RowInfo info = SelectedInfo;
        // Clone and Remove need a variant row, so the default row can be neither cloned nor
        // removed.
        cloneButton.Enabled = editable && info?.Variant != null;
        removeButton.Enabled = editable && info?.Variant != null;
    }

    /// <summary>Пути текстур подсказываются файлами игры и мода: узнаётся опечатка ещё до сборки.</summary>
    private void AttachSuggestions(TextBox box)
    {
        if (box == null) return;
        // Checked on every editor show, so an editor first used in a key column does not keep path
        // suggestions in a texture column, or the other way round.
        bool texture = table.CurrentCell?.OwningColumn.Name is BaseColumn or MaskColumn or NormalColumn;
        box.AutoCompleteMode = texture ? AutoCompleteMode.SuggestAppend : AutoCompleteMode.None;
        box.AutoCompleteSource = texture ? AutoCompleteSource.CustomSource : AutoCompleteSource.None;
        if (!texture) return;
        box.AutoCompleteCustomSource = PathSource();
    }

    /// <summary>Правка пути или значения ключа варианта.</summary>
    internal void Commit(int rowIndex, int columnIndex)
    {
        // Guards against commits fired by refills and against indexes that a rebuild has made
        // stale.
        if (loading || !CanEdit || rowIndex < 0 || rowIndex >= table.Rows.Count) return;
        DataGridViewRow row = table.Rows[rowIndex];
        if (row.Tag is not RowInfo info) return;
        string column = table.Columns[columnIndex].Name;
        string text = (row.Cells[columnIndex].Value as string ?? "").Trim();

        if (column == BaseColumn || column == MaskColumn || column == NormalColumn)
        {
            string name = column switch
            {
                BaseColumn => "baseTexture", MaskColumn => "maskTexture", _ => "normalTexture"
            };
            // An empty cell stores a JSON null rather than removing the key.
            JToken value = text.Length == 0 ? JValue.CreateNull() : new JValue(text);
            // Значение не изменилось: в ячейке остаётся текст без пробелов по краям.
            if (JToken.DeepEquals(info.Set[name] ?? JValue.CreateNull(), value))
            {
                row.Cells[columnIndex].Value = text;
                return;
            }
            info.Set[name] = value;
            // RefreshRow updates the row's color and path tooltip for the new value.
            RefreshRow(row);
            RaiseChanged();
        }
        else if (column == TierColumn || column == ColorColumn)
            CommitKey(row, info);
    }

    private void CommitKey(DataGridViewRow row, RowInfo info)
    {
        ClothesTextures.Variant variant = info.Variant;
        JObject config = entry?.Current;
        // The default row has no variant, so its key cells commit nothing.
        if (variant == null || config == null) return;
        string tierText = (row.Cells[TierColumn].Value as string ?? "").Trim();
        string colorText = (row.Cells[ColorColumn].Value as string ?? "").Trim();
        // Both cells must parse. On failure the table is rebuilt so the old keys come back.
        if (!ClothesTextures.TryParseKey(tierText, out int tier) || !ClothesTextures.TryParseKey(colorText, out int color))
        {
            MessageBox.Show(this, Loc.T("Тир и цвет — целые числа без знака."), Loc.T("Вариант"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Reload(info);
            return;
        }
        // False means another variant already has the target keys; the row is then restored as
        // well.
        if (!ClothesTextures.MoveVariant(config, variant.Material, variant, tier, color))
        {
            MessageBox.Show(this, Loc.F($"Вариант «{ClothesTextures.TierKey(tier)} {ClothesTextures.ColorKey(color)}» уже есть."),
                Loc.T("Вариант"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Reload(info);
            return;
        }
        // Таблица пересобирается после завершения правки ячейки
        RowInfo moved = new() { Variant = new ClothesTextures.Variant
        {
            Material = variant.Material, TierKey = ClothesTextures.TierKey(tier), ColorKey = ClothesTextures.ColorKey(color),
            Set = variant.Set
        }, Set = variant.Set };
        // Deferred because this runs inside CellEndEdit; clearing the rows there would remove the
        // row that is still finishing its edit.
        BeginInvoke(new Action(() => FillRows(moved)));
        RaiseChanged();
    }

    /// <summary>После неудачной правки ключа таблица возвращает прежние значения.</summary>
    private void Reload(RowInfo info) => BeginInvoke(new Action(() => FillRows(info)));

    private void AddVariant(bool clone)
    {
        JObject config = entry?.Current;
        if (config == null || !CanEdit || materialBox.Items.Count == 0) return;
        int material = Material;
        RowInfo selected = SelectedInfo;
        List<ClothesTextures.Variant> existing = ClothesTextures.Variants(config, material);
        // Тир — выбранного варианта (или последнего), цвет — следующий после наибольшего в этом тире
        ClothesTextures.Variant source = selected?.Variant;
        // Tier of the selected variant, else of the last existing one, else 0. int.MaxValue is
        // skipped so that arithmetic based on it stays in range.
        int tier = source != null && source.Tier < int.MaxValue ? source.Tier : existing.LastOrDefault()?.Tier ?? 0;
        if (tier == int.MaxValue) tier = 0;
        // Suggested color is one above the highest in that tier, or 1 for an empty tier. Colors 1,
        // 2 and 5 suggest 6. int.MaxValue is left out so the +1 cannot overflow.
        int color = existing.Where(variant => variant.Tier == tier && variant.Color < int.MaxValue)
            .Select(variant => variant.Color).DefaultIfEmpty(0).Max() + 1;
        string answer;
        JObject set;
        // Repeats until a pair is added or the dialog returns empty, which cancels the whole
        // action.
        while (true)
        {
            answer = InputDialog.Show(this, clone ? Loc.T("Клон варианта") : Loc.T("Новый вариант"),
                Loc.T("Тир и цвет через пробел, например «00 025». Каждая пара — отдельный предмет в редакторе персонажа."),
                ClothesTextures.TierKey(tier) + " " + ClothesTextures.ColorKey(color));
            if (string.IsNullOrEmpty(answer)) return;
            if (!ClothesTextures.TryParsePair(answer, out tier, out color))
            {
                MessageBox.Show(this, Loc.T("Нужны два числа: тир и цвет."), Loc.T("Вариант"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                continue;
            }
            // A clone copies the selected variant's set deeply. Otherwise NewSet starts from the
            // default set, or from the selected set when the slot has none.
            set = clone && selected?.Variant != null
                ? (JObject)selected.Set.DeepClone()
                : ClothesTextures.NewSet(ClothesTextures.DefaultSet(config, material) ?? selected?.Set);
            // False means the pair exists already; the user is asked again with the values just
            // entered.
            if (ClothesTextures.AddVariant(config, material, tier, color, set)) break;
            MessageBox.Show(this, Loc.F($"Вариант «{ClothesTextures.TierKey(tier)} {ClothesTextures.ColorKey(color)}» уже есть."),
                Loc.T("Вариант"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        RowInfo added = new() { Variant = new ClothesTextures.Variant
        {
            Material = material, TierKey = ClothesTextures.TierKey(tier), ColorKey = ClothesTextures.ColorKey(color), Set = set
        }, Set = set };
        // Rebuilds the grid and selects the new variant.
        FillRows(added);
        RaiseChanged();
    }

    private void RemoveVariant()
    {
        // Only variant rows can be removed; the default row is ignored.
        if (entry?.Current is not { } config || !CanEdit || SelectedInfo?.Variant is not { } variant) return;
        int removedIndex = table.CurrentCell?.RowIndex ?? -1;
        if (removedIndex < 0) return;
        KeepScroll(() =>
        {
            // Only the removed row is deleted from the grid instead of rebuilding it, which keeps
            // the other rows and their scroll position in place.
            ClothesTextures.RemoveVariant(config, variant.Material, variant.TierKey, variant.ColorKey);
            loading = true;
            table.Rows.RemoveAt(removedIndex);
            loading = false;
            UpdateSummary(config);
            int neighbour = NeighbourIndex(removedIndex, table.Rows.Count);
            // The neighbour is selected under loading, so the properties panel and buttons are
            // refreshed once, explicitly, below.
            loading = true;
            if (neighbour >= 0) table.CurrentCell = table.Rows[neighbour].Cells[BaseColumn];
            loading = false;
            UpdatePropertiesPanel();
            UpdateButtons();
            RaiseChanged();
        });
    }

    /// <summary>Свойства шейдера выбранной строки правятся как JSON-объект.</summary>
    private void EditProperties()
    {
        RowInfo info = SelectedInfo;
        if (info == null) return;
        // Opens the raw properties; the dialog is read-only when the entry cannot be edited.
        JToken result = JsonDialog.Edit(info.Variant == null
                ? Loc.T("Свойства шейдера по умолчанию") : Loc.F($"Свойства шейдера {info.Variant.TierKey} {info.Variant.ColorKey}"),
            info.Set["properties"], !CanEdit);
        // Cancelled is a separate result from null, because null means removing the properties.
        if (result == DialogResults.Cancelled) return;
        if (result != null && result is not JObject)
        {
            MessageBox.Show(this, Loc.T("Свойства должны быть объектом JSON: { ... }"), "JSON", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // A null result removes the key altogether; an object replaces it.
        if (result == null) info.Set.Remove("properties"); else info.Set["properties"] = result;
        // The row's property count and color are refreshed, and the properties panel is rebuilt to
        // show the new values.
        RefreshRow(table.CurrentRow);
        UpdatePropertiesPanel();
        RaiseChanged();
    }

    /// <summary>Панель свойств выбранной строки.</summary>
    internal ShaderPropertiesPanel Properties => propsPanel;

    /// <summary>Бросить можно файл на текстурную ячейку, если панель редактируема.</summary>
    private void OnTableDragEnter(object sender, DragEventArgs e)
    {
        var cell = CanEdit ? TextureCellAt(e) : null;
        // Copy is allowed only for an editable entry, a file in the data and a texture cell under
        // the cursor; anything else shows no drop.
        e.Effect = CanEdit && DropFiles.First(e.Data) != null && cell != null
            ? DragDropEffects.Copy : DragDropEffects.None;
    }

    /// <summary>Текстурная ячейка под курсором или null.</summary>
    private DataGridViewCellEventArgs TextureCellAt(DragEventArgs e)
    {
        // Drag coordinates are screen coordinates and are converted to the grid's client area
        // before the hit test.
        DataGridView.HitTestInfo hit = table.HitTest(table.PointToClient(new Point(e.X, e.Y)).X, table.PointToClient(new Point(e.X, e.Y)).Y);
        // Headers and empty space are excluded, so the drop handlers receive only real data cells.
        if (hit.Type != DataGridViewHitTestType.Cell || hit.RowIndex < 0 || hit.ColumnIndex < 0) return null;
        string column = table.Columns[hit.ColumnIndex].Name;
        // The result holds the column and row indexes, in the order DataGridViewCellEventArgs
        // takes them.
        return column is BaseColumn or MaskColumn or NormalColumn
            ? new DataGridViewCellEventArgs(hit.ColumnIndex, hit.RowIndex) : null;
    }
}
