/*
 * Builds three modal dialogs for a mod: a list of validation issues, a form for the manifest
 * fields and a table of the mod's texts for the current language. Each one creates its form with
 * Ui.Dialog, adds its controls and bottom buttons with Ui.Buttons, then blocks in ShowDialog. The
 * manifest and text dialogs change their data only after ShowDialog returns OK. The issue list
 * hands the double-clicked issue to the caller's callback instead.
 */
using Newtonsoft.Json.Linq;
using WarhoundsModEditor.Core;

namespace WarhoundsModEditor.UI;

/// <summary>
/// Lists the mod's validation issues; a double-click opens the entry of an issue.
/// </summary>
public static class ValidationDialog
{
    /// <summary>
    /// Shows the validation issues, errors first.
    /// </summary>
    /// <param name="owner">Owner for the form.</param>
    /// <param name="issues">Validation issues to show.</param>
    /// <param name="open">Called with the issue that was double-clicked.</param>
    public static void Show(IWin32Window owner, List<ValidationIssue> issues, Action<ValidationIssue> open)
    {
        using var form = Ui.Dialog(Loc.T("Проверка мода"), 900, 480);
        var view = new ListView
        {
            Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true
        };
        view.Columns.Add("", 90);
        view.Columns.Add(Loc.T("Конфиг"), 200);
        view.Columns.Add(Loc.T("Запись"), 180);
        view.Columns.Add(Loc.T("Замечание"), 400);
        // Issues are ordered by the numeric value of Severity, then by config name.
        foreach (var issue in issues.OrderBy(issue => issue.Severity).ThenBy(issue => issue.Config))
        {
            var error = issue.Severity == IssueSeverity.Error;
            // A group of "units" and an entry of "scout" show as "units/scout". An empty group
            // shows just "scout".
            var entry = issue.Group.Length > 0 ? issue.Group + "/" + issue.Entry : issue.Entry;
            // The Tag keeps the issue so the double-click handler can pass the original object
            // back.
            var line = new ListViewItem([
                error ? Loc.T("Ошибка") : Loc.T("Замечание"), issue.Config, entry, issue.Message
            ])
            { Tag = issue, ForeColor = error ? Color.Firebrick : Color.DarkGoldenrod };
            view.Items.Add(line);
        }
        // Every issue that is not an Error counts as a remark, so 5 issues with 2 errors read as 2
        // errors and 3 remarks.
        var errors = issues.Count(issue => issue.Severity == IssueSeverity.Error);
        var summary = new Label
        {
            Dock = DockStyle.Bottom, Height = 28, Padding = new Padding(8, 7, 0, 0),
            Text = issues.Count == 0
                ? Loc.T("Замечаний нет.")
                : Loc.F($"Ошибок: {errors}, замечаний: {issues.Count - errors}. Двойной щелчок открывает запись.")
        };
        view.DoubleClick += (_, _) =>
        {
            // A double-click on empty space leaves nothing selected, so nothing opens.
            if (view.SelectedItems.Count == 0)
            {
                return;
            }
            // The callback runs while the form is still open. The form closes only afterwards.
            open((ValidationIssue)view.SelectedItems[0].Tag!);
            form.Close();
        };
        form.Controls.Add(view);
        form.Controls.Add(summary);
        Ui.Buttons(form, false);
        form.ShowDialog(owner);
    }
}

/// <summary>
/// Edits the fields of a mod manifest.
/// </summary>
public static class ManifestDialog
{
    /// <summary>
    /// The array order sets both the top-to-bottom layout and the order in which the values are
    /// written back. Only "dependencies" and "tags" are stored as JSON arrays.
    /// </summary>
    private static readonly (string Key, string Hint)[] Fields =
    [
        ("id", Loc.T("Идентификатор (латиница, без пробелов)")),
        ("name", Loc.T("Название")),
        ("version", Loc.T("Версия мода")),
        ("author", Loc.T("Автор")),
        ("gameVersion", Loc.T("Версия игры")),
        ("description", Loc.T("Описание")),
        ("dependencies", Loc.T("Требуемые моды (идентификаторы через запятую)")),
        ("tags", Loc.T("Теги (через запятую, показываются в окне модов и в Steam Workshop)"))
    ];

    /// <summary>
    /// Edits the manifest in place when the user confirms the form.
    /// </summary>
    /// <param name="owner">Owner for the form.</param>
    /// <param name="manifest">Manifest to edit.</param>
    /// <param name="title">Form title.</param>
    /// <returns>Whether the user confirmed the changes.</returns>
    public static bool Edit(IWin32Window owner, JObject manifest, string title)
    {
        using var form = Ui.Dialog(title, 520, 470);
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        var boxes = new Dictionary<string, TextBox>();
        // Each field takes 48 pixels: a 20-pixel label and a 23-pixel box. The multiline
        // description takes 86 instead.
        var y = 10;
        foreach (var (key, hint) in Fields)
        {
            form.Controls.Add(new Label { Text = hint, Left = 12, Top = y, Width = 490 });
            var multiline = key == "description";
            var text = new TextBox
            {
                Left = 12, Top = y + 20, Width = 494, Multiline = multiline,
                Height = multiline ? 60 : 23,
                Text = key is "dependencies" or "tags"
                    ? string.Join(", ", (manifest[key] as JArray)?.Select(item => item.ToString()) ?? [])
                    : (string?)manifest[key] ?? ""
            };
            boxes[key] = text;
            form.Controls.Add(text);
            y += multiline ? 86 : 48;
        }
        Ui.Buttons(form, true);
        // With no accept button, Enter does not confirm the form. The check in FormClosing then
        // runs only through the OK button.
        form.AcceptButton = null;
        form.FormClosing += (_, e) =>
        {
            // Cancel and the close box skip the check and close the form without changes.
            if (form.DialogResult != DialogResult.OK)
            {
                return;
            }
            var id = boxes["id"].Text.Trim();
            // The id is trimmed before the check, so " mymod " passes but "my mod" is rejected.
            if (id.Length == 0 || id.Any(char.IsWhiteSpace) || boxes["name"].Text.Trim().Length == 0)
            {
                MessageBox.Show(form, Loc.T("Заполните идентификатор (без пробелов) и название."), Loc.T("Мод"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Cancelling the close keeps the form open with the user's input intact.
                // ShowDialog has not returned yet.
                e.Cancel = true;
            }
        };
        if (form.ShowDialog(owner) != DialogResult.OK)
        {
            return false;
        }
        // Every field is written back, so an empty box stores "" or an empty array, not a missing
        // key.
        foreach (var (key, _) in Fields)
        {
            var value = boxes[key].Text.Trim();
            if (key is "dependencies" or "tags")
            {
                // "a, , b," becomes ["a","b"], because empty pieces are dropped and the rest are
                // trimmed.
                manifest[key] = new JArray(value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(item => new JValue(item)));
            }
            else
            {
                manifest[key] = value;
            }
        }
        return true;
    }
}

/// <summary>
/// Edits the mod's texts for the current language next to the game's texts.
/// </summary>
public static class LocalizationDialog
{
    /// <summary>
    /// Shows the mod's texts as a table of key, mod text and read-only game text.
    /// On confirmation the mod's texts are replaced by the rows that have both a key and a text.
    /// </summary>
    /// <param name="owner">Owner for the form.</param>
    /// <param name="workspace">Workspace holding the mod and the game data.</param>
    /// <param name="selectKey">Key whose row is selected for editing when the form opens.</param>
    public static void Show(IWin32Window owner, WarhoundsModEditor.Core.Workspace workspace, string? selectKey = null)
    {
        using var form = Ui.Dialog(Loc.F($"Тексты мода — {workspace.Language}"), 900, 560);
        var table = new DataGridView
        {
            Dock = DockStyle.Fill, AllowUserToAddRows = true, AllowUserToDeleteRows = true,
            RowHeadersWidth = 28, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        table.Columns.Add("key", Loc.T("Ключ"));
        table.Columns.Add("text", Loc.T("Текст мода"));
        table.Columns.Add("game", Loc.T("Текст в игре"));
        // The game column only shows the game's text for the key and is never read back.
        table.Columns[2].ReadOnly = true;
        table.Columns[2].DefaultCellStyle.ForeColor = Color.Gray;
        var gameTexts = workspace.Game.Localization(workspace.Language);
        // The ordinal sort gives a fixed, culture-independent row order.
        foreach (var pair in workspace.Mod.Localization(workspace.Language).OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            table.Rows.Add(pair.Key, pair.Value, gameTexts.GetValueOrDefault(pair.Key, ""));
        }
        // Editing a key refreshes the game text next to it. An unknown key shows an empty cell.
        table.CellEndEdit += (_, e) =>
        {
            if (e.ColumnIndex != 0)
            {
                return;
            }
            var key = table.Rows[e.RowIndex].Cells[0].Value as string ?? "";
            table.Rows[e.RowIndex].Cells[2].Value = gameTexts.GetValueOrDefault(key, "");
        };
        var notes = new Label
        {
            Dock = DockStyle.Bottom, Height = 28, Padding = new Padding(8, 7, 0, 0),
            Text = Loc.T("В мод попадают только строки из этой таблицы. Ключ из игры заменяет её текст, новый ключ добавляет текст.")
        };
        form.Controls.Add(table);
        form.Controls.Add(notes);
        Ui.Buttons(form, true);
        form.AcceptButton = null;
        if (selectKey != null)
        {
            // The search waits for Shown, so it runs once the grid is on screen. It stops at the
            // first row whose key matches.
            form.Shown += (_, _) =>
            {
                foreach (DataGridViewRow row in table.Rows)
                {
                    if (row.Cells[0].Value as string != selectKey)
                    {
                        continue;
                    }
                    table.CurrentCell = row.Cells[1];
                    // Three rows stay visible above the target. Row 10 scrolls to row 7, and rows
                    // 0 to 2 scroll to row 0.
                    table.FirstDisplayedScrollingRowIndex = Math.Max(0, row.Index - 3);
                    table.BeginEdit(true);
                    return;
                }
            };
        }
        if (form.ShowDialog(owner) != DialogResult.OK)
        {
            return;
        }
        // This commits a cell still being edited, so its last value is read below.
        table.EndEdit();
        var texts = new Dictionary<string, string>();
        foreach (DataGridViewRow row in table.Rows)
        {
            // The key is trimmed but the text is kept as typed. The empty new-row placeholder and
            // rows missing a key or text are dropped. If a key appears twice, the later row wins.
            var key = (row.Cells[0].Value as string ?? "").Trim();
            var text = row.Cells[1].Value as string ?? "";
            if (key.Length > 0 && text.Length > 0)
            {
                texts[key] = text;
            }
        }
        var project = workspace.Mod;
        // The keys are copied first because SetText changes the mod's texts while this loop runs.
        // Keys no longer in the table are removed with a null text.
        foreach (var key in project.Localization(workspace.Language).Keys.ToList())
        {
            if (!texts.ContainsKey(key))
            {
                project.SetText(workspace.Language, key, null);
            }
        }
        foreach (var pair in texts)
        {
            project.SetText(workspace.Language, pair.Key, pair.Value);
        }
        // This runs once, after all removals and updates have been applied.
        workspace.InvalidateReferences();
    }
}
