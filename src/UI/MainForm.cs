/*
 * Main window of the mod editor: a menu bar, a tree of config names on the left, and a panel on
 * the right that shows one cached editor control per config. OpenWorkspace builds a Workspace from
 * the game folder and an optional mod project, then resets editors, tree, menus and title; most
 * other actions return early while the workspace or its Mod is null. Selecting a tree node goes
 * through OpenConfig, and the editor's events come back to refresh the title and the bold marks on
 * edited nodes. Before it switches editors, saves, validates, publishes or renames, the form calls
 * the current editor's Commit so that pending field edits reach the document. Clothes texture
 * configs can be duplicated, renamed and deleted from the tree, and the Mod menu drives
 * validation, saving and Steam Workshop publishing.
 */
using System.ComponentModel;
using Newtonsoft.Json.Linq;
using WarhoundsModEditor.Core;

namespace WarhoundsModEditor.UI;

/// <summary>Главное окно: дерево конфигов слева, редактор справа.</summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Used as the window caption prefix and as the caption of every message box; UpdateTitle
    /// appends the mod name and " *" for unsaved edits.
    /// </summary>
    private const string AppTitle = "Warhounds Mod Editor";
    /// <summary>
    /// Placeholder child text for folder nodes that are not filled yet; it gives the node an expand
    /// sign, and FillLazyNode treats a node whose only child has this text as unfilled.
    /// </summary>
    private const string LazyNode = "…";
    /// <summary>Разделы дерева с конфигами по темам; остальные конфиги — по папкам.</summary>
    private static readonly (string Title, string[] Names)[] Sections = new[]
    {
        (Loc.T("Бой"), new[] { "Abilities", "StatusEffects", "Buffs", "Attack", "Movement" }),
        (Loc.T("Персонажи"), new[] { "CharactersLevelsData", "CharacterTemplates", "CharacterGeneration",
                      "CharactersShop", "CharacterMetaBuffs", "CharacterMetaStatuses", "UniqueCharactersBio" }),
        (Loc.T("Снаряжение"), new[] { "Modules/WeaponModuleConfig", "Modules/ItemModuleConfig",
                      "InventoryConfig", "HoldConfig", "TrophiesConfig" }),
        (Loc.T("Экономика и база"), new[] { "Currency", "LootConfig", "Missions/BlackMarketConfig", "Contracts",
                      "CompartmentConfig", "Factions", "DaamatPowerConfig", "HubTimeConfig", "PlayerDefault" }),
        (Loc.T("Враги"), new[] { "AreaSpawnEnemyPowerConfig", "AreaSpawnPackConfig", "EnemyStatsModifiers" }),
        (Loc.T("Случайные события"), new[] { "RandomEvents", "RandomEventsSettings" }),
    };
    /// <summary>Подписи папок в дереве; папки без подписи показываются под своим именем.</summary>
    private static readonly Dictionary<string, string> FolderTitles = new()
    {
        { "Modules", Loc.T("Модули") },
        { "Missions", Loc.T("Миссии") },
        { "Scenarios", Loc.T("Сценарии") },
        { "CombatMaps", Loc.T("Карты боя") },
        { "ClothingConfig", Loc.T("Одежда") },
        { "ClothingConfig/ClothesTexturesConfigs", Loc.T("Текстуры одежды") },
        { "Dialogues", Loc.T("Диалоги") },
        { "BriefDebrief", Loc.T("Брифинги") },
        { "", Loc.T("Прочее") },
    };
    /// <summary>
    /// Node Tag holds the config name (string) for config nodes, the list of names
    /// (List&lt;string&gt;) for folder nodes and nothing for section headers; Name equals the
    /// config name so Nodes.Find can locate configs.
    /// </summary>
    private readonly TreeView tree;
    /// <summary>
    /// Holds the editor of the selected config, or nothing after a workspace change or when the
    /// shown config is deleted or renamed.
    /// </summary>
    private readonly Panel editorHost;
    private readonly ToolStripStatusLabel status;
    /// <summary>
    /// UpdateMenu enables these items only while a mod is open.
    /// </summary>
    private readonly ToolStripMenuItem saveItem, manifestItem, textsItem, validateItem, openFolderItem;
    /// <summary>
    /// languageMenu is filled from the game's languages by BuildLanguageMenu; previewItem is
    /// enabled as soon as any workspace exists, even without a mod.
    /// </summary>
    private readonly ToolStripMenuItem languageMenu, previewItem, publishItem;
    /// <summary>
    /// Items of the tree's context menu; PrepareConfigMenu enables them for the targeted config
    /// just before the menu opens.
    /// </summary>
    private readonly ToolStripMenuItem duplicateItem, renameItem, deleteItem;
    private readonly ContextMenuStrip configMenu = new();
    /// <summary>
    /// Config that the context menu or the Del/F2 keys act on; it is set before the menu is shown
    /// or the action runs, read by Duplicate/Rename/Delete, and never cleared.
    /// </summary>
    private string? menuConfig;
    /// <summary>
    /// Editor cache keyed by config name without regard to case; OpenWorkspace disposes and clears
    /// all of it, and delete, rename and external edits drop single entries.
    /// </summary>
    private readonly Dictionary<string, ConfigEditorControl> editors = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The separate 3D preview window, or null; its FormClosed handler sets this back to null.
    /// </summary>
    private ClothesPreviewForm? preview;
    /// <summary>
    /// Loaded once when the form is built and saved after each change of game folder, mod, text
    /// language, game choice or UI language.
    /// </summary>
    private readonly AppSettings settings = AppSettings.Load();
    /// <summary>
    /// Null until a game folder is known; Startup or ChooseGame creates it through OpenWorkspace.
    /// </summary>
    private Workspace? workspace;
    /// <summary>
    /// The editor currently placed in editorHost, or null; the target of every Commit call.
    /// </summary>
    private ConfigEditorControl? current;
    /// <summary>Жирный шрифт для узлов конфигов с правкой мода; общий для всех узлов.</summary>
    private Font? boldNodeFont;
    /// <summary>
    /// Applied in the Load handler, when the split container has its final size; Panel1 is fixed,
    /// so the tree keeps this width while the window resizes.
    /// </summary>
    private const int TreeWidth = 270;
    /// <summary>
    /// Builds every control and wires the events; no workspace exists yet, and Startup runs once
    /// the window has been shown.
    /// </summary>
    public MainForm()
    {
        Text = AppTitle;
        // Окно занимает доступное место с запасом, чтобы внизу осталась лента задач.
        var work = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);
        // Each side is at least 1280x800 and otherwise 90% of the work area, but no larger than
        // the work area minus a margin, capped at 2000x1200. For 1920x1040 this gives
        // min(max(1280,1728), min(1900,2000)) = 1728 by min(max(800,936), min(980,1200)) = 936.
        // For 1366x728 the upper limits win: width min(1280,1346) = 1280, height min(800,668) =
        // 668.
        ClientSize = new Size(
            Math.Min(Math.Max(1280, work.Width * 9 / 10), Math.Min(work.Width - 20, 2000)),
            Math.Min(Math.Max(800, work.Height * 9 / 10), Math.Min(work.Height - 60, 1200)));
        StartPosition = FormStartPosition.CenterScreen;

        // Menus are built here, and the items that need enabling later are kept in fields.
        var menu = new MenuStrip();
        var file = new ToolStripMenuItem(Loc.T("Файл"));
        file.DropDownItems.Add(Loc.T("Папка игры…"), null, (_, _) => ChooseGame());
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(Loc.T("Новый мод…"), null, (_, _) => NewMod());
        file.DropDownItems.Add(Loc.T("Открыть мод…"), null, (_, _) => OpenMod());
        // Kept as a field so that UpdateMenu can disable Save, and with it Ctrl+S, while no mod is
        // open.
        saveItem = new ToolStripMenuItem(Loc.T("Сохранить мод"), null, (_, _) => Save())
        {
            ShortcutKeys = Keys.Control | Keys.S
        };
        file.DropDownItems.Add(saveItem);
        openFolderItem = new ToolStripMenuItem(Loc.T("Открыть папку мода"), null, (_, _) => OpenModFolder());
        file.DropDownItems.Add(openFolderItem);
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(Loc.T("Выход"), null, (_, _) => Close());

        var modMenu = new ToolStripMenuItem(Loc.T("Мод"));
        manifestItem = new ToolStripMenuItem(Loc.T("Описание мода (mod.json)…"), null, (_, _) => EditManifest());
        textsItem = new ToolStripMenuItem(Loc.T("Тексты мода…"), null, (_, _) => EditTexts());
        // Passing true makes the validation dialog appear even when it finds no issues, so the
        // user sees a result.
        validateItem = new ToolStripMenuItem(Loc.T("Проверить"), null, (_, _) => ValidateMod(true))
        {
            ShortcutKeys = Keys.F5
        };
        // Chooses the language of the mod's texts; this is separate from the interface language
        // below.
        languageMenu = new ToolStripMenuItem(Loc.T("Язык текстов"));
        publishItem = new ToolStripMenuItem(Loc.T("Опубликовать в Steam Workshop…"), null, (_, _) => PublishMod());
        modMenu.DropDownItems.AddRange(new ToolStripItem[]
        {
            manifestItem, textsItem, languageMenu, new ToolStripSeparator(),
            validateItem, new ToolStripSeparator(), publishItem
        });

        // The caption is bilingual and not localized, so it can be read whichever interface
        // language is active.
        var uiLanguageMenu = new ToolStripMenuItem("Язык интерфейса / Interface language");
        // Each item is checked when its code matches the running interface language; clicking only
        // stores the choice, so the checks stay as they were until restart.
        foreach (var (code, label) in new[] { (Loc.Russian, "Русский"), (Loc.English, "English") })
        {
            var item = new ToolStripMenuItem(label) { Checked = Loc.Language == code };
            item.Click += (_, _) => SetUiLanguage(code);
            uiLanguageMenu.DropDownItems.Add(item);
        }

        var view = new ToolStripMenuItem(Loc.T("Вид"));
        previewItem = new ToolStripMenuItem(Loc.T("3D-превью одежды"), null, (_, _) => ShowPreview())
        {
            ShortcutKeys = Keys.F6
        };
        view.DropDownItems.Add(previewItem);

        var help = new ToolStripMenuItem(Loc.T("Справка"));
        help.DropDownItems.Add(Loc.T("Как это работает"), null, (_, _) => ShowHelp());
        help.DropDownItems.Add(uiLanguageMenu);

        menu.Items.AddRange(new ToolStripItem[] { file, modMenu, view, help });

        // HideSelection is off so the selected config stays highlighted while focus is in the
        // editor; ShowNodeToolTips displays the tooltips that ConfigNode sets.
        tree = new TreeView { Dock = DockStyle.Fill, HideSelection = false, ShowNodeToolTips = true };
        editorHost = new Panel { Dock = DockStyle.Fill };
        var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
        Load += (_, _) => split.SplitterDistance = TreeWidth;
        split.Panel1.Controls.Add(tree);
        split.Panel2.Controls.Add(editorHost);

        var bar = new StatusStrip();
        status = new ToolStripStatusLabel { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        bar.Items.Add(status);

        // The fill control is added first: WinForms docks later-added controls first, so the menu
        // and the status strip take their edges and the split container fills the rest.
        Controls.Add(split);
        Controls.Add(bar);
        Controls.Add(menu);
        MainMenuStrip = menu;

        duplicateItem = new ToolStripMenuItem(Loc.T("Дублировать"), null, (_, _) => DuplicateConfig());
        // ShortcutKeyDisplayString only shows the key text; the tree's KeyDown handler actually
        // handles F2 and Del.
        renameItem = new ToolStripMenuItem(Loc.T("Переименовать…"), null, (_, _) => RenameConfig())
        {
            ShortcutKeyDisplayString = "F2"
        };
        deleteItem = new ToolStripMenuItem(Loc.T("Удалить…"), null, (_, _) => DeleteConfig())
        {
            ShortcutKeyDisplayString = "Del"
        };
        configMenu.Items.AddRange(new ToolStripItem[] { duplicateItem, renameItem, new ToolStripSeparator(), deleteItem });
        // PrepareConfigMenu can cancel the opening when no config is targeted or no workspace
        // exists.
        configMenu.Opening += (_, e) => PrepareConfigMenu(e);

        // Only clothes texture config nodes get a context menu; section and folder nodes have no
        // string Tag and are ignored. Selecting the node first also raises AfterSelect, which
        // opens that config's editor.
        tree.NodeMouseClick += (_, e) =>
        {
            if (e.Button != MouseButtons.Right || e.Node?.Tag is not string config ||
                !ClothesTextures.IsConfig(config))
                return;
            tree.SelectedNode = e.Node;
            menuConfig = config;
            configMenu.Show(tree, e.Location);
        };
        // Del and F2 act only on clothes texture configs that belong to the mod; game configs and
        // the no-mod case fall through without marking the key as handled. No key starts
        // Duplicate.
        tree.KeyDown += (_, e) =>
        {
            if (e.KeyCode is not (Keys.Delete or Keys.F2) ||
                tree.SelectedNode?.Tag is not string config || !ClothesTextures.IsConfig(config) ||
                workspace?.Mod == null || workspace.IsGameConfig(config))
                return;
            menuConfig = config;
            if (e.KeyCode == Keys.F2) RenameConfig(); else DeleteConfig();
            e.Handled = true;
        };

        // Folder nodes carry a list rather than a string, so they pass null here and OpenConfig
        // ignores them.
        tree.AfterSelect += (_, e) => OpenConfig(e.Node?.Tag as string);
        // Fills a folder's real children just before it expands for the first time.
        tree.BeforeExpand += (_, e) => FillLazyNode(e.Node);
        // Closing is cancelled when the user cancels the save prompt or the save throws.
        FormClosing += (_, e) => e.Cancel = !ConfirmDiscard();
        // Startup runs after the window is visible, so its folder dialog has an owner window.
        Shown += (_, _) => Startup();
        // Shuts Steam down when the form closes.
        FormClosed += (_, _) => Core.Steam.Shutdown();
    }

    /// <summary>
    /// Hooks used by test runs to reach private state and actions without dialogs.
    /// </summary>
    internal Workspace? TestWorkspace => workspace;

    internal void OpenForTest(string root, ModProject? mod) => OpenWorkspace(root, mod);

    internal ClothesPreviewForm? TestPreview => preview;

    internal void TestShowPreview() => ShowPreview();

    /// <summary>
    /// Goes through GoToIssue, the same path the validation dialog uses, and returns whichever
    /// editor ends up current.
    /// </summary>
    internal ConfigEditorControl? TestOpen(string config, string group, string key)
    {
        GoToIssue(new ValidationIssue { Config = config, Group = group, Entry = key });
        return current;
    }

    /// <summary>
    /// Order: the stored game folder, or a folder asked from the user; then the last mod if it can
    /// still be opened; then the workspace. Without a game folder the window stays empty and only
    /// menus that need no workspace work.
    /// </summary>
    private void Startup()
    {
        // Настройки не пишем и окна выбора не показываем в проверочном запуске.
        if (!AppSettings.Persist) return;
        string? root = settings.GameRoot;
        // A stored folder that no longer passes the check leads to the folder dialog; cancelling
        // it leaves root null.
        if (!GameData.IsValidRoot(root)) root = AskGameRoot();
        // No workspace is created; UpdateMenu disables the mod items and the preview.
        if (root == null)
        {
            SetStatus(Loc.T("Папка игры не выбрана: Файл → Папка игры…"));
            UpdateMenu();
            return;
        }

        ModProject? mod = null;
        // The last mod is reopened only if its folder still looks like a mod; any exception from
        // Open is swallowed, and the game opens without a mod.
        if (!string.IsNullOrEmpty(settings.LastMod) && ModProject.IsModFolder(settings.LastMod))
        {
            try { mod = ModProject.Open(settings.LastMod); }
            catch { mod = null; }
        }
        OpenWorkspace(root, mod);
    }

    /// <summary>
    /// Repeats the folder dialog until FindRoot accepts the choice or the user cancels; it returns
    /// the root found by FindRoot, which may differ from the folder picked.
    /// </summary>
    private string? AskGameRoot()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = Loc.T("Укажите папку с игрой Warhounds (ту, где лежит exe) или её папку StreamingAssets"),
            UseDescriptionForTitle = true,
        };
        while (dialog.ShowDialog(this) == DialogResult.OK)
        {
            string? root = GameData.FindRoot(dialog.SelectedPath);
            if (root != null) return root;
            MessageBox.Show(this, Loc.T("В этой папке не найдены конфиги игры (StreamingAssets/Configs)."),
                AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        return null;
    }

    /// <summary>
    /// Switching the game folder always opens it without a mod.
    /// </summary>
    private void ChooseGame()
    {
        if (!ConfirmDiscard()) return;
        string? root = AskGameRoot();
        if (root != null) OpenWorkspace(root, null);
    }

    /// <summary>
    /// The single place where a workspace is created. Settings are saved first, then the cached
    /// editors are disposed because they belong to the old workspace, and then tree, language menu,
    /// menus, title and status are rebuilt from the new one.
    /// </summary>
    private void OpenWorkspace(string root, ModProject? mod)
    {
        // Старое 3D-окно привязано к прошлым конфигам: закрываем, его открывают заново.
        preview?.Close();
        preview = null;
        // The language of the texts comes from the settings, so it survives a restart.
        workspace = new Workspace(new GameData(root), mod) { Language = settings.Language };
        settings.GameRoot = root;
        // Stores an empty string when no mod is open, which Startup's IsNullOrEmpty check treats
        // as no last mod.
        settings.LastMod = mod?.Folder ?? "";
        settings.Save();
        // The cache is emptied here as well, so no editor of the old workspace can be shown or
        // committed later.
        foreach (var editor in editors.Values) editor.Dispose();
        editors.Clear();
        editorHost.Controls.Clear();
        current = null;
        BuildTree();
        BuildLanguageMenu();
        UpdateMenu();
        UpdateTitle();
        SetStatus(mod == null
            ? Loc.T("Мод не открыт: конфиги игры доступны только для просмотра. Файл → Новый мод… или Открыть мод…")
            : Loc.F($"Мод: {mod.Folder}"));
    }

    /// <summary>
    /// Где по умолчанию создавать мод: Mods рядом с игрой. Если папка игры лежит
    /// внутри папки *_Data, Mods ищется рядом с этой папкой.
    /// </summary>
    private string DefaultModsFolder()
    {
        // Example: with root D:/G/X_Data/StreamingAssets the parent D:/G/X_Data ends with _Data,
        // giving D:/G/Mods; with root D:/G the result is D:/G/Mods.
        string root = workspace!.Game.Root;
        // GetDirectoryName returns null for a drive or file-system root; then Mods is placed
        // inside the root itself.
        string? parent = Path.GetDirectoryName(root);
        return parent != null && parent.EndsWith("_Data", StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(Path.GetDirectoryName(parent)!, "Mods")
            : Path.Combine(root, "Mods");
    }

    private void NewMod()
    {
        // Unsaved edits of the current mod are settled before anything new is created.
        if (workspace == null || !ConfirmDiscard()) return;
        // Сначала описание: по нему же создастся папка.
        var draft = new JObject
        {
            ["id"] = "author.modname",
            ["name"] = "My mod",
            ["version"] = "1.0.0",
            ["author"] = "",
            ["gameVersion"] = "1.0.3",
            ["description"] = "",
            ["dependencies"] = new JArray(),
        };
        // The dialog edits the draft in place; cancelling stops before any folder is created.
        if (!ManifestDialog.Edit(this, draft, Loc.T("Новый мод"))) return;

        // The Mods folder is created up front so the folder dialog can start in it;
        // CreateDirectory does nothing if it already exists.
        string modsFolder = DefaultModsFolder();
        Directory.CreateDirectory(modsFolder);
        using FolderBrowserDialog dialog = new()
        {
            Description = Loc.T("Папка, в которой будет создана папка мода (обычно Mods рядом с игрой)"),
            UseDescriptionForTitle = true,
            SelectedPath = modsFolder,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        // The folder name is the edited id with dots turned into underscores, for example
        // author.modname becomes author_modname.
        string folder = Path.Combine(dialog.SelectedPath, ((string)draft["id"]!).Replace('.', '_'));
        // An existing but empty folder is accepted and reused.
        if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any())
        {
            MessageBox.Show(this, Loc.F($"Папка уже существует и не пуста:\r\n{folder}"),
                AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        ModProject project;
        try
        {
            // Create receives the core fields; afterwards every draft property is copied over the
            // manifest, so fields Create does not take, such as version, description and
            // dependencies, are kept before the manifest is saved.
            project = ModProject.Create(folder, (string)draft["id"]!, (string)draft["name"]!,
                (string)draft["author"]!, (string)draft["gameVersion"]!);
            foreach (var property in draft.Properties()) project.Manifest[property.Name] = property.Value;
            project.SaveManifest();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Loc.T("Создать мод не удалось: ") + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // The new project is opened against the same game folder, which also resets the editors
        // and the tree.
        OpenWorkspace(workspace.Game.Root, project);
    }

    private void OpenMod()
    {
        // The dialog starts in the default Mods folder when it exists, otherwise at the dialog's
        // own default.
        if (workspace == null || !ConfirmDiscard()) return;
        using FolderBrowserDialog dialog = new()
        {
            Description = Loc.T("Папка мода (в ней лежит mod.json)"),
            UseDescriptionForTitle = true,
            SelectedPath = Directory.Exists(DefaultModsFolder()) ? DefaultModsFolder() : "",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The mod-folder check runs before Open, so a plain folder gets a clear warning instead of
        // an exception text.
        if (!ModProject.IsModFolder(dialog.SelectedPath))
        {
            MessageBox.Show(this, Loc.T("В этой папке нет файла mod.json."),
                AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // If Open throws, OpenWorkspace never runs and the current workspace stays as it was.
        try { OpenWorkspace(workspace.Game.Root, ModProject.Open(dialog.SelectedPath)); }
        catch (Exception ex)
        {
            MessageBox.Show(this, Loc.T("Мод не открылся: ") + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OpenModFolder()
    {
        // Opens the mod folder in the system file manager; the path is quoted for xdg-open so that
        // spaces stay inside one argument.
        if (workspace?.Mod == null) return;
        // Mono's shell execute finds xdg-open but does not start it ("Cannot find the specified file"),
        // so off Windows the desktop's opener is started by name.
        System.Diagnostics.Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
            ? new System.Diagnostics.ProcessStartInfo("xdg-open", $"\"{workspace.Mod.Folder}\"")
            : new System.Diagnostics.ProcessStartInfo(workspace.Mod.Folder) { UseShellExecute = true });
    }

    /// <summary>
    /// Builds the tree in two passes. Theme sections list their names that exist in the workspace
    /// and are expanded. The remaining names are grouped by FolderKey into folder nodes that are
    /// filled only when expanded; a name placed in a section, such as Missions/BlackMarketConfig,
    /// is left out of its folder and its count.
    /// </summary>
    private void BuildTree()
    {
        tree.BeginUpdate();
        tree.Nodes.Clear();
        var names = workspace!.AllConfigNames().ToList();
        // Case-insensitive, matching the lookup in the sections, so a name shown in a section is
        // never repeated in a folder.
        var placed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (title, section) in Sections)
        {
            var node = tree.Nodes.Add(title);
            foreach (string name in section)
                if (names.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    node.Nodes.Add(ConfigNode(name));
                    placed.Add(name);
                }
            node.Expand();
        }
        // The group with the empty key is sorted under the key "~" rather than the empty string.
        foreach (var folder in names.Where(name => !placed.Contains(name)).GroupBy(FolderKey)
                     .OrderBy(folder => folder.Key.Length == 0 ? "~" : folder.Key))
        {
            // Known folders get their caption, and the empty key gets its own caption; other
            // folders show their name. The number of configs is appended, for example Modules
            // (12).
            string label = FolderTitles.TryGetValue(folder.Key, out string? known) ? known : folder.Key;
            var node = tree.Nodes.Add($"{label} ({folder.Count()})");
            // Содержимое папки дерево строит по разворачиванию: одежда игры за тысячи конфигов,
            // а каждый узел — это открытие конфига с правками мода.
            node.Tag = folder.ToList();
            // The placeholder is replaced by the real nodes in FillLazyNode.
            node.Nodes.Add(LazyNode);
        }
        tree.EndUpdate();
    }

    /// <summary>
    /// Папка, под которой конфиг показывается в дереве: текстурные конфиги одежды
    /// собираются в одну папку, прочие — по первой части пути.
    /// </summary>
    private static string FolderKey(string name)
    {
        // Every clothes texture config goes into this single folder, whatever its path.
        if (ClothesTextures.IsConfig(name)) return "ClothingConfig/ClothesTexturesConfigs";
        // The first path segment: Modules/WeaponModuleConfig gives Modules; a name without a
        // slash, such as Currency, gives the empty key.
        return name.Contains('/') ? name[..name.IndexOf('/')] : "";
    }

    /// <summary>
    /// Содержимое папки строится по разворачиванию его узла: дерево с двумя
    /// тысячами конфигов одежды иначе создавало бы тысячи узлов при каждом
    /// открытии программы.
    /// </summary>
    private void FillLazyNode(TreeNode? node)
    {
        // Acts only on folder nodes whose single child is still the placeholder. After one fill
        // this fails, so later expansions and the fill-all loops in RebuildTreeAndSelect and
        // GoToIssue do not add duplicate children; section nodes have no list Tag and are skipped.
        if (node?.Tag is not List<string> names || node.Nodes.Count != 1 || node.Nodes[0].Text != LazyNode) return;
        tree.BeginUpdate();
        node.Nodes.Clear();
        // Each ConfigNode runs MarkNode, which can check for a patch file per config.
        foreach (string name in names) node.Nodes.Add(ConfigNode(name));
        tree.EndUpdate();
    }

    private TreeNode ConfigNode(string name)
    {
        // The node text is the part after the last slash: Modules/ItemModuleConfig shows as
        // ItemModuleConfig; the full name stays in Tag, Name and the tooltip.
        string text = name.Contains('/') ? name[(name.LastIndexOf('/') + 1)..] : name;
        string? title = FieldHelp.Title(name);
        var node = new TreeNode(text)
        {
            Tag = name,
            Name = name,
            ToolTipText = title != null ? name + " — " + title : name,
        };
        // New nodes are marked at once, so an unopened config that already has a patch file
        // appears bold.
        MarkNode(node);
        return node;
    }

    /// <summary>
    /// A config counts as edited when its loaded document reports changes, or, if it is not loaded,
    /// when the mod has a patch file for it. Edited nodes get the shared bold font and an amber
    /// colour; others get a null font and Color.Empty, which fall back to the tree's defaults.
    /// </summary>
    private void MarkNode(TreeNode node)
    {
        if (node.Tag is not string name || workspace == null) return;
        // Файл с правками мода есть и до загрузки конфига: так подсвечиваются и
        // конфиги, ни разу не открытые в этой сессии.
        bool edited = workspace.IsLoaded(name)
            ? workspace.Open(name).HasChanges
            : workspace.Mod != null && File.Exists(workspace.Mod.PatchPath(name));
        // Created once from the tree's font and shared by every edited node.
        boldNodeFont ??= new Font(tree.Font, FontStyle.Bold);
        Font? font = edited ? boldNodeFont : null;
        Color color = edited ? Color.FromArgb(180, 110, 0) : Color.Empty;
        // Returns when the node already looks right, avoiding a redraw.
        if (ReferenceEquals(node.NodeFont, font) && node.ForeColor == color) return;
        node.NodeFont = font;
        node.ForeColor = color;
        node.Text = node.Text; // перерисовка узла
    }

    /// <summary>
    /// Walks the top-level nodes and their direct children, which is the whole depth of this tree;
    /// a placeholder child has no string Tag, so MarkNode skips it.
    /// </summary>
    private void RefreshMarks()
    {
        foreach (TreeNode section in tree.Nodes)
            foreach (TreeNode node in section.Nodes) MarkNode(node);
    }

    /// <summary>
    /// Показывает редактор конфига; редактор создаётся при первом открытии и
    /// хранится до смены мода.
    /// </summary>
    private void OpenConfig(string? name)
    {
        // Commit runs before the switch, so an unfinished edit in the previous editor lands in its
        // own document.
        if (name == null || workspace == null) return;
        current?.Commit();
        // A cache hit reuses the editor with its state; a miss builds one from the workspace
        // document.
        if (!editors.TryGetValue(name, out var editor))
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                // If Open or the constructor throws, nothing is cached and the previously shown
                // editor stays in place.
                editor = new ConfigEditorControl(workspace, workspace.Open(name));
                editor.Changed += OnEdited;
                // Links inside the editor reuse GoToIssue, with no group set.
                editor.Navigate += (config, key) => GoToIssue(new ValidationIssue { Config = config, Entry = key });
                editor.PreviewRequested += ShowPreview;
                editor.LocalizationRequested += AddItemLocalization;
                // Deferred with BeginInvoke: the rename can dispose this very editor through
                // ApplyRename, which would otherwise happen while its own event is still running.
                editor.ClothesIdentityChanged += (config, field, oldValue) =>
                    BeginInvoke(new Action(() => RenameForIdentity(config, field, oldValue)));
                // Cached only after every handler is attached.
                editors[name] = editor;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Loc.F($"Конфиг {name} не открылся: {ex.Message}"), AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            finally { Cursor = Cursors.Default; }
        }
        // The old editor is only removed from the panel, not disposed; it stays in the cache.
        editorHost.SuspendLayout();
        editorHost.Controls.Clear();
        editorHost.Controls.Add(editor);
        editorHost.ResumeLayout();
        current = editor;
        // The open preview follows the clothes of the editor just shown.
        preview?.Attach(editor.Clothes);

        string? title = FieldHelp.Title(name);
        // The status shows the config name, its optional title and the number of entries in the
        // document.
        SetStatus(Loc.F($"{name}{(title != null ? " — " + title : "")}: записей {editor.Document.Entries.Count}"));
    }

    /// <summary>
    /// Duplicate needs only an open mod, since the copy goes into the mod even for game configs;
    /// rename and delete also require a config created in the mod. Each disabled item gets a
    /// tooltip with the reason, and an enabled one gets an empty tooltip.
    /// </summary>
    private void PrepareConfigMenu(CancelEventArgs e)
    {
        if (menuConfig == null || workspace == null)
        {
            e.Cancel = true;
            return;
        }
        bool writable = workspace.Mod != null;
        bool gameConfig = workspace.IsGameConfig(menuConfig);
        duplicateItem.Enabled = writable;
        duplicateItem.ToolTipText = writable ? "" : Loc.T("Сначала откройте или создайте мод");
        renameItem.Enabled = writable && !gameConfig;
        renameItem.ToolTipText = !writable ? Loc.T("Сначала откройте или создайте мод")
            : gameConfig ? Loc.T("Конфиг игры переименовать нельзя: сделайте копию (Дублировать) и переименуйте её")
            : "";
        deleteItem.Enabled = writable && !gameConfig;
        deleteItem.ToolTipText = !writable ? Loc.T("Сначала откройте или создайте мод")
            : gameConfig ? Loc.T("Конфиг игры удалить нельзя: можно удалять только конфиги, созданные в моде")
            : "";
    }

    private void DeleteConfig()
    {
        // Repeats the menu's enabling rules, because the Del key also calls this method.
        if (menuConfig == null || workspace?.Mod == null || workspace.IsGameConfig(menuConfig)) return;
        // Copied to a local so that the rest of the method keeps one name.
        string configName = menuConfig;
        // Button2 makes No the default answer for this irreversible delete.
        if (MessageBox.Show(this,
                Loc.F($"Удалить конфиг {ClothesTextures.ShortName(configName)} из мода? Файл конфига будет удалён с диска, отменить это нельзя."),
                Loc.T("Удаление"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        // If deletion throws, the editors and the tree stay unchanged.
        try { workspace.DeleteConfig(configName); }
        catch (Exception ex)
        {
            MessageBox.Show(this, Loc.T("Удалить не удалось: ") + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // The editor is removed from the cache; the panel and preview are cleared only if it was
        // the shown one, and it is disposed either way (editor is null when nothing was cached).
        if (editors.Remove(configName, out var editor) && ReferenceEquals(current, editor))
        {
            current = null;
            editorHost.Controls.Clear();
            preview?.Attach(null);
        }
        editor?.Dispose();
        // Rebuilding collapses folders back to placeholders, and the selection is lost.
        BuildTree();
        UpdateTitle();
        SetStatus(Loc.F($"Конфиг удалён: {ClothesTextures.ShortName(configName)}"));
    }

    /// <summary>
    /// Спрашивает имя текстурного конфига: пользователь правит часть до суффикса,
    /// результат — полное имя «ClothingConfig/ClothesTexturesConfigs/префикс+суффикс»; при отмене null.
    /// </summary>
    private string? AskConfigName(string title, string configName, bool renaming,
        string initialPrefix, string suffix, string label)
    {
        // The callback checks each typed prefix and returns error text or null. Order: an invalid
        // name part, an unchanged name when renaming, a change of case only when renaming (allowed
        // without the taken check, since the taken name is the config itself, for example Jacket
        // to jacket), and finally a name taken by another config.
        string? chosen = ConfigNameDialog.Show(this, title, label, initialPrefix, suffix, prefix =>
        {
            string? error = ClothesTextures.NamePartError(prefix); if (error != null) return error;
            string name = ClothesTextures.Folder + prefix + suffix;
            if (renaming && string.Equals(name, configName, StringComparison.Ordinal))
                return Loc.T("Имя не изменилось");
            if (renaming && string.Equals(name, configName, StringComparison.OrdinalIgnoreCase)) return null;
            return workspace!.ConfigNameTaken(name) ? Loc.T("Конфиг с таким именем уже есть") : null;
        });
        // The dialog returns only the edited prefix; the full name is rebuilt from folder, prefix
        // and suffix.
        return chosen == null ? null : ClothesTextures.Folder + chosen + suffix;
    }

    private void DuplicateConfig()
    {
        // The source may be a game config; only an open mod is required.
        if (menuConfig == null || workspace?.Mod == null) return;
        string source = menuConfig;
        // Commit first, so the document built below includes edits still pending in the open
        // editor.
        current?.Commit();
        ConfigDocument document;
        try { document = workspace.Open(source); }
        catch (Exception ex)
        {
            MessageBox.Show(this, Loc.F($"Конфиг {source} не открылся: {ex.Message}"), AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // Splits the short name into an editable prefix and a fixed suffix, using the current
        // content of the config.
        var (initialPrefix, suffix) = ClothesTextures.SplitName(ClothesTextures.ShortName(source),
            document.BuildCurrent() as JObject);
        // ConfigNameTaken is passed as the test, so the suggested prefix gives a name not already
        // in use.
        string suggested = ClothesTextures.SuggestCopyPrefix(initialPrefix, suffix, workspace.ConfigNameTaken);
        var newName = AskConfigName(Loc.T("Дублировать конфиг"), source, false, suggested, suffix,
            Loc.F($"Имя копии конфига {ClothesTextures.ShortName(source)}:"));
        if (newName == null) return;
        try { ApplyDuplicate(source, newName); }
        catch (Exception ex)
        {
            MessageBox.Show(this, Loc.T("Дублировать не удалось: ") + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        SetStatus(Loc.F($"Создана копия {ClothesTextures.ShortName(newName)} в папке мода"));
    }

    private void RenameConfig()
    {
        // Same rules as the menu and the F2 key: a mod must be open and the config must not come
        // from the game.
        if (menuConfig == null || workspace?.Mod == null || workspace.IsGameConfig(menuConfig)) return;
        string oldName = menuConfig;
        current?.Commit();
        ConfigDocument document;
        try { document = workspace.Open(oldName); }
        catch (Exception ex)
        {
            MessageBox.Show(this, Loc.F($"Конфиг {oldName} не открылся: {ex.Message}"), AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        var (initialPrefix, suffix) = ClothesTextures.SplitName(ClothesTextures.ShortName(oldName),
            document.BuildCurrent() as JObject);
        // Passes renaming = true, so the unchanged-name and case-only rules of AskConfigName
        // apply; the current prefix is offered, not a new suggestion.
        var newName = AskConfigName(Loc.T("Переименовать конфиг"), oldName, true, initialPrefix, suffix,
            Loc.F($"Новое имя конфига {ClothesTextures.ShortName(oldName)}:"));
        if (newName == null) return;
        try { ApplyRename(oldName, newName); }
        catch (Exception ex)
        {
            MessageBox.Show(this, Loc.T("Переименовать не удалось: ") + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // Only the config itself is renamed; references to it elsewhere stay as they were.
        SetStatus(Loc.F($"Конфиг переименован: {ClothesTextures.ShortName(oldName)} → {ClothesTextures.ShortName(newName)}. ")
            + Loc.T("Ссылки на него в canBeUsedOnlyWith других конфигов нужно поправить, проверка (F5) их найдёт."));
    }

    /// <summary>
    /// Переименование вслед за правкой пола или категории: имя конфига собирается
    /// из них, и игра пропускает конфиг с несоответствующим именем.
    /// </summary>
    internal void RenameForIdentity(string name, string field, string oldValue)
    {
        // Runs only while a mod is open and the config is loaded. Outcomes: no new name needed; a
        // game config gets only a status warning; a taken name reverts the field; otherwise the
        // config is renamed.
        if (workspace?.Mod == null || !workspace.IsLoaded(name)) return;
        ConfigDocument document = workspace.Open(name);
        if (document.BuildCurrent() is not JObject config) return;
        // Null means the identity change does not call for a different name.
        string? newName = ClothesTextures.NameAfterIdentityChange(name, config, field, oldValue);
        if (newName == null) return;
        if (workspace.IsGameConfig(name))
        {
            SetStatus(Loc.F($"Имя конфига игры {ClothesTextures.ShortName(name)} не меняется и больше не соответствует полу и категории: игра пропустит этот конфиг. Верните значение или сделайте копию (Дублировать)."));
            return;
        }
        if (workspace.ConfigNameTaken(newName))
        {
            MessageBox.Show(this,
                Loc.F($"Имя {ClothesTextures.ShortName(newName)} уже занято другим конфигом: значение поля возвращено, переименовать не удалось."),
                AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // The revert touches only the first entry; Touched marks the document as changed so it
            // is saved.
            JObject? firstEntry = document.Entries.FirstOrDefault()?.Current;
            if (firstEntry != null) { firstEntry[field] = oldValue; document.Touched = true; }
            // The editor is rebuilt so the reverted value shows.
            RefreshAfterExternalEdit(name);
            return;
        }
        try { ApplyRename(name, newName); }
        catch (Exception ex)
        {
            MessageBox.Show(this, Loc.T("Переименовать не удалось: ") + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        SetStatus(Loc.F($"Конфиг переименован вслед за полем {field}: {ClothesTextures.ShortName(name)} → {ClothesTextures.ShortName(newName)}. ")
            + Loc.T("Ссылки на него в canBeUsedOnlyWith других конфигов нужно поправить, проверка (F5) их найдёт."));
    }

    /// <summary>
    /// After the copy, the new node is selected, and AfterSelect opens its editor.
    /// </summary>
    private void ApplyDuplicate(string source, string newName)
    {
        workspace!.DuplicateConfig(source, newName);
        RebuildTreeAndSelect(newName);
    }

    private void ApplyRename(string oldName, string newName)
    {
        // The workspace rename runs first; if it throws, the editors and the tree stay unchanged.
        workspace!.RenameConfig(oldName, newName);
        // The old editor is dropped because its document belongs to the old name.
        if (editors.Remove(oldName, out var editor) && ReferenceEquals(current, editor))
        {
            current = null;
            editorHost.Controls.Clear();
            preview?.Attach(null);
        }
        editor?.Dispose();
        RebuildTreeAndSelect(newName);
    }

    internal void TestDuplicate(string source, string newName) => ApplyDuplicate(source, newName);

    /// <summary>
    /// Same steps as DeleteConfig without the confirmation, preview detach, title and status.
    /// </summary>
    internal void TestDelete(string name)
    {
        workspace!.DeleteConfig(name);
        if (editors.Remove(name, out var editor) && ReferenceEquals(current, editor))
        {
            current = null;
            editorHost.Controls.Clear();
        }
        editor?.Dispose();
        BuildTree();
    }

    internal void TestRename(string oldName, string newName) => ApplyRename(oldName, newName);

    /// <summary>
    /// After the rebuild the new name may sit in an unfilled folder, so all folders are filled and
    /// searched again. If the node is still missing, the config is opened directly without a tree
    /// selection.
    /// </summary>
    private void RebuildTreeAndSelect(string name)
    {
        BuildTree();
        UpdateTitle();
        // Содержимое папок дерево достраивает по разворачиванию: если узла не нашлось,
        // заполняем корневые папки и ищем снова.
        TreeNode[] found = tree.Nodes.Find(name, true);
        if (found.Length == 0)
        {
            foreach (TreeNode folder in tree.Nodes) FillLazyNode(folder);
            found = tree.Nodes.Find(name, true);
        }
        if (found.Length > 0)
        {
            found[0].EnsureVisible();
            // Selecting the node raises AfterSelect, which opens the editor; the nodes are new
            // after BuildTree, so the event fires.
            tree.SelectedNode = found[0];
        }
        else
            OpenConfig(name);
    }

    /// <summary>
    /// Only the selected node is re-marked; RefreshMarks after a save handles the rest.
    /// </summary>
    private void OnEdited()
    {
        UpdateTitle();
        if (tree.SelectedNode != null) MarkNode(tree.SelectedNode);
    }

    private void UpdateTitle()
    {
        string modName = workspace?.Mod != null ? workspace.Mod.Name : Loc.T("мод не открыт");
        // Example caption: Warhounds Mod Editor — My mod * when the workspace has unsaved changes.
        Text = AppTitle + " — " + modName + (workspace?.HasUnsavedChanges ?? false ? " *" : "");
    }

    /// <summary>3D-превью одежды: открывается отдельным окном и следит за выбранным конфигом.</summary>
    private void ShowPreview()
    {
        // Commit first so that the preview sees pending edits.
        if (workspace == null) return;
        current?.Commit();
        // One preview window at most: an existing one is re-attached and activated instead of
        // opening a second.
        if (preview == null || preview.IsDisposed)
        {
            preview = new ClothesPreviewForm(workspace);
            // Clearing the field on close lets the next call create a new window.
            preview.FormClosed += (_, _) => preview = null;
            preview.Attach(current?.Clothes);
            preview.Show(this);
        }
        else
        {
            preview.Attach(current?.Clothes);
            preview.Activate();
        }
    }

    private void UpdateMenu()
    {
        // The preview needs only a workspace; save, folder, publish, validate, texts and manifest
        // need an open mod.
        previewItem.Enabled = workspace != null;
        saveItem.Enabled = openFolderItem.Enabled = publishItem.Enabled =
            validateItem.Enabled = textsItem.Enabled = manifestItem.Enabled = workspace?.Mod != null;
    }

    private void BuildLanguageMenu()
    {
        languageMenu.DropDownItems.Clear();
        // Languages are listed in alphabetical order, and the workspace's current one is checked.
        foreach (string language in workspace!.Game.Languages().OrderBy(name => name))
        {
            var item = new ToolStripMenuItem(language) { Checked = language == workspace.Language };
            item.Click += (_, _) =>
            {
                // Clicking commits pending edits, switches the workspace language, stores it and
                // rebuilds this menu so the check moves.
                current?.Commit();
                workspace.Language = language;
                settings.Language = language;
                settings.Save();
                BuildLanguageMenu();
            };
            languageMenu.DropDownItems.Add(item);
        }
    }

    /// <summary>
    /// Язык интерфейса сохраняется в настройках и применяется после перезапуска:
    /// надписи задаются при создании окон.
    /// </summary>
    private void SetUiLanguage(string code)
    {
        // Choosing the active language does nothing; otherwise the choice is saved, and the
        // message is in both languages because the switch happens only after restart.
        if (code == Loc.Language) return;
        settings.UiLanguage = code;
        settings.Save();
        MessageBox.Show(this,
            "Язык интерфейса сменится после перезапуска редактора.\r\nThe interface language will change after the editor is restarted.",
            AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void SetStatus(string text) => status.Text = text;

    private void Save()
    {
        // Save does nothing without a mod.
        if (workspace?.Mod == null) return;
        current?.Commit();
        // Validates only the documents loaded so far, unlike ValidateMod and PublishMod, which
        // first open every patched config.
        var issues = Validator.Run(workspace, workspace.LoadedDocuments, true);
        int errors = issues.Count(issue => issue.Severity == IssueSeverity.Error);
        // Only errors trigger the prompt; warnings never stop a save. Yes saves anyway, No shows
        // the list instead of saving, Cancel stops.
        if (errors > 0)
        {
            var answer = MessageBox.Show(this,
                Loc.F($"Проверка нашла ошибок: {errors}. Сохранить всё равно?\r\n\r\n«Нет» — показать список."),
                Loc.T("Сохранение"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
            if (answer == DialogResult.Cancel) return;
            if (answer == DialogResult.No) { ValidationDialog.Show(this, issues, GoToIssue); return; }
        }
        try
        {
            // The result lists what was written; an empty list gives a plain confirmation.
            var saved = workspace.Save();
            SetStatus(saved.Count > 0 ? Loc.F($"Сохранено: {string.Join(", ", saved)}") : Loc.T("Сохранено"));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Loc.T("Сохранить не удалось: ") + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        // The title and the bold marks are refreshed even when the save threw.
        UpdateTitle();
        RefreshMarks();
    }

    /// <summary>
    /// With showWhenClean false, the dialog appears only when issues are found.
    /// </summary>
    private void ValidateMod(bool showWhenClean)
    {
        if (workspace == null) return;
        current?.Commit();
        // Открываем все конфиги мода, иначе они не попали бы в проверку.
        foreach (string name in workspace.Mod?.PatchedConfigs().ToList() ?? new List<string>())
            try { workspace.Open(name); }
            catch { /* испорченный конфиг проверка покажет как пустой */ }
        // The whole set of loaded documents is checked, including game configs opened for viewing.
        var issues = Validator.Run(workspace, workspace.LoadedDocuments, true);
        if (issues.Count > 0 || showWhenClean)
            ValidationDialog.Show(this, issues, GoToIssue);
    }

    /// <summary>
    /// Used by the validation dialog, editor links and TestOpen; after the node is selected and its
    /// editor opened, Select jumps to the issue's group and entry.
    /// </summary>
    private void GoToIssue(ValidationIssue issue)
    {
        // Конфиг мог лежать в неразвёрнутой папке: достраиваем дерево и ищем снова.
        TreeNode[] found = tree.Nodes.Find(issue.Config, true);
        if (found.Length == 0)
        {
            foreach (TreeNode folder in tree.Nodes) FillLazyNode(folder);
            found = tree.Nodes.Find(issue.Config, true);
        }
        // Selection opens the editor through AfterSelect; without a node the config is opened
        // directly.
        if (found.Length > 0) tree.SelectedNode = found[0];
        else OpenConfig(issue.Config);
        current?.Select(issue.Group, issue.Entry);
    }

    /// <summary>
    /// Steps: commit, save if needed, open every patched config, validate, choose the game, start
    /// Steam with that game's app id, then show the publish dialog. Each step can stop the process.
    /// </summary>
    private void PublishMod()
    {
        if (workspace?.Mod == null) return;
        current?.Commit();
        if (workspace.HasUnsavedChanges)
        {
            Save();
            // Save can leave unsaved changes when the user picks No or Cancel at the error prompt
            // or the write throws; publishing then stops.
            if (workspace.HasUnsavedChanges) return;
        }
        foreach (string name in workspace.Mod.PatchedConfigs().ToList())
            try { workspace.Open(name); } catch { /* проверка покажет конфиг как пустой */ }
        var issues = Validator.Run(workspace, workspace.LoadedDocuments, true);
        int errors = issues.Count(issue => issue.Severity == IssueSeverity.Error);
        // Errors block publishing outright; other issues ask for confirmation, and No shows the
        // list.
        if (errors > 0)
        {
            MessageBox.Show(this, Loc.F($"Проверка нашла ошибок: {errors}. Публикация отменена."),
                AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            ValidationDialog.Show(this, issues, GoToIssue);
            return;
        }
        if (issues.Count > 0 && MessageBox.Show(this,
                Loc.F($"Проверка нашла замечаний: {issues.Count}. Опубликовать всё равно?\r\n\r\n«Нет» — показать список."),
                AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
        {
            ValidationDialog.Show(this, issues, GoToIssue);
            return;
        }

        // Для какой игры мод: по папке, иначе по прошлому выбору, иначе вопрос.
        GameKind? kind = GameIdentity.Detect(workspace.Game.Root);
        // The choice is stored as a display name and turned back into a game with FromName.
        GameKind? remembered = GameIdentity.FromName(settings.GameChoice);
        if (kind == null) kind = remembered;
        else if (remembered != null && remembered != kind)
            MessageBox.Show(this,
                Loc.F($"Папка игры похожа на {GameIdentity.DisplayName(kind.Value)}, а в прошлый раз вы публиковали для {GameIdentity.DisplayName(remembered.Value)}. Публикуем для {GameIdentity.DisplayName(kind.Value)}."),
                AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Yes means Warhounds, No means Sparta 2035, Cancel stops publishing.
        if (kind == null)
        {
            var answer = MessageBox.Show(this,
                Loc.T("Не удалось определить игру. Это мод для Warhounds?\r\n\r\n«Нет» — Sparta 2035, «Отмена» — не публиковать."),
                AppTitle, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.Cancel) return;
            kind = answer == DialogResult.Yes ? GameKind.Warhounds : GameKind.Sparta2035;
        }
        // The final choice is remembered for the next publication.
        settings.GameChoice = GameIdentity.DisplayName(kind.Value);
        settings.Save();

        // Steam is started for the chosen game's app id; on failure its message is shown and
        // publishing stops.
        if (!Core.Steam.EnsureInit(GameIdentity.AppId(kind.Value), out string message))
        {
            MessageBox.Show(this, message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        PublishDialog.Show(this, workspace, kind.Value);
    }

    /// <summary>
    /// The dialog edits the manifest object in place; ManifestChanged marks it for saving, and
    /// UpdateTitle shows the workspace's unsaved state.
    /// </summary>
    private void EditManifest()
    {
        var mod = workspace?.Mod;
        if (mod == null) return;
        if (!ManifestDialog.Edit(this, mod.Manifest, Loc.T("Описание мода"))) return;
        mod.ManifestChanged = true;
        UpdateTitle();
    }

    private void EditTexts()
    {
        if (workspace?.Mod == null) return;
        current?.Commit();
        // A null key opens the texts without jumping to a particular key.
        LocalizationDialog.Show(this, workspace, null);
        UpdateTitle();
    }

    /// <summary>
    /// Добавляет в CharacterRedactorItemsLocalizationAndSprites запись для предмета
    /// конфига и, если ключа названия ещё нет в локализации мода, задаёт его текст
    /// в текущем языке; затем открывает тексты мода на этом ключе.
    /// </summary>
    internal void AddItemLocalization(string configName)
    {
        // Steps: commit, derive the sprite and text keys from the config's first entry, add the
        // item record, give the key a text if the mod has none, refresh references, rebuild the
        // items editor, then open the texts on that key.
        if (workspace?.Mod == null) return;
        current?.Commit();
        // Only the first entry of the config is used to build the keys.
        JObject? entry = workspace.Open(configName).Entries.FirstOrDefault()?.Current;
        (string SpriteKey, string TextKey)? keys = entry == null ? null : RedactorItems.Keys(configName, entry);
        // Null when the config has no entry or no keys can be built from it; the message names
        // gender and itemCategory as the fields needed.
        if (keys == null)
        {
            MessageBox.Show(this,
                Loc.T("Заполните пол (gender) и категорию (itemCategory) предмета: по ним строится ключ названия."),
                AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Returns the text key to use and reports through added whether a new record was written
        // or one already existed.
        string key = RedactorItems.Add(workspace, keys.Value.SpriteKey, keys.Value.TextKey, out bool added);

        // Ключ сразу получает текст в текущей локализации мода: текст игры, если он есть,
        // иначе сам ключ. Уже имеющиеся переводы не трогаются.
        ModProject mod = workspace.Mod;
        // The text goes into the workspace's current text language.
        string language = workspace.Language;
        // Example: for a key the mod lacks, the game's text is copied if the game has one;
        // otherwise the key itself becomes the text.
        if (!mod.Localization(language).ContainsKey(key))
            mod.SetText(language, key,
                (workspace.Game.Localization(language).TryGetValue(key, out string? gameText)
                    ? gameText : null) ?? key);

        // References are rebuilt so lookups see the newly added item.
        workspace.InvalidateReferences();

        // Файл предметов мог быть открыт в редакторе: пересоздаём его по новому содержимому.
        RefreshAfterExternalEdit(RedactorItems.ConfigName);
        // The items config now has changes, so the marks and the title are refreshed.
        RefreshMarks();
        UpdateTitle();

        SetStatus(added
            ? Loc.F($"В {RedactorItems.ConfigName} добавлен предмет {keys.Value.SpriteKey}")
            : Loc.F($"Предмет {keys.Value.SpriteKey} уже есть в {RedactorItems.ConfigName}"));

        // Opens the mod's texts at the new key; the title is updated again afterwards because the
        // dialog can change texts.
        LocalizationDialog.Show(this, workspace, key);
        UpdateTitle();
    }

    /// <summary>Для проверочного запуска: обновляет выделение правленых конфигов в дереве.</summary>
    internal void TestRefreshMarks() => RefreshMarks();

    /// <summary>
    /// Конфиг изменён в обход его редактора: редактор выбрасывается и, если он был
    /// открыт, создаётся заново по текущему содержимому.
    /// </summary>
    private void RefreshAfterExternalEdit(string configName)
    {
        // A config without a cached editor needs nothing: the next selection builds a fresh one.
        if (!editors.Remove(configName, out var editor)) return;
        // Only an editor that was on screen is rebuilt; a cached but hidden one is just discarded.
        bool wasCurrent = ReferenceEquals(current, editor);
        editor.Dispose();
        if (wasCurrent)
        {
            current = null;
            // current is cleared first, so OpenConfig does not call Commit on the disposed editor.
            OpenConfig(configName);
        }
    }

    /// <summary>
    /// Returns true when the caller may go on: no workspace, no unsaved changes, a successful save,
    /// or No, which drops the edits without saving.
    /// </summary>
    private bool ConfirmDiscard()
    {
        // Незавершённая правка поля переносится в документ до проверки несохранённых правок.
        current?.Commit();
        // Handles both a missing workspace (null) and no changes (false).
        if (workspace?.HasUnsavedChanges != true) return true;
        var answer = MessageBox.Show(this, Loc.T("В моде есть несохранённые правки. Сохранить?"),
            AppTitle, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        // Cancel keeps the edits and stops the caller's action.
        if (answer == DialogResult.Cancel) return false;
        // Saving here skips the check that Save runs. A failed save keeps the edits and the window.
        if (answer == DialogResult.Yes)
        {
            // If the save throws, false is returned, so the window and the edits stay.
            try { workspace.Save(); }
            catch (Exception ex)
            {
                MessageBox.Show(this, Loc.T("Сохранить не удалось: ") + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
        // Reached after a successful save or a No answer.
        return true;
    }

    /// <summary>
    /// Each paragraph of the help text is localized separately and joined into one message.
    /// </summary>
    private void ShowHelp()
    {
        MessageBox.Show(this,
            Loc.T("Редактор не меняет файлы игры. Все правки сохраняются в папку мода в виде патчей: ")
            + Loc.T("в файл попадает только то, что отличается от игры.\r\n\r\n")
            + Loc.T("• Слева — конфиги игры. Жирным выделены те, что меняет мод.\r\n")
            + Loc.T("• В списке записей: зелёные — новые, жёлтые — изменённые, серые — удалённые модом.\r\n")
            + Loc.T("• В таблице полей жирным выделены значения, отличающиеся от игры. Правый щелчок → Reset возвращает значение игры.\r\n")
            + Loc.T("• Пустое значение убирает поле из записи.\r\n")
            + Loc.T("• Кнопка «…» у списков открывает окно правки; у полей со ссылками есть выпадающий список идентификаторов.\r\n")
            + Loc.T("• Для поля с ключом текста под таблицей появляется сам текст: его можно править, он сохранится в локализацию мода.\r\n")
            + Loc.T("• F5 — проверка ссылок и значений, Ctrl+S — сохранение.\r\n\r\n")
            + Loc.T("Чтобы проверить мод, включите его в игре в окне модов главного меню."),
            AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
