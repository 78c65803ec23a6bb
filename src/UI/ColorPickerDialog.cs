/*
 * A modal colour dialog keeps the colour as three floats (hue, saturation and value) and derives
 * the RGB Color from them. Picks on the saturation-value field, picks on the hue strip, and typed
 * RGB or hex values all change those floats and then call Apply. Apply recomputes Color, moves
 * both markers, repaints, rewrites the four text boxes and can raise ColorChanged. ToHsv and
 * FromHsv convert between the two models. The field caches its gradient bitmap until its hue or
 * size changes.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using WarhoundsModEditor.Core;

namespace WarhoundsModEditor.UI;

/// <summary>
/// A colour picker with a saturation-value field and a hue strip, and input as RGB and '#RRGGBB'.
/// </summary>
internal sealed class ColorPickerDialog : Form
{
    /// <summary>
    /// The side of the square field and also the hue strip's height, so the two line up.
    /// </summary>
    private const int FieldSize = 220;
    /// <summary>
    /// The hue strip's width, reused as the width of each channel box's caption label.
    /// </summary>
    private const int BarWidth = 24;

    private readonly SaturationValueField field;
    private readonly HueBar bar;
    private readonly Panel oldSwatch, newSwatch;
    private readonly TextBox redBox, greenBox, blueBox, hexBox;
    /// <summary>
    /// Hue is in degrees and saturation and value are in 0..1; these are the master state, and
    /// Color is always recomputed from them.
    /// </summary>
    private float hue, saturation, value;
    /// <summary>
    /// True while Apply writes the boxes; ApplyChannels and ApplyHex return at once while it is
    /// set.
    /// </summary>
    private bool updating;

    public Color Color { get; private set; }
    /// <summary>Fires on every change of the colour.</summary>
    public event Action<Color>? ColorChanged;

    public ColorPickerDialog(Color initial, string title)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(442, 292);

        Color = initial;
        (hue, saturation, value) = ToHsv(initial);

        field = new SaturationValueField { Left = 12, Top = 12, Size = new Size(FieldSize, FieldSize) };
        bar = new HueBar { Left = 240, Top = 12, Size = new Size(BarWidth, FieldSize) };

        // The right column starts at 240 + 24 + 16 = 280.
        var columnLeft = bar.Right + 16;
        // The old swatch keeps the initial colour for the dialog's lifetime; only the new swatch
        // is repainted by Apply.
        oldSwatch = Swatch(columnLeft, 12, initial);
        newSwatch = Swatch(columnLeft + 75, 12, initial);
        Controls.Add(Caption(Loc.T("Было"), columnLeft, 46));
        Controls.Add(Caption(Loc.T("Стало"), columnLeft + 75, 46));

        int boxTop = 76;
        redBox = ChannelBox("R", columnLeft, boxTop);
        greenBox = ChannelBox("G", columnLeft, boxTop + 30);
        blueBox = ChannelBox("B", columnLeft, boxTop + 60);
        hexBox = ChannelBox("#", columnLeft, boxTop + 90);
        // Seven characters fit a '#' plus six hex digits.
        hexBox.MaxLength = 7;

        var ok = new Button { Text = Loc.T("ОК"), DialogResult = DialogResult.OK, Width = 80 };
        var cancel = new Button { Text = Loc.T("Отмена"), DialogResult = DialogResult.Cancel, Width = 80 };
        // With a 442 px width, OK sits at 262 and Cancel at 350, leaving an 8 px gap and a 12 px
        // margin; both are 28 px high, 12 px above the bottom edge.
        ok.Left = ClientSize.Width - 12 - 2 * 80 - 8;
        ok.Top = ClientSize.Height - 12 - 28;
        ok.Height = cancel.Height = 28;
        cancel.Left = ClientSize.Width - 12 - 80;
        cancel.Top = ok.Top;
        AcceptButton = ok;
        CancelButton = cancel;
        Controls.AddRange([field, bar, oldSwatch, newSwatch, ok, cancel]);

        // The field's own hue starts at -1, so this assignment always invalidates it and the first
        // paint renders the initial hue.
        field.Hue = hue;
        // A field pick replaces saturation and value and keeps the hue; a strip pick changes the
        // hue and pushes it to the field, which rebuilds its gradient.
        field.Picked += (s, v) => { saturation = s; value = v; Apply(raise: true); };
        bar.Picked += h => { hue = h; field.Hue = h; Apply(raise: true); };

        // The three RGB boxes are read together, and each commits when it loses focus or on Enter.
        foreach (var box in new[] { redBox, greenBox, blueBox })
        {
            box.Leave += (_, _) => ApplyChannels();
            box.KeyDown += (_, e) => Confirm(e, ApplyChannels);
        }
        hexBox.Leave += (_, _) => ApplyHex();
        hexBox.KeyDown += (_, e) => Confirm(e, ApplyHex);

        // Fills the boxes and markers without raising. Color now comes from FromHsv, so it is
        // opaque even if the initial colour was not.
        Apply(raise: false);
    }

    /// <summary>
    /// Other keys pass through; Enter is marked handled and suppressed before the apply action
    /// runs.
    /// </summary>
    private static void Confirm(KeyEventArgs e, Action apply)
    {
        if (e.KeyCode != Keys.Enter) return;
        e.SuppressKeyPress = e.Handled = true;
        apply();
    }

    private Panel Swatch(int left, int top, Color color) =>
        new() { Left = left, Top = top, Size = new Size(70, 30), BackColor = color, BorderStyle = BorderStyle.FixedSingle };

    private Label Caption(string text, int left, int top) =>
        new() { Text = text, Left = left, Top = top, AutoSize = true, ForeColor = SystemColors.GrayText };

    private TextBox ChannelBox(string caption, int left, int top)
    {
        // The label sits 4 px lower so it lines up with the box text, and the box starts BarWidth
        // to its right.
        Controls.Add(new Label { Text = caption, Left = left, Top = top + 4, Width = BarWidth - 4, AutoSize = false });
        var box = new TextBox { Left = left + BarWidth, Top = top, Width = 80, TextAlign = HorizontalAlignment.Right };
        Controls.Add(box);
        return box;
    }

    private void Apply(bool raise)
    {
        // Color is set first because every output below reads it.
        Color = FromHsv(hue, saturation, value);
        updating = true;
        // The marker's Y is inverted because value 1 is at the top: saturation 0.5 and value 0.8
        // give (0.5, 0.2).
        field.Marker = new PointF(saturation, 1f - value);
        bar.Marker = hue;
        field.Invalidate();
        bar.Invalidate();
        newSwatch.BackColor = Color;
        redBox.Text = Color.R.ToString(CultureInfo.InvariantCulture);
        greenBox.Text = Color.G.ToString(CultureInfo.InvariantCulture);
        blueBox.Text = Color.B.ToString(CultureInfo.InvariantCulture);
        // Always two uppercase digits per channel, so (255, 128, 0) becomes "#FF8000".
        hexBox.Text = $"#{Color.R:X2}{Color.G:X2}{Color.B:X2}";
        updating = false;
        // Only user changes raise the event; the initial and reverting calls pass false.
        if (raise) ColorChanged?.Invoke(Color);
    }

    private void SetColor(Color color)
    {
        var (h, s, v) = ToHsv(color);
        // GetHue gives 0 for greys, so adopting it would jump the strip marker to red.
        if (s > 0f && v > 0f) hue = h;   // greys and black keep the current hue
        saturation = s;
        value = v;
        field.Hue = hue;
        Apply(raise: true);
    }

    private void ApplyChannels()
    {
        if (updating) return;
        // All three boxes must parse; values out of range are clamped (300 becomes 255, -5 becomes
        // 0), and any other text reverts all boxes.
        if (int.TryParse(redBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var r) &&
            int.TryParse(greenBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var g) &&
            int.TryParse(blueBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var b))
            SetColor(Color.FromArgb(Math.Clamp(r, 0, 255), Math.Clamp(g, 0, 255), Math.Clamp(b, 0, 255)));
        else Apply(raise: false);        // invalid input: back to the current colour
    }

    private void ApplyHex()
    {
        if (updating) return;
        // Spaces and a leading '#' are dropped, and exactly six digits are required; "FF8000"
        // gives 0xFF8000, which splits into 255, 128 and 0.
        var text = hexBox.Text.Trim().TrimStart('#');
        if (text.Length == 6 && int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
            SetColor(Color.FromArgb(255, (rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255));
        else Apply(raise: false);
    }

    private static (float h, float s, float v) ToHsv(Color color)
    {
        // Value is the largest channel over 255, and saturation is (max - min) / max, or 0 for
        // black; (255, 128, 0) gives s = 1, v = 1 and a hue of about 30.
        var max = Math.Max(color.R, Math.Max(color.G, color.B)) / 255f;
        var min = Math.Min(color.R, Math.Min(color.G, color.B)) / 255f;
        return (color.GetHue(), max <= 0f ? 0f : (max - min) / max, max);
    }

    private static Color FromHsv(float hue, float saturation, float value)
    {
        // Standard chroma/secondary/offset HSV conversion. For hue 30 and s = v = 1: chroma is 1,
        // x is 1 - |0.5 - 1| = 0.5, m is 0, and sector 0 gives (1, 0.5, 0), which rounds to (255,
        // 128, 0).
        var chroma = value * saturation;
        var x = chroma * (1f - Math.Abs(hue / 60f % 2f - 1f));
        var m = value - chroma;
        // The sector is hue / 60 truncated, mod 6, so a hue of 360 wraps to sector 0.
        var (r, g, b) = ((int)(hue / 60f) % 6) switch
        {
            0 => (chroma, x, 0f), 1 => (x, chroma, 0f), 2 => (0f, chroma, x),
            3 => (0f, x, chroma), 4 => (x, 0f, chroma), _ => (chroma, 0f, x),
        };
        int Channel(float c) => Math.Clamp((int)Math.Round((c + m) * 255f), 0, 255);
        return Color.FromArgb(255, Channel(r), Channel(g), Channel(b));
    }

    /// <summary>The saturation and brightness field with a target mark; keeps its bitmap between paints.</summary>
    private sealed class SaturationValueField : Control
    {
        private Bitmap? background;
        /// <summary>
        /// -1 never equals a real hue, so the first assignment always takes effect.
        /// </summary>
        private float hue = -1f;

        public PointF Marker { get; set; }
        public float Hue
        {
            get => hue;
            set
            {
                // Assigning the same hue keeps the cached bitmap instead of rendering it again.
                if (Math.Abs(hue - value) < 0.0001f) return;
                hue = value;
                background?.Dispose();
                background = null;
                Invalidate();
            }
        }
        /// <summary>Fires while the left button is held, including a click without movement.</summary>
        public event Action<float, float>? Picked;

        public SaturationValueField()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
            Cursor = Cursors.Cross;
        }

        /// <summary>
        /// Each pixel goes through FromHsv, with saturation running 0 to 1 from left to right and
        /// value 1 to 0 from top to bottom. The size is at least 2 so width - 1 and height - 1 are
        /// never zero.
        /// </summary>
        private Bitmap Render()
        {
            var width = Math.Max(2, Width);
            var height = Math.Max(2, Height);
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            var pixels = new int[width * height];
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    pixels[y * width + x] = FromHsv(Hue, x / (float)(width - 1), 1f - y / (float)(height - 1)).ToArgb();
            // The rows are copied as one block, which relies on the 32-bit format's stride being
            // exactly width * 4.
            Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            bitmap.UnlockBits(data);
            return bitmap;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The bitmap is built lazily after a hue change or resize.
            background ??= Render();
            e.Graphics.DrawImage(background, ClientRectangle);
            // Marker fractions are scaled to pixels; a white ring inside a black ring stays
            // visible on both light and dark areas.
            var center = new PointF(Marker.X * (Width - 1), Marker.Y * (Height - 1));
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.DrawEllipse(Pens.White, center.X - 6, center.Y - 6, 12, 12);
            e.Graphics.DrawEllipse(Pens.Black, center.X - 7, center.Y - 7, 14, 14);
        }

        private void Pick(Point point)
        {
            // The inverse of Render's mapping, clamped so that dragging outside the control pins
            // the pick to the edge.
            var s = Math.Clamp(point.X / (float)Math.Max(1, Width - 1), 0f, 1f);
            var v = 1f - Math.Clamp(point.Y / (float)Math.Max(1, Height - 1), 0f, 1f);
            Picked?.Invoke(s, v);
        }

        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) Pick(e.Location); }
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (e.Button == MouseButtons.Left) Pick(e.Location); }
        /// <summary>
        /// Dropping the cache makes the next paint render at the new size.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); background?.Dispose(); background = null; }
        protected override void Dispose(bool disposing) { if (disposing) background?.Dispose(); base.Dispose(disposing); }
    }

    /// <summary>The hue strip with the rainbow and a target mark.</summary>
    private sealed class HueBar : Control
    {
        public float Marker { get; set; }
        public event Action<float>? Picked;

        public HueBar()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
            Cursor = Cursors.HSplit;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            for (var y = 0; y < Height; y++)
            {
                // The top row is hue 0 and the bottom row is 359.9, so the range stays below 360.
                var hue = y / (float)Math.Max(1, Height - 1) * 359.9f;
                using var brush = new SolidBrush(FromHsv(hue, 1f, 1f));
                e.Graphics.FillRectangle(brush, 0, y, Width, 1);
            }
            // The inverse of the row mapping; the two rectangles frame the marker row.
            var mark = (int)(Marker / 359.9f * (Height - 1));
            e.Graphics.DrawRectangle(Pens.Black, 0, mark - 3, Width - 1, 6);
            e.Graphics.DrawRectangle(Pens.White, 1, mark - 2, Width - 3, 4);
        }

        /// <summary>
        /// Uses the same 0 to 359.9 mapping as painting, clamped to the control.
        /// </summary>
        private void Pick(Point point) => Picked?.Invoke(Math.Clamp(point.Y / (float)Math.Max(1, Height - 1), 0f, 1f) * 359.9f);
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) Pick(e.Location); }
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (e.Button == MouseButtons.Left) Pick(e.Location); }
    }
}
