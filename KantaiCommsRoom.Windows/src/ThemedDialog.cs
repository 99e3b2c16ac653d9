/*
 * Shows a message box owned by the given window and returns the button chosen; the other arguments
 * are passed straight through.
 */
using System.Windows;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// アプリのウィンドウを親にして出す確認・通知ダイアログ。
/// </summary>
public static class ThemedDialog
{
    public static MessageBoxResult Show(
        Window owner,
        string text,
        string caption,
        MessageBoxButton button,
        MessageBoxImage image)
    {
        return MessageBox.Show(owner, text, caption, button, image);
    }
}
