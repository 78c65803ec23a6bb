/*
 * Shows a modal dialog that publishes the open mod's folder to the Steam Workshop, either by
 * creating a new item first or by updating the one whose id the mod already holds. The Publish
 * click checks the title and then calls CreateItem or StartUpload. CreateItem saves the new id to
 * the manifest and chains into StartUpload, which fills an update handle and submits it. A 100 ms
 * WinForms timer pumps Steam callbacks, enforces a per-stage timeout and turns upload progress
 * into the progress bar. Local closures share the stage, its start time, the update handle and the
 * current call results.
 */
using System.Diagnostics;
using Steamworks;
using WarhoundsModEditor.Core;

namespace WarhoundsModEditor.UI;

// Публикация мода в Steam Workshop.
// Первая публикация (в mod.json нет идентификатора предмета) создаёт новый
// предмет; остальные обновляют существующий.
internal static class PublishDialog
{
    /// <summary>
    /// Idle means no Steam request is pending; the callbacks, the timeout check and the closing
    /// prompt all branch on this value.
    /// </summary>
    private enum Stage { Idle, CreatingItem, Uploading }

    /// <summary>
    /// Measured separately for each stage, because CreateItem and StartUpload each reset the start
    /// time.
    /// </summary>
    private static readonly TimeSpan StageTimeout = TimeSpan.FromMinutes(20);

    /// <summary>
    /// Used as MaxLength on the title, description and change-note boxes.
    /// </summary>
    private const int TitleLimit = 128, DescriptionLimit = 8000, ChangeNoteLimit = 8000;

    public static void Show(IWin32Window owner, Workspace workspace, GameKind game)
    {
        var mod = workspace.Mod;
        // Captured once when the dialog opens, so it stays false after a first creation in this
        // session; the change note then stays disabled and is submitted empty.
        var updating = mod.WorkshopId.HasValue;

        // A missing key yields a null token, which casts to a null string and falls back to empty.
        var version = (string?)mod.Manifest["version"] ?? "";
        var id = (string?)mod.Manifest["id"] ?? "";
        string ModFile(string file) => Path.Combine(mod.Folder, file);
        // preview.png is tried before icon.png, and the first file that exists wins; null means no
        // preview is sent.
        var previewPath = new[] { "preview.png", "icon.png" }.Select(ModFile)
            .FirstOrDefault(File.Exists);

        var form = Ui.Dialog(Loc.T("Публикация в Steam Workshop"), 620, 560);
        try
        {
            // top is the running vertical position; every helper below places its control at top
            // and then advances it.
            int top = 12, width = 596;
            void Note(string text, bool warn = false)
            {
                form.Controls.Add(new Label()
                {
                    Text = text, Left = 12, Top = top, Width = width, AutoSize = true,
                    ForeColor = warn ? Color.DarkGoldenrod : SystemColors.GrayText,
                });
                top += 20;
            }
            // Adds a caption label and a text box under it. A maxLength of 0 sets no cap of its
            // own.
            TextBox Field(string label, string text, int height = 23, int maxLength = 0, bool multiline = false)
            {
                form.Controls.Add(new Label() { Text = label, Left = 12, Top = top, Width = width, AutoSize = true });
                top += 19;
                var box = new TextBox()
                {
                    Left = 12, Top = top, Width = width, Text = text, Height = height, Multiline = multiline, MaxLength = maxLength,
                    Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                };
                top += height + 12;
                form.Controls.Add(box);
                return box;
            }

            Note(Loc.F($"Игра: {GameIdentity.DisplayName(game)} (Steam)"));
            Note(Loc.F($"Мод: {mod.Name} {version} ({id})"));
            Note(updating ? Loc.F($"Обновление предмета Workshop: {mod.WorkshopId}") : Loc.T("Первая публикация: мод появится в Workshop с адресом, который запишется в mod.json"));
            Note(previewPath != null ? Loc.T("Превью: preview.png из папки мода") : Loc.T("Превью: preview.png не найден, у предмета будет стандартная картинка"), warn: previewPath == null);
            top += 4;
            var title = Field(Loc.T("Название в Workshop"), (string?)mod.Manifest["name"] ?? "", maxLength: TitleLimit);
            var description = Field(Loc.T("Описание"), (string?)mod.Manifest["description"] ?? "", height: 90, maxLength: DescriptionLimit, multiline: true);
            // Joins the manifest's tags array into one comma-separated line; a missing or
            // non-array value gives an empty box.
            var tags = Field(Loc.T("Теги (через запятую)"), string.Join(", ", (mod.Manifest["tags"] as Newtonsoft.Json.Linq.JArray)?.Select(item => item.ToString()) ?? Array.Empty<string>()));

            form.Controls.Add(new Label() { Text = Loc.T("Видимость"), Left = 12, Top = top, Width = width, AutoSize = true });
            top += 19;
            var visibility = new ComboBox() { Left = 12, Top = top, Width = width, DropDownStyle = ComboBoxStyle.DropDownList };
            // Labels and Steam visibility values share indexes, so the combo box's SelectedIndex
            // picks the value in StartUpload.
            var visibilities = new[]
            {
                (Loc.T("Доступен всем"), ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityPublic),
                (Loc.T("Только друзьям"), ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityFriendsOnly),
                (Loc.T("Скрытый (черновик, виден только вам)"), ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityPrivate),
            };
            foreach (var (label, _) in visibilities) visibility.Items.Add(label);
            visibility.SelectedIndex = 0;
            top += visibility.Height + 12;
            form.Controls.Add(visibility);

            var changeNote = Field(Loc.T("Список изменений (виден на странице предмета)"), "", height: 60, maxLength: ChangeNoteLimit, multiline: true);
            // A first publication submits an empty change note, so the box is disabled.
            if (!updating) { changeNote.Enabled = false; changeNote.PlaceholderText = Loc.T("Появится после первой публикации"); }

            var progress = new ProgressBar()
            {
                Dock = DockStyle.Bottom, Height = 18, Minimum = 0, Maximum = 1000, Style = ProgressBarStyle.Continuous,
            };
            var status = new Label() { Dock = DockStyle.Bottom, Height = 22, Padding = new Padding(8, 4, 0, 0), Text = "" };
            var buttons = new FlowLayoutPanel()
            {
                Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 44, Padding = new Padding(8),
            };
            var cancel = new Button() { Text = Loc.T("Отмена"), DialogResult = DialogResult.Cancel, Width = 100, Height = 28 };
            var publish = new Button() { Text = updating ? Loc.T("Обновить") : Loc.T("Опубликовать"), Width = 130, Height = 28 };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(publish);
            form.CancelButton = cancel;
            form.Controls.Add(progress);
            form.Controls.Add(status);
            form.Controls.Add(buttons);

            var stage = Stage.Idle;
            var stageStarted = DateTime.UtcNow;
            var updateHandle = default(UGCUpdateHandle_t);
            CallResult<CreateItemResult_t>? createCall = null;
            CallResult<SubmitItemUpdateResult_t>? submitCall = null;
            // Locks or unlocks every input and both buttons while a request runs. It always
            // re-disables the change note for a first publication, because the shared assignment
            // would otherwise enable it.
            void Busy(bool value)
            {
                publish.Enabled = cancel.Enabled = !value;
                title.Enabled = description.Enabled = tags.Enabled = visibility.Enabled = changeNote.Enabled = !value;
                if (!updating) changeNote.Enabled = false;
                if (!value) progress.Value = 0;
            }
            // Every error path goes through here, so the stage returns to Idle before the message
            // box opens and later callbacks or timer ticks ignore the request.
            void Fail(string message)
            {
                stage = Stage.Idle;
                Busy(false);
                status.ForeColor = Color.Firebrick;
                status.Text = Loc.T("Ошибка");
                MessageBox.Show(form, message, Loc.T("Публикация в Steam Workshop"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Needs mod.WorkshopId to be set, either from the start or by CreateItem. Each setter
            // works on the same handle, and the poll timer reads progress from that handle as
            // well.
            void StartUpload()
            {
                var itemId = new PublishedFileId_t(mod.WorkshopId!.Value);
                updateHandle = SteamUGC.StartItemUpdate(new AppId_t(GameIdentity.AppId(game)), itemId);
                if (!SteamUGC.SetItemTitle(updateHandle, title.Text.Trim())
                    || !SteamUGC.SetItemDescription(updateHandle, description.Text)
                    || !SteamUGC.SetItemVisibility(updateHandle, visibilities[visibility.SelectedIndex].Item2))
                {
                    Fail(Loc.T("Steam не принял параметры предмета."));
                    return;
                }
                // Example: "Maps, maps, , Units" gives ["Maps", "Units"]. Blank entries are
                // dropped, and duplicates that differ only by case keep their first spelling.
                var normalTags = tags.Text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    .Where(tag => tag.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                SteamUGC.SetItemTags(updateHandle, normalTags, allowAdminTags: false);
                // Steam gets the absolute path of the mod folder, so its whole contents are
                // uploaded.
                if (!SteamUGC.SetItemContent(updateHandle, Path.GetFullPath(mod.Folder)))
                {
                    Fail(Loc.F($"Папка мода недоступна: {mod.Folder}"));
                    return;
                }
                // Превью задаётся на каждой публикации: Steam заменит файл, если он есть.
                if (previewPath != null) SteamUGC.SetItemPreview(updateHandle, Path.GetFullPath(previewPath));
                var submit = SteamUGC.SubmitItemUpdate(updateHandle, updating ? changeNote.Text : "");
                CallResult<SubmitItemUpdateResult_t>? thisCall = null;
                // A fresh CallResult is made for each try. Storing it in submitCall marks it as
                // the current one, and the guard inside compares references to tell stale results
                // apart.
                thisCall = submitCall = CallResult<SubmitItemUpdateResult_t>.Create((result, failure) =>
                {
                    // Drops a late result after a timeout Fail has already returned the dialog to
                    // idle, or one of an earlier try that a later upload replaced.
                    if (stage != Stage.Uploading || thisCall != submitCall) return;
                    if (failure) { Fail(Loc.T("Связь со Steam прервалась во время загрузки.")); return; }
                    if (result.m_eResult == EResult.k_EResultOK)
                    {
                        // Steam can report OK while it still needs the user to accept the Workshop
                        // terms, so the user is sent to the agreement page instead of the success
                        // message.
                        if (result.m_bUserNeedsToAcceptWorkshopLegalAgreement)
                        {
                            stage = Stage.Idle;
                            Busy(false);
                            ShowLegalTerms(form);
                            return;
                        }
                        stage = Stage.Idle;
                        Busy(false);
                        progress.Value = progress.Maximum;
                        status.ForeColor = SystemColors.ControlText;
                        status.Text = Loc.T("Опубликовано");
                        if (MessageBox.Show(form, Loc.T("Мод опубликован в Workshop. Открыть страницу?"), Loc.T("Публикация в Steam Workshop"),
                            MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                            OpenUrl(ItemUrl(mod.WorkshopId!.Value));
                        form.Close();
                    }
                    else Fail(Loc.F($"Steam отказал: {DescribeResult(result.m_eResult)}."));
                });
                // Steam callbacks run only inside RunCallbacks on this UI thread, so setting the
                // stage after Set cannot race with the result.
                submitCall.Set(submit);
                stage = Stage.Uploading;
                stageStarted = DateTime.UtcNow;
                progress.Style = ProgressBarStyle.Marquee;
                status.ForeColor = SystemColors.ControlText;
                status.Text = Loc.T("Загрузка в Workshop…");
            }

            // The created item's type is community content for the game's app id. The result
            // handler stores the id and then either stops for the legal terms or goes on to the
            // upload.
            void CreateItem()
            {
                var handle = SteamUGC.CreateItem(new AppId_t(GameIdentity.AppId(game)), EWorkshopFileType.k_EWorkshopFileTypeCommunity);
                CallResult<CreateItemResult_t>? thisCall = null;
                thisCall = createCall = CallResult<CreateItemResult_t>.Create((result, failure) =>
                {
                    // Drops a late result after a timeout Fail has already returned the dialog to
                    // idle, or one of an earlier try that a later creation replaced.
                    if (stage != Stage.CreatingItem || thisCall != createCall) return;
                    if (failure) { Fail(Loc.T("Связь со Steam прервалась при создании предмета.")); return; }
                    if (result.m_eResult != EResult.k_EResultOK)
                    {
                        Fail(Loc.F($"Steam отказал в создании предмета: {DescribeResult(result.m_eResult)}."));
                        return;
                    }
                    // The id is written to mod.json before the legal check, so even an interrupted
                    // first publication leaves an item the next click will update.
                    mod.WorkshopId = result.m_nPublishedFileId.m_PublishedFileId;
                    mod.SaveManifest();
                    if (result.m_bUserNeedsToAcceptWorkshopLegalAgreement)
                    {
                        // Содержимое ещё не отправлено. Идентификатор уже сохранён,
                        // поэтому повторное «Опубликовать» пойдёт по пути обновления
                        // и отправит содержимое.
                        stage = Stage.Idle;
                        Busy(false);
                        ShowLegalTerms(form);
                        return;
                    }
                    StartUpload();
                });
                createCall.Set(handle);
                stage = Stage.CreatingItem;
                stageStarted = DateTime.UtcNow;
                status.ForeColor = SystemColors.ControlText;
                status.Text = Loc.T("Создание предмета Workshop…");
            }

            // An all-whitespace title is refused before anything is locked. The branch uses the
            // live mod.WorkshopId, so a retry after a created item goes straight to the upload.
            publish.Click += (_, _) =>
            {
                if (title.Text.Trim().Length == 0)
                {
                    MessageBox.Show(form, Loc.T("Заполните название."), Loc.T("Публикация в Steam Workshop"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                Busy(true);
                status.ForeColor = SystemColors.ControlText;
                if (!mod.WorkshopId.HasValue) CreateItem();
                else StartUpload();
            };
            // Closing while a request is pending needs confirmation. Cancel is disabled then, so
            // this mainly covers the window's close box.
            form.FormClosing += (_, e) =>
            {
                if (stage == Stage.Idle) return;
                if (MessageBox.Show(form, Loc.T("Загрузка ещё идёт. Закрыть окно? Результат публикации будет неизвестен."),
                    Loc.T("Публикация в Steam Workshop"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No) e.Cancel = true;
            };

            // Disposed when the try block ends, after ShowDialog returns, so ticks and callback
            // pumping stop with the dialog.
            using var poll = new System.Windows.Forms.Timer() { Interval = 100 };
            poll.Tick += (_, _) =>
            {
                // Pumped on every tick, even when idle, so the CallResult handlers above run here
                // on the UI thread.
                SteamAPI.RunCallbacks();
                if (stage == Stage.Idle) return;
                // stageStarted resets when the upload starts, so creation and upload each get the
                // full 20 minutes.
                if (DateTime.UtcNow - stageStarted > StageTimeout)
                {
                    Fail(Loc.T("Превышено время ожидания Steam."));
                    return;
                }
                if (stage == Stage.Uploading)
                {
                    // done and total are byte counts for the current upload.
                    var code = SteamUGC.GetItemUpdateProgress(updateHandle, out var done, out var total);
                    if (code == EItemUpdateStatus.k_EItemUpdateStatusUploadingContent && total > 0)
                    {
                        progress.Style = ProgressBarStyle.Continuous;
                        // The multiply is done in 64 bits before dividing. For example, 524288 of
                        // 2097152 bytes gives 524288 × 1000 / 2097152 = 250, a quarter of the bar;
                        // the clamp keeps the value within 0..1000.
                        progress.Value = (int)Math.Clamp((long)done * progress.Maximum / (long)total, 0, progress.Maximum);
                        status.Text = Loc.F($"Загрузка в Workshop… {done / 1024} / {total / 1024} КБ");
                    }
                    else if (code == EItemUpdateStatus.k_EItemUpdateStatusPreparingConfig
                        || code == EItemUpdateStatus.k_EItemUpdateStatusPreparingContent || total == 0)
                    {
                        // До готовности дробь сравнивать не с чем.
                        progress.Style = ProgressBarStyle.Marquee;
                        status.Text = Loc.T("Подготовка данных…");
                    }
                    else if (code == EItemUpdateStatus.k_EItemUpdateStatusCommittingChanges
                        || code == EItemUpdateStatus.k_EItemUpdateStatusUploadingPreviewFile)
                    {
                        // После выгрузки содержимого Steam обрабатывает предмет
                        // на своей стороне: бегунок.
                        progress.Style = ProgressBarStyle.Marquee;
                        status.Text = Loc.T("Сохранение на сервере Steam…");
                    }
                }
            };
            poll.Start();

            form.ShowDialog(owner);
        }
        finally
        {
            // ShowDialog does not dispose the form when it closes, so it is disposed here even if
            // building the controls throws.
            form.Dispose();
        }
    }

    /// <summary>
    /// Builds the item's community page address from its numeric id, for the post-publish prompt.
    /// </summary>
    private static string ItemUrl(ulong workshopId) =>
        $"https://steamcommunity.com/sharedfiles/filedetails/?id={workshopId}";

    // Страница согласия Workshop.
    private static readonly string LegalAgreementUrl = "https://steamcommunity.com/sharedfiles/workshoplegalagreement";

    /// <summary>
    /// Tells the user to accept the terms and press Publish again, then opens the agreement page.
    /// The calling handlers have already returned the dialog to Idle.
    /// </summary>
    private static void ShowLegalTerms(Form form)
    {
        MessageBox.Show(form, Loc.T("Steam просит принять условия использования Workshop. Открывается страница согласия: примите их и нажмите «Опубликовать» ещё раз."),
            Loc.T("Публикация в Steam Workshop"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        OpenUrl(LegalAgreementUrl);
    }

    // Открытие в системном обозревателе.
    private static void OpenUrl(string url)
    {
        // UseShellExecute hands the address to the system's default handler. Any exception is
        // swallowed, so failing to open a page never breaks the dialog.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception) { }
    }

    /// <summary>
    /// Known Steam result codes get localized explanations; any other code falls back to its enum
    /// name.
    /// </summary>
    private static string DescribeResult(EResult result) => result switch
    {
        EResult.k_EResultInsufficientPrivilege => Loc.T("нет прав на публикацию (игра не куплена или Workshop для игры ещё не открыт)"),
        EResult.k_EResultLimitedUserAccount => Loc.T("ограниченный аккаунт Steam: публикация в Workshop недоступна, потратьте в Steam 5 долларов"),
        EResult.k_EResultNotLoggedOn => Loc.T("аккаунт Steam не вошёл в систему"),
        EResult.k_EResultTimeout => Loc.T("превышено время ожидания Steam"),
        EResult.k_EResultInvalidParam => Loc.T("Steam не принял параметры (например, тег, которого нет у игры в Workshop)"),
        EResult.k_EResultAccessDenied => Loc.T("доступ запрещён"),
        EResult.k_EResultServiceUnavailable => Loc.T("Workshop временно недоступен"),
        _ => result.ToString(),
    };
}
