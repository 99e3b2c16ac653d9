using System.Windows;
using System.Windows.Controls;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// Keeps a tool window's "最前面" button in step with the window's Topmost state.
/// </summary>
public static class TopmostToggle
{
    /// <summary>
    /// Only the button's look is set; the window's current Topmost state is left as it is.
    /// </summary>
    public static void Initialize(Window window, Button button) => Apply(window, button);

    public static void Toggle(Window window, Button button)
    {
        // The state is flipped before Apply, so the button shows the new state.
        window.Topmost = !window.Topmost;
        Apply(window, button);
    }

    private static void Apply(Window window, Button button)
    {
        // The button stays dim while the window is not kept on top.
        button.Opacity = window.Topmost ? 1.0 : 0.6;
        button.ToolTip = window.Topmost ? "最前面表示: オン" : "最前面表示: オフ";
    }
}
