using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

// The handle at the dock's left edge. Pressing it and moving drags the floating dock, and it
// never toggles the laser.
internal sealed class DragGrip : Border
{
    internal DragGrip(Window dock)
    {
        // 36 px wide and, docked left in the DockPanel, the dock's full height. The background
        // makes the whole strip take the press, not just the dots.
        Width = 36;
        Background = Brushes.DimGray;
        Cursor = Cursors.SizeAll;
        Child = new TextBlock { Text = "⋮⋮", FontSize = 18, Foreground = Brushes.Gainsboro,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center };
        // DragMove moves the window 1:1 with the pointer until the left button is released. The
        // dock's LocationChanged handler keeps the board's cutout under it while the laser is on.
        MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
        {
            e.Handled = true;
            dock.DragMove();
        };
    }
}
