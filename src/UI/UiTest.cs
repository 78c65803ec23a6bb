/*
 * Drives the main editor window end to end against real game data and a copy of a mod. Each step
 * records an ok or FAIL line in a shared log and can save a PNG of the window or of an open
 * dialog. A local Check counts failures. Exceptions thrown inside window event handlers are
 * counted through ThreadException. Any other exception stops the remaining steps and is counted
 * once. All steps share one form, one mod copy and one workspace, so later steps rely on edits
 * made earlier: the save near the end writes the Abilities, weapon and clothing edits made at the
 * start. The method writes uitest.txt into the output folder and returns 0 when nothing failed,
 * otherwise 1.
 */
using System.ComponentModel;
using Newtonsoft.Json.Linq;
using WarhoundsModEditor.Core;
using WarhoundsModEditor.Preview;

namespace WarhoundsModEditor.UI;

// Проверка окна: форма создаётся, заполняется настоящими данными,
// её действия проверяются, а состояния снимаются в картинки.
public static class UiTest
{
    /// <summary>
    /// Win32 call that returns how many GUI objects a process holds; the flags value 0 used below
    /// asks for GDI objects. The tree-marks check near the end compares this count with 2000.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    internal static extern uint GetGuiResources(nint process, uint flags);

    /// <summary>
    /// Creates outFolder if needed and runs every step in order. Screenshots, the log and the mod
    /// copy all go into outFolder. The return value is meant as a process exit code.
    /// </summary>
    public static int Run(string gameFolder, string sourceModFolder, string outFolder)
    {
        Directory.CreateDirectory(outFolder);
        var log = new System.Text.StringBuilder();
        var failures = 0;
        // Every check is logged, including those whose description is the empty string. Only a
        // false condition raises the failure count.
        void Check(bool condition, string what)
        {
            if (!condition) { failures++; }
            log.AppendLine((condition ? "ok  " : "FAIL") + " " + what);
        }

        // Текст из буфера обмена: до двадцати попыток, пока в буфере не окажется
        // ожидаемое значение
        string ClipboardText(string expected)
        {
            // Polls the clipboard up to 20 times with 50 ms pauses, so it gives up after roughly
            // one second. If the value never matches, it returns the last text it read, and the
            // caller's comparison then fails.
            var text = "";
            for (var attempt = 0; attempt < 20; attempt++)
            {
                // ExternalException is what Clipboard.GetText throws while another process holds
                // the clipboard open; that attempt counts as empty and the loop tries again.
                try { text = System.Windows.Forms.Clipboard.GetText(); }
                catch (System.Runtime.InteropServices.ExternalException) { text = ""; }
                if (text == expected) { break; }
                // Pumping messages lets the form finish any pending clipboard write before the
                // next read.
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(50);
            }
            return text;
        }

        // настройки приложения на диск не пишутся
        AppSettings.Persist = false;

        // мод копируется, чтобы тест мог править и сохранять
        var modCopy = Path.Combine(outFolder, "mod");
        // Removing an earlier copy first keeps files left in the same output folder by a previous
        // run out of this run's checks. This matters for the renamed and deleted configs further
        // down.
        if (Directory.Exists(modCopy)) { Directory.Delete(modCopy, true); }
        CopyFolder(sourceModFolder, modCopy);

        // конфиги вариантов одежды в копии мода убираются
        var stalePath = Path.Combine(modCopy, "Configs", "ClothingConfig", "ClothesTexturesConfigs");
        // With this folder gone, the clothing configs start from game values only. The clothing
        // patch file that is read after the save is then one written during this run.
        if (Directory.Exists(stalePath)) { Directory.Delete(stalePath, true); }

        // CatchException sends exceptions from window event handlers to ThreadException instead of
        // ending the application. WinForms requires this mode to be set before the first window is
        // created, which is why it comes before new MainForm().
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, args) =>
        {
            // A handler exception counts as one failure, but the test keeps going, because the
            // exception did not reach the surrounding try.
            failures++;
            log.AppendLine("FAIL исключение в обработчике окна: " + args.Exception?.ToString());
        };

        try
        {
            // A game folder with no recognisable root becomes a DirectoryNotFoundException. The
            // catch at the end turns it into a single counted failure, and no UI step runs.
            var root = GameData.FindRoot(gameFolder) ?? throw new DirectoryNotFoundException(gameFolder);

            // The form is disposed when the try block ends, after the explicit Close at the end of
            // the steps.
            using var form = new MainForm();
            form.Show();
            // The form is shown before data is loaded; the DoEvents that follows processes the
            // layout and paint messages this produces.
            form.OpenForTest(root, ModProject.Open(modCopy));
            Application.DoEvents();

            void Shot(string name)
            {
                // Pumping messages first makes the screenshot include repaints caused by the step
                // just taken.
                Application.DoEvents();
                Capture(form, Path.Combine(outFolder, name + ".png"));
            }

            // модальное окно открывается на время: таймер снимает его и закрывает
            void ShotDialog(string name, Action open)
            {
                // The timer is started before open() runs. open() blocks inside a modal dialog,
                // and the dialog's message loop still delivers the tick after 700 ms.
                var timer = new System.Windows.Forms.Timer { Interval = 700 };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    // Application.OpenForms lists forms in the order they were opened, so the last
                    // one that is not the main form is the dialog just shown. If there is none,
                    // nothing is captured.
                    var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != form);
                    if (dialog is null) { return; }
                    Capture(dialog, Path.Combine(outFolder, name + ".png"));
                    // Setting DialogResult on a modal form closes it, which makes open() return so
                    // the timer can be disposed.
                    dialog.DialogResult = DialogResult.Cancel;
                };
                timer.Start();
                open();
                timer.Dispose();
            }

            // --- Скриптовый ассет Abilities ---
            var abilities = form.TestOpen("Abilities", "", "AccurateShot");
            // TestOpen takes a config path, a group name and an entry key. Abilities entries sit
            // at the root, so the group is empty.
            Check(abilities.Grid.SelectedObject is JObjectView, "Abilities: запись открылась в таблице");
            // Prop looks up a field of the grid's current JObjectView by its exact name. Values in
            // this test are read and written with a null component argument.
            var recharge = Prop(abilities, "rechargeDuration");
            Check(recharge is not null && (string?)recharge.GetValue(null) == "3", "Abilities: rechargeDuration из мода = 3");
            // ShouldSerializeValue returning true is what PropertyGrid uses to draw a value as
            // changed (bold). This field differs from the game because the mod sets it.
            Check(recharge is not null && recharge.ShouldSerializeValue(abilities.Grid.SelectedObject), "Abilities: изменённое поле отмечено");
            Check(!string.IsNullOrEmpty(Prop(abilities, "title")?.Description), "Abilities: у поля есть описание");
            Shot("1_abilities");

            // The null-forgiving operators assume the fields above were found. If one is missing,
            // the NullReferenceException ends the run through the outer catch.
            recharge!.SetValue(null, "2");
            Prop(abilities, "actionPointPrice")!.SetValue(null, "2");
            var effects = Prop(abilities, "statusEffects")!;
            // A list of strings is not shown as plain text; its descriptor returns a JsonText
            // value that wraps the token.
            Check(effects.GetValue(null) is JsonText, "Abilities: список строк показан как JSON-значение");
            Check(((JFieldDescriptor)effects).Choices().Contains("Burning"), "Abilities: у statusEffects есть подсказки из StatusEffects");
            // Refresh repaints the grid so the edited values show in the next screenshot.
            abilities.Grid.Refresh();
            Shot("2_abilities_edited");

            // --- Конфиг-массив оружия ---
            var weapons = form.TestOpen("Modules/WeaponModuleConfig", "", "SniperRifleT1");
            // The expected price of 777 comes from the mod copy, not from the game config.
            Check((string?)Prop(weapons, "price")?.GetValue(null) == "777", "Weapons: цена из мода = 777");
            Check(((JFieldDescriptor)Prop(weapons, "weaponClass")!).Choices().Contains("DualSubmachine"), "Weapons: полный список классов оружия");
            Prop(weapons, "maxDamage")!.SetValue(null, "1"); // меньше minDamage — должна быть ошибка проверки
            // The maxDamage value below minDamage is left in place on purpose. The Validator run
            // near the end must report it, and the weapon patch written by the save is appended to
            // the log.
            Shot("3_weapons");

            // --- Справочник персонажей и разметка data по разделам ---
            // Персонаж лежит в группе uniqueCharacters, а не в самом корне
            var shop = form.TestOpen("CharactersShop", "uniqueCharacters", "shamanCharacter");
            // This entry is not at the config root. It is reached through the uniqueCharacters
            // group passed as the second argument.
            Check(shop?.Grid.SelectedObject is JObjectView, "CharactersShop: персонаж из группы uniqueCharacters открылся");
            // The nested data object is not offered as one field. Its children such as
            // characterClass show up directly, so the data field itself is absent.
            Check(Prop(shop!, "characterClass") is not null && Prop(shop!, "data") is null,
                "CharactersShop: поля data развёрнуты в общую таблицу");
            // Category names are compared after Loc.T, so the check holds whatever interface
            // language is active.
            Check(Prop(shop!, "characterClass")?.Category == Loc.T("1. Основное")
                  && Prop(shop!, "ident")?.Category == Loc.T("0. Запись найма"),
                "CharactersShop: поля разложены по разделам");
            Shot("4_shop");

            var rules = form.TestOpen("CharactersShop", "rotationConfigs", "Veteran");
            Check(Prop(rules!, "maxAmount")?.Category == Loc.T("0. Правило ротации"), "CharactersShop: раздел правила ротации");

            // --- Спавн — панель выбора наборов ---
            var spawn = form.TestOpen("AreaSpawnEnemyPowerConfig", "", "basic | 0 | 9 | Daamat");
            // The key is a composite of several values joined by " | ". It is passed exactly as
            // the editor lists it.
            Check(spawn?.Grid.SelectedObject is JObjectView, "AreaSpawnEnemyPowerConfig: запись по составному ключу открылась");
            Check(Prop(spawn!, "AreaSpawnPacks")?.Category == Loc.T("2. Наборы врагов на выбор"), "Спавн: разделы правила");
            // Controls.Find with searchAllChildren true searches the whole control tree of the
            // editor, not only its direct children.
            var spawnPanel = spawn!.Controls.Find("spawnPanel", true).FirstOrDefault() as SpawnPanel;
            Check(spawnPanel is not null && spawnPanel.Visible, "Спавн: панель наборов показана");
            Shot("5_spawn");

            // --- Набор врагов ---
            var pack = form.TestOpen("AreaSpawnPackConfig", "", "big_0_D_1");
            Check(Prop(pack!, "EnemiesAmountHard")?.Category == Loc.T("2. Добавки по сложности"), "Спавн: разделы набора");
            Shot("5b_spawn_pack");

            // --- Сложные поля, диалоги расширенного редактирования ---
            var scenario = form.TestOpen("Scenarios/Generic_Rescue", "scenariosData", "Start");
            // A scenario entry is opened through the scenariosData group, like the characters shop
            // groups above.
            Check(scenario?.Grid.SelectedObject is JObjectView, "Сценарий: блок Start открылся");
            Shot("6_scenario");

            // массив объектов: окно таблицы вместо сырого текста
            var stepsField = (JFieldDescriptor)Prop(scenario!, "stepsData")!;
            // The value arrives as JsonText. Its token is cast with as, so a non-array value
            // reaches the dialog as null.
            JToken? stepsResult = null;
            // ShotDialog screenshots the table dialog and cancels it. DialogResults.Cancelled is a
            // marker object, so the check compares by reference.
            ShotDialog("7_steps_dialog", () => stepsResult = ObjectListDialog.Edit(stepsField, ((JsonText)stepsField.GetValue(null)!).Token as JArray));
            Check(ReferenceEquals(stepsResult, DialogResults.Cancelled), "Окно массива объектов открылось и закрылось без правок");

            // массив строк: список с добавлением и удалением
            form.TestOpen("Modules/WeaponModuleConfig", "", "SniperRifleT1");
            // The weapon entry is opened again before this line. Its availableCharacterClass field
            // is then read through the weapons editor obtained earlier.
            var classes = (JFieldDescriptor)Prop(weapons!, "availableCharacterClass")!;
            // The string-list dialog gets the field's name, its array and its suggestion list.
            // Only a screenshot is taken, and its result is ignored.
            ShotDialog("8_list_dialog", () => StringListDialog.Edit(classes.Name, ((JsonText)classes.GetValue(null)!).Token as JArray, classes.Choices(), false));

            // --- Одежда, шейдеры, свойства ---
            var hat = form.TestOpen("ClothingConfig/ClothesTexturesConfigs/arafatkaHat_Hat_Male", "", "(общие настройки)");
            // The clothing config has a single entry with the key passed above; its editor exposes
            // the clothing panel as Clothes.
            var clothes = hat!.Clothes;
            Check(clothes is not null && clothes.Visible, "Одежда: панель материалов показана");
            // Five fields are checked: four that the panel shows must be absent from the grid, and
            // gender must still be in it.
            Check(Prop(hat!, "materials") is null && Prop(hat!, "baseTextures") is null && Prop(hat!, "gender") is not null && Prop(hat!, "shaders") is null && Prop(hat!, "paintableMesh") is null,
                "Одежда: materials, baseTextures, shaders и paintableMesh убраны из таблицы (они в панели), gender на месте");
            // разделы и описания таблицы полей одежды, как у прочих редакторов
            Check(Prop(hat!, "gender")?.Category == Loc.T("1. Предмет") && !string.IsNullOrEmpty(Prop(hat!, "gender")?.Description),
                "Одежда: поля разложены по разделам и описаны");
            Check(((JFieldDescriptor)Prop(hat!, "itemCategory")!).Choices().Contains("ArmorPatches"), "Одежда: у itemCategory полный список");
            var table = clothes!.Table;
            // The row count comes from the game's config for this hat: one default row plus 24
            // colour variants, 25 in all.
            Check(table.Rows.Count == 25,
                $"Одежда: в таблице строка по умолчанию и 24 цвета (строк {table.Rows.Count})");
            // In row 0 the tier cell holds "—", which marks the default set. Row 1 is the lowest
            // colour, 001.
            Check(table.Rows[0].Cells["tier"].Value as string == "—"
                  && table.Rows[1].Cells["color"].Value as string == "001",
                "Одежда: первая строка — по умолчанию, дальше цвета по возрастанию");
            Shot("9_clothes");

            // кнопки панели одежды по подписи
            System.Windows.Forms.Button PanelButton(string text)
            {
                // Buttons are found by their localized caption. First throws when none matches,
                // which ends the run through the outer catch.
                return AllControls(clothes!).OfType<System.Windows.Forms.Button>()
                    .First(button => button.Text == Loc.T(text));
            }

            string? ColorAt(int row) => (string?)table.Rows[row].Cells["color"].Value;
            string? TierAt(int row) => (string?)table.Rows[row].Cells["tier"].Value;

            // копируется выделенная ячейка целиком, а не вся строка
            table.CurrentCell = table.Rows[1].Cells["base"];
            // The clipboard is seeded with "before" so that a copy that did nothing cannot leave a
            // matching value behind. The non-empty check on baseValue keeps an empty cell from
            // passing trivially.
            var baseValue = (string)table.Rows[1].Cells["base"].Value!;
            System.Windows.Forms.Clipboard.SetText("before");
            clothes.CopyCurrentCell();
            Check(baseValue.Length > 0 && ClipboardText(baseValue) == baseValue, "Одежда: копируется выделенная ячейка, а не вся строка");
            table.CurrentCell = table.Rows[1].Cells["color"];
            clothes.CopyCurrentCell();
            // The message embeds the actual clipboard text and cell value so a failure shows what
            // was copied.
            Check(ClipboardText("001") == "001",
                $"Одежда: копируется ячейка цвета (в буфере «{System.Windows.Forms.Clipboard.GetText()}», ячейка «{table.CurrentCell?.Value}»)");

            // путь к файлу мода принимается только относительно папки Mods
            var probeFolder = Path.Combine(modCopy, "Assets", "Probe");
            Directory.CreateDirectory(probeFolder);
            // The probe files only need to exist at known places for the path rules below.
            File.WriteAllBytes(Path.Combine(probeFolder, "probe.png"), new byte[] { 0x89, 0x50, 0x4E, 0x47 }); // PNG-сигнатура
            var probeWorkspace = form.TestWorkspace;
            // Mod references are written relative to the Mods root, so they start with the mod's
            // folder name.
            var modFolderName = probeWorkspace.Mod.FolderName;
            // The last argument is true in this test where the path is a model (.fbx, .glb) and
            // false where it is a texture.
            Check(ClothesTextures.ClassifyAsset(probeWorkspace, modFolderName + "/Assets/Probe/probe.png", false) == ClothesTextures.AssetSource.Mod,
                "Пути: файл мода принимается от папки Mods");
            // A path written relative to the mod's own root is Missing. LegacyModPath rewrites it
            // to the form that starts with the folder name, and AssetProblem quotes that form in
            // its message.
            Check(ClothesTextures.ClassifyAsset(probeWorkspace, "Assets/Probe/probe.png", false) == ClothesTextures.AssetSource.Missing
                  && ClothesTextures.LegacyModPath(probeWorkspace, "Assets/Probe/probe.png") == modFolderName + "/Assets/Probe/probe.png"
                  && ClothesTextures.AssetProblem(probeWorkspace, "Assets/Probe/probe.png", false)!.Contains(modFolderName + "/Assets/Probe/probe.png"),
                "Пути: старый путь от корня мода не принимается, подсказка называет новый");
            // A second mod folder is created beside the copy, under the same Mods root, to test
            // references to other mods.
            var sharedFolder = Path.Combine(probeWorkspace.Mod.ModsRoot, "other_probe_mod", "Assets", "Shared");
            Directory.CreateDirectory(sharedFolder);
            File.WriteAllBytes(Path.Combine(sharedFolder, "shared.png"), new byte[] { 0x89, 0x50, 0x4E, 0x47 });
            // Both ".." paths lead out of a mod folder. other_probe_mod/Assets/../../x.png
            // collapses to x.png directly in the Mods root, and so does other_probe_mod/../x.png,
            // so AssetFile must return null for both.
            Check(ClothesTextures.ClassifyAsset(probeWorkspace, "other_probe_mod/Assets/Shared/shared.png", false) == ClothesTextures.AssetSource.Mod
                  && probeWorkspace.Mod.AssetPaths([".png"]).Contains("other_probe_mod/Assets/Shared/shared.png")
                  && ClothesTextures.PathFromDroppedFile(probeWorkspace, Path.Combine(sharedFolder, "shared.png"), false, out _) == "other_probe_mod/Assets/Shared/shared.png"
                  && probeWorkspace.Mod.AssetFile("other_probe_mod/Assets/../../x.png") is null
                  && probeWorkspace.Mod.AssetFile("other_probe_mod/../x.png") is null,
                "Пути: можно ссылаться на файлы другого мода из папки Mods, выход из папки мода отвергается");
            File.WriteAllBytes(Path.Combine(modCopy, "loose.png"), new byte[] { 0x89, 0x50, 0x4E, 0x47 });
            // The third condition uses a file that is never created. This shows that AssetFile
            // resolves a location inside a mod folder whether or not the file exists; null is kept
            // for paths that leave the mod folders.
            Check(ClothesTextures.ClassifyAsset(probeWorkspace, modFolderName + "/loose.png", false) == ClothesTextures.AssetSource.Mod
                  && ClothesTextures.PathFromDroppedFile(probeWorkspace, Path.Combine(modCopy, "loose.png"), false, out _) == modFolderName + "/loose.png"
                  && probeWorkspace.Mod.AssetFile(modFolderName + "/Other/x.png") is not null,
                "Пути: файл лежит где угодно внутри папки мода, не только в Assets");
            // файл в папке Mods вне папки любого мода
            File.WriteAllBytes(Path.Combine(probeWorkspace.Mod.ModsRoot, "outside_any_mod.png"), new byte[] { 1 });
            // A file in the Mods root itself belongs to no mod. It yields no path and a non-null
            // explanation in the out parameter.
            Check(ClothesTextures.PathFromDroppedFile(probeWorkspace, Path.Combine(probeWorkspace.Mod.ModsRoot, "outside_any_mod.png"), false, out var outsideModMessage) is null && outsideModMessage is not null,
                "Пути: файл в папке Mods вне папки какого-либо мода отклоняется с объяснением");
            // The extra file and the second mod are removed so the asset lists and checks below
            // see only the copy.
            File.Delete(Path.Combine(probeWorkspace.Mod.ModsRoot, "outside_any_mod.png"));
            Directory.Delete(Path.Combine(probeWorkspace.Mod.ModsRoot, "other_probe_mod"), true);
            // Going through the project's StreamingAssets/Mods folder is classified as
            // ThroughProject and is not accepted as a mod path.
            Check(ClothesTextures.ClassifyAsset(probeWorkspace, "Assets/StreamingAssets/Mods/mod/Assets/Probe/probe.png", false) == ClothesTextures.AssetSource.ThroughProject,
                "Пути: путь к файлу мода от корня проекта Unity не принимается");
            // This check needs the game project to contain that model file while no config lists
            // it. ClassifyAsset must still report Game, with no problem text.
            Check(probeWorkspace.HasGameProject && !probeWorkspace.Game.ClothesModelPaths.Contains("Assets/Content/pers/clothes/male/armor/m_sides_1.FBX")
                  && ClothesTextures.ClassifyAsset(probeWorkspace, "Assets/Content/pers/clothes/male/armor/m_sides_1.FBX", true) == ClothesTextures.AssetSource.Game
                  && ClothesTextures.AssetProblem(probeWorkspace, "Assets/Content/pers/clothes/male/armor/m_sides_1.FBX", true) is null,
                "Пути: существующий в проекте файл, не упомянутый в конфигах, не красный");
            Check(ClothesTextures.AssetProblem(probeWorkspace, "Assets/Nowhere/none.fbx", true) is not null,
                "Пути: несуществующая модель красная, причина названа");
            Check(ClothesTextures.ClassifyAsset(probeWorkspace, "Assets/Nowhere/none.png", false) == ClothesTextures.AssetSource.Missing,
                "Пути: неизвестный путь не принимается");
            // превью находит файлы по тем же правилам
            var resolver = new AssetResolver(probeWorkspace.Game, probeWorkspace.Mod);
            // AssetResolver is what the preview uses. It must accept only the folder-name form,
            // matching ClassifyAsset above.
            Check(resolver.Resolve(modFolderName + "/Assets/Probe/probe.png") is not null
                  && resolver.Resolve("Assets/Probe/probe.png") is null
                  && resolver.Resolve("Assets/StreamingAssets/Mods/mod/Assets/Probe/probe.png") is null,
                "Пути: превью находит файл мода по пути от папки Mods и не находит по старому пути и по пути от проекта");
            Check(AssetResolver.IsGameAssetPath("Assets/ProjectAssets/content/x.png")
                  && !AssetResolver.IsGameAssetPath("Assets/StreamingAssets/Mods/x.png"),
                "Пути: ассет игры — не из StreamingAssets");

            // сторонние модели: OBJ, glTF и GLB принимаются, DAE отклоняется
            File.WriteAllText(Path.Combine(probeFolder, "probe.obj"),
                "v 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n");
            // The GLB is built by hand: a 12-byte header (magic, version 2, total length), then an
            // 8-byte chunk header (length, type), then the JSON bytes including the two trailing
            // spaces. The total length is 12 + 8 + the JSON byte count.
            var glbJson = System.Text.Encoding.UTF8.GetBytes("{\"asset\":{\"version\":\"2.0\"}}  ");
            var glb = new System.Collections.Generic.List<byte>();
            // BitConverter writes in the machine's byte order; on little-endian machines this
            // matches the little-endian fields of the format.
            glb.AddRange(BitConverter.GetBytes(0x46546C67)); // "glTF"
            glb.AddRange(BitConverter.GetBytes(2));
            glb.AddRange(BitConverter.GetBytes(12 + 8 + glbJson.Length));
            glb.AddRange(BitConverter.GetBytes(glbJson.Length));
            glb.AddRange(BitConverter.GetBytes(0x4E4F534A)); // "JSON"
            glb.AddRange(glbJson);
            File.WriteAllBytes(Path.Combine(probeFolder, "probe.glb"), glb.ToArray());
            File.WriteAllText(Path.Combine(probeFolder, "probe.gltf"), "{\"asset\":{\"version\":\"2.0\"}}");
            File.WriteAllText(Path.Combine(probeFolder, "probe.dae"), "<COLLADA/>");
            // Each model file goes through ClothesTextures.Check with a minimal entry. Only the
            // dae file may produce an Error that names it. Every other format must instead produce
            // a Warning that names it.
            foreach (var extension in new[] { "obj", "glb", "gltf", "dae" })
            {
                // sourceFbx holds the model path whatever its format. gender and itemCategory are
                // filled so the entry is otherwise complete.
                var modelEntry = new JObject { ["sourceFbx"] = modFolderName + "/Assets/Probe/probe." + extension, ["gender"] = "Male", ["itemCategory"] = "LowerBody" };
                var modelMessages = new System.Collections.Generic.List<(IssueSeverity Severity, string Message)>();
                ClothesTextures.Check(probeWorkspace, "ClothingConfig/ClothesTexturesConfigs/probeModel_LowerBody_Male", modelEntry,
                    (severity, message) => modelMessages.Add((severity, message)));
                var formatError = modelMessages.Any(m => m.Severity == IssueSeverity.Error && m.Message.Contains("probe." + extension));
                Check(extension == "dae" ? formatError : !formatError, extension == "dae" ? "Модели: формат DAE отклоняется" : "Модели: " + extension.ToUpperInvariant() + " принимается без ошибки формата");
                Check(extension == "dae" || modelMessages.Any(m => m.Severity == IssueSeverity.Warning && m.Message.Contains("probe." + extension)),
                    "Модели: " + extension.ToUpperInvariant() + " без скина — предупреждение о жёсткой привязке");
            }
            // The whole probe folder, with every probe file, is removed; the drag-and-drop steps
            // later use their own Drop folder.
            Directory.Delete(probeFolder, true);
            // правка материала в таблице сразу попадает в конфиг
            table.Rows[1].Cells["mask"].Value = "Assets/ProjectAssets/Test/mask_new.png";
            // Writing a cell is followed by Commit with the row and column index. That is the step
            // this test uses to push a cell into the entry.
            clothes.Commit(1, table.Columns["mask"]!.Index);
            // Renaming colour 002 to 030 moves that variant to the end of the colour order. Row 2
            // then holds 003, which the override and preview steps below expect.
            table.Rows[2].Cells["color"].Value = "030";
            clothes.Commit(2, table.Columns["color"]!.Index);
            Application.DoEvents();
            // Clothing configs have one entry, so entry 0 is the hat, and its Current object is
            // the edited JSON.
            var hatEntry = hat.Document!.Entries[0];
            // FindSet takes the slot index, the tier and the colour; "00" is the tier of these
            // colour variants.
            Check((string?)ClothesTextures.FindSet(hatEntry.Current, 0, "00", "001")?["maskTexture"] == "Assets/ProjectAssets/Test/mask_new.png",
                "Одежда: правка текстуры попала в конфиг");
            Check(ClothesTextures.FindSet(hatEntry.Current, 0, "00", "002") is null && ClothesTextures.FindSet(hatEntry.Current, 0, "00", "030") is not null,
                "Одежда: цвет 002 переименован в 030");
            Check(hatEntry.State == EntryState.Modified && hat.Document!.HasChanges, "Одежда: запись отмечена изменённой");
            // Firebrick marks a texture path the game does not know; mask_new.png exists nowhere.
            Check(table.Rows[1].Cells["mask"].Style.ForeColor == System.Drawing.Color.Firebrick,
                "Одежда: неизвестная игре текстура выделена");
            Shot("10_clothes_edited");

            // значение свойства шейдера в наборе: по умолчанию или выбранного цвета
            JToken? ValueOf(string group, string name, string? tier = null, string? color = null)
            {
                // A null tier means the default set of slot 0. Otherwise the set with that tier
                // and colour is used. Any missing level in properties/group/name yields null.
                var set = tier is null
                    ? ClothesTextures.DefaultSet(hatEntry.Current, 0)
                    : ClothesTextures.FindSet(hatEntry.Current, 0, tier, color!);
                if (set is null) { return null; }
                return set["properties"]?[group]?[name];
            }

            // шейдер: список из ClothesShader
            var shaderBox = clothes.ShaderBox;
            // The shader list must match this order exactly, and the current material's shader
            // must be selected.
            Check(shaderBox.Items.Cast<string>().SequenceEqual(["HDRP/Lit", "HDRP/Hair", "Shader Graphs/DigitalHuman_Hair"])
                  && (string?)shaderBox.SelectedItem == "HDRP/Lit",
                "Одежда: список шейдеров из ClothesShader, выбран шейдер материала");
            shaderBox.SelectedItem = "Shader Graphs/DigitalHuman_Hair";
            Application.DoEvents();
            // Only changing the combo's selection writes the shader name of slot 0.
            Check(ClothesTextures.ShaderName(hatEntry.Current, 0) == "Shader Graphs/DigitalHuman_Hair",
                "Одежда: выбранный шейдер попал в shaders");
            Shot("10b_clothes_shader");

            // списки слота: материалы и части тела
            var partBox = AllControls(clothes).OfType<System.Windows.Forms.ComboBox>().First(box => box.Name == "partBox");
            // Lists and combos are found by control name; First throws when a name is missing.
            var partsList = AllControls(clothes).OfType<System.Windows.Forms.ListBox>().First(box => box.Name == "partsList");
            var materialBox = AllControls(clothes).OfType<System.Windows.Forms.ComboBox>().First(box => box.Name == "materialBox");
            // The empty first item stands for the enumeration's None value, and None itself is not
            // listed.
            Check(partBox.Items.Cast<string>().First() == "" && partBox.Items.Contains("RightLowerLeg") && !partBox.Items.Contains("None"),
                "Одежда: список частей тела — пустая строка (None) и значения TattooBodyPart");
            // пустое значение None не попадает в конфиг
            PanelButton("Добавить часть").PerformClick();
            // With the empty item selected, the add button must change neither the list nor the
            // config.
            Check(partsList.Items.Count == 0 && ClothesTextures.GetBodyParts(hatEntry.Current, 0).Count == 0,
                "Одежда: пустая строка (None) не добавляется");
            // добавление пишется в конфиг
            foreach (var item in new[] { "UpperBody", "Head", "Head" })
            {
                // UpperBody, Head and Head are added in that order. The config ends up with Head
                // before UpperBody, so parts are sorted by enumeration order and the second Head
                // is ignored.
                partBox.SelectedItem = item;
                PanelButton("Добавить часть").PerformClick();
            }
            Check(ClothesTextures.GetBodyParts(hatEntry.Current, 0).SequenceEqual(["Head", "UpperBody"])
                  && partsList.Items.Cast<string>().SequenceEqual(["Head", "UpperBody"]),
                "Одежда: части тела по порядку перечисления, без повторов");
            partsList.SelectedItem = "Head";
            PanelButton("Убрать часть").PerformClick();
            Check(ClothesTextures.GetBodyParts(hatEntry.Current, 0).SequenceEqual(["UpperBody"]),
                "Одежда: часть тела убрана");

            // новый слот: во всех списках по материалам прибавилось по элементу, выбран он,
            // а шейдер взят у предыдущего выбранного
            var slotsBefore = materialBox.Items.Count;
            // Adding a slot grows the four per-material arrays by one and selects the new slot.
            // Its zero-based index equals the old count: with one slot before, the new slot is
            // index 1 and each array has 2 items. The new slot shows only a default row, has no
            // body parts, and copies the shader of the slot selected before it.
            PanelButton("Добавить слот").PerformClick();
            Application.DoEvents();
            var hatConfigNow = hatEntry.Current;
            Check(materialBox.Items.Count == slotsBefore + 1
                  && materialBox.SelectedIndex == slotsBefore
                  && new[] { "materials", "baseTextures", "shaders", "paintableMesh" }.All(field => ((hatConfigNow[field] as JArray)?.Count == slotsBefore + 1))
                  && table.Rows.Count == 1
                  && partsList.Items.Count == 0
                  && (string?)shaderBox.SelectedItem == "Shader Graphs/DigitalHuman_Hair",
                "Одежда: новый слот добавлен во все списки по материалам, выбран и взял шейдер предыдущего слота");
            Shot("10d_clothes_slot");

            // колесо мыши над списками материала и шейдера не переключает их
            var slotBeforeWheel = materialBox.SelectedIndex;
            var shaderBeforeWheel = shaderBox.SelectedItem;
            // OnMouseWheel is protected, so it is called through reflection. HandledMouseEventArgs
            // lets the check see whether the control marked the wheel as handled.
            var mouseWheel = typeof(Control).GetMethod("OnMouseWheel",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
            // A delta of 120 is one wheel notch; the two boxes get opposite directions.
            // Items.Count > 1 makes sure there was another slot to switch to.
            var materialWheel = new System.Windows.Forms.HandledMouseEventArgs(System.Windows.Forms.MouseButtons.None, 0, 5, 5, 120);
            var shaderWheel = new System.Windows.Forms.HandledMouseEventArgs(System.Windows.Forms.MouseButtons.None, 0, 5, 5, -120);
            mouseWheel.Invoke(materialBox, [materialWheel]);
            mouseWheel.Invoke(shaderBox, [shaderWheel]);
            Check(materialBox.SelectedIndex == slotBeforeWheel && shaderBox.SelectedItem == shaderBeforeWheel
                  && materialWheel.Handled && shaderWheel.Handled && materialBox.Items.Count > 1,
                "Колесо мыши над списками материала и шейдера их не переключает");

            // разделитель между таблицей полей и панелью одежды
            var splitter = AllControls(hat).OfType<System.Windows.Forms.Splitter>().FirstOrDefault();
            // The splitter must sit between the grid above it and the clothing panel below it,
            // edge to edge.
            Check(splitter is not null && splitter.Top == hat.Grid.Bottom && clothes.Top == splitter.Bottom,
                "Одежда: между таблицей и панелью есть разделитель");
            if (splitter is not null)
            {
                var heightBefore = hat.Grid.Height;
                // For this layout, SplitPosition is the grid's height, so adding 60 should make
                // the grid exactly 60 pixels taller. The log line records the numbers to help when
                // this fails.
                splitter.SplitPosition = heightBefore + 60;
                Application.DoEvents();
                log.AppendLine($"     разделитель: было {heightBefore}, стало {hat.Grid.Height}, SplitPosition {splitter.SplitPosition}, MinExtra {splitter.MinExtra}, контейнер {splitter.Parent?.Height}");
                Check(hat.Grid.Height == heightBefore + 60 && clothes.Top == splitter.Bottom,
                    "Одежда: перетаскивание разделителя меняет высоту таблицы");
                Shot("10c_clothes_resized");
            }
            // материал и шейдер возвращаются к первому слоту
            materialBox.SelectedIndex = 0;
            // Slot 0 and HDRP/Lit are restored before the property panel checks, which expect the
            // first material.
            shaderBox.SelectedItem = "HDRP/Lit";
            Application.DoEvents();

            // --- Панель свойств выбранного варианта шейдера ---
            var propsPanel = clothes.Properties;
            var propChanges = 0;
            // propChanges counts Changed events, so the slider check can confirm the panel
            // reported its edit.
            propsPanel.Changed += () => propChanges++;
            // Row 0 is the default set, so the panel shows the default properties of slot 0.
            table.CurrentCell = table.Rows[0].Cells["base"];
            Application.DoEvents();

            System.Windows.Forms.Panel? RowNamed(string title)
            {
                // Each property row is a Panel holding a Label with its title. A row that the
                // panel hid returns null.
                return propsPanel.List.Controls.OfType<System.Windows.Forms.Panel>()
                    .FirstOrDefault(row => row.Controls.OfType<System.Windows.Forms.Label>().Any(l => l.Text == title));
            }

            IEnumerable<string> PropertyLabels()
            {
                // Collects the label text of every row, in panel order.
                return propsPanel.List.Controls.OfType<System.Windows.Forms.Panel>()
                    .SelectMany(row => row.Controls.OfType<System.Windows.Forms.Label>())
                    .Select(l => l.Text);
            }

            // подписи — имена из Properties шейдера
            var labels = PropertyLabels().ToList();
            Check(labels.Contains("Alpha Clipping") && labels.Contains("Material Type")
                  && labels.Contains("Smoothness Remap Min"),
                "Свойства: у HDRP/Lit показаны свойства шейдера с подписями");
            // выключение Alpha Clipping прячет порог
            AllControls(RowNamed("Alpha Clipping")!).OfType<System.Windows.Forms.CheckBox>().First().Checked = false;
            // Turning Alpha Clipping off must remove the threshold row, not just disable it.
            Application.DoEvents();
            Check(RowNamed("Alpha Threshold") is null, "Свойства: порог скрыт при выключенном Alpha Clipping");
            // включение показывает порог и пишет переключатель числом 1
            AllControls(RowNamed("Alpha Clipping")!).OfType<System.Windows.Forms.CheckBox>().First().Checked = true;
            Application.DoEvents();
            // The toggle is stored as the number 1 under floats/_AlphaCutoffEnable in the default
            // set.
            Check(RowNamed("Alpha Threshold") is not null && (double?)ValueOf("floats", "_AlphaCutoffEnable") == 1, "");
            // у DigitalHuman_Hair подписи без внутренних имён
            shaderBox.SelectedItem = "Shader Graphs/DigitalHuman_Hair";
            Application.DoEvents();
            // This collects the text of every control in the list, not only labels, so no internal
            // property name may appear anywhere in the rows.
            var hairRows = AllControls(propsPanel.List)
                .Select(control => control.Text).ToList();
            Check(hairRows.Contains("Alpha Clip Threshold") && !hairRows.Any(text => text.Contains("Vector1_") || text.Contains("Boolean_") || text.Contains("Color_")),
                "Свойства: у DigitalHuman_Hair подписи человекочитаемые, внутренних имён нет");

            var changesBefore = propChanges;
            var slider = AllControls(RowNamed("Alpha Clip Threshold")!).OfType<System.Windows.Forms.TrackBar>().First();
            // Half of the slider's range is expected to store 0.5 under the internal name read
            // here, within 0.000001. It must also raise Changed at least once.
            slider.Value = slider.Maximum / 2;
            Application.DoEvents();
            Check(Math.Abs(((double?)ValueOf("floats", "Vector1_D16DBCEB")).GetValueOrDefault(-1) - 0.5) < 0.000001 && propChanges > changesBefore,
                "Свойства: ползунок пишет значение в конфиг и сообщает об изменении");
            var thresholdBox = AllControls(RowNamed("Alpha Clip Threshold")!).OfType<System.Windows.Forms.TextBox>().First();
            // The value is typed with a comma as decimal separator, and Leave applies it; 0,25
            // must be stored as 0.25.
            thresholdBox.Text = "0,25";
            Leave(thresholdBox);
            Check(Math.Abs(((double?)ValueOf("floats", "Vector1_D16DBCEB")).GetValueOrDefault(-1) - 0.25) < 0.000001,
                "Свойства: число вводится в поле рядом с ползунком");
            // The "×" button removes the stored value, so ValueOf finds nothing and the shader
            // default applies.
            AllControls(RowNamed("Alpha Clip Threshold")!).OfType<System.Windows.Forms.Button>().First(button => button.Text == "×").PerformClick();
            Application.DoEvents();
            Check(ValueOf("floats", "Vector1_D16DBCEB") is null, "Свойства: «×» возвращает значение шейдера по умолчанию");

            // цвет: образец и каналы
            shaderBox.SelectedItem = "HDRP/Hair";
            Application.DoEvents();
            var colorRow = RowNamed("Specular Color")!;
            // The colour swatch is the panel with the Hand cursor. channel0 is the box for the
            // first colour channel.
            var swatch = AllControls(colorRow).OfType<System.Windows.Forms.Panel>()
                .First(panel => panel.Cursor == System.Windows.Forms.Cursors.Hand);
            var colorBox = AllControls(colorRow).OfType<System.Windows.Forms.TextBox>().First(box => box.Name == "channel0");
            colorBox.Text = "0.25";
            Leave(colorBox);
            var specular = ValueOf("colors", "_SpecularColor") as JArray;
            // The stored colour keeps four channels. The swatch shows 0.25 × 255 = 63.75, rounded
            // to 64.
            Check(specular is not null && specular.Count == 4 && Math.Abs((double)specular[0] - 0.25) < 0.000001
                  && swatch.BackColor.R == 64,
                "Свойства: обводка цвета выводится как число (0,25 * 255 = 64)");

            // Подбор цвета: во время выбора цвет уже пишется в конфиг, а после
            // «Отмена» возвращается. Вместо человека окно закрывает таймер.
            JArray? liveColor = null;
            // The tick runs inside the picker's modal loop. The hex box is found by MaxLength 7,
            // which fits #RRGGBB. After #FF0000 is applied, the config is read while the picker is
            // still open, then the picker is cancelled.
            var pickerTimer = new System.Windows.Forms.Timer { Interval = 500 };
            pickerTimer.Tick += (_, _) =>
            {
                pickerTimer.Stop();
                var picker = Application.OpenForms.OfType<ColorPickerDialog>().FirstOrDefault();
                if (picker is null) { return; }
                var hexBox = AllControls(picker).OfType<System.Windows.Forms.TextBox>()
                    .First(box => box.MaxLength == 7);
                hexBox.Text = "#FF0000";
                Leave(hexBox);
                liveColor = ValueOf("colors", "_SpecularColor") as JArray;
                Capture(picker, Path.Combine(outFolder, "10f_color_picker.png"));
                picker.DialogResult = DialogResult.Cancel;
            };
            pickerTimer.Start();
            // OnClick is protected, so the swatch is clicked through reflection. The call returns
            // only after the timer has cancelled the picker.
            typeof(Control).GetMethod("OnClick",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(swatch, [EventArgs.Empty]);
            pickerTimer.Dispose();
            var restored = ValueOf("colors", "_SpecularColor") as JArray;
            // While picking, the colour must already be written as red: channel 0 is 1 and channel
            // 1 is 0.
            Check(liveColor is not null && liveColor.Count == 4 && Math.Abs((double)liveColor[0] - 1) < 0.000001 && Math.Abs((double)liveColor[1]) < 0.000001,
                "Свойства: цвет попадает в конфиг, пока его подбирают в окне выбора, до «ОК»");
            // After Cancel the earlier 0.25 must be back in the config and on the swatch.
            Check(restored is not null && restored.Count == 4 && Math.Abs((double)restored[0] - 0.25) < 0.000001
                  && swatch.BackColor.R == 64,
                "Свойства: после «Отмена» цвет возвращён, чужой цвет не тронут");
            // перетаскивание за подпись числа
            shaderBox.SelectedItem = "Shader Graphs/DigitalHuman_Hair";
            Application.DoEvents();
            // A number's label uses the SizeWE cursor to show that it can be dragged left and
            // right.
            Check(propsPanel.RowLabel("Alpha Clip Threshold")?.Cursor == System.Windows.Forms.Cursors.SizeWE,
                "Свойства: у подписи числа курсор перетаскивания");
            // After the "×" reset above, a scrub with the arguments 25 and 1 must leave 0.1
            // stored.
            Check(propsPanel.TestScrub("Alpha Clip Threshold", 25f, 1f) && Math.Abs(((double?)ValueOf("floats", "Vector1_D16DBCEB")).GetValueOrDefault(-1) - 0.1) < 0.000001,
                "Свойства: перетаскивание числа меняет значение вправо-влево");
            // перетаскивание не выходит за диапазон 0..1
            propsPanel.TestScrub("Alpha Clip Threshold", 5000f, 1f);
            // A far larger scrub of 5000 stops at 1, the upper end of this property's range.
            Check(Math.Abs(((double?)ValueOf("floats", "Vector1_D16DBCEB")).GetValueOrDefault(-1) - 1) < 0.000001,
                "Свойства: перетаскивание не выходит за диапазон шейдера");
            // колесо мыши над ползунком порога не меняет значение
            var thresholdSlider = AllControls(RowNamed("Alpha Clip Threshold")!).OfType<System.Windows.Forms.TrackBar>().First();
            // The slider still holds 1 from the scrub above; a wheel notch over it must neither
            // move it nor change the stored value.
            var sliderValue = thresholdSlider.Value;
            var thresholdWheel = new System.Windows.Forms.HandledMouseEventArgs(System.Windows.Forms.MouseButtons.None, 0, 5, 5, -120);
            typeof(Control).GetMethod("OnMouseWheel",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(thresholdSlider, [thresholdWheel]);
            Check(thresholdSlider.Value == sliderValue && thresholdWheel.Handled
                  && Math.Abs(((double?)ValueOf("floats", "Vector1_D16DBCEB")).GetValueOrDefault(-1) - 1) < 0.000001,
                "Свойства: колесо над порогом его не меняет");
            shaderBox.SelectedItem = "HDRP/Lit";
            Application.DoEvents();
            // компонента векторного свойства
            var uvTilingOriginal = ValueOf("vectors", "_BaseColorMap_ST") as JArray;
            // If the vector is missing or does not have four components, the tiling x is taken as
            // 1.
            var uvTilingXOriginal = uvTilingOriginal is not null && uvTilingOriginal.Count == 4 ? (double)uvTilingOriginal[0] : 1d;
            Check(propsPanel.TestScrubComponent("UV Tiling/Offset (xy tiling, zw offset)", 0, 20f, 1f),
                "Свойства: у компонент вектора есть перетаскивание");
            var uvTiling = ValueOf("vectors", "_BaseColorMap_ST") as JArray;
            // The expected change scales with the size of the value: x = 1 or less gives +0.2 (1 →
            // 1.2), and x = 4 gives +0.8 (4 → 4.8). The tolerance is 0.02.
            var uvTilingDelta = 0.2 * Math.Max(1, Math.Abs(uvTilingXOriginal));
            Check(uvTiling is not null && uvTiling.Count == 4 && Math.Abs((double)uvTiling[0] - (uvTilingXOriginal + uvTilingDelta)) < 0.02,
                $"Свойства: компонента вектора меняется перетаскиванием (было {uvTilingXOriginal}, стало {uvTiling?[0]})");
            // колесо мыши над списком-перечислением не меняет выбор
            var materialTypeBox = AllControls(RowNamed("Material Type")!).OfType<System.Windows.Forms.ComboBox>().First();
            // Material Type is an enumeration shown as a combo; a wheel notch over it must keep
            // the same index.
            var materialTypeIndex = materialTypeBox.SelectedIndex;
            typeof(Control).GetMethod("OnMouseWheel",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(materialTypeBox, [new System.Windows.Forms.HandledMouseEventArgs(System.Windows.Forms.MouseButtons.None, 0, 5, 5, -120)]);
            Check(materialTypeBox.SelectedIndex == materialTypeIndex, "Свойства: колесо мыши над списком не меняет выбор");
            // переопределения у варианта цвета
            shaderBox.SelectedItem = "HDRP/Hair";
            Application.DoEvents();
            // Row 2 is a colour variant, so the panel shows only that variant's overrides. Other
            // properties can be added from AddBox.
            table.CurrentCell = table.Rows[2].Cells["base"];
            Application.DoEvents();
            // The log line lists the shown rows, the number of addable properties and the current
            // row, to help when the check fails.
            log.AppendLine($"     подмена: строки [{string.Join(" | ", PropertyLabels())}], список добавления {propsPanel.AddBox.Items.Count}, текущая строка {table.CurrentRow?.Index}");
            Check(!PropertyLabels().Contains("Specular Color")
                  && propsPanel.AddBox.Items.Count > 0,
                "Свойства: у варианта нет унаследованных свойств, есть список для добавления");
            // добавленное переопределение берёт значение строки «по умолч.»; убирается «×»
            for (var index = 0; index < propsPanel.AddBox.Items.Count; index++)
            {
                // Picks the Specular Color item by its text. If it is absent, the selection stays
                // as it was and the check below fails.
                if (propsPanel.AddBox.Items[index]!.ToString() == "Specular Color")
                {
                    propsPanel.AddBox.SelectedIndex = index;
                }
            }
            // The new override copies the default row's current value, which is 0.25 set earlier.
            // It is stored in the variant of tier 00 and colour 003, which row 2 now holds.
            AllControls(propsPanel).OfType<System.Windows.Forms.Button>().First(button => button.Name == "overrideAdd").PerformClick();
            Application.DoEvents();
            var addedColor = ValueOf("colors", "_SpecularColor", "00", "003") as JArray;
            Check(RowNamed("Specular Color") is not null && addedColor is not null && addedColor.Count == 4 && Math.Abs((double)addedColor[0] - 0.25) < 0.000001,
                "Свойства: добавленное переопределение берёт текущее значение строки «по умолч.»");
            AllControls(RowNamed("Specular Color")!).OfType<System.Windows.Forms.Button>().First(button => button.Text == "×").PerformClick();
            Application.DoEvents();
            Check(RowNamed("Specular Color") is null && ValueOf("colors", "_SpecularColor", "00", "003") is null,
                "Свойства: переопределение убирается кнопкой «×»");
            // снимок панели свойств в увеличенном окне
            var clientBefore = form.ClientSize;
            // The enlarged window fits the whole property panel in the screenshot; the earlier
            // size is restored right after.
            form.ClientSize = new System.Drawing.Size(1500, 1500);
            table.CurrentCell = table.Rows[0].Cells["base"];
            Application.DoEvents();
            Shot("10e_clothes_properties");
            form.ClientSize = clientBefore;
            Application.DoEvents();
            // After the size is restored, rows 2 and 0 are selected in turn and the shader is set
            // back to HDRP/Lit, leaving the panel on the default row and the first shader.
            table.CurrentCell = table.Rows[2].Cells["base"];
            table.CurrentCell = table.Rows[0].Cells["base"];
            shaderBox.SelectedItem = "HDRP/Lit";
            Application.DoEvents();

            // --- Путь к модели ---
            var modelBox = AllControls(clothes).OfType<System.Windows.Forms.TextBox>().First(box => box.Name == "modelBox");
            var originalModel = (string?)hatEntry.Current["sourceFbx"] ?? "";
            // The model box mirrors sourceFbx, and a game path must not be drawn in Firebrick.
            Check(originalModel.Length > 0 && modelBox.Text == originalModel && modelBox.ForeColor != System.Drawing.Color.Firebrick,
                "Модель: поле показывает sourceFbx, путь игры не красный");
            Check(Prop(hat!, "sourceFbx") is null && Prop(hat!, "canBeUsedOnlyWith") is null,
                "Модель и родители убраны из таблицы полей (они в панели)");
            modelBox.Text = "Assets/Probe3/model.fbx";
            // Leave applies the typed path. A path to nothing is still written to sourceFbx and is
            // then drawn in Firebrick.
            Leave(modelBox);
            Check((string?)hatEntry.Current["sourceFbx"] == "Assets/Probe3/model.fbx"
                  && modelBox.ForeColor == System.Drawing.Color.Firebrick,
                "Модель: правка пути попала в конфиг, несуществующий путь красный");
            modelBox.Text = originalModel;
            // Setting the original path back keeps the config unchanged for the save and preview
            // steps.
            Leave(modelBox);
            Check((string?)hatEntry.Current["sourceFbx"] == originalModel, "Модель: прежний путь возвращён");

            // --- Перетаскивание файла в ячейку ---
            var dropWorkspace = form.TestWorkspace;
            var dropFolder = System.IO.Path.Combine(modCopy, "Assets", "Drop");
            Directory.CreateDirectory(dropFolder);
            var dropTexture = System.IO.Path.Combine(dropFolder, "drop.png");
            // A real 8×8 PNG filled with OrangeRed lets the thumbnail be decoded; its centre pixel
            // must have red above 200.
            using (var bitmap = new Bitmap(8, 8))
            {
                using (var fill = Graphics.FromImage(bitmap)) { fill.Clear(System.Drawing.Color.OrangeRed); }
                bitmap.Save(dropTexture, System.Drawing.Imaging.ImageFormat.Png);
            }
            // One-byte files are enough here, because these checks only map dropped file locations
            // to references.
            File.WriteAllBytes(System.IO.Path.Combine(dropFolder, "model.glb"), [1]);
            File.WriteAllBytes(System.IO.Path.Combine(modCopy, "outside.png"), [1]);
            var dropTextureReference = modFolderName + "/Assets/Drop/drop.png";
            Check(ClothesTextures.PathFromDroppedFile(dropWorkspace, dropTexture, false, out _) == dropTextureReference,
                "Перетаскивание: файл мода даёт путь от папки Mods");
            Check(ClothesTextures.PathFromDroppedFile(dropWorkspace, System.IO.Path.Combine(dropFolder, "model.glb"), true, out _) == modFolderName + "/Assets/Drop/model.glb",
                "Перетаскивание: модель мода");
            // A file anywhere inside the mod folder, even outside Assets, gives a folder-name path
            // and no message.
            Check(ClothesTextures.PathFromDroppedFile(dropWorkspace, System.IO.Path.Combine(modCopy, "outside.png"), false, out var outsideMessage) == modFolderName + "/outside.png"
                  && outsideMessage is null,
                "Перетаскивание: файл внутри папки мода, но вне Assets, даёт путь от папки Mods");
            var projectRootForDrops = new AssetResolver(dropWorkspace.Game, dropWorkspace.Mod).ProjectRoot;
            // Files under the project's Assets are mapped to project-relative paths; this file is
            // never created.
            Check(projectRootForDrops is not null
                  && ClothesTextures.PathFromDroppedFile(dropWorkspace, System.IO.Path.Combine(projectRootForDrops, "Assets", "ProjectAssets", "Fake", "a.png"), false, out _) == "Assets/ProjectAssets/Fake/a.png",
                "Перетаскивание: файл проекта Unity даёт путь от корня проекта");
            Check(projectRootForDrops is not null
                  && ClothesTextures.PathFromDroppedFile(dropWorkspace, System.IO.Path.Combine(projectRootForDrops, "Assets", "StreamingAssets", "Mods", "other", "Assets", "a.png"), false, out _) is null,
                "Перетаскивание: файл из папки другого мода в проекте отклоняется");
            Check(ClothesTextures.PathFromDroppedFile(dropWorkspace, System.IO.Path.Combine(Path.GetTempPath(), "somewhere.png"), false, out _) is null,
                "Перетаскивание: файл из чужого места отклоняется");
            // The kind flag must match the file: a PNG dropped as a model and a GLB dropped as a
            // texture both yield null.
            Check(ClothesTextures.PathFromDroppedFile(dropWorkspace, dropTexture, true, out _) is null
                  && ClothesTextures.PathFromDroppedFile(dropWorkspace, System.IO.Path.Combine(dropFolder, "model.glb"), false, out _) is null,
                "Перетаскивание: текстура не принимается как модель, модель как текстура");
            var oldColor = (string?)table.Rows[3].Cells["color"].Value;
            // Dropping onto row 3's normal column writes normalTexture of that row's set and the
            // cell value. The set is looked up by the colour read before the drop.
            clothes.DropTexture(dropTexture, 3, table.Columns["normal"]!.Index);
            Check((string?)ClothesTextures.FindSet(hatEntry.Current, 0, "00", oldColor!)?["normalTexture"] == dropTextureReference
                  && (string?)table.Rows[3].Cells["normal"].Value == dropTextureReference,
                "Перетаскивание: файл в ячейке текстуры задал путь в конфиге и в таблице");
            // миниатюра готовится в фоне
            System.Drawing.Bitmap? thumbnail = null;
            // Thumbnails are made in the background, and Get returns null until one is ready. The
            // loop polls up to 100 times at 50 ms, about five seconds.
            for (int attempt = 0; attempt < 100 && thumbnail is null; attempt++)
            {
                thumbnail = dropWorkspace.Thumbnails.Get(dropTextureReference);
                Application.DoEvents();
                Thread.Sleep(50);
            }
            Check(thumbnail is not null && thumbnail.GetPixel(thumbnail.Width / 2, thumbnail.Height / 2).R > 200,
                "Плитка: миниатюра прочитана в способе превью и ждёт в ячейке");
            // ненайденная и незаданная текстура — заглушка
            Check(dropWorkspace.Thumbnails.Get("Assets/Nowhere/none.png") is null
                  && dropWorkspace.Thumbnails.Get("") is null
                  && TextureThumbnails.Placeholder.GetPixel(3, 3) == System.Drawing.Color.FromArgb(255, 128, 128, 128),
                "Значок: у ненайденной и незаданной текстуры серая заглушка");
            // The screenshot should show the finished thumbnail in its cell.
            Shot("10g_clothes_thumbnails");

            // --- Родительские конфиги ---
            var parentCombo = AllControls(clothes).OfType<System.Windows.Forms.ComboBox>().First(box => box.Name == "parentBox");
            var parentsList = AllControls(clothes).OfType<System.Windows.Forms.ListBox>().First(box => box.Name == "parentsList");
            var parentsBefore = ClothesTextures.GetParents(hatEntry.Current);
            // The candidate list must hold more than ten names, all for the same gender (_Male),
            // and must not include the hat itself.
            Check(parentCombo.Items.Count > 10
                  && parentCombo.Items.Cast<string>().All(name => name.EndsWith("_Male", StringComparison.OrdinalIgnoreCase) && name != "arafatkaHat_Hat_Male"),
                "Родители: в списке конфиги одежды того же пола, без самого предмета");
            var candidate = parentCombo.Items.Cast<string>().First(name => !parentsBefore.Contains(name));
            // The candidate is typed in upper case to show that matching ignores case. The stored
            // parent keeps the list's spelling.
            parentCombo.Text = candidate.ToUpperInvariant();
            AllControls(clothes).OfType<System.Windows.Forms.Button>().First(button => button.Name == "parentAdd").PerformClick();
            Check(ClothesTextures.GetParents(hatEntry.Current).Contains(candidate)
                  && parentsList.Items.Contains(candidate)
                  && !parentCombo.Items.Contains(candidate),
                "Родители: добавлен (регистр не важен), из выпадающего списка убран");
            parentsList.SelectedItem = candidate;
            AllControls(clothes).OfType<System.Windows.Forms.Button>().First(button => button.Name == "parentRemove").PerformClick();
            // Removing the parent restores the exact earlier list and offers the name in the combo
            // again.
            Check(ClothesTextures.GetParents(hatEntry.Current).SequenceEqual(parentsBefore)
                  && !parentsList.Items.Contains(candidate) && parentCombo.Items.Contains(candidate),
                "Родители: убран, снова доступен в списке");

            // --- Удаление варианта из середины и с конца ---
            var rowCountBefore = table.Rows.Count;
            // With 25 rows, middle is 22. Removing it must select the row that followed, now at
            // index 22. The panel's scroll position is kept to check that removal does not scroll.
            var middle = rowCountBefore - 3;
            var middleColor = ColorAt(middle);
            var middleTier = TierAt(middle);
            var afterMiddleColor = ColorAt(middle + 1);
            var lastColor = ColorAt(rowCountBefore - 1);
            var lastTier = TierAt(rowCountBefore - 1);
            log.AppendLine($"     удаление варианта: строк {rowCountBefore}, средний {middleTier}/{middleColor}, следующий {TierAt(middle + 1)}/{afterMiddleColor}, последний {lastTier}/{lastColor}");
            var scrollOffset = clothes.AutoScrollPosition;
            table.CurrentCell = table.Rows[middle].Cells["base"];
            PanelButton("Убрать").PerformClick();
            Check(table.Rows.Count == rowCountBefore - 1
                  && ClothesTextures.FindSet(hatEntry.Current, 0, middleTier!, middleColor!) is null
                  && ColorAt(table.CurrentCell!.RowIndex) == afterMiddleColor,
                $"Удаление варианта: без вопроса, выбран следующий (был {middleColor}, выбран {ColorAt(table.CurrentCell!.RowIndex)})");
            // убирая последний вариант, выбирается предыдущий
            table.CurrentCell = table.Rows[table.Rows.Count - 1].Cells["base"];
            // When the last row is removed, the row before it must be selected, and it must differ
            // from the removed colour.
            PanelButton("Убрать").PerformClick();
            Check(table.Rows.Count == rowCountBefore - 2
                  && ClothesTextures.FindSet(hatEntry.Current, 0, lastTier!, lastColor!) is null
                  && ColorAt(table.CurrentCell!.RowIndex) == ColorAt(table.Rows.Count - 1)
                  && ColorAt(table.CurrentCell!.RowIndex) != lastColor,
                "Удаление варианта: убран последний, выбран предыдущий");
            // After both removals the property panel still shows rows for the selected variant,
            // and the panel did not scroll.
            Check(propsPanel.List.Controls.Count > 0
                  && clothes.AutoScrollPosition == scrollOffset,
                "Удаление варианта: панель свойств показывает выбранную строку, прокрутка панели не сдвинулась");

            // --- Части тела добавляются по порядку перечисления ---
            partBox.SelectedItem = "Head";
            // Only UpperBody is left from earlier steps. Head, Back and Hips are added and must
            // come out in enumeration order: Head, UpperBody, Back, Hips.
            PanelButton("Добавить часть").PerformClick();
            partBox.SelectedItem = "Back";
            PanelButton("Добавить часть").PerformClick();
            partBox.SelectedItem = "Hips";
            PanelButton("Добавить часть").PerformClick();
            Check(partsList.Items.Cast<string>().SequenceEqual(["Head", "UpperBody", "Back", "Hips"]),
                "Части тела: добавлены по порядку перечисления");
            // после удаления выбирается следующая, после удаления последней — предыдущая
            partsList.SelectedItem = "Head";
            // Removing a middle part selects the next one, and removing the last part selects the
            // one before it.
            PanelButton("Убрать часть").PerformClick();
            Check((string?)partsList.SelectedItem == "UpperBody", "Части тела: после удаления выбрана следующая");
            partsList.SelectedItem = "Hips";
            PanelButton("Убрать часть").PerformClick();
            Check((string?)partsList.SelectedItem == "Back", "Части тела: убрана последняя, выбрана предыдущая");
            partsList.SelectedItem = "Back";
            PanelButton("Убрать часть").PerformClick();
            Check(partsList.Items.Cast<string>().SequenceEqual(["UpperBody"])
                  && (string?)partsList.SelectedItem == "UpperBody",
                "Части тела: остаётся UpperBody и она выбрана");

            // --- Несколько родителей добавляются и убираются ---
            var threeCandidates = ClothesTextures.ParentCandidates(dropWorkspace, "arafatkaHat_Hat_Male", hatEntry.Current).Take(3).ToList();
            // The three candidates must be appended after the existing parents, in the order they
            // were added.
            var parentsBeforeThree = ClothesTextures.GetParents(hatEntry.Current);
            foreach (var name in threeCandidates)
            {
                parentCombo.Text = name;
                AllControls(clothes).OfType<System.Windows.Forms.Button>().First(button => button.Name == "parentAdd").PerformClick();
            }
            Check(threeCandidates.Count == 3
                  && parentsList.Items.Cast<string>().Skip(parentsBeforeThree.Count).SequenceEqual(threeCandidates),
                "Родители: три добавлены по порядку");
            // Removing the first of three selects the next one, [1]. Removing the last, [2],
            // selects the one before it, again [1].
            parentsList.SelectedItem = threeCandidates[0];
            AllControls(clothes).OfType<System.Windows.Forms.Button>().First(button => button.Name == "parentRemove").PerformClick();
            Check((string?)parentsList.SelectedItem == threeCandidates[1], "Родители: после удаления выбран следующий");
            parentsList.SelectedItem = threeCandidates[2];
            AllControls(clothes).OfType<System.Windows.Forms.Button>().First(button => button.Name == "parentRemove").PerformClick();
            Check((string?)parentsList.SelectedItem == threeCandidates[1], "Родители: убран последний, выбран предыдущий");
            // вернуть исходное состояние
            parentsList.SelectedItem = threeCandidates[1];
            // Removing the remaining added parent must leave exactly the parent list from before
            // the three were added.
            AllControls(clothes).OfType<System.Windows.Forms.Button>().First(button => button.Name == "parentRemove").PerformClick();
            Check(ClothesTextures.GetParents(hatEntry.Current).SequenceEqual(parentsBeforeThree),
                "Родители: после удаления всех добавленных список прежний");

            // кандидаты в родители по полу и категории
            List<string> Candidates(string gender, string category)
            {
                // The probe name follows the prefab_category_gender pattern. The JSON is built by
                // string interpolation, so only the plain literal values passed below are used.
                return ClothesTextures.ParentCandidates(dropWorkspace, "probe_" + category + "_" + gender,
                    JObject.Parse($"{{\"gender\":\"{gender}\",\"itemCategory\":\"{category}\"}}"));
            }

            var armorPatchCandidates = Candidates("Male", "ArmorPatches");
            var armorMiscCandidates = Candidates("Female", "ArmorMisc");
            var clothPatchCandidates = Candidates("Male", "ClothesPatches");
            var hatCandidates = Candidates("Male", "Hat");
            // Each category draws parents from different categories: armour patches from armour of
            // the same gender, cloth patches from upper-body clothing, and hats from both.
            Check(armorPatchCandidates.Count > 0 && armorPatchCandidates.All(name => name.EndsWith("_Armor_Male", StringComparison.OrdinalIgnoreCase)),
                $"Родители: у нашивок брони только броня ({armorPatchCandidates.Count} шт.)");
            Check(armorMiscCandidates.Count > 0 && armorMiscCandidates.All(name => name.EndsWith("_Armor_Female", StringComparison.OrdinalIgnoreCase)),
                $"Родители: у обвесов брони только броня своего пола ({armorMiscCandidates.Count} шт.)");
            Check(clothPatchCandidates.Count > 0 && clothPatchCandidates.All(name => name.EndsWith("_UpperBody_Male", StringComparison.OrdinalIgnoreCase)),
                $"Родители: у нашивок одежды только верх одежды ({clothPatchCandidates.Count} шт.)");
            Check(hatCandidates.Count > armorPatchCandidates.Count && hatCandidates.Any(name => name.EndsWith("_Armor_Male", StringComparison.OrdinalIgnoreCase))
                  && hatCandidates.Any(name => name.EndsWith("_UpperBody_Male", StringComparison.OrdinalIgnoreCase)),
                "Родители: у головного убора и броня, и одежда");

            // --- Локализация новых предметов ---
            var keys = RedactorItems.Keys("ClothingConfig/ClothesTexturesConfigs/myNewHat_Hat_Male",
                Newtonsoft.Json.Linq.JObject.Parse("{\"gender\":\"Male\",\"itemCategory\":\"Hat\"}"));
            // Keys returns a (sprite key, text key) pair built from the gender in lower case, the
            // category and the prefab, or null. The positional pattern compares both parts.
            Check(keys is ("male/Hat/myNewHat", "redactorItem/male/Hat/myNewHat"),
                $"Локализация: ключи предмета ({keys?.SpriteKey} / {keys?.TextKey})");
            Check(RedactorItems.Keys("ClothingConfig/ClothesTexturesConfigs/x_Armor_Female",
                       Newtonsoft.Json.Linq.JObject.Parse("{\"gender\":\"Female\",\"itemCategory\":\"Armor\"}"))
                   is ("female/Armor/x", "redactorItem/female/Armor/x"), "");
            // An empty gender yields no keys at all.
            Check(RedactorItems.Keys("ClothingConfig/ClothesTexturesConfigs/x_Hat_Male",
                       Newtonsoft.Json.Linq.JObject.Parse("{\"gender\":\"\",\"itemCategory\":\"Hat\"}")) is null,
                "Локализация: без пола ключей нет");
            // новый предмет добавляется один раз, повторное добавление его не меняет
            var addedKey = RedactorItems.Add(dropWorkspace, keys!.Value.SpriteKey, keys.Value.TextKey, out var added);
            // Add returns the key it stored and reports through added whether an item was created.
            Check(added && addedKey == keys.Value.TextKey
                  && RedactorItems.Existing(dropWorkspace, keys.Value.SpriteKey) == keys.Value.TextKey,
                "Локализация: новый предмет добавлен в localization");
            // A second Add for the same sprite key with a different text key must add nothing and
            // keep the first text key.
            RedactorItems.Add(dropWorkspace, keys.Value.SpriteKey, "redactorItem/other", out var addedAgain);
            Check(!addedAgain && RedactorItems.Existing(dropWorkspace, keys.Value.SpriteKey) == keys.Value.TextKey,
                "Локализация: повторно предмет не добавляется и не меняется");
            // пометки изменённых конфигов в дереве не должны копить объекты GDI
            form.TestRefreshMarks();
            // Two refreshes in a row must not leave the process holding 2000 or more GDI objects.
            form.TestRefreshMarks();
            Check(GetGuiResources(System.Diagnostics.Process.GetCurrentProcess().Handle, 0) < 2000,
                "Дерево: отметки изменённых конфигов не копят объекты GDI");
            // окно текстов открывается на ключе предмета и сразу в режиме ввода;
            // таймер запоминает выбранный ключ и закрывает окно
            string? selectedKey = null;
            var selectedEditing = false;
            // The tick looks for the newest modal form other than the main form. It reads the key
            // in column 0 of the current row and whether column 1 is being edited, then cancels
            // the dialog.
            var localizationTimer = new System.Windows.Forms.Timer { Interval = 700 };
            localizationTimer.Tick += (_, _) =>
            {
                localizationTimer.Stop();
                var textsDialog = Application.OpenForms.Cast<Form>().LastOrDefault(dialog =>
                    dialog != form && dialog.Modal);
                var grid = textsDialog is null ? null : AllControls(textsDialog).OfType<System.Windows.Forms.DataGridView>().FirstOrDefault();
                if (textsDialog is null || grid is null) { return; }
                selectedKey = grid.CurrentRow?.Cells[0].Value as string;
                selectedEditing = grid.IsCurrentCellInEditMode
                                  && grid.CurrentCell?.ColumnIndex == 1;
                textsDialog.DialogResult = DialogResult.Cancel;
            };
            localizationTimer.Start();
            // AddItemLocalization opens the texts dialog modally, so this call returns only after
            // the timer has closed it.
            form.AddItemLocalization("ClothingConfig/ClothesTexturesConfigs/arafatkaHat_Hat_Male");
            localizationTimer.Dispose();
            const string itemKey = "redactorItem/male/head/hat/arafatkaHat";
            Check(selectedKey == itemKey && selectedEditing,
                $"Локализация: окно текстов открыто на ключе предмета, текст готов к вводу (ключ «{selectedKey}»)");
            // Even though the dialog was cancelled, the item's key must already exist in the mod's
            // texts for the current language.
            Check(dropWorkspace.Mod.Localization(dropWorkspace.Language).ContainsKey(itemKey),
                "Локализация: ключ предмета добавлен в тексты мода");

            // --- Окно превью ---
            form.TestShowPreview();
            // The preview is opened on the hat config that is currently open, whose name must
            // appear in the window title.
            var previewWindow = form.TestPreview;
            Check(previewWindow is not null, "Превью: окно открылось");
            if (previewWindow is not null)
            {
                // ждёт новых кадров после указанного, пока кадры не перестанут меняться (2,5 с: под Mono кадр рисуется до 2 с)
                int WaitForFrame(int after)
                {
                    // The wait returns once the frame count has passed after and no new frame has
                    // come for 2.5 s, or after 30 s in all. For example, with after 0 and one
                    // frame at 1 s, it returns 1 at about 3.5 s.
                    var watch = System.Diagnostics.Stopwatch.StartNew();
                    var lastChange = watch.ElapsedMilliseconds;
                    var count = previewWindow.FrameCount;
                    while (watch.ElapsedMilliseconds < 30000 && (count <= after || watch.ElapsedMilliseconds - lastChange < 2500))
                    {
                        Application.DoEvents();
                        Thread.Sleep(15);
                        if (previewWindow.FrameCount != count)
                        {
                            count = previewWindow.FrameCount;
                            lastChange = watch.ElapsedMilliseconds;
                        }
                    }
                    return count;
                }

                // Pixels are packed as 0xRRGGBB integers. A pixel counts as part of the model if
                // any channel differs from the background value 48 by more than 3. More than 3000
                // such pixels are required.
                var frames = WaitForFrame(0);
                var first = previewWindow.LastFrame;
                // фон окна серый; пиксели, заметно отличные от него, — изображение модели
                var shaded = first?.Pixels?.Count(p =>
                    Math.Abs((p >> 16 & 0xff) - 48) > 3 || Math.Abs((p >> 8 & 0xff) - 48) > 3 || Math.Abs((p & 0xff) - 48) > 3) ?? 0;
                Check((first?.Pixels is not null) && shaded > 3000, $"Превью: модель нарисована (закрашено {shaded} пикселей, {first?.Message})");
                Check(previewWindow.Text.Contains("arafatkaHat_Hat_Male"), "Превью: в заголовке имя конфига");
                // выбранный вариант показан подменой
                table.CurrentCell = table.Rows[2].Cells["base"];
                // Selecting row 2 makes the preview apply variant 003 in place of the default set;
                // the frame message names it.
                frames = WaitForFrame(frames);
                Check(previewWindow.LastFrame?.Message.Contains("003") == true, "Превью: выбранный вариант показан как подмена (" + previewWindow.LastFrame?.Message + ")");
                var beforeTexture = FrameHash(previewWindow.LastFrame);
                // Row 5's base texture is copied into row 2 and committed, so only the texture of
                // the variant on show changes.
                table.Rows[2].Cells["base"].Value = (string)table.Rows[5].Cells["base"].Value!;
                clothes.Commit(2, table.Columns["base"]!.Index);
                frames = WaitForFrame(frames);
                var afterTexture = FrameHash(previewWindow.LastFrame);
                Check(afterTexture != beforeTexture, "Превью: смена текстуры меняет кадр");
                shaderBox.SelectedItem = "HDRP/Hair";
                frames = WaitForFrame(frames);
                var afterShader = FrameHash(previewWindow.LastFrame);
                Check(afterShader != afterTexture, "Превью: смена шейдера меняет кадр");
                // свойства набора тоже входят в подмену
                var appliedSet = ClothesTextures.FindSet(hatEntry.Current, 0, "00", "003")!;
                // The properties are written straight into the JSON, bypassing the panel. The
                // following shader switch causes a new frame, and that frame must use the green
                // base colour.
                appliedSet["properties"] = Newtonsoft.Json.Linq.JObject.Parse(
                    "{\"colors\":{\"_BaseColor\":[0.1,0.9,0.1,1]}}");
                shaderBox.SelectedItem = "HDRP/Lit";
                frames = WaitForFrame(frames);
                var afterProperties = FrameHash(previewWindow.LastFrame);
                Check(afterProperties != afterTexture && afterProperties != afterShader, "Превью: цвет из свойств подмены меняет кадр");
                // ползунок свойства в панели пересобирает превью
                table.CurrentCell = table.Rows[0].Cells["base"];
                frames = WaitForFrame(frames);
                var beforeSlider = FrameHash(previewWindow.LastFrame);
                var smoothnessSlider = AllControls(RowNamed("Smoothness Remap Min")!).OfType<System.Windows.Forms.TrackBar>().First();
                // With the default row selected, moving a panel slider to its maximum must by
                // itself produce a different frame.
                smoothnessSlider.Value = smoothnessSlider.Maximum;
                frames = WaitForFrame(frames);
                Check(FrameHash(previewWindow.LastFrame) != beforeSlider, "Превью: ползунок свойства в панели меняет кадр");
                Shot("11_preview_main");
                Capture(previewWindow, Path.Combine(outFolder, "12_preview_window.png"));
                // The hash after the screenshots is the reference for the rotation check.
                var rendered = FrameHash(previewWindow.LastFrame);
                var view = previewWindow.View;
                // вращение левой кнопкой мыши (обработчики защищённые, вызываются через отражение)
                typeof(PreviewView).GetMethod("OnMouseDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                    .Invoke(view, [new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 1, 10, 10, 0)]);
                typeof(PreviewView).GetMethod("OnMouseMove", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                    .Invoke(view, [new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 0, 90, 30, 0)]);
                typeof(PreviewView).GetMethod("OnMouseUp", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                    .Invoke(view, [new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 1, 90, 30, 0)]);
                frames = WaitForFrame(frames);
                Check(FrameHash(previewWindow.LastFrame) != rendered, "Превью: вращение мышью меняет кадр");
                // перемещение средней кнопкой
                var beforeMove = FrameHash(previewWindow.LastFrame);
                // The same sequence with the middle button, from (10,10) to (70,40), must move the
                // model and change the frame.
                typeof(PreviewView).GetMethod("OnMouseDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                    .Invoke(view, [new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Middle, 1, 10, 10, 0)]);
                typeof(PreviewView).GetMethod("OnMouseMove", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                    .Invoke(view, [new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Middle, 0, 70, 40, 0)]);
                typeof(PreviewView).GetMethod("OnMouseUp", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                    .Invoke(view, [new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Middle, 1, 70, 40, 0)]);
                WaitForFrame(frames);
                Check(FrameHash(previewWindow.LastFrame) != beforeMove, "Превью: средняя кнопка мыши двигает модель");

                // Abilities is opened before the preview window is closed, and then TestPreview
                // must be null.
                form.TestOpen("Abilities", "", "AccurateShot");
                Application.DoEvents();
                previewWindow.Close();
                Application.DoEvents();
                Check(form.TestPreview is null, "Превью: окно закрывается");
            }

            // --- Проверка ошибок и сохранение только изменённых полей ---
            var problems = Validator.Run(form.TestWorkspace, form.TestWorkspace.LoadedDocuments, true);
            // The Validator runs over every loaded document. It must flag the unknown mask_new.png
            // and the minDamage/maxDamage conflict set up earlier.
            Check(problems.Any(p => p.Config == "ClothingConfig/ClothesTexturesConfigs/arafatkaHat_Hat_Male" && p.Message.Contains("mask_new.png")),
                "Проверка: поймана текстура, которой нет в игре");
            // The full list of problems is logged with severity, config and entry, whether or not
            // the checks pass.
            log.AppendLine("     проверка: замечаний " + problems.Count + string.Concat(problems.Select(p => $"\n       [{p.Severity}] {p.Config}/{p.Entry}: {p.Message}")));
            Check(problems.Any(p => p.Config == "Modules/WeaponModuleConfig" && p.Message.Contains("minDamage")),
                "Проверка: поймано minDamage > maxDamage");

            // Save returns the names of what it wrote; they are logged.
            var saved = form.TestWorkspace.Save();
            log.AppendLine("     сохранено: " + string.Join(", ", saved));

            var patch = File.ReadAllText(Path.Combine(modCopy, "Configs", "Abilities.json"));
            // The two fields were set as the strings "2" but must be saved as the JSON number 2.
            // abilityType was never edited, so it must not appear in the patch.
            Check(patch.Contains("\"rechargeDuration\": 2") && patch.Contains("\"actionPointPrice\": 2"),
                "Сохранение: патч Abilities содержит обе правки");
            Check(!patch.Contains("abilityType"), "Сохранение: в патче нет неизменённых полей");
            var patchFile = Path.Combine(modCopy, "Configs", "ClothingConfig", "ClothesTexturesConfigs", "arafatkaHat_Hat_Male.json");
            // A missing patch file reads as the empty string, so the checks below fail instead of
            // throwing.
            var clothesPatch = File.Exists(patchFile) ? File.ReadAllText(patchFile) : "";
            // The clothing patch must hold the edited texture, the renamed colour, the slot arrays
            // and the body parts. spawnFromAddressables, an unedited field, must be left out.
            Check(clothesPatch.Contains("mask_new.png") && clothesPatch.Contains("\"030\"")
                  && !clothesPatch.Contains("spawnFromAddressables") && clothesPatch.Contains("\"shaders\"")
                  && clothesPatch.Contains("\"paintableMesh\"") && clothesPatch.Contains("UpperBody")
                  && clothesPatch.Contains("\"baseTextures\""),
                "Сохранение: патч одежды содержит материалы, шейдеры, части тела и новый слот, но не остальные поля");
            var configFolder = Path.Combine(modCopy, "Configs", "ClothingConfig", "ClothesTexturesConfigs");

            // Дублирование конфига одежды: имя делится на префаб и суффикс пола/категории,
            // копия ложится рядом с исходным файлом
            var (prefab, suffix) = ClothesTextures.SplitName("arafatkaHat_Hat_Male",
                form.TestWorkspace.Open("ClothingConfig/ClothesTexturesConfigs/arafatkaHat_Hat_Male").BuildCurrent() as Newtonsoft.Json.Linq.JObject);
            // SplitName takes the name and the built config and separates the prefab from the
            // "_category_gender" suffix.
            Check(prefab == "arafatkaHat" && suffix == "_Hat_Male", "Дублирование: имя делится на префаб и суффикс «_категория_пол»");
            // The suggested prefix is checked against ConfigNameTaken; arafatkaHatCopy is expected
            // to be free.
            Check(ClothesTextures.SuggestCopyPrefix(prefab, suffix, form.TestWorkspace.ConfigNameTaken) == "arafatkaHatCopy",
                "Дублирование: предложено имя с Copy");
            // The copy must be written to the same folder as the source and must match it exactly
            // when built.
            form.TestDuplicate("ClothingConfig/ClothesTexturesConfigs/arafatkaHat_Hat_Male", "ClothingConfig/ClothesTexturesConfigs/arafatkaHatCopy_Hat_Male");
            Check(File.Exists(Path.Combine(configFolder, "arafatkaHatCopy_Hat_Male.json")),
                "Дублирование: файл копии лежит в той же папке, что исходный");
            var copy = form.TestWorkspace.Open("ClothingConfig/ClothesTexturesConfigs/arafatkaHatCopy_Hat_Male");
            Check(Newtonsoft.Json.Linq.JToken.DeepEquals(copy.BuildCurrent(),
                      form.TestWorkspace.Open("ClothingConfig/ClothesTexturesConfigs/arafatkaHat_Hat_Male").BuildCurrent()),
                "Дублирование: копия совпадает с исходным конфигом");
            // The copy's name must be taken, and it must not count as a game config.
            Check(form.TestWorkspace.ConfigNameTaken("ClothingConfig/ClothesTexturesConfigs/arafatkaHatCopy_Hat_Male")
                  && !form.TestWorkspace.IsGameConfig("ClothingConfig/ClothesTexturesConfigs/arafatkaHatCopy_Hat_Male"),
                "Дублирование: копия есть только в моде");
            var refused = false;
            // Duplicating onto a name that now exists must throw InvalidOperationException.
            try { form.TestDuplicate("ClothingConfig/ClothesTexturesConfigs/arafatkaHat_Hat_Male", "ClothingConfig/ClothesTexturesConfigs/arafatkaHatCopy_Hat_Male"); }
            catch (InvalidOperationException) { refused = true; }
            Check(refused, "");

            // Переименование конфига одежды; игровые конфиги переименовать нельзя
            var renameRefused = false;
            // Renaming a game config must throw InvalidOperationException, and the hat's patch
            // file must stay.
            try { form.TestRename("ClothingConfig/ClothesTexturesConfigs/arafatkaHat_Hat_Male", "ClothingConfig/ClothesTexturesConfigs/myNiceHat_Hat_Male"); }
            catch (InvalidOperationException) { renameRefused = true; }
            Check(renameRefused && File.Exists(patchFile), "Переименование: конфиг игры переименовать нельзя");
            form.TestRename("ClothingConfig/ClothesTexturesConfigs/arafatkaHatCopy_Hat_Male", "ClothingConfig/ClothesTexturesConfigs/myNiceHat_Hat_Male");
            Check(!File.Exists(Path.Combine(configFolder, "arafatkaHatCopy_Hat_Male.json"))
                  && File.Exists(Path.Combine(configFolder, "myNiceHat_Hat_Male.json")),
                "Переименование: файл мода переехал под новое имя");
            Check(form.TestOpen("ClothingConfig/ClothesTexturesConfigs/myNiceHat_Hat_Male", "", "(общие настройки)") is not null,
                "Переименование: конфиг открывается под новым именем");
            // This rename changes only letter case. File.Exists ignores case on Windows, so the
            // check compares the exact file names listed by GetFiles.
            form.TestRename("ClothingConfig/ClothesTexturesConfigs/myNiceHat_Hat_Male", "ClothingConfig/ClothesTexturesConfigs/MyNiceHat_Hat_Male");
            Check(Directory.GetFiles(configFolder, "*.json").Any(file => Path.GetFileName(file) == "MyNiceHat_Hat_Male.json"),
                "Переименование: смена регистра букв меняет имя файла");

            // Смена пола и категории в таблице переименовывает конфиг под новый суффикс
            var armorEntry = Newtonsoft.Json.Linq.JObject.Parse("{\"gender\":\"Male\",\"itemCategory\":\"Armor\"}");
            // NameAfterIdentityChange takes the current name, the entry, the changed field and its
            // old value. It returns the name with the new suffix, or null when the name did not
            // end with the old values or nothing changed.
            Check(ClothesTextures.NameAfterIdentityChange("ClothingConfig/ClothesTexturesConfigs/party_Hat_Male", armorEntry, "itemCategory", "Hat")
                  == "ClothingConfig/ClothesTexturesConfigs/party_Armor_Male",
                "Смена категории: party_Hat_Male → party_Armor_Male");
            Check(ClothesTextures.NameAfterIdentityChange("ClothingConfig/ClothesTexturesConfigs/party_Armor_Male",
                      Newtonsoft.Json.Linq.JObject.Parse("{\"gender\":\"Female\",\"itemCategory\":\"Armor\"}"), "gender", "Male")
                  == "ClothingConfig/ClothesTexturesConfigs/party_Armor_Female",
                "Смена пола: party_Armor_Male → party_Armor_Female");
            Check(ClothesTextures.NameAfterIdentityChange("ClothingConfig/ClothesTexturesConfigs/party_Hat_Male",
                      Newtonsoft.Json.Linq.JObject.Parse("{\"gender\":\"Male\",\"itemCategory\":\"Armor\"}"), "itemCategory", "Armor") is null
                  && ClothesTextures.NameAfterIdentityChange("ClothingConfig/ClothesTexturesConfigs/party_Hat_Male",
                      Newtonsoft.Json.Linq.JObject.Parse("{\"gender\":\"Male\",\"itemCategory\":\"Hat\"}"), "itemCategory", "Hat") is null,
                "Смена категории: имя, которое и так не соответствовало прежним полям, и неизменённое имя не трогаются");

            // меняет поле записи и переименовывает конфиг под новые пол и категорию
            void SetIdentityField(string config, string field, string newValue, string oldValue)
            {
                // The field is set on the open entry first. RenameForIdentity then gets the old
                // value to work out the suffix the name had.
                form.TestWorkspace.Open(config).Entries[0].Current[field] = newValue;
                form.RenameForIdentity(config, field, oldValue);
            }

            var originalName = "ClothingConfig/ClothesTexturesConfigs/MyNiceHat_Hat_Male";
            // Hat → Armor renames MyNiceHat_Hat_Male to MyNiceHat_Armor_Male, moves the file, and
            // keeps the new value in the built config.
            SetIdentityField(originalName, "itemCategory", "Armor", "Hat");
            var afterCategoryName = "ClothingConfig/ClothesTexturesConfigs/MyNiceHat_Armor_Male";
            Check(File.Exists(Path.Combine(configFolder, "MyNiceHat_Armor_Male.json"))
                  && !File.Exists(Path.Combine(configFolder, "MyNiceHat_Hat_Male.json"))
                  && (string?)form.TestWorkspace.Open(afterCategoryName).BuildCurrent()["itemCategory"] == "Armor",
                "Смена категории в таблице: конфиг переименован, файл переехал, поле сохранено");
            SetIdentityField(afterCategoryName, "gender", "Female", "Male");
            var afterCategoryGender = "ClothingConfig/ClothesTexturesConfigs/MyNiceHat_Armor_Female";
            Check(File.Exists(Path.Combine(configFolder, "MyNiceHat_Armor_Female.json"))
                  && !File.Exists(Path.Combine(configFolder, "MyNiceHat_Armor_Male.json")),
                "Смена пола в таблице: конфиг переименован");
            // обратно — к прежнему имени
            SetIdentityField(afterCategoryGender, "gender", "Male", "Female");
            // Gender is changed back first and then category, so the second call starts from
            // MyNiceHat_Armor_Male.
            SetIdentityField(afterCategoryName, "itemCategory", "Hat", "Armor");
            Check(File.Exists(Path.Combine(configFolder, "MyNiceHat_Hat_Male.json"))
                  && !File.Exists(Path.Combine(configFolder, "MyNiceHat_Armor_Male.json")),
                "Смена полей обратно возвращает прежнее имя");
            // у конфига игры меняется только поле, имя остаётся
            form.TestWorkspace.Open("ClothingConfig/ClothesTexturesConfigs/arafatkaHat_Hat_Male").Entries[0].Current["itemCategory"] = "Armor";
            // Game configs keep their name, so only the field changes. It is set back to Hat right
            // after so the hat config matches the game again.
            form.RenameForIdentity("ClothingConfig/ClothesTexturesConfigs/arafatkaHat_Hat_Male", "itemCategory", "Hat");
            Check(form.TestWorkspace.IsLoaded("ClothingConfig/ClothesTexturesConfigs/arafatkaHat_Hat_Male")
                  && !File.Exists(Path.Combine(configFolder, "arafatkaHat_Armor_Male.json")),
                "Смена категории у конфига игры: имя не меняется");
            form.TestWorkspace.Open("ClothingConfig/ClothesTexturesConfigs/arafatkaHat_Hat_Male").Entries[0].Current["itemCategory"] = "Hat";

            // Удаление конфига: файл мода стирается, имя освобождается;
            // игровой конфиг удалить нельзя
            var doomedFile = Path.Combine(configFolder, "MyNiceHat_Hat_Male.json");
            var deleteRefused = false;
            // Deleting a game config must throw InvalidOperationException, and the hat's patch
            // file must survive.
            try { form.TestDelete("ClothingConfig/ClothesTexturesConfigs/arafatkaHat_Hat_Male"); }
            catch (InvalidOperationException) { deleteRefused = true; }
            Check(deleteRefused && File.Exists(patchFile), "Удаление: конфиг игры удалить нельзя");
            Check(File.Exists(doomedFile), "Удаление: файл конфига мода на месте до удаления");
            // Deleting the mod's own config removes its file and frees its name for reuse.
            form.TestDelete("ClothingConfig/ClothesTexturesConfigs/MyNiceHat_Hat_Male");
            Check(!File.Exists(doomedFile) && !form.TestWorkspace.ConfigNameTaken("ClothingConfig/ClothesTexturesConfigs/MyNiceHat_Hat_Male"),
                "Удаление: файл конфига мода стёрт, имя свободно");

            // The saved Abilities and weapon patches are appended so the log shows what was
            // written.
            log.AppendLine(patch);
            log.AppendLine(File.ReadAllText(Path.Combine(modCopy, "Configs", "Modules", "WeaponModuleConfig.json")));
            form.Close();
        }
        catch (Exception ex)
        {
            // One failure is counted for the whole aborted run, plus whatever checks had already
            // failed.
            failures++;
            log.AppendLine("EXCEPTION " + ex);
        }

        log.AppendLine(failures == 0 ? "ИТОГ: ошибок нет" : "ИТОГ: ошибок " + failures);
        // The log is written as UTF-8 without a byte-order mark.
        File.WriteAllText(Path.Combine(outFolder, "uitest.txt"), log.ToString(), new System.Text.UTF8Encoding(false));
        return failures == 0 ? 0 : 1;
    }

    // Mono's DrawToBitmap paints the control alone, without its child controls, so under Mono the
    // picture is copied from the screen, as far as the screen shows it.
    static void Capture(Control control, string file)
    {
        // Bitmap throws ArgumentException for a zero width or height, so the control must have a
        // non-empty client area.
        using var bmp = new Bitmap(control.ClientSize.Width, control.ClientSize.Height);
        // Only the part of the client area that lies on the virtual desktop can be copied from the
        // screen. The rest of the bitmap stays blank.
        var shown = Rectangle.Intersect(control.RectangleToScreen(control.ClientRectangle), SystemInformation.VirtualScreen);
        // Type.GetType("Mono.Runtime") is null outside Mono, where DrawToBitmap is used.
        if (Type.GetType("Mono.Runtime") is null) { control.DrawToBitmap(bmp, new Rectangle(Point.Empty, control.ClientSize)); }
        else if (!shown.IsEmpty) { using var graphics = Graphics.FromImage(bmp); graphics.CopyFromScreen(shown.Location, control.PointToClient(shown.Location), shown.Size); }
        bmp.Save(file, System.Drawing.Imaging.ImageFormat.Png);
    }

    /// <summary>
    /// Recursively copies every file and subfolder, overwriting files that are already there.
    /// </summary>
    static void CopyFolder(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source)) { File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true); }
        foreach (var folder in Directory.GetDirectories(source)) { CopyFolder(folder, Path.Combine(target, Path.GetFileName(folder))); }
    }

    internal static PropertyDescriptor? Prop(ConfigEditorControl editor, string name)
    {
        // Returns null when the grid shows nothing or an object that is not a JObjectView. Callers
        // then see every field as missing.
        if (editor.Grid.SelectedObject is not JObjectView view)
        {
            return null;
        }
        // Names are matched exactly, and the first matching descriptor wins.
        return view.GetProperties().Cast<PropertyDescriptor>().FirstOrDefault(p => p.Name == name);
    }

    // все вложенные элементы на любом уровне
    internal static IEnumerable<System.Windows.Forms.Control> AllControls(System.Windows.Forms.Control parent)
    {
        // Walks the tree depth-first, each child before its own children. Parent itself is not
        // included, and the sequence is lazy, so it reflects the controls at the time it is
        // enumerated.
        return parent.Controls.Cast<System.Windows.Forms.Control>().SelectMany(child => new[] { child }.Concat(AllControls(child)));
    }

    // уход фокуса с поля: поле применяет введённый текст
    internal static void Leave(System.Windows.Forms.Control control)
    {
        // OnLeave is protected, so it is called through reflection. It raises the Leave event
        // without moving focus, which lets a field apply its text as if the user had tabbed away.
        typeof(System.Windows.Forms.Control).GetMethod("OnLeave",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(control, [EventArgs.Empty]);
    }

    // отпечаток кадра превью: совпадает у одинаковых картинок
    internal static int FrameHash(PreviewFrame? frame)
    {
        // The hash starts at 17, then each pixel gives hash × 31 + pixel, wrapping on int
        // overflow. A missing frame or pixel array gives 0, and different images can still share a
        // hash.
        return frame?.Pixels?.Aggregate(17, (hash, pixel) => hash * 31 + pixel) ?? 0;
    }
}
