/*
 * The overlay's panel, 256 wide, beside the button: one switch for the graphics optimizer. The
 * switch awaits the optimizer and hands a failure to the error report; Sync shows the optimizer's
 * state and runs whenever it changes. The panel fades in and out and never takes focus.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ClanPatch.Launcher.Services;

namespace ClanPatch.Launcher;

public sealed class FloatingPanelWindow : Window
{
    private readonly OptimizeController _optimize;
    private readonly CheckBox _toggle = new() { Content = "Облегчённая графика", Foreground = Brushes.White };
    private bool _open;

    public FloatingPanelWindow(OptimizeController optimize, Action<string, Exception> reportError)
    {
        _optimize = optimize;
        Width = 256;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        Content = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Background = new SolidColorBrush(Color.FromArgb(0xE8, 0x24, 0x28, 0x33)),
            Child = new StackPanel
            {
                Children =
                {
                    _toggle,
                    new TextBlock
                    {
                        Text = "Настройки меняются, когда игра закрыта.", Foreground = Brushes.LightGray,
                        FontSize = 11, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap,
                    },
                },
            },
        };
        NoActivate.Apply(this);

        _toggle.Click += async (_, _) =>
        {
            try { await _optimize.SetAsync(_toggle.IsChecked == true); }
            catch (Exception ex) { reportError("panel.optimize", ex); }
            Sync();
        };
        _optimize.Changed += () => Dispatcher.InvokeAsync(Sync);
    }

    public bool IsOpen => _open && IsVisible;

    public void Sync() => _toggle.IsChecked = _optimize.IsOn;

    public void ShowAnimated()
    {
        _open = true;
        Opacity = 0;
        Show();
        Anim.To(this, OpacityProperty, 1, 150, null);
    }

    public void HideAnimated()
    {
        _open = false;
        Anim.To(this, OpacityProperty, 0, 150, () => { if (!_open) Hide(); });
    }
}
