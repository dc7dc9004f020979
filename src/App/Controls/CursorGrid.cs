/*
 * A Grid that switches to the system hand cursor when enabled, sharing one lazily created cursor
 * among all instances through a static field.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;

namespace App.Controls
{
    public sealed class CursorGrid : Grid
    {
        private static InputSystemCursor _handCursor;

        internal void SetHandCursor(bool enabled)
        {
            InputSystemCursor cursor;
            if (!enabled)
            {
                // Null clears this element's own cursor setting.
                cursor = null;
            }
            else
            {
                cursor = _handCursor ?? (_handCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand));
            }
            ProtectedCursor = cursor;
        }
    }
}
