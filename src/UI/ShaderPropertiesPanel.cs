/*
 * Shows and edits the shader properties of one selected value set, a JSON object whose
 * "properties" object the panel changes in place. ShowSet stores the set, the game's version of it
 * and the default row's properties, looks up the shader definition, and calls Rebuild. Rebuild
 * disposes the old rows and builds new ones through PropertyRow, Editor and one editor per
 * property kind, plus read-only rows for properties the definition lacks. Every editor writes
 * through Commit, which stores the value via ShaderValues, recolours the row label and raises
 * Changed. Removal and adding go through RemoveProperty and AddOverride, which rebuild the list.
 * Row labels and component captions work as mouse drag handles, and the internal Test members call
 * the same scrub delegates without a mouse.
 */
using System.Globalization;
using WarhoundsModEditor.Core;
using WarhoundsModEditor.Preview;

namespace WarhoundsModEditor.UI;

/// <summary>Редактор свойств шейдера набора.
///
/// Для строки «по умолч.» показываются все видимые свойства шейдера по разделам, для остальных
/// строк — только те, что вариант переопределяет; новые добавляются из списка внизу.
/// Снять переопределение — `Remove`, и тогда набор рисуется значением шейдера. Свойства набора,
/// которых шейдер не знает, показываются только для чтения и правятся кнопкой «JSON…».</summary>
public sealed class ShaderPropertiesPanel : System.Windows.Forms.UserControl
{
    /// <summary>Шаг ползунка в условных единицах: достаточно точно для любого ползунка при том, что
    /// число этих единиц одинаково для всех — ширина ручки остаётся постоянной.</summary>
    private const int SliderSteps = 1000;

    /// <summary>Ручки масштабируют так, чтобы ПОЛНЫЙ ХОД МЫШИ был одинаковым у любого свойства:
    /// провести весь путь от минимума до максимума выходит на каждом ползунке. Иначе короткий
    /// диапазон (0–1) с одной и той же мышью пробегает путь за пару пикселей, а диапазон всего мира
    /// (тысячи единиц) — за километры, и точный подбор делается только кнопочками.</summary>
    private const float ScrubPixelsPerRange = 250f;

    /// <summary>Вычисляется статически один раз, без создания окон.</summary>
    private static float SystemDpiScale()
    {
        // A graphics context for the null window handle reports the screen's DPI, and 96 dpi is
        // the baseline, so a 144 dpi screen gives a scale of 1.5.
        using var screen = System.Drawing.Graphics.FromHwnd(System.IntPtr.Zero);
        return screen.DpiX / 96f;
    }

    /// <summary>Масштабирует размер из 96-пиксельного образца под текущий монитор: точно так же,
    /// как лейаут решётки вариантов, запись задана ручными константами на 96 dpi.</summary>
    private static readonly float DpiScale = SystemDpiScale();

    /// <summary>
    /// Rounds to the nearest pixel with Math.Round's default to-even rule, so at scale 1.25, S(10)
    /// = 12.5 becomes 12 and S(26) = 32.5 becomes 32.
    /// </summary>
    private static int S(int pixels) => (int)System.Math.Round(pixels * DpiScale);
    /// <summary>
    /// Gives other code in the assembly the same scaling the panel uses for its own metrics.
    /// </summary>
    internal static int Scaled(int pixels) => S(pixels);

    /// <summary>Зазор между сплиттерами: одинаково зазорно и от того, что ушло в сплиттер, и от
    /// того, что осталось в родителе.</summary>
    private static readonly int SplitterGap = S(10);

    /// <summary>Ширина колонки с названием свойства.</summary>
    private static readonly int LabelWidth = S(210);

    /// <summary>Колонка кнопки снятия переопределения: ширина с запасом под любой масштаб кнопки.</summary>
    private static readonly int RemoveWidth = S(26);

    /// <summary>Ширина поля ввода числа.</summary>
    private static readonly int NumberWidth = S(40);

    /// <summary>Ширина образца цвета.</summary>
    private static readonly int SwatchWidth = S(40);

    /// <summary>Зазор после образца цвета или последней компоненты.</summary>
    private static readonly int SwatchGap = S(8);

    /// <summary>Ширина подписи компоненты («X», «R»).</summary>
    private static readonly int ComponentLabelWidth = S(14);

    /// <summary>Между подписью компоненты и её полем.</summary>
    private static readonly int LabelToBoxGap = S(2);

    /// <summary>Ширина поля компоненты.</summary>
    private static readonly int ComponentBoxWidth = S(40);

    /// <summary>Между компонентами: без этого четыре поля сливаются в одну очередь цифр.</summary>
    private static readonly int ComponentGap = S(12);

    /// <summary>Высота строки по высоте текстового поля: с ней строки без полей равны строкам
    /// с полями; фиксированные 26 пикселей при крупном шрифте тугие и режут цифры по высоте.</summary>
    private static readonly int FieldHeight = new System.Windows.Forms.TextBox().PreferredHeight;
    /// <summary>
    /// With a 20-pixel text box at scale 1 this is max(28, 26) = 28, and a 30-pixel box under a
    /// larger font gives 36.
    /// </summary>
    private static readonly int RowHeight = System.Math.Max(S(28), FieldHeight + S(6));

    /// <summary>Цвета подписей переопределённых строк по сравнению со значениями игры: добавленные
    /// и изменённые — разными оттенками.</summary>
    private static readonly System.Drawing.Color AddedColor = System.Drawing.Color.FromArgb(0, 128, 0);
    private static readonly System.Drawing.Color ModifiedColor = System.Drawing.Color.FromArgb(180, 110, 0);

    /// <summary>Ручные диапазоны ползунков; по именам свойств, а не по номерам слотов:
    /// номер в одном шейдере занят другим свойством.</summary>
    private static readonly System.Collections.Generic.Dictionary<string, (float Min, float Max)> SoftRanges
        = new()
        {
            ["_EmissiveIntensity"] = (0, 2000f),
            ["_TexWorldScaleEmissive"] = (0, 10),
            ["Vector1_A5DC34DE"] = (-0.01f, 0.01f),
        };

    private readonly System.Windows.Forms.Label header;
    private readonly System.Windows.Forms.ToolTip tips = new();
    private readonly System.Windows.Forms.Panel list;
    private readonly System.Windows.Forms.ComboBox addBox;
    private readonly System.Windows.Forms.Button addButton;
    private readonly System.Windows.Forms.Button jsonButton;
    private readonly System.Windows.Forms.Label hint;

    /// <summary>
    /// The set being edited, kept by reference, so writes through EnsureProps land in the caller's
    /// object. Null while nothing is selected, which stops Commit, RemoveProperty and AddOverride
    /// from doing anything.
    /// </summary>
    private Newtonsoft.Json.Linq.JObject? set;
    /// <summary>
    /// The game's values for the same set. Only UpdateState reads it, to colour labels as added or
    /// modified, and null turns that colouring off.
    /// </summary>
    private Newtonsoft.Json.Linq.JObject? gameSet;
    /// <summary>
    /// The default row's properties. AddOverride copies a starting value from here before it falls
    /// back to the shader's defaults.
    /// </summary>
    private Newtonsoft.Json.Linq.JObject? defaultProperties;
    /// <summary>
    /// Null when ShaderCatalog has no definition for shaderName. Rebuild then lists only the raw
    /// property entries.
    /// </summary>
    private ShaderDefinition? shader;
    private string shaderName = "";
    /// <summary>
    /// True for the default row: every visible property is listed, and the add controls are hidden.
    /// </summary>
    private bool isDefault;
    /// <summary>The bold font of the section labels, made once for all of them.</summary>
    private System.Drawing.Font? sectionFont;
    /// <summary>
    /// When false, editors are disabled, no drag handles are attached, and remove buttons stay
    /// disabled.
    /// </summary>
    private bool canEdit;
    /// <summary>
    /// Called each time a texture editor is built, to fill that box's autocomplete list.
    /// </summary>
    private System.Func<System.Windows.Forms.AutoCompleteStringCollection>? texturePaths;

    /// <summary>Сигнал вызывающему: значения изменены.</summary>
    public event System.Action? Changed;

    /// <summary>Сигнал вызывающему: свойства нужно править текстом.</summary>
    public event System.Action? JsonRequested;

    /// <summary>
    /// The constructor builds the fixed frame of header, hint, row list and footer. The rows
    /// themselves come from Rebuild.
    /// </summary>
    public ShaderPropertiesPanel()
    {
        Name = "shaderPropertiesPanel";
        Dock = System.Windows.Forms.DockStyle.Fill;
        // Отступы сверху и снизу от соседних сплиттеров.
        Padding = new System.Windows.Forms.Padding(0, SplitterGap, 0, SplitterGap);

        header = new System.Windows.Forms.Label
        {
            Dock = System.Windows.Forms.DockStyle.Top,
            AutoEllipsis = true,
            // Внутренний отступ, чтобы название не прижималось к краю окна.
            Padding = new System.Windows.Forms.Padding(2, 2, 2, 0),
            Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold),
        };
        // The height is 1.8 font line heights, rounded up, so the bold caption and its padding
        // fit. A 15-pixel line gives 27 pixels.
        header.Height = (int)System.Math.Ceiling(header.Font.GetHeight() * 1.8);
        hint = new System.Windows.Forms.Label
        {
            Dock = System.Windows.Forms.DockStyle.Top,
            ForeColor = System.Drawing.SystemColors.GrayText,
            Padding = new System.Windows.Forms.Padding(2, 0, 2, 2),
        };
        // 2.6 line heights leave room for the hint to wrap onto a second line. A 15-pixel line
        // gives a 39-pixel label.
        hint.Height = (int)System.Math.Ceiling(hint.Font.GetHeight() * 2.6);

        list = new System.Windows.Forms.Panel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            AutoScroll = true,
            BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle,
            BackColor = System.Drawing.SystemColors.Window,
            Name = "shaderPropertiesList",
        };
        // Минимальная ширина — самая широкая строка (цвет с четырьмя компонентами): уже неё
        // список прокручивается по горизонтали, а не режет поля.
        list.AutoScrollMinSize = new System.Drawing.Size(
            LabelWidth + RemoveWidth + SwatchWidth + SwatchGap + 4 * (ComponentLabelWidth + LabelToBoxGap + ComponentBoxWidth + ComponentGap) + S(24), 0);

        // The footer wraps, so the buttons move to a new line when the panel is narrower than the
        // combo box and both buttons together.
        var footer = new System.Windows.Forms.FlowLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Bottom,
            AutoSize = true,
            AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
            WrapContents = true,
        };
        // UpdateAddBox fills this box with AddItem entries, whose text is the property label.
        addBox = new WheelSafeComboBox
        {
            Width = 230, DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList,
            Name = "overrideBox", DropDownWidth = 320, ScrollTarget = list,
        };
        addButton = new System.Windows.Forms.Button
        {
            Text = Loc.T("Добавить свойство"), AutoSize = true,
            AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
            MinimumSize = new System.Drawing.Size(0, 26), Name = "overrideAdd",
        };
        jsonButton = new System.Windows.Forms.Button
        {
            Text = "JSON…", AutoSize = true,
            AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
            MinimumSize = new System.Drawing.Size(0, 26), Name = "propertiesJson",
        };
        tips.SetToolTip(jsonButton, Loc.T("Править свойства текстом: удобно копировать их из других конфигов"));
        footer.Controls.AddRange([addBox, addButton, jsonButton]);

        // Docked controls are laid out in reverse of the order they were added. So the header,
        // added last, takes the top edge first, then the hint, then the bottom footer, and the
        // list, added first, fills what is left.
        Controls.Add(list);
        Controls.Add(footer);
        Controls.Add(hint);
        Controls.Add(header);

        addButton.Click += (_, _) => AddOverride();
        // The JSON button only raises JsonRequested; the panel has no text editor of its own.
        jsonButton.Click += (_, _) => JsonRequested?.Invoke();

        // Starting empty shows the selection prompt in the list and hides the add controls.
        ShowNothing();
    }

    /// <summary>Список строк целиком: для проверок, что все свойства шейдера видны в окне.</summary>
    internal System.Windows.Forms.Panel List => list;

    /// <summary>Штатный путь для проверки: тащит ручку свойства с указанной подписью на заданное
    /// число пикселей тем же вызовом, что и живая мышь.</summary>
    internal bool TestScrub(string label, float pixels, float factor = 1f)
    {
        // Each property or unknown row is a Panel directly inside the list, and its Label carries
        // the RowRef in Tag, set by NewRow. Section and note rows are bare Labels, not Panels, so
        // the search skips them.
        var row = list.Controls.OfType<System.Windows.Forms.Panel>()
            .SelectMany(panel => panel.Controls.OfType<System.Windows.Forms.Label>())
            .FirstOrDefault(candidate => candidate.Text == label)?.Tag as RowRef;
        // Only slider rows set Scrub. Toggle, choice, colour, vector, texture and unknown rows
        // report false here.
        if (row?.Scrub == null)
        {
            return false;
        }
        // Begins as a mouse press does: the accumulated value restarts from the last committed
        // number before the move is applied.
        row.ScrubBegin?.Invoke();
        row.Scrub(pixels, factor);
        return true;
    }

    /// <summary>Тащит ручку одной из компонент составного свойства.</summary>
    internal bool TestScrubComponent(string propertyLabel, int component, float pixels, float factor = 1f)
    {
        // Finds the property row by its label, then looks inside its editor panel for the caption
        // named "handle" plus the index. For colours and vectors those captions sit directly in
        // the editor panel.
        var handle = list.Controls.OfType<System.Windows.Forms.Panel>()
            .FirstOrDefault(panel => panel.Controls.OfType<System.Windows.Forms.Label>()
                .Any(label => label.Text == propertyLabel))?
            .Controls.OfType<System.Windows.Forms.Panel>()
            .SelectMany(editor => editor.Controls.OfType<System.Windows.Forms.Label>())
            .FirstOrDefault(label => label.Name == "handle" + component);
        // Tag holds the begin and scrub pair that ComponentEditor stored. A missing handle or any
        // other tag gives false.
        if (handle?.Tag is not (System.Action begin, System.Action<float, float> scrub))
        {
            return false;
        }
        begin();
        scrub(pixels, factor);
        return true;
    }

    /// <summary>
    /// Returns the first row label with this exact text, or null, so checks can read its colour or
    /// cursor.
    /// </summary>
    internal System.Windows.Forms.Label? RowLabel(string label) =>
        list.Controls.OfType<System.Windows.Forms.Panel>()
            .SelectMany(panel => panel.Controls.OfType<System.Windows.Forms.Label>())
            .FirstOrDefault(candidate => candidate.Text == label);

    internal System.Windows.Forms.ComboBox AddBox => addBox;

    /// <summary>
    /// Clearing set and shader makes Rebuild show only the selection prompt. The other fields keep
    /// their old values but are not read while set is null.
    /// </summary>
    public void ShowNothing()
    {
        set = null;
        shader = null;
        header.Text = Loc.T("Свойства шейдера");
        hint.Text = "";
        Rebuild();
    }

    /// <param name="defaultRow">Строка шейдера по умолчанию: в конфиг всё равно ничего не попадёт,
    /// пока вы сами не зададите значение.</param>
    public void ShowSet(Newtonsoft.Json.Linq.JObject valueSet, Newtonsoft.Json.Linq.JObject? gameValues,
        Newtonsoft.Json.Linq.JObject? defaultProperties, string shader, bool defaultRow, string caption,
        bool editable, System.Func<System.Windows.Forms.AutoCompleteStringCollection>? paths)
    {
        // The caller's object itself is stored, not a copy, so every later edit changes it
        // directly.
        set = valueSet;
        gameSet = gameValues;
        this.defaultProperties = defaultProperties;
        // An empty shader name stands for the default shader named by ClothesTextures.
        shaderName = shader.Length == 0 ? ClothesTextures.DefaultShader : shader;
        // A null result from the catalogue sends Rebuild to the unknown-shader branch.
        this.shader = ShaderCatalog.Get(shaderName);
        isDefault = defaultRow;
        canEdit = editable;
        texturePaths = paths;
        header.Text = caption;
        hint.Text = defaultRow
            ? Loc.T("Серым — значения шейдера по умолчанию: в конфиг попадает только то, что вы изменили. " +
                "«×» возвращает значение шейдера.")
            : Loc.T("Здесь только свойства, которые этот вариант переопределяет; остальные берутся из строки " +
                "«по умолч.». Новые добавляются из списка внизу.");
        Rebuild();
    }

    /// <summary><c>properties</c> набора, пока он выбран.</summary>
    private Newtonsoft.Json.Linq.JObject? Props =>
        set?["properties"] as Newtonsoft.Json.Linq.JObject;

    /// <summary><c>properties</c> набора с созданием при необходимости.</summary>
    private Newtonsoft.Json.Linq.JObject EnsureProps()
    {
        // Callers must have checked that set is not null, as Commit and AddOverride do. A
        // "properties" value that is not an object is replaced by a new empty object.
        if (set!["properties"] is not Newtonsoft.Json.Linq.JObject properties)
        {
            properties = new Newtonsoft.Json.Linq.JObject();
            set["properties"] = properties;
        }
        return properties;
    }

    /// <summary>Пустой <c>properties</c> убирается из набора: иначе вариант с одним флагом
    /// пишет каркас целиком</summary>
    private void CleanupProps()
    {
        // Count is the number of direct entries, so a properties object that still holds an empty
        // group is not removed here.
        if (set?["properties"] is Newtonsoft.Json.Linq.JObject properties && properties.Count == 0)
        {
            set.Remove("properties");
        }
    }

    /// <summary>Перестраивает список строк: для строки «по умолч.» — все видимые свойства шейдера
    /// по разделам, для остальных — только переопределённые.</summary>
    private void Rebuild()
    {
        // Позиция прокрутки сохраняется; старые строки освобождаются, а не копятся.
        System.Drawing.Point scrollPosition = new(
            System.Math.Abs(list.AutoScrollPosition.X), System.Math.Abs(list.AutoScrollPosition.Y));
        // AutoScrollPosition reads back as negative offsets but is set with positive ones, which
        // is why Abs is used above. Layout is suspended so the swap of rows is laid out once.
        list.SuspendLayout();
        // The controls are copied to a list first, because removing from Controls while looping
        // over it would change the collection under the loop. Disposing frees the old rows' window
        // handles.
        foreach (var control in list.Controls.Cast<System.Windows.Forms.Control>().ToList())
        {
            list.Controls.Remove(control);
            control.Dispose();
        }
        var rows = new System.Collections.Generic.List<System.Windows.Forms.Control>();

        if (set == null)
        {
            // With no set there is only the prompt; AddUnknownRows would find no properties
            // anyway.
            rows.Add(NoteRow(Loc.T("Выберите строку в таблице вариантов.")));
        }
        else if (shader == null)
        {
            // With an unknown shader every raw entry of the set is listed, because AddUnknownRows
            // receives no definition to filter against.
            rows.Add(NoteRow(Loc.F($"Шейдер «{shaderName}» редактору не известен: его свойства правятся текстом, кнопка «JSON…».")));
            AddUnknownRows(rows, null);
        }
        else if (isDefault)
        {
            // section holds the last heading emitted, so a heading row appears only when the
            // section changes. A property with no section after a sectioned one gets no heading of
            // its own.
            string? section = null;
            foreach (var property in shader.Properties)
            {
                // Hidden properties are skipped before the section check, so a section whose
                // properties are all hidden gets no heading.
                if (!IsVisible(property))
                {
                    continue;
                }
                if (property.Section != section)
                {
                    section = property.Section;
                    if (section != null)
                    {
                        rows.Add(SectionRow(section));
                    }
                }
                rows.Add(PropertyRow(property));
            }
            // Свойства набора, которых шейдер не знает, показываются отдельно.
            AddUnknownRows(rows, shader);
        }
        else
        {
            // Only properties this set already holds are listed, in the shader's order, and hidden
            // ones are shown here too.
            foreach (var property in shader.Properties.Where(property => ShaderValues.Has(Props, property)))
            {
                rows.Add(PropertyRow(property));
            }
            // The note is added only when no known property is overridden. Unknown rows are still
            // appended after it.
            if (rows.Count == 0)
            {
                rows.Add(NoteRow(Loc.T("Свойства не переопределены: вариант использует значения строки " +
                    "«по умолч.».")));
            }
            AddUnknownRows(rows, shader);
        }

        // Top-docked controls stack from the highest index down, so the rows are added reversed to
        // put rows[0] at the top. A single AddRange adds them in one call.
        list.Controls.AddRange([.. ((System.Collections.Generic.IEnumerable<System.Windows.Forms.Control>)rows).Reverse()]);

        list.ResumeLayout(performLayout: true);
        // The position is restored after ResumeLayout has sized the new content, so it refers to
        // the new rows.
        list.AutoScrollPosition = scrollPosition;
        // Refreshed on every rebuild, because adding or removing overrides changes which
        // properties can still be added.
        UpdateAddBox();
    }

    private bool IsVisible(ShaderProperty property)
    {
        // Свойство с переключателем видно только при нужном значении переключателя.
        ShaderProperty? toggle = property.WhenName == null ? null : shader?.Find(property.WhenName);
        // The toggle's current number in this set decides, read through ShaderValues.Number. For
        // example, a property tied to a toggle disappears once Commit rebuilds after the toggle
        // changes.
        return toggle == null || property.IsVisibleFor(ShaderValues.Number(Props, toggle));
    }

    /// <summary>Свойства набора, которых нет в списке шейдера: показываем с возможностью снять.
    /// Если шейдер вовсе неизвестен, показываются все свойства набора.</summary>
    private void AddUnknownRows(System.Collections.Generic.List<System.Windows.Forms.Control> rows, ShaderDefinition? known)
    {
        // A set with no properties object has no raw rows to show.
        if (Props == null)
        {
            return;
        }
        // Only the keys listed in ClothesTextures.PropertyGroups are scanned; any other key under
        // properties gets no row.
        foreach (string group in ClothesTextures.PropertyGroups)
        {
            if (Props[group] is not Newtonsoft.Json.Linq.JObject values)
            {
                continue;
            }
            foreach (var item in values.Properties().ToList())
            {
                // A property counts as known only when both its group and its name match a
                // definition entry. The same name under another group still gets a raw row.
                if (known != null && known.Properties.Any(property =>
                    property.Group == group && property.Name == item.Name))
                {
                    continue;
                }
                rows.Add(UnknownRow(group, item.Name, item.Value));
            }
        }
    }

    /// <summary>
    /// Notes are two rows tall so a wrapped sentence fits.
    /// </summary>
    private System.Windows.Forms.Control NoteRow(string text) => new System.Windows.Forms.Label
    {
        Text = text, Dock = System.Windows.Forms.DockStyle.Top, Height = RowHeight * 2,
        Padding = new System.Windows.Forms.Padding(6, 6, 6, 0),
        ForeColor = System.Drawing.SystemColors.GrayText,
    };

    /// <summary>
    /// The bold font is created on first use and shared by every later section label.
    /// </summary>
    private System.Windows.Forms.Control SectionRow(string text) => new System.Windows.Forms.Label
    {
        Text = text, Dock = System.Windows.Forms.DockStyle.Top, Height = RowHeight,
        TextAlign = System.Drawing.ContentAlignment.BottomLeft,
        Padding = new System.Windows.Forms.Padding(4, 0, 0, 2),
        Font = sectionFont ??= new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold),
    };

    /// <summary>Строка с подписью и кнопкой «убрать»; поле добавляет вызывающий.</summary>
    private System.Windows.Forms.Panel NewRow(RowRef row, string text)
    {
        var panel = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Top, Height = RowHeight };
        // The label is cut with an ellipsis at LabelWidth. The tooltip added below shows the full
        // text.
        row.Label = new System.Windows.Forms.Label
        {
            Text = text, Dock = System.Windows.Forms.DockStyle.Left, Width = LabelWidth,
            AutoEllipsis = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Padding = new System.Windows.Forms.Padding(6, 0, 0, 0),
        };
        // A plain cross button. PropertyRow and UnknownRow attach its click handler and tooltip.
        row.Remove = new System.Windows.Forms.Button
        {
            Text = "×",
            Dock = System.Windows.Forms.DockStyle.Right, Width = RemoveWidth, FlatStyle = System.Windows.Forms.FlatStyle.Flat, TabStop = false,
        };
        // With a flat style and no border, only the cross is drawn.
        row.Remove!.FlatAppearance.BorderSize = 0;
        // The Tag links the label back to its RowRef, which TestScrub uses to find rows by their
        // text.
        row.Label.Tag = row;
        tips.SetToolTip(row.Label, text);
        return panel;
    }

    private System.Windows.Forms.Control PropertyRow(ShaderProperty property)
    {
        // Group and Name are copied from the property, so RemoveProperty can address the JSON
        // entry without a definition.
        var row = new RowRef { Property = property, Group = property.Group, Name = property.Name };
        var panel = NewRow(row, property.Label);

        // Editor may set row.Scrub and row.ScrubBegin (only the slider editor does), so the scrub
        // check below must come after it.
        var editor = Editor(property, row);
        editor.Dock = System.Windows.Forms.DockStyle.Fill;
        // Disabling the editor disables its child fields too, but not the row label. That is why
        // the label is made a drag handle only when editing is allowed.
        editor.Enabled = canEdit;
        if (row.Scrub != null && canEdit)
        {
            // Подпись строки служит ручкой: её можно тянуть мышью.
            EnableScrubbing(row);
        }
        // The Fill editor is added first and the Left label and Right button after it. Docking
        // places the later ones first, which leaves the editor the space between them.
        panel.Controls.Add(editor);
        panel.Controls.Add(row.Label);
        panel.Controls.Add(row.Remove);
        tips.SetToolTip(row.Remove, isDefault
            ? Loc.T("Вернуть значение шейдера по умолчанию")
            : Loc.T("Убрать переопределение свойства"));
        // The handler reads group and name from the RowRef when clicked.
        row.Remove!.Click += (_, _) => RemoveProperty(row.Group, row.Name);
        // Sets the remove button's state and the label colour from the value this set holds now.
        UpdateState(row);
        return panel;
    }

    /// <summary>
    /// Passing the property label means the label's tooltip from NewRow is replaced by one that
    /// adds the drag hint.
    /// </summary>
    private void EnableScrubbing(RowRef row) => AttachScrub(row.Label, row.Property.Label, row.ScrubBegin, row.Scrub);

    /// <summary>Делает элемент ручкой: перетаскивание мышью по горизонтали меняет значение.</summary>
    private void AttachScrub(System.Windows.Forms.Control label, string name, System.Action? begin,
        System.Action<float, float>? scrub)
    {
        label.Cursor = System.Windows.Forms.Cursors.SizeWE;
        tips.SetToolTip(label, name + "\n" +
            Loc.T("Потяните влево или вправо, чтобы изменить значение (Shift — быстрее, Ctrl — точнее)"));

        // dragging and lastX are captured by the three handlers below, so each handle keeps its
        // own drag state.
        bool dragging = false;
        int lastX = 0;
        label.MouseDown += (_, e) =>
        {
            if (e.Button != System.Windows.Forms.MouseButtons.Left)
            {
                return;
            }
            dragging = true;
            // Screen coordinates are used for the delta, so the movement does not depend on where
            // the label sits.
            lastX = System.Windows.Forms.Cursor.Position.X;
            begin?.Invoke();
        };
        label.MouseMove += (_, _) =>
        {
            if (!dragging)
            {
                return;
            }
            int x = System.Windows.Forms.Cursor.Position.X;
            // drag is the movement since the last event, not since the press, so each event adds
            // only its own step.
            int drag = x - lastX;
            lastX = x;
            if (drag == 0)
            {
                return;
            }
            // Shift multiplies by 10, and Ctrl or Alt by 0.1; Shift wins when both are held. A
            // 5-pixel move with Ctrl passes 5 and 0.1.
            float factor = (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) != 0 ? 10
                : (System.Windows.Forms.Control.ModifierKeys & (System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Alt)) != 0 ? 0.1f : 1;
            scrub?.Invoke(drag, factor);
        };
        // Releasing any mouse button ends the drag.
        label.MouseUp += (_, _) => dragging = false;
    }

    private System.Windows.Forms.Control UnknownRow(string group, string name, Newtonsoft.Json.Linq.JToken value)
    {
        var row = new RowRef { Property = null, Group = group, Name = name };
        // The catalogue may know a label for this name even though the current shader does not;
        // otherwise the raw name is shown.
        var panel = NewRow(row, ShaderCatalog.LabelOf(name) ?? name);
        // The value is shown as compact JSON text, so objects and arrays fit on one line.
        var box = new System.Windows.Forms.TextBox
        {
            Text = value.ToString(Newtonsoft.Json.Formatting.None),
            ReadOnly = true,
        };
        tips.SetToolTip(box, Loc.T("Свойства нет в списке выбранного шейдера: его значение правится " +
            "кнопкой «JSON…»"));
        var editor = Centered(box);
        editor.Dock = System.Windows.Forms.DockStyle.Fill;
        panel.Controls.Add(editor);
        panel.Controls.Add(row.Label);
        panel.Controls.Add(row.Remove);
        tips.SetToolTip(row.Remove, Loc.T("Убрать свойство из конфига"));
        row.Remove!.Click += (_, _) => RemoveProperty(row.Group, row.Name);
        // Unknown rows can only be removed. Their value box is read-only.
        row.Remove.Enabled = canEdit;
        // Grey marks the row as not editable here. UpdateState returns early for these rows, so
        // the colour stays.
        row.Label.ForeColor = System.Drawing.SystemColors.GrayText;
        return panel;
    }

    /// <summary>Кнопка «убрать» активна, только если значение задано; подпись переопределённой
    /// строки подсвечивается по сравнению со значением игры.</summary>
    private void UpdateState(RowRef row)
    {
        // Unknown rows keep the grey that UnknownRow set.
        if (row.Property == null)
        {
            return;
        }
        var value = ShaderValues.Get(Props, row.Property);
        // Overridden means the set holds a value at all, not that the value differs from the
        // shader default.
        bool overridden = value != null;
        row.Remove!.Enabled = canEdit && overridden;
        row.Remove.Visible = true;
        var color = System.Drawing.SystemColors.WindowText;
        if (!overridden)
        {
            // In the default row an unset property shows grey, as a shader value. In other rows it
            // keeps the normal text colour.
            color = isDefault ? System.Drawing.SystemColors.GrayText : color;
        }
        else if (gameSet != null)
        {
            // For example, if the game lacks the property the label turns green; if the game has 1
            // and the set has 2 it turns orange; equal tokens keep the normal colour.
            var gameValue = ShaderValues.Get(gameSet["properties"] as Newtonsoft.Json.Linq.JObject, row.Property);
            if (gameValue == null)
            {
                color = AddedColor;
            }
            else if (!Newtonsoft.Json.Linq.JToken.DeepEquals(gameValue, value))
            {
                color = ModifiedColor;
            }
        }
        row.Label.ForeColor = color;
    }

    private void Commit(RowRef row, Newtonsoft.Json.Linq.JToken value)
    {
        // Writes are ignored with no set selected and for unknown rows, which have no definition
        // to write with.
        if (set == null || row.Property == null)
        {
            return;
        }
        // EnsureProps creates the properties object on the first write, so a set without one gains
        // it here.
        ShaderValues.Set(EnsureProps(), row.Property, value);
        UpdateState(row);
        Changed?.Invoke();
        // От значения переключателя зависит видимость других строк: после записи перестраиваем.
        if (isDefault && shader != null && shader.Properties.Any(other => other.WhenName == row.Property.Name))
        {
            // The rebuild is deferred because Commit runs inside an editor's own event handler.
            // Rebuilding at once would dispose that editor while its handler is still running.
            RebuildLater();
        }
    }


    private void RebuildLater()
    {
        // BeginInvoke needs a window handle to queue the call. Before one exists the rebuild runs
        // at once.
        if (IsHandleCreated)
        {
            BeginInvoke(new System.Action(Rebuild));
        }
        else
        {
            Rebuild();
        }
    }

    private void RemoveProperty(string group, string name)
    {
        // Any missing piece, or a false result from ShaderValues.Remove, stops here without
        // cleanup or Changed.
        if (set == null || Props == null || !ShaderValues.Remove(Props, group, name))
        {
            return;
        }
        // Removing the last override also drops the empty properties object.
        CleanupProps();
        Changed?.Invoke();
        // Deferred for the same reason as in Commit: the call comes from a row's remove button,
        // which the rebuild disposes.
        RebuildLater();
    }

    private void UpdateAddBox()
    {
        addBox.Items.Clear();
        // Добавление только в переопределения набора: у строк «по умолч.» выбор пуст.
        bool available = set != null && shader != null && !isDefault;
        // Both controls hide together, so the footer shows only the JSON button in the default row
        // and with nothing selected.
        addBox.Visible = addButton.Visible = available;
        if (!available)
        {
            return;
        }
        // The candidates are properties not yet set and not marked BaseOnly, in shader order.
        foreach (var property in shader!.Properties.Where(property => !property.BaseOnly && !ShaderValues.Has(Props, property)))
        {
            addBox.Items.Add(new AddItem { Property = property });
        }
        bool any = addBox.Items.Count > 0;
        addButton.Enabled = canEdit && any;
        addBox.Enabled = canEdit && any;
        // The first entry is preselected so the add button always has a target when it is enabled.
        if (any)
        {
            addBox.SelectedIndex = 0;
        }
    }

    private void AddOverride()
    {
        // The selected item is an AddItem from UpdateAddBox, and anything else means there is
        // nothing to add.
        if (set == null || !canEdit || addBox.SelectedItem is not AddItem item)
        {
            return;
        }
        var property = item.Property;
        // The default set's value is cloned so that the default set and this set do not share one
        // token. Without a default value each kind gets its own starting value.
        var value = ShaderValues.Get(defaultProperties, property)?.DeepClone()
            ?? (property.Kind switch
            {
                ShaderPropertyKind.Texture => Newtonsoft.Json.Linq.JValue.CreateNull(),
                ShaderPropertyKind.Color or ShaderPropertyKind.Vector => ShaderValues.Vector(property.DefaultVector),
                ShaderPropertyKind.DiffusionProfile => new Newtonsoft.Json.Linq.JObject(),
                _ => ShaderValues.Number(property.DefaultNumber),
            });
        // The list is rebuilt at once rather than later, because the add button sits in the
        // footer, which Rebuild does not dispose.
        ShaderValues.Set(EnsureProps(), property, value);
        Changed?.Invoke();
        Rebuild();
    }

    /// <summary>
    /// Any kind not listed here, Range among them, gets the slider editor.
    /// </summary>
    private System.Windows.Forms.Control Editor(ShaderProperty property, RowRef row) => property.Kind switch
    {
        ShaderPropertyKind.Toggle => ToggleEditor(property, row),
        ShaderPropertyKind.Choice => ChoiceEditor(property, row),
        ShaderPropertyKind.Color => ColorEditor(property, row),
        ShaderPropertyKind.Vector => VectorEditor(property, row),
        ShaderPropertyKind.Texture => TextureEditor(property, row),
        ShaderPropertyKind.DiffusionProfile => DiffusionEditor(property),
        _ => SliderEditor(property, row),
    };

    private System.Windows.Forms.Control ToggleEditor(ShaderProperty property, RowRef row)
    {
        // Checked is set in the initializer, before the handler is attached, so building the row
        // does not commit. Any number above 0.5 reads as checked.
        var box = new System.Windows.Forms.CheckBox
        {
            Checked = ShaderValues.Number(Props, property) > 0.5f,
            Padding = new System.Windows.Forms.Padding(4, 0, 0, 0),
            Text = "",
        };
        // Значение — 1 или 0, дробного пути у переключателей не бывает.
        box.CheckedChanged += (_, _) => Commit(row, ShaderValues.Number(box.Checked ? 1f : 0f));
        // The check box is centred vertically in the row, like the other single-field editors.
        return Centered(box);
    }

    /// <summary>Элемент ставится по вертикальному центру строки, а не прижимается к её краю.</summary>
    private static System.Windows.Forms.Control Centered(System.Windows.Forms.Control control)
    {
        var panel = new System.Windows.Forms.Panel();
        panel.Padding = new System.Windows.Forms.Padding(0, System.Math.Max(0, (RowHeight - control.Height) / 2), 0, 0);
        control.Dock = System.Windows.Forms.DockStyle.Top;
        panel.Controls.Add(control);
        return panel;
    }

    private System.Windows.Forms.Control ChoiceEditor(ShaderProperty property, RowRef row)
    {
        var box = new WheelSafeComboBox
        {
            DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList,
            DropDownWidth = 240,
        };
        // The value comes from this set through ShaderValues.Number.
        float value = ShaderValues.Number(Props, property);
        var values = new System.Collections.Generic.List<float>();
        foreach (var choice in property.Choices)
        {
            box.Items.Add(choice.Label);
            values.Add(choice.Value);
        }
        // Choice values are floats, so they are matched within 0.0001 rather than exactly.
        int selected = values.FindIndex(candidate => System.Math.Abs(candidate - value) < 0.0001f);
        // A value that matches no choice is kept as an extra entry showing the number, so the box
        // still displays what the set holds.
        if (selected < 0)
        {
            box.Items.Add(Loc.F($"(значение {Format(value)})"));
            values.Add(value);
            selected = values.Count - 1;
        }
        // The selection is set before the handler is attached, so building the row commits
        // nothing.
        box.SelectedIndex = selected;
        box.SelectedIndexChanged += (_, _) =>
        {
            if (box.SelectedIndex >= 0)
            {
                // The index maps into values, which includes the extra entry, so choosing it
                // writes back the original number.
                Commit(row, ShaderValues.Number(values[box.SelectedIndex]));
            }
        };
        return Centered(box);
    }

    /// <summary>Ползунок в диапазоне свойства и поле числа рядом; подпись строки служит ручкой.
    /// Диапазон берётся из <see cref="SoftRange"/>.</summary>
    private System.Windows.Forms.Control SliderEditor(ShaderProperty property, RowRef row)
    {
        float value = ShaderValues.Number(Props, property);
        // The range and the whole-unit flag come from SoftRange and depend on the current value.
        var (min, max, whole) = SoftRange(property, value);
        // Целый диапазон — по одному делению на единицу.
        int steps = whole ? (int)(max - min) : SliderSteps;

        var panel = new System.Windows.Forms.Panel();
        // Maps a value to a tick and clamps it to the track. On range 0–2 with 1000 steps, 0.5
        // gives 250 and 3 gives 1000.
        int toTick(float number) => System.Math.Clamp(
            (int)System.Math.Round((number - min) / (max - min) * steps), 0, steps);
        float fromTick(int tick)
        {
            // The inverse of toTick: tick 250 of 1000 on range 0–2 gives 0.5. On a whole range the
            // result is rounded to an integer.
            float result = min + (float)tick / steps * (max - min);
            return whole ? System.MathF.Round(result) : result;
        }
        // LargeChange is a twentieth of the track, at least one. On a whole range of 0–10, 10 / 20
        // = 0 in integer division, so it becomes 1.
        var slider = new WheelSafeTrackBar
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            Minimum = 0, Maximum = steps, TickStyle = System.Windows.Forms.TickStyle.None,
            AutoSize = false, Height = RowHeight - 2,
            SmallChange = 1, LargeChange = System.Math.Max(1, steps / 20),
            Value = toTick(value),
        };
        var box = new System.Windows.Forms.TextBox { TextAlign = System.Windows.Forms.HorizontalAlignment.Right };
        box.Text = Format(value);
        // Tag holds the last committed number. A failed parse falls back to it, and every change
        // is compared against it.
        box.Tag = value;

        var editor = Centered(box);
        editor.Dock = System.Windows.Forms.DockStyle.Right;
        editor.Width = NumberWidth;

        // updating stops the slider's ValueChanged from committing a second time when code moves
        // the slider.
        bool updating = false;
        slider.ValueChanged += (_, _) =>
        {
            if (updating)
            {
                return;
            }
            // Slider moves commit the tick's value, so on a whole range the value is always an
            // integer.
            float number = fromTick(slider.Value);
            box.Text = Format(number);
            box.Tag = number;
            Commit(row, ShaderValues.Number(number));
        };
        void EditDone()
        {
            // Unparsable text reverts to the last committed number.
            if (!TryParse(box.Text, out float number))
            {
                box.Text = Format((float)box.Tag);
                return;
            }
            if (property.Kind == ShaderPropertyKind.Range)
            {
                // Only Range kinds clamp typed numbers. Soft sliders accept any value, and toTick
                // pins the thumb to the nearer end.
                number = System.Math.Clamp(number, property.Min, property.Max);
            }
            box.Text = Format(number);
            // A difference below 1e-7 counts as unchanged, so leaving the box without editing
            // commits nothing.
            if (System.Math.Abs(number - (float)box.Tag) < 1e-7f)
            {
                return;
            }
            box.Tag = number;
            updating = true;
            slider.Value = toTick(number);
            updating = false;
            Commit(row, ShaderValues.Number(number));
        }
        box.Leave += (_, _) => EditDone();
        box.KeyDown += (_, e) =>
        {
            if (e.KeyCode == System.Windows.Forms.Keys.Enter)
            {
                // Enter is swallowed so it only finishes the edit here and goes no further.
                e.SuppressKeyPress = e.Handled = true;
                EditDone();
            }
        };

        // Ручку тянут дробно: движение копится в точном значении, а записывается значение,
        // округлённое до деления.
        float exact = value;
        // Each drag starts from the last committed value, dropping any fraction left over from the
        // previous drag.
        row.ScrubBegin = () => exact = (float)box.Tag;
        row.Scrub = (pixels, factor) =>
        {
            // A 250-pixel move sweeps the whole range. On range 0–2, 25 pixels at factor 1 adds
            // 0.2, and with Ctrl it adds 0.02.
            exact += pixels * factor * (max - min) / ScrubPixelsPerRange;
            if (property.Kind == ShaderPropertyKind.Range)
            {
                exact = System.Math.Clamp(exact, property.Min, property.Max);
            }
            // На целом диапазоне деление — единица.
            float grain = whole ? 1f : (max - min) / SliderSteps;
            // Rounds to the grain. On range 0–2 the grain is 0.002, so an exact value of 0.2013
            // becomes 0.202.
            float number = System.MathF.Round(exact / grain) * grain;
            if (property.Kind == ShaderPropertyKind.Range)
            {
                // Rounding to the grain can land just outside the bounds when they are not
                // multiples of it, so Range kinds are clamped again.
                number = System.Math.Clamp(number, property.Min, property.Max);
            }
            // A tiny move that rounds to the same number commits nothing, while exact keeps the
            // fraction for the next move.
            if (System.Math.Abs(number - (float)box.Tag) < 1e-9f)
            {
                return;
            }
            box.Tag = number;
            box.Text = Format(number);
            updating = true;
            slider.Value = toTick(number);
            updating = false;
            Commit(row, ShaderValues.Number(number));
        };

        // The slider fills the row and the number box docks right. The later-added box is placed
        // first.
        panel.Controls.Add(slider);
        panel.Controls.Add(editor);
        return panel;
    }

    /// <summary>Диапазон ползунка: у мягкого — запас с обеих сторон нулевого диапазона, иначе
    /// значение вне диапазона (монументальный масштаб в тысячах при ползунке от нуля до единицы)
    /// садится не в ручку, а в левый край, и только ручной ввод показывает число.</summary>
    private static (float Min, float Max, bool Whole) SoftRange(ShaderProperty property, float value)
    {
        float min, max;
        // Range kinds use their own bounds and are never stretched to fit the value.
        if (property.Kind == ShaderPropertyKind.Range)
        {
            min = property.Min;
            max = property.Max;
        }
        else if (SoftRanges.TryGetValue(property.Name, out var manual))
        {
            // Ручные границы по имени свойства.
            (min, max) = manual;
        }
        else
        {
            // With no manual bounds, the span covers 0–1 and also the value and the default. A
            // value of 3 with a default of 0.5 gives 0–3.
            min = System.Math.Min(0, System.Math.Min(value, property.DefaultNumber));
            max = System.Math.Max(1, System.Math.Max(value, property.DefaultNumber));
        }
        // Значение вне диапазона растягивает мягкий ползунок до себя.
        if (property.Kind != ShaderPropertyKind.Range)
        {
            // This also applies to manual bounds: a value of 3000 on a 0–2000 entry stretches the
            // slider to 0–3000.
            min = System.Math.Min(min, value);
            max = System.Math.Max(max, value);
        }
        // A zero-width range, such as a Range property whose Min equals Max, is widened by one so
        // toTick and the scrub step never divide by zero.
        if (max - min < 1e-6f)
        {
            max = min + 1;
        }
        // Целые границы на диапазоне от десяти единиц — ползунок шагает по одной единице.
        bool whole = max - min >= 10 && min == System.MathF.Floor(min) && max == System.MathF.Floor(max);
        // For example, 0–3000 is whole and steps one unit per tick, giving 3000 ticks. Ranges of
        // 0–2 or 0.5–20 are not whole and use 1000 ticks.
        return (min, max, whole);
    }

    private System.Windows.Forms.Control ColorEditor(ShaderProperty property, RowRef row)
    {
        // color is shared by the swatch and all four channels. Edits change it in place and commit
        // the whole array.
        float[] color = ShaderValues.Vector(Props, property);

        var panel = new System.Windows.Forms.Panel();
        var swatch = new System.Windows.Forms.Panel
        {
            Width = SwatchWidth, Height = FieldHeight, Top = (RowHeight - FieldHeight) / 2,
            BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle, Cursor = System.Windows.Forms.Cursors.Hand,
            BackColor = ToColor(color),
        };
        tips.SetToolTip(swatch, Loc.T("Выбрать цвет"));

        var boxes = new System.Windows.Forms.TextBox[4];
        var handles = new System.Windows.Forms.Label[4];
        // While Refresh rewrites the boxes, updating is true and their EditDone handlers return at
        // once.
        bool updating = false;
        void ApplyColor()
        {
            swatch.BackColor = ToColor(color);
            Commit(row, ShaderValues.Vector(color));
        }
        // Без HDR каналы держатся в пределах 0–1; у HDR-цвета шаг ручки растёт вместе со значением.
        float limit(float number) => property.Hdr ? number : System.Math.Clamp(number, 0f, 1f);
        // Non-HDR channels move 0.004 per pixel, so 250 pixels cross 0–1. HDR channels move by a
        // hundredth of their size, never less than 0.01.
        float pixelStep(float number) => property.Hdr ? 0.01f * System.Math.Max(1f, System.MathF.Abs(number)) : 0.004f;
        // Refresh sets both text and Tag, so later comparisons start from the new values.
        void Refresh() { updating = true;
            for (int channel = 0; channel < 4; channel++)
            {
                boxes[channel].Text = Format(color[channel]);
                boxes[channel].Tag = color[channel];
            }
            updating = false; }
        swatch.Click += (_, _) =>
        {
            if (!canEdit)
            {
                return;
            }
            // Выбранный цвет пишется сразу; отмена возвращает прежний цвет, а если свойства
            // не было — снимает его.
            var before = (float[])color.Clone();
            bool existed = ShaderValues.Has(Props, property);
            // The picker works in 0–255, so for HDR colours each pick is multiplied by the
            // brightest of R, G and B, at least 1. Picking white on a colour whose brightest
            // channel is 4 gives channels of 4.
            float scale = property.Hdr ? System.Math.Max(1f, color.Take(3).Max()) : 1f;
            using var dialog = new ColorPickerDialog(ToColor(color), Loc.T("Цвет"));
            dialog.ColorChanged += picked =>
            {
                // Alpha is left as it was; only R, G and B come from the picker.
                color[0] = picked.R / 255f * scale;
                color[1] = picked.G / 255f * scale;
                color[2] = picked.B / 255f * scale;
                Refresh();
                ApplyColor();
            };
            // Each pick has already been applied by ColorChanged, so closing with OK needs no
            // further step.
            if (dialog.ShowDialog(this) == System.Windows.Forms.DialogResult.Cancel)
            {
                // All four channels are copied back, so alpha is restored as well.
                System.Array.Copy(before, color, 4);
                Refresh();
                if (existed)
                {
                    ApplyColor();
                }
                else
                {
                    // If the property was absent before the dialog, cancelling removes what the
                    // live picks wrote.
                    RemoveProperty(row.Group, row.Name);
                }
            }
        };

        for (int channel = 0; channel < 4; channel++)
        {
            // component is a copy made per iteration for the closure below, because the for loop's
            // channel is one variable shared by every iteration.
            int component = channel;
            var item = ComponentEditor(channel, "RGBA"[channel].ToString(), property.Label, color[channel],
                limit,
                pixelStep,
                () => updating,
                number =>
                {
                    color[component] = number;
                    ApplyColor();
                });
            handles[channel] = item.Handle;
            boxes[channel] = item.Box;
        }

        panel.Controls.Add(swatch);
        // The components start after the swatch and its gap.
        PlaceComponents(panel, SwatchWidth + SwatchGap, handles, boxes);
        return panel;
    }

    /// <summary>Компоненты в ряд: подпись-ручка и поле — пара, между парами зазор.</summary>
    private void PlaceComponents(System.Windows.Forms.Panel panel, int startX,
        System.Windows.Forms.Label[] handles, System.Windows.Forms.TextBox[] boxes)
    {
        // For a colour at scale 1, x starts at 48: the R handle is at 48, its box at 64, and the G
        // handle at 116.
        int x = startX;
        for (int channel = 0; channel < handles.Length; channel++)
        {
            handles[channel].SetBounds(x, 0, ComponentLabelWidth, RowHeight);
            x += ComponentLabelWidth + LabelToBoxGap;
            // Поле — по центру высоты строки.
            boxes[channel].SetBounds(x, (RowHeight - boxes[channel].Height) / 2,
                ComponentBoxWidth, boxes[channel].Height);
            x += ComponentBoxWidth + ComponentGap;
            panel.Controls.Add(handles[channel]);
            panel.Controls.Add(boxes[channel]);
        }
    }

    /// <summary>Поле числа и подпись-ручка одной компоненты.</summary>
    private (System.Windows.Forms.Label Handle, System.Windows.Forms.TextBox Box) ComponentEditor(int index,
        string caption, string propertyLabel, float initial,
        System.Func<float, float> limit,
        System.Func<float, float> pixelStep, System.Func<bool> blocked,
        System.Action<float> store)
    {
        var box = new System.Windows.Forms.TextBox { TextAlign = System.Windows.Forms.HorizontalAlignment.Right };
        box.Text = Format(initial);
        box.Tag = initial;
        // The names channelN and handleN let TestScrubComponent find a component by its index.
        box.Name = "channel" + index;
        var handle = new System.Windows.Forms.Label
        {
            Text = caption, TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            ForeColor = System.Drawing.SystemColors.GrayText, Name = "handle" + index,
        };
        // Limits the number, shows it, and stores it only when it differs from the last value by
        // at least 1e-7. Typing 1.5 into a non-HDR colour shows 1 and stores 1, unless the channel
        // was already 1.
        void ApplyChannel(float number)
        {
            number = limit(number);
            box.Text = Format(number);
            if (System.Math.Abs(number - (float)box.Tag) >= 1e-7f)
            {
                box.Tag = number;
                store(number);
            }
        }
        void EditDone()
        {
            // blocked reports whether the owner is rewriting the boxes, and if so the edit is
            // ignored.
            if (blocked())
            {
                return;
            }
            if (TryParse(box.Text, out float number))
            {
                ApplyChannel(number);
            }
            else
            {
                // Unparsable text reverts to the last stored number.
                box.Text = Format((float)box.Tag);
            }
        }
        box.Leave += (_, _) => EditDone();
        box.KeyDown += (_, e) =>
        {
            if (e.KeyCode == System.Windows.Forms.Keys.Enter)
            {
                e.SuppressKeyPress = e.Handled = true;
                EditDone();
            }
        };

        // exact keeps the unrounded value across the steps of one drag.
        float exact = initial;
        AttachScrub(handle, propertyLabel + " · " + caption,
            () => exact = (float)box.Tag,
            (pixels, factor) =>
            {
                // Each step is scaled by pixelStep at the current value and then limited, and the
                // stored value is rounded to three decimals. For a vector X of 2, ten pixels add
                // 0.02 × 10, giving 2.2.
                exact = limit(exact + pixels * factor * pixelStep(exact));
                ApplyChannel(System.MathF.Round(exact, 3));
            });
        // The same begin and scrub behaviour is stored in Tag as a tuple for TestScrubComponent.
        // It shares exact with the mouse handlers.
        handle.Tag = (new System.Action(() => exact = (float)box.Tag),
            new System.Action<float, float>((pixels, factor) =>
            {
                exact = limit(exact + pixels * factor * pixelStep(exact));
                ApplyChannel(System.MathF.Round(exact, 3));
            }));
        return (handle, box);
    }

    private static System.Drawing.Color ToColor(float[] color)
    {
        // Channels are clamped to 0–1 before scaling, so HDR values above 1 show as full
        // brightness. 0.5 gives 127.5, which rounds to 128. Alpha is ignored, and the swatch is
        // always opaque.
        static int Channel(float value) => (int)System.Math.Round(System.Math.Clamp(value, 0f, 1f) * 255f);
        return System.Drawing.Color.FromArgb(255,
            Channel(color[0]), Channel(color[1]), Channel(color[2]));
    }

    private System.Windows.Forms.Control VectorEditor(ShaderProperty property, RowRef row)
    {
        float[] vector = ShaderValues.Vector(Props, property);

        var panel = new System.Windows.Forms.Panel();
        var handles = new System.Windows.Forms.Label[4];
        var boxes = new System.Windows.Forms.TextBox[4];
        for (int channel = 0; channel < 4; channel++)
        {
            int component = channel;
            // Vector components have no limit and are never blocked, so any finite number is
            // accepted.
            var item = ComponentEditor(channel, "XYZW"[channel].ToString(), property.Label, vector[channel],
                number => number,
                // Шаг ручки — сотая доля значения, но не меньше 0.01.
                number => 0.01f * System.Math.Max(1f, System.Math.Abs(number)),
                () => false,
                number =>
                {
                    vector[component] = number;
                    // Every component change commits the whole four-value vector.
                    Commit(row, ShaderValues.Vector(vector));
                });
            handles[channel] = item.Handle;
            boxes[channel] = item.Box;
        }
        PlaceComponents(panel, 0, handles, boxes);
        return panel;
    }

    private System.Windows.Forms.Control TextureEditor(ShaderProperty property, RowRef row)
    {
        // A missing path shows as an empty box. Tag holds the committed text.
        string current = ShaderValues.Text(Props, property) ?? "";
        var box = new System.Windows.Forms.TextBox { Text = current, Tag = current };
        if (texturePaths != null && canEdit)
        {
            // Автодополнение путей из списка текстур, который отдаёт вызывающий.
            box.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
            box.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.CustomSource;
            // The autocomplete list is fetched again for each texture row that is built.
            box.AutoCompleteCustomSource = texturePaths();
        }
        var thumb = new TextureThumb { Service = Thumbnails, TexturePath = current, Dock = System.Windows.Forms.DockStyle.Fill };
        // The cell width is the row height minus 3 pixels above and below, plus the 8-pixel right
        // gap, which makes the thumbnail square.
        var thumbCell = new System.Windows.Forms.Panel
        {
            Dock = System.Windows.Forms.DockStyle.Left,
            Width = RowHeight - S(6) + S(8),
            Padding = new System.Windows.Forms.Padding(0, S(3), S(8), S(3)),
        };
        thumbCell.Controls.Add(thumb);
        void ApplyText()
        {
            // The trimmed text is compared with the last committed text. An empty box commits JSON
            // null rather than removing the property.
            string text = box.Text.Trim();
            if (text == (string)box.Tag)
            {
                return;
            }
            box.Tag = text;
            thumb.TexturePath = text;
            Commit(row, text.Length == 0 ? Newtonsoft.Json.Linq.JValue.CreateNull()
                : new Newtonsoft.Json.Linq.JValue(text));
        }
        // Брошенный файл вызывающий превращает в путь; null — файл не подходит.
        void AcceptDrop(string file)
        {
            // If DroppedPath is not set, drops do nothing.
            string? path = DroppedPath?.Invoke(file);
            if (path != null)
            {
                box.Text = path;
                ApplyText();
            }
        }
        box.Leave += (_, _) => ApplyText();
        box.KeyDown += (_, e) =>
        {
            if (e.KeyCode == System.Windows.Forms.Keys.Enter)
            {
                e.SuppressKeyPress = e.Handled = true;
                ApplyText();
            }
        };
        // Drops are accepted on both the thumbnail and the box, and canEdit is checked at the time
        // of the drop.
        DropFiles.Enable(thumb, () => canEdit, AcceptDrop);
        DropFiles.Enable(box, () => canEdit, AcceptDrop);

        var panel = new System.Windows.Forms.Panel();
        var editor = Centered(box);
        editor.Dock = System.Windows.Forms.DockStyle.Fill;
        panel.Controls.Add(editor);
        panel.Controls.Add(thumbCell);
        return panel;
    }

    /// <summary>
    /// Handed to each texture thumbnail when its row is built, so a new value reaches only rows
    /// built after the next Rebuild.
    /// </summary>
    internal Preview.TextureThumbnails? Thumbnails { get; set; }
    /// <summary>
    /// Read at drop time. It turns a dropped file into the path to store, or returns null to refuse
    /// it.
    /// </summary>
    internal System.Func<string, string?>? DroppedPath { get; set; }

    private System.Windows.Forms.Control DiffusionEditor(ShaderProperty property)
    {
        // Only the asset field is shown. An empty or missing asset shows the placeholder text
        // instead.
        string? asset = (string?)(ShaderValues.Get(Props, property) as Newtonsoft.Json.Linq.JObject)?["asset"];
        string path = asset != null && asset.Length > 0
            ? asset : Loc.T("(не выбран)");
        var box = new System.Windows.Forms.TextBox { Text = path, ReadOnly = true };
        tips.SetToolTip(box, Loc.T("Профиль выбирается в Unity: в конфиге хранится и ссылка на ассет, и хэш"));
        return Centered(box);
    }

    private static bool TryParse(string text, out float value)
    {
        // Commas become dots, so "0,5" and "0.5" both parse as 0.5 under the invariant culture.
        // NaN and infinities are refused.
        return float.TryParse(text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
            CultureInfo.InvariantCulture, out value) && float.IsFinite(value);
    }

    /// <summary>
    /// Rounds to six decimals and drops trailing zeros, so 0.1f prints as 0.1 and 2.0 prints as 2.
    /// </summary>
    private static string Format(float value) => System.Math.Round(value, 6).ToString("0.######", CultureInfo.InvariantCulture);

    private sealed class AddItem
    {
        public ShaderProperty? Property;
        /// <summary>
        /// The combo box shows each entry through ToString, so the list shows property labels.
        /// </summary>
        public override string ToString() => Property!.Label;
    }

    /// <summary>Запись строки списка.</summary>
    private sealed class RowRef
    {
        /// <summary>Подпись строки: красится по сравнению со значением игры.</summary>
        public System.Windows.Forms.Label? Label;
        /// <summary>
        /// Enabled only when the set holds a value and editing is allowed.
        /// </summary>
        public System.Windows.Forms.Button? Remove;

        /// <summary>Свойство шейдера; <c>null</c> для свойства строки, которого в списке нет и
        /// которое правится только кнопкой «JSON…».</summary>
        public ShaderProperty? Property;
        /// <summary>
        /// The JSON group and name used to remove the entry, filled for known and unknown rows
        /// alike.
        /// </summary>
        public string Group = "";
        public string Name = "";
        /// <summary>
        /// Set only by the slider editor. It resets the drag accumulator to the last committed
        /// value.
        /// </summary>
        public System.Action? ScrubBegin;
        /// <summary>
        /// Takes the pixels moved and the speed factor from AttachScrub or TestScrub.
        /// </summary>
        public System.Action<float, float>? Scrub;
    }
}
