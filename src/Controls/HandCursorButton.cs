using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;

namespace Obdevel.Controls;

/// <summary>
/// A button that wears the link-finger cursor.
/// </summary>
public class HandCursorButton : Button
{
    /// <summary>
    /// ProtectedCursor is only settable from a subclass, which is why this type exists.
    /// </summary>
    public HandCursorButton() => ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
}
