/*
 * The overlay's round button: a small borderless, transparent, always-on-top window that never
 * takes focus from the game. A left press drags it; it raises Moved while it moves, DragFinished
 * after a drag that moved it, and Clicked after a press that did not.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ClanPatch.Launcher.Services;

namespace ClanPatch.Launcher;

public sealed class FloatingButtonWindow : Window
{
    public event Action? Clicked;
    public event Action? Moved;
    public event Action? DragFinished;

    public FloatingButtonWindow()
    {
        Width = Height = 44;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ToolTip = "ClanPatch: настройки графики";
        Content = new Border
        {
            CornerRadius = new CornerRadius(22),
            Background = new SolidColorBrush(Color.FromArgb(0xE0, 0x24, 0x28, 0x33)),
            Child = new TextBlock
            {
                Text = "CP", Foreground = Brushes.Gold, FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        NoActivate.Apply(this);

        LocationChanged += (_, _) => Moved?.Invoke();
        MouseLeftButtonDown += (_, _) =>
        {
            double left = Left, top = Top;
            DragMove();   // returns when the button is released
            if (left == Left && top == Top) Clicked?.Invoke();
            else DragFinished?.Invoke();
        };
    }
}
