using System.Drawing;
using System.Windows.Forms;

namespace WarhoundsModEditor.UI;

// forward the wheel to whatever scrolls the page, and don't change the value with it
sealed class WheelSafeTrackBar : TrackBar
{
    protected override void OnMouseWheel(MouseEventArgs e) => WheelScroll.Forward(this, e);
}

// drop list opens as before, closed it hands the wheel to the page
sealed class WheelSafeComboBox : ComboBox
{
    public ScrollableControl ScrollTarget;

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        if (DroppedDown) base.OnMouseWheel(e);
        else WheelScroll.Forward(this, e, ScrollTarget);
    }
}

// don't let a hovered control eat the wheel: hand it to the nearest scrollable parent instead
static class WheelScroll
{
    public static void Forward(Control from, MouseEventArgs e, ScrollableControl target = null)
    {
        // Marked handled before any early return, so the hovered control never acts on the wheel
        // itself, even when nothing scrolls.
        if (e is HandledMouseEventArgs h) h.Handled = true;

        var scroller = target;
        for (var c = from.Parent; scroller == null && c != null; c = c.Parent)
            if (c is ScrollableControl s && s.AutoScroll) scroller = s;
        if (scroller?.VerticalScroll?.Visible != true) return;

        var pos = scroller.AutoScrollPosition;
        // AutoScrollPosition reads back negated but is set positive. At 200 px down it reads
        // (0,-200); a wheel-up Delta of 120 sets (0,80).
        scroller.AutoScrollPosition = new Point(-pos.X, -pos.Y - e.Delta);
    }
}
