/*
 * Animates a double property of an element to a value. The element keeps that value once the
 * animation ends, so a later plain assignment to the property takes effect again.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace ClanPatch.Launcher;

public static class Anim
{
    public static void To(UIElement target, DependencyProperty property, double to, int milliseconds, Action? completed)
    {
        var animation = new DoubleAnimation((double)target.GetValue(property), to, TimeSpan.FromMilliseconds(milliseconds))
        {
            FillBehavior = FillBehavior.Stop,
        };
        if (completed is not null) animation.Completed += (_, _) => completed();
        target.SetValue(property, to);
        target.BeginAnimation(property, animation);
    }
}
