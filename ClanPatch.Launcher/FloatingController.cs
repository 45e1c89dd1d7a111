/*
 * Shows and hides the overlay button and its pop-out panel from the game-running and access flags.
 * Update is the entry point: it creates the button once, fades it in when it first becomes
 * visible, and refreshes the panel if it exists; otherwise both windows are hidden but kept for
 * reuse. Button events drive the rest: a click toggles the panel, a move repositions it, and the
 * end of a drag saves the position to settings.
 */
using System.Windows;

namespace ClanPatch.Launcher.Services;

/// <summary>
/// Owns the always-on-top overlay. Visible only while the game runs and
/// access is granted.
/// </summary>
public sealed class FloatingController(AppServices services)
{
    private FloatingButtonWindow? _button;
    private FloatingPanelWindow? _panel;

    public void Update()
    {
        bool show = services.Watcher.Running && services.Pass.HasAccess;   // overlay exists only while the game runs
        if (show)
        {
            EnsureButton();
            // Opacity is set to 0 before Show so the window first appears transparent, and Anim.To
            // then brings it to 1; a window that is already visible is left as is.
            if (!_button!.IsVisible) { _button.Opacity = 0; _button.Show(); Anim.To(_button, Window.OpacityProperty, 1, 200, null); }
            _panel?.Sync();
        }
        else Hide();
    }

    private void EnsureButton()
    {
        if (_button is { }) return;
        _button = new FloatingButtonWindow();
        var (x, y) = SavedOrDefault();
        _button.Left = x;
        _button.Top = y;
        _button.Clicked += TogglePanel;
        _button.Moved += PlacePanel;
        _button.DragFinished += () =>
        {
            services.Settings.FloatX = _button.Left; services.Settings.FloatY = _button.Top; services.Settings.SaveAsync();
        };
    }

    private (double X, double Y) SavedOrDefault()
    {
        var vs = SystemParameters.VirtualScreenLeft;
        var vt = SystemParameters.VirtualScreenTop;
        var vw = SystemParameters.VirtualScreenWidth;
        var vh = SystemParameters.VirtualScreenHeight;
        // A saved position is used only if it lies inside the virtual screen with 40 units to
        // spare on the right and bottom, so a monitor removed since saving cannot leave the button
        // off-screen; otherwise the button goes near the bottom-right of the work area.
        if (services.Settings.FloatX is { } sx && services.Settings.FloatY is { } sy && sx >= vs && sy >= vt && sx <= vs + vw - 40 && sy <= vt + vh - 40)
            return (sx, sy);
        var wa = SystemParameters.WorkArea;
        return (wa.Right - 70, wa.Bottom - 160);
    }

    void TogglePanel()
    {
        if (_panel is { IsOpen: true })
        {
            _panel.HideAnimated();
            return;
        }

        _panel ??= new FloatingPanelWindow(services.Optimize, services.ReportError);
        _panel.Sync();
        PlacePanel();
        _panel.ShowAnimated();
    }

    void PlacePanel()
    {
        if (_panel is null || _button is null) return;
        var wa = SystemParameters.WorkArea;
        // The panel is 256 wide. It goes 8 units left of the button when the button is in the
        // right half of the work area, else 8 units to its right; for example, a button at Left
        // 1800 on a 1920-wide area gives x = 1536, which the clamp keeps.
        double x = _button.Left > wa.Left + wa.Width / 2
            ? _button.Left - 256 - 8
            : _button.Left + _button.Width + 8;
        x = Math.Max(wa.Left, Math.Min(x, wa.Right - 256));
        // Before the panel has been laid out its ActualHeight is 0, so 80 is assumed for the
        // bottom clamp.
        double h = _panel.ActualHeight > 0 ? _panel.ActualHeight : 80;
        _panel.Left = x;
        _panel.Top = Math.Max(wa.Top, Math.Min(_button.Top, wa.Bottom - h));
    }

    void Hide()
    {
        // Hide keeps the window objects for the next Update to reuse; Close is the final teardown.
        _panel?.Hide();
        _button?.Hide();
    }

    public void Close()
    {
        _panel?.Close();
        _button?.Close();
    }
}
