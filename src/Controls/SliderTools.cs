/*
 * Attached flag that marks a slider whose thumb the user is dragging, so timer-driven progress
 * updates leave it alone until the drag completes.
 */
using System.Windows;

namespace ZalreLia.Controls;

public static class SliderTools
{
    public static readonly DependencyProperty OnDraggingProperty =
        DependencyProperty.RegisterAttached("OnDragging", typeof(bool), typeof(SliderTools), new PropertyMetadata(false));
}
