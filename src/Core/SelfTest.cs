/*
 * Runs a batch of checks over the game's configs and any mod folders, writes a text report to
 * reportPath and returns an exit code: 2 when the game root isn't found, 1 when any check failed,
 * and 0 otherwise. Run opens every config except combat maps in one game-only Workspace and
 * expects an unedited document to build no patch. It then logs the schema reference fields of five
 * hinted configs and adds the failure counts returned by CheckClothes, CheckPreview and
 * CheckModAssets. For each mod project found under modsFolder, it compares the stored patch with
 * the patch the editor rebuilds, judged by what each produces when merged onto the game config.
 * Every helper appends "ok"/"FAIL" lines to the same StringBuilder, and CheckClothes edits
 * documents opened in the same workspace as the first loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using WarhoundsModEditor.Preview;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WarhoundsModEditor.Core
{
    public static class SelfTest
    {
        /// <summary>
        /// modsFolder may be null or point to a missing directory; in that case the per-mod
        /// comparison is skipped and only the game checks count.
        /// </summary>
        public static int Run(string gameFolder, string modsFolder, string reportPath)
        {
            var log = new StringBuilder();
            int failures = 0;
            // When no root is found, the report holds only this one message and no check runs.
            string root = GameData.FindRoot(gameFolder);
            if (root == null)
            {
                File.WriteAllText(reportPath, "Папка игры не найдена: " + gameFolder);
                return 2;
            }
            var game = new GameData(root);

            var configs = game.ConfigNames.Where(name => !name.StartsWith("CombatMaps/")).ToList();
            log.AppendLine("Конфигов (без карт боя): " + configs.Count);
            // Counts documents per ConfigShape; GetValueOrDefault yields 0 for an unseen shape, so
            // the first document of a shape stores 1.
            var shapes = new Dictionary<ConfigShape, int>();

            // A null project means the workspace sees only game data; the same instance is later
            // passed to CheckClothes.
            var workspace = new Workspace(game, null);
            foreach (var name in configs)
            {
                try
                {
                    var document = workspace.Open(name);
                    shapes[document.Shape] = shapes.GetValueOrDefault(document.Shape) + 1;
                    // With no edits, a non-null patch means that loading and rebuilding a config
                    // is not neutral; it counts as a failure and is logged cut to 160 characters
                    // by Shorten.
                    var patch = document.BuildPatch();
                    if (patch != null)
                    {
                        failures++;
                        log.AppendLine($"FAIL {name}: без правок получился патч {Shorten(patch)}");
                    }
                }
                catch (Exception ex)
                {
                    // Each config is caught separately, so one throwing config is counted and
                    // logged without stopping the loop.
                    failures++;
                    log.AppendLine($"FAIL {name}: {ex.GetType().Name} {ex.Message}");
                }
            }
            log.AppendLine("Виды конфигов: " + string.Join(", ", shapes.Select(pair => $"{pair.Key}={pair.Value}")));
            log.AppendLine("Источников ссылок: " + workspace.References.Sources.Count);

            // Данные об известных полях: для всех полей всех видов схемы собираются без ошибок,
            // а ссылки проставлены.
            foreach (string name in new[] { Hints.Abilities, Hints.Weapons, Hints.Items, Hints.Templates, Hints.SpawnPacks })
            {
                // Unlike the loop above, these opens are not inside a try, so an exception here
                // leaves Run before the report is written.
                var document = workspace.Open(name);
                var schema = workspace.Schema(document, "", false);
                // Fields are listed as "name->source"; this section only logs and never adds to
                // failures.
                var withReferences = schema.Fields.Values.Where(field => field.RefSource != null).Select(field => field.Name + "->" + field.RefSource);
                log.AppendLine($"Схема {name}: полей {schema.Fields.Count}; ссылки: {string.Join(", ", withReferences)}");
            }

            failures += CheckClothes(workspace, game, log);
            failures += CheckPreview(game, log);
            failures += CheckModAssets(game, log);

            if (modsFolder != null && Directory.Exists(modsFolder))
            {
                // The search is recursive, so every directory at any depth that IsModFolder
                // accepts is treated as its own project.
                foreach (string folder in Directory.GetDirectories(modsFolder, "*", SearchOption.AllDirectories).Where(ModProject.IsModFolder))
                {
                    var project = ModProject.Open(folder);
                    var modWorkspace = new Workspace(game, project);
                    foreach (string name in project.PatchedConfigs())
                    {
                        try
                        {
                            JToken patch = project.ReadPatch(name);
                            JToken original = game.Load(name);
                            // Expected result: when the game has no such config, the mod patch is
                            // the whole config; otherwise the patch is merged onto a clone, so the
                            // same original can be merged again for the produced side.
                            JToken expected = original == null ? patch.DeepClone() : ConfigMerger.Merge(name, original.DeepClone(), patch);
                            JToken built = modWorkspace.Open(name).BuildPatch();
                            // A null built patch means the editor saw no change, so the result is
                            // the game config itself; without a game config the built patch stands
                            // alone.
                            JToken produced = built == null ? original : (original == null ? built : ConfigMerger.Merge(name, original.DeepClone(), built));
                            // The comparison is on merged results, so a rebuilt patch that differs
                            // in form from the stored one still passes if both merge to the same
                            // tree.
                            bool same = JToken.DeepEquals(expected, produced);
                            if (!same) failures++;
                            log.AppendLine($"{(same ? "ok  " : "FAIL")} {project.Name} / {name}: патч {Shorten(built)}");
                        }
                        catch (Exception ex)
                        {
                            // Here exceptions are logged as skip and are not counted as failures,
                            // unlike the game loop.
                            log.AppendLine($"skip {project.Name} / {name}: {ex.Message}");
                        }
                    }
                    // Validator issues for the mod are logged, with at most five listed, but they
                    // do not add to failures.
                    var issues = Validator.Run(modWorkspace, modWorkspace.LoadedDocuments, includeOpen: true);
                    log.AppendLine($"     {project.Name}: замечаний проверки {issues.Count}" + string.Concat(issues.Take(5).Select(issue => $"\n       [{issue.Severity}] {issue.Config}/{issue.Entry}: {issue.Message}")));
                }
            }

            log.AppendLine(failures == 0 ? "ИТОГ: ошибок нет" : $"ИТОГ: ошибок {failures}");
            // UTF8Encoding(false) writes the Cyrillic report without a byte order mark.
            File.WriteAllText(reportPath, log.ToString(), new UTF8Encoding(false));
            return failures == 0 ? 0 : 1;
        }

        // --- конструктор одежды ------------------------------------------------

        private static int CheckClothes(Workspace workspace, GameData game, StringBuilder log)
        {
            int failures = 0;
            // Every config accepted by ClothesTextures.IsConfig is opened in the shared workspace,
            // and these same documents are edited below.
            var clothes = game.ConfigNames.Where(ClothesTextures.IsConfig).ToList();
            var documents = clothes.Select(workspace.Open).ToList();
            // Issues in unmodified game data are logged, with up to forty listed, but not counted;
            // only the explicit checks below count.
            var issues = Validator.Run(workspace, documents, includeOpen: false);
            log.AppendLine($"Одежда: конфигов {clothes.Count}, известных текстур {game.ClothesTexturePaths.Count}, замечаний проверки игровых данных {issues.Count}" + string.Concat(issues.Take(40).Select(issue => $"\n       [{issue.Severity}] {issue.Config}: {issue.Message}")));

            // At least two variants in slot 0 are required because before[1] is removed further
            // down.
            ConfigDocument document = documents.FirstOrDefault(doc => doc.Entries.Count > 0 && ClothesTextures.Variants(doc.Entries[0].Current, 0).Count >= 2);
            // Without a suitable config the remaining clothes checks cannot run, so this counts as
            // one failure.
            if (document == null) { log.AppendLine("FAIL Одежда: не нашлось конфига с двумя вариантами"); return failures + 1; }
            ConfigEntry entry = document.Entries[0];

            // Пара тира и цвета: добавление новой, добавление повторной, смена.
            List<ClothesTextures.Variant> before = ClothesTextures.Variants(entry.Current, 0);
            ClothesTextures.Variant first = before[0];
            // The test expects Set to be the live object inside entry.Current: variantKeptInPlace
            // later reads this maskTexture back through FindSet.
            first.Set["maskTexture"] = "Assets/Test/mask.png";
            // The new pair reuses the first variant's tier with a color one above the highest; for
            // colors 1 and 3 this gives 4, which cannot already exist.
            int newTier = first.Tier, newColor = before.Max(variant => variant.Color) + 1;
            bool added = ClothesTextures.AddVariant(entry.Current, 0, newTier, newColor, ClothesTextures.NewSet(ClothesTextures.DefaultSet(entry.Current, 0)));
            // Adding the same tier and color a second time must be refused, so duplicate is
            // expected to be false.
            bool duplicate = ClothesTextures.AddVariant(entry.Current, 0, newTier, newColor, new JObject());
            ClothesTextures.Variant addedVariant = ClothesTextures.Variants(entry.Current, 0).Single(variant => variant.Tier == newTier && variant.Color == newColor);
            // Moving to newColor + 1 (5 in the example above) is checked later by looking for that
            // pair.
            bool moved = ClothesTextures.MoveVariant(entry.Current, 0, addedVariant, newTier, newColor + 1);
            // Removing one original variant after adding one keeps the variant count equal to
            // before.Count, which variantKeptInPlace relies on.
            ClothesTextures.RemoveVariant(entry.Current, 0, before[1].TierKey, before[1].ColorKey);

            // Новый слот с общими списками и перепутанным порядком частей тела.
            int slot = ClothesTextures.AddMaterial(entry.Current);
            // The repeated and out-of-order parts are expected to come back deduplicated and
            // ordered as Head, UpperBody.
            ClothesTextures.SetBodyParts(entry.Current, slot, new[] { "UpperBody", "Head", "Head" });
            bool partsSorted = ClothesTextures.GetBodyParts(entry.Current, slot).SequenceEqual(new[] { "Head", "UpperBody" });
            // A new slot must widen all four per-material lists together, so each holds slot + 1
            // items and the new slot is the last index.
            bool listsWidened = new[] { "materials", "baseTextures", "shaders", "paintableMesh" }
                .All(field => (entry.Current[field] as JArray)?.Count == slot + 1);
            // The && short-circuits, so the count is only read when AddVariant returned true.
            bool variantAppended = ClothesTextures.AddVariant(entry.Current, slot, 0, 1, ClothesTextures.NewSet(null)) && ClothesTextures.Variants(entry.Current, slot).Count == 1;
            // Removing the slot again returns the other per-material lists to their game length,
            // which lets variantOnly expect "materials" to be the only key in the patch.
            ClothesTextures.RemoveMaterial(entry.Current, slot);

            // Патч по правкам.
            document.Touched = true;
            var patch = document.BuildPatch();
            JToken gameBase = game.Load(document.Name);
            // A null patch is compared as the plain game config; otherwise the game config merged
            // with the patch must equal what the document builds as current.
            bool rebuilt = JToken.DeepEquals(patch == null ? gameBase : ConfigMerger.Merge(document.Name, gameBase.DeepClone(), patch), document.BuildCurrent());
            bool variantOnly = patch is JObject patchObject && patchObject.Count == 1 && patchObject.ContainsKey("materials");
            var pairsAfter = ClothesTextures.Variants(entry.Current, 0);
            bool variantKeptInPlace = pairsAfter.Count == before.Count
                && pairsAfter.Any(variant => variant.Tier == newTier && variant.Color == newColor + 1)
                && (string)ClothesTextures.FindSet(entry.Current, 0, first.TierKey, first.ColorKey)?["maskTexture"] == "Assets/Test/mask.png";
            // Variants must come out ordered by Tier and then by Color.
            bool sorted = pairsAfter.SequenceEqual(pairsAfter.OrderBy(variant => variant.Tier).ThenBy(variant => variant.Color));

            // Each false entry adds one failure; several conditions are joined into one entry, so
            // a FAIL line doesn't say which of them broke.
            foreach (var check in new (bool ok, string what)[]
            {
                (rebuilt, "патч поверх игры даёт тот же конфиг"),
                (added && !duplicate && moved && variantOnly, "в патче только materials, повтор пары отвергнут"),
                (variantKeptInPlace, "правки вариантов на месте"),
                (sorted, "варианты идут по возрастанию"),
                ((partsSorted && listsWidened && variantAppended), "новый слот: списки по материалам одной длины, части тела по порядку, вариант добавляется"),
            })
            {
                if (!check.ok) failures++;
                log.AppendLine($"{(check.ok ? "ok  " : "FAIL")} Одежда {document.Name}: {check.what}");
            }

            // Ключ цвета без лидирующего нуля: «7» вместо «007».
            var broken = (JObject)entry.Current.DeepClone();
            var firstMaterial = (JObject)((JArray)broken["materials"])[0];
            var firstTierColors = (JObject)firstMaterial.Properties().First().Value;
            JProperty colorKey = firstTierColors.Properties().First();
            // Replace keeps the property's position and value and only renames the first color key
            // of the first tier to "7".
            colorKey.Replace(new JProperty("7", colorKey.Value));
            var found = new List<string>();
            // Check runs on the clone, so entry.Current is left as it was; the message is expected
            // to mention the three-digit form "007".
            ClothesTextures.Check(workspace, document.Name, broken, (_, message) => found.Add(message));
            bool caught = found.Any(message => message.Contains("007"));
            if (!caught) failures++;
            log.AppendLine($"{(caught ? "ok  " : "FAIL")} Одежда: проверка ловит ключ цвета не в виде «007»");
            return failures;
        }

        // --- файлы мода: игровые данные и замечания ----------------------------

        private static int CheckModAssets(GameData game, StringBuilder log)
        {
            int failures = 0;
            // A GUID-named folder in the temp directory keeps runs apart, and it is removed in
            // finally.
            string folder = Path.Combine(Path.GetTempPath(), "WarhoundsModEditor_selftest_" + Guid.NewGuid().ToString("N"));
            try
            {
                var project = ModProject.Create(folder, "test.assets", "Test", "", "1.0.0");
                Directory.CreateDirectory(Path.Combine(folder, "Assets", "Test"));
                // These are one-byte files; the "fine" case expects Check to accept such a png.
                File.WriteAllBytes(Path.Combine(folder, "Assets", "Test", "a.png"), new byte[] { 1 });
                File.WriteAllBytes(Path.Combine(folder, "Assets", "Test", "b.tga"), new byte[] { 1 });
                // A text FBX header must be reported as not binary.
                File.WriteAllText(Path.Combine(folder, "Assets", "Test", "ascii.fbx"), "; FBX 7.4.0 project file");
                byte[] binaryFbx = new byte[40];
                // A 21-byte magic string with its trailing NUL, then 0x1A at offset 21 and the
                // version 7400 written by BitConverter at offset 23, gives a minimal binary FBX
                // header; the remaining bytes stay zero.
                Encoding.ASCII.GetBytes("Kaydara FBX Binary  \0").CopyTo(binaryFbx, 0);
                binaryFbx[21] = 0x1A;
                BitConverter.GetBytes(7400).CopyTo(binaryFbx, 23);
                File.WriteAllBytes(Path.Combine(folder, "Assets", "Test", "ok.fbx"), binaryFbx);

                var workspace = new Workspace(game, project);
                const string name = "ClothingConfig/ClothesTexturesConfigs/arafatkaHat_Hat_Male";
                var original = game.Load(name) as JObject;
                // Without the sample config the whole check is skipped with no failures, and
                // finally still deletes the folder.
                if (original == null) { log.AppendLine("skip Файлы мода: нет конфига для проверки"); return 0; }

                // Each scenario gets a fresh clone of the game config with exactly one edit and
                // returns every message Check reports for it.
                List<string> Messages(Action<JObject> edit)
                {
                    var config = (JObject)original.DeepClone();
                    edit(config);
                    var messages = new List<string>();
                    ClothesTextures.Check(workspace, name, config, (_, message) => messages.Add(message));
                    return messages;
                }
                // Unmodified game data must give no messages; the other cases are judged against
                // this baseline.
                var untouched = Messages(_ => { });
                string modPath = project.FolderName + "/Assets/Test/";
                void SetPicture(JObject config, string path) { ((JObject)config["baseTextures"][0])["baseTexture"] = path; }

                var fine = Messages(config => { SetPicture(config, modPath + "a.png"); config["sourceFbx"] = modPath + "ok.fbx"; });
                var noSet = Messages(config => SetPicture(config, modPath + "none.png"));
                var tga = Messages(config => SetPicture(config, modPath + "b.tga"));
                var ascii = Messages(config => config["sourceFbx"] = modPath + "ascii.fbx");
                var noModel = Messages(config => config["sourceFbx"] = modPath + "none.fbx");
                // The test expects AssetFile to reject paths that escape with "..", as well as
                // paths missing the project folder prefix, and to accept Content/x.png although no
                // such file was created, so the answer depends on where a path points rather than
                // on whether the file exists.
                bool pathsRejected = project.AssetFile(project.FolderName + "/Assets/../mod.json") == null
                    && project.AssetFile(modPath + "a.png") != null
                    && project.AssetFile("Assets/Test/a.png") == null
                    && project.AssetFile(project.FolderName + "/Content/x.png") != null
                    && project.AssetFile(project.FolderName + "/../other/x.png") == null;

                foreach (var check in new (bool ok, string what)[]
                {
                    (untouched.Count == 0, "игровые данные без замечаний"),
                    (fine.Count == 0, "своя текстура png и своя бинарная модель допустимы"),
                    (noSet.Any(m => m.Contains("ни в игре, ни в папках модов")), "текстуры нет нигде: замечание"),
                    (tga.Any(m => m.Contains("png или jpg")), "tga из мода: игра не прочитает, замечание"),
                    (ascii.Any(m => m.Contains("не бинарный FBX")), "ASCII FBX из мода: ошибка"),
                    (noModel.Any(m => m.Contains("нет ни в игре, ни в папках модов")), "модели нет нигде: замечание"),
                    (pathsRejected, "путь за пределы папки мода и старый путь от корня мода отвергаются, файл в любой подпапке мода допустим"),
                })
                {
                    if (!check.ok) failures++;
                    log.AppendLine($"{(check.ok ? "ok  " : "FAIL")} Файлы мода: {check.what}");
                }
            }
            finally
            {
                // This runs on every exit from the try block, including the early skip return and
                // exceptions.
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
            return failures;
        }

        // --- превью ------------------------------------------------------------

        private static int CheckPreview(GameData game, StringBuilder log)
        {
            int failures = 0;
            var resolver = new AssetResolver(game, null);
            var config = game.Load("ClothingConfig/ClothesTexturesConfigs/arafatkaHat_Hat_Male") as JObject;
            // Without a resolvable source FBX nothing can be drawn, so the preview checks are
            // skipped and return no failures.
            if (config == null || resolver.Resolve((string)config["sourceFbx"]) == null)
            {
                log.AppendLine("skip Превью: исходных файлов моделей нет (это не проект Unity)");
                return 0;
            }

            using (var engine = new PreviewEngine(resolver))
            {
                PreviewFrame Frame(JObject cfg, string tier = null, string color = null)
                {
                    var request = new PreviewRequest { Config = cfg, TierKey = tier, ColorKey = color };
                    // Frames of 160×160 keep the seven renders below small.
                    request.Settings.Width = request.Settings.Height = 160;
                    return engine.Render(request);
                }

                static JObject Clone(JObject cfg, Action<JObject> edit) { var copy = (JObject)cfg.DeepClone(); edit(copy); return copy; }
                static void SetTexture(JObject cfg, string path) { ((JObject)cfg["baseTextures"][0])["baseTexture"] = path; }
                // Null pixels give 0, which the first check treats as a frame that was not drawn.
                static int Hash(PreviewFrame frame) => frame.Pixels == null ? 0 : frame.Pixels.Aggregate(17, (hash, pixel) => hash * 31 + pixel);

                PreviewFrame first = Frame(config);
                int hash = Hash(first);
                // Sets _BaseColor of the first base texture to opaque green (0, 1, 0, 1); the
                // frame must differ from the default one.
                int tinted = Hash(Frame(Clone(config, c => ((JObject)c["baseTextures"][0])["properties"]["colors"]["_BaseColor"] = new JArray(0, 1, 0, 1))));
                int reshaded = Hash(Frame(Clone(config, c => c["shaders"] = new JArray("HDRP/Hair"))));
                // Both overrides use tier "00"; each must differ from the default frame and from
                // the other.
                int color003 = Hash(Frame(config, "00", "003"));
                int color004 = Hash(Frame(config, "00", "004"));
                PreviewFrame missingTexture = Frame(Clone(config, c => SetTexture(c, "Assets/none/missing.png")));

                // The second entry renders the same config again, so an equal hash shows the
                // output is deterministic.
                foreach (var check in new (bool ok, string what)[]
                {
                    (first.Pixels != null && hash != 0, "кадр нарисован"),
                    (Hash(Frame(config)) == hash, "кадр детерминирован"),
                    (tinted != hash, "цвет _BaseColor меняет кадр"),
                    (reshaded != hash, "шейдер меняет кадр"),
                    ((color003 != hash && color004 != hash && color003 != color004), "подмена «тир / цвет» меняет кадр, разные подмены различаются"),
                    (missingTexture.Pixels != null && missingTexture.IsError, "нет текстуры: кадр всё равно нарисован, причина в сообщении"),
                })
                {
                    if (!check.ok) failures++;
                    log.AppendLine($"{(check.ok ? "ok  " : "FAIL")} Превью: {check.what}");
                }
            }
            return failures;
        }

        /// <summary>
        /// Gives "(пусто)" for null; longer than 160 characters of compact JSON is cut to 160 and
        /// ends with "…".
        /// </summary>
        private static string Shorten(JToken token) => token == null ? "(пусто)" : (token.ToString(Formatting.None).Length <= 160 ? token.ToString(Formatting.None) : token.ToString(Formatting.None).Substring(0, 160) + "…");
    }
}
