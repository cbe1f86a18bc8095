using System.Windows;
using System.Windows.Input;

namespace MRemoteWin.Views;

/// <summary>
/// Drags an id out of an element once the pointer, pressed on it, has moved past the system's drag
/// distance; the tree and the tab row drag this way.
/// </summary>
internal static class DragSource
{
    /// <param name="pressed">The id to drag from where the button went down; null drags nothing.</param>
    public static void Attach(UIElement element, Func<MouseButtonEventArgs, Guid?> pressed)
    {
        var start = default(Point);
        Guid? dragged = null;
        element.PreviewMouseLeftButtonDown += (_, e) => (start, dragged) = (e.GetPosition(element), pressed(e));
        element.PreviewMouseMove += (_, e) =>
        {
            if (e.LeftButton != MouseButtonState.Pressed || dragged is not { } id) return;
            var moved = e.GetPosition(element) - start;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            dragged = null;
            DragDrop.DoDragDrop(element, new DataObject(typeof(Guid), id), DragDropEffects.Move);
        };
    }
}
