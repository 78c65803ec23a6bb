/*
 * A window that shows a 3D preview of a garment config. A PreviewEngine takes PreviewRequest
 * objects and raises FrameReady; the handler moves the frame onto the form's thread and hands it
 * to a PreviewView. Drags and wheel turns in the view change yaw, pitch, pan and zoom. Each change
 * submits a fast single-sample request and restarts a 250 ms timer, which then submits a 2x
 * supersampled one. An attached ClothesPanel supplies config, slot, tier and color through
 * GetPreviewState, and a 40 ms timer coalesces its change notifications.
 */
using WarhoundsModEditor.Core;
using WarhoundsModEditor.Preview;

namespace WarhoundsModEditor.UI;

/// <summary>What the preview should dress the figure in: a config
/// object, the slot, and optionally a tier and color choice.</summary>
public sealed class ClothesPreviewState
{
    public int Slot;
    public string TierKey;
    public string ColorKey;
    public string ConfigName = "";
    public Newtonsoft.Json.Linq.JObject Config = new();
}

public sealed class ClothesPreviewForm : Form
{
    /// <summary>
    /// Degrees of turn per pixel of drag: a 100-pixel horizontal drag changes yaw by 50.
    /// </summary>
    private const float OrbitSpeed = 0.5f;
    /// <summary>
    /// Zoom factor per wheel delta unit: one 120-unit notch forward multiplies zoom by 1 - 120 *
    /// 0.0015 = 0.82.
    /// </summary>
    private const float ZoomSpeed = 0.0015f;
    private const float MinZoom = 0.35f, MaxZoom = 4f;
    /// <summary>
    /// Pan is measured in view heights, so a drag across the full view height moves it by 1, and it
    /// is held within ±3.
    /// </summary>
    private const float MaxPan = 3f;
    private const float DefaultYaw = 30f, DefaultPitch = 12f;
    private const float DefaultLight = 1f;
    private const int LightSteps = 10;              // the slider is 0.1 per stop

    private readonly PreviewEngine engine;
    private readonly PreviewView view;
    private readonly TrackBar lightBar;
    private readonly Label lightValue;
    private readonly CheckBox highlightBox;
    private readonly Label status;
    private readonly System.Windows.Forms.Timer refreshTimer;
    private readonly System.Windows.Forms.Timer qualityTimer;

    /// <summary>
    /// Swapped only through Attach, which also moves the PreviewStateChanged subscription.
    /// </summary>
    private ClothesPanel panel;                     // attached owner, or null for a bare renderer

    private float yaw = DefaultYaw, pitch = DefaultPitch;
    private float zoom = 1f;
    private float light = DefaultLight;
    private float panX, panY;

    // diagnostics (headless GUI dump only)
    internal int FrameCount { get; private set; }
    /// <summary>
    /// Set by both the asynchronous frame path and RenderNow.
    /// </summary>
    internal PreviewFrame LastFrame { get; private set; }
    internal PreviewView View => view;
    internal Label Status => status;

    public ClothesPreviewForm(Workspace workspace)
    {
        Text = Loc.T("3D-превью одежды");
        // Height is the smaller of 760 and the working area minus 120; with no primary screen, 900
        // is assumed, so the height is 760.
        ClientSize = new Size(720, Math.Min(760, (Screen.PrimaryScreen?.WorkingArea.Height ?? 900) - 120));
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimumSize = new Size(360, 360);

        engine = new PreviewEngine(new AssetResolver(workspace.Game, workspace.Mod));
        engine.FrameReady += OnFrameReady;

        // ---- controls ---------------------------------------------------------
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true, Padding = new Padding(6, 4, 6, 2),
        };
        var resetBtn = new Button
        {
            Text = Loc.T("Сбросить вид"), AutoSize = true, MinimumSize = new Size(0, 26),
        };
        // With LightSteps as divisor, the 0 to 30 range gives light 0.0 to 3.0; the start value of
        // 10 equals DefaultLight, and ticks mark each whole unit.
        lightBar = new TrackBar
        {
            Minimum = 0, Maximum = 30, Value = LightSteps, TickFrequency = LightSteps,
            Width = 160, AutoSize = false, Height = 28,
        };
        lightValue = new Label { AutoSize = false, Width = 40, Height = 26, TextAlign = ContentAlignment.MiddleLeft };
        highlightBox = new CheckBox
        {
            Text = Loc.T("Подсветить выбранный слот"), AutoSize = true,
            Padding = new Padding(8, 3, 0, 0),
        };
        bar.Controls.Add(resetBtn);
        bar.Controls.Add(new Label { Text = Loc.T("Свет:"), AutoSize = true, Padding = new Padding(8, 5, 0, 0) });
        bar.Controls.AddRange(new Control[] { lightBar, lightValue, highlightBox });

        status = new Label
        {
            Dock = DockStyle.Bottom, Padding = new Padding(8, 4, 8, 4),
        };
        // literal multi-line text needs its own margin; measure at run time
        status.Height = (int)Math.Ceiling(status.Font.GetHeight() * 2.6);

        // The Fill view is added before the Top bar and Bottom status, so docking lays those out
        // first and the view gets the remaining space.
        view = new PreviewView { Dock = DockStyle.Fill };
        Controls.Add(view);
        Controls.Add(status);
        Controls.Add(bar);

        // ---- coalescing: drags ask for fast frames, settle asks for quality ---
        refreshTimer = new System.Windows.Forms.Timer { Interval = 40 };
        // The timer stops itself, so a burst of panel changes yields one fast request; Interact
        // then queues the quality pass.
        refreshTimer.Tick += (_, _) => { refreshTimer.Stop(); Interact(); };
        qualityTimer = new System.Windows.Forms.Timer { Interval = 250 };
        qualityTimer.Tick += (_, _) => { qualityTimer.Stop(); Request(highQuality: true); };

        // ---- events -----------------------------------------------------------
        resetBtn.Click += (_, _) => { yaw = DefaultYaw; pitch = DefaultPitch; zoom = 1f; panX = panY = 0; Request(true); };
        // A slider value of 15 gives light 1.5, shown as "1.5".
        lightBar.ValueChanged += (_, _) => { light = lightBar.Value / (float)LightSteps; lightValue.Text = light.ToString("0.0"); Interact(); };
        // Sets the initial label, because Value was assigned before this handler was attached.
        lightValue.Text = light.ToString("0.0");
        highlightBox.CheckedChanged += (_, _) => Request(true);

        // Dragging right lowers yaw; pitch stays within ±89 degrees, so the camera never reaches
        // straight up or down.
        view.Orbit += (dx, dy) => { yaw -= dx * OrbitSpeed; pitch = Math.Clamp(pitch + dy * OrbitSpeed, -89f, 89f); Interact(); };
        view.Pan += (dx, dy) =>
        {
            // Max(1, …) avoids dividing by zero in a collapsed view. Dividing by height makes pan
            // independent of window size: a 360 px drag in a 720 px view moves 0.5. Screen y grows
            // downward, so dy is subtracted.
            float height = Math.Max(1, view.ClientSize.Height);
            panX = Math.Clamp(panX + dx / height, -MaxPan, MaxPan);
            panY = Math.Clamp(panY - dy / height, -MaxPan, MaxPan);
            Interact();
        };
        view.Zoom += delta =>
        {
            // Forward notches shrink zoom and backward notches (negative delta) grow it, giving
            // ×1.18 per notch. A delta above about 666 makes the factor negative, which the clamp
            // turns into MinZoom.
            zoom = Math.Clamp(zoom * (1f - delta * ZoomSpeed), MinZoom, MaxZoom);
            Interact();
        };

        // Until the timer fires, the old bitmap is stretched to the new size.
        view.SizeChanged += (_, _) => qualityTimer.Start();
        // The first frame waits for Shown, when the view has its size and the form has a handle
        // for BeginInvoke.
        Shown += (_, _) => Request(highQuality: true);
        FormClosed += (_, _) =>
        {
            // Unsubscribes from the panel without requesting a frame from a closing window.
            Attach(null, refresh: false);
            refreshTimer.Dispose();
            qualityTimer.Dispose();
            // Detached before disposal so no frame handler runs against the disposed engine.
            engine.FrameReady -= OnFrameReady;
            engine.Dispose();
        };
    }

    /// <summary>The panel whose edits drive the body being previewed;
    /// the title shows which garment this window belongs to.</summary>
    public void Attach(ClothesPanel newPanel) => Attach(newPanel, refresh: true);

    private void Attach(ClothesPanel newPanel, bool refresh)
    {
        if (panel != null) panel.PreviewStateChanged -= OnPanelStateChanged;
        panel = newPanel;
        if (panel != null) panel.PreviewStateChanged += OnPanelStateChanged;
        string garment = panel != null ? ClothesTextures.ShortName(panel.ConfigName) : "";
        Text = Loc.T("3D-превью одежды") + (garment.Length > 0 ? " — " + garment : "");
        // Before the handle exists, the Shown handler makes the first request instead.
        if (refresh && IsHandleCreated) Request(highQuality: true);
    }

    private void OnPanelStateChanged()
    {
        // The first change starts the 40 ms countdown, and later changes inside it are absorbed
        // into the same refresh.
        if (!refreshTimer.Enabled) refreshTimer.Start();
    }

    // ---- requests ---------------------------------------------------------------

    private void Interact()
    {
        Request(highQuality: false);
        // settle into a crisp frame once input has paused
        qualityTimer.Stop();
        // Stopping first resets the countdown, so the quality frame comes 250 ms after the last
        // input rather than after the first.
        qualityTimer.Start();
    }

    private void Request(bool highQuality)
    {
        // Views under 8 pixels either way, and disposed forms, get no request.
        if (IsDisposed || view.ClientSize.Width < 8 || view.ClientSize.Height < 8) return;
        // With no panel attached, Config, TierKey and ColorKey are null and Slot is 0.
        var state = panel?.GetPreviewState();
        // Quality requests ask for supersample 2, interaction requests for 1.
        engine.Submit(new PreviewRequest
        {
            Config = state?.Config, Slot = state?.Slot ?? 0,
            HighlightSlot = highlightBox.Checked,
            TierKey = state?.TierKey, ColorKey = state?.ColorKey,
            Settings = new RenderSettings
            {
                Width = view.ClientSize.Width, Height = view.ClientSize.Height,
                Supersample = highQuality ? 2 : 1,
                Yaw = yaw, Pitch = pitch, Zoom = zoom, PanX = panX, PanY = panY,
                Light = light,
            },
        });
    }

    private void OnFrameReady(PreviewFrame frame)
    {
        // BeginInvoke runs the update on the form's thread, whichever thread raised the event.
        if (IsDisposed || !IsHandleCreated) return;
        try
        {
            BeginInvoke(new Action(() =>
            {
                // Checked again because the form can be disposed between queuing and running.
                if (IsDisposed) return;
                FrameCount++;
                LastFrame = frame;
                view.SetFrame(frame);
                status.Text = frame.Message;
                status.ForeColor = frame.IsError ? Color.Firebrick : SystemColors.ControlText;
            }));
        }
        catch (InvalidOperationException) { /* window closing */ }
    }

    /// <summary>Headless GUI dump: render synchronously and leave the
    /// result in the view and <see cref="LastFrame"/>.</summary>
    internal void RenderNow()
    {
        // Same request as Request but synchronous at supersample 1, and the status color is left
        // unchanged.
        var state = panel?.GetPreviewState();
        var frame = engine.Render(new PreviewRequest
        {
            Config = state?.Config, Slot = state?.Slot ?? 0,
            HighlightSlot = highlightBox.Checked,
            TierKey = state?.TierKey, ColorKey = state?.ColorKey,
            Settings = new RenderSettings
            {
                Width = view.ClientSize.Width, Height = view.ClientSize.Height,
                Supersample = 1,
                Yaw = yaw, Pitch = pitch, Zoom = zoom, PanX = panX, PanY = panY,
                Light = light,
            },
        });
        FrameCount++;
        LastFrame = frame;
        view.SetFrame(frame);
        status.Text = frame.Message;
    }
}

/// <summary>
/// Paints the latest frame bitmap, or the frame's message when it has no pixels. It also turns
/// mouse input into events: middle-button drags raise Pan, other drags raise Orbit, and the wheel
/// raises Zoom with its raw delta.
/// </summary>
internal sealed class PreviewView : Control
{
    public event Action<int, int> Orbit;
    public event Action<int, int> Pan;
    public event Action<int> Zoom;

    private Bitmap bitmap;
    private string message = "";
    private Point lastMouse;
    private bool dragging;
    private MouseButtons dragButton;

    public PreviewView()
    {
        // Double buffering with user painting avoids flicker, and ResizeRedraw repaints the whole
        // control on resize.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Color.FromArgb(48, 48, 48);
        Cursor = Cursors.SizeAll;
    }

    public void SetFrame(PreviewFrame frame)
    {
        if (frame.Pixels != null)
        {
            // The new bitmap is built before the old one is disposed and replaced.
            var next = PreviewCli.ToBitmap(frame);
            bitmap?.Dispose();
            bitmap = next;
            message = "";
        }
        else
        {
            // A frame without pixels clears the picture so OnPaint shows its message.
            bitmap?.Dispose();
            bitmap = null;
            message = frame.Message;
        }
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        if (bitmap != null)
        {
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
            // Stretched to the client area, so a frame of another size is scaled to fit.
            e.Graphics.DrawImage(bitmap, ClientRectangle);
        }
        else if (message.Length > 0)
        {
            // Wrapped and centred inside a 20-pixel inset.
            TextRenderer.DrawText(
                e.Graphics, message, Font,
                Rectangle.Inflate(ClientRectangle, -20, -20),
                Color.Silver,
                TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // A second button pressed mid-drag is ignored; the first button keeps the drag.
        if (dragging) return;
        dragging = true;
        dragButton = e.Button;
        lastMouse = e.Location;
        // Capture keeps move and up events coming while the pointer is outside the control.
        Capture = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // A move with no button down means the release went elsewhere (capture lost): the drag ends.
        if (e.Button == MouseButtons.None) dragging = false;
        if (!dragging) return;
        int dx = e.X - lastMouse.X, dy = e.Y - lastMouse.Y;
        lastMouse = e.Location;
        // Zero-length moves raise no event.
        if (dx == 0 && dy == 0) return;
        if (dragButton == MouseButtons.Middle) Pan?.Invoke(dx, dy);
        else Orbit?.Invoke(dx, dy);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Releasing a button other than the one that started the drag does not end it.
        if (!dragging || e.Button != dragButton) return;
        dragging = false;
        Capture = false;
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        Zoom?.Invoke(e.Delta);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        // Focus on entry lets wheel events, which go to the focused control, reach the view.
        Focus();
    }

    protected override void Dispose(bool disposing)
    {
        // The bitmap is owned here and freed with the control.
        if (disposing) bitmap?.Dispose();
        base.Dispose(disposing);
    }
}
