using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace KantaiCommsRoom.Windows.Overlays;

/// <summary>
/// Base of the small windows drawn over the game: borderless, transparent, sized to their content,
/// never in the taskbar, never activated and click-through, so the game under them keeps every
/// click. Closing only hides them; CloseForShutdown really closes them.
/// </summary>
public class GameOverlayWindow : Window
{
    /// <summary>
    /// These are the GWL_EXSTYLE index and extended-style bits for the window-long calls below.
    /// </summary>
    private const int GwlExStyle = -20;
    private const long WsExTransparent = 0x00000020;
    private const long WsExToolWindow = 0x00000080;
    private const long WsExNoActivate = 0x08000000;

    private bool shuttingDown;

    public GameOverlayWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        // IsHitTestVisible covers only WPF hit testing. The WS_EX_TRANSPARENT style added in
        // OnSourceInitialized passes clicks through at the Win32 level.
        IsHitTestVisible = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;
    }

    public void CloseForShutdown()
    {
        // shuttingDown is set before Close so that OnClosing lets this close through. It also
        // makes a second call a no-op.
        if (shuttingDown)
        {
            return;
        }

        shuttingDown = true;
        OnShutdown();
        Close();
    }

    /// <summary>
    /// Runs once, just before the window really closes: stop timers and animations here.
    /// </summary>
    protected virtual void OnShutdown()
    {
    }

    /// <summary>
    /// The window handle exists only from SourceInitialized on, so the styles are added here,
    /// before the first show. The existing extended styles are kept and the three bits are ORed in:
    /// click-through, kept out of Alt+Tab, and no activation.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var handle = new WindowInteropHelper(this).Handle;
        var style = GetWindowLongPtr(handle, GwlExStyle).ToInt64();
        SetWindowLongPtr(handle, GwlExStyle, new IntPtr(style | WsExTransparent | WsExToolWindow | WsExNoActivate));
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!shuttingDown)
        {
            // Alt+F4 or an owner's close request only hides the overlay, so its owner can show it
            // again.
            e.Cancel = true;
            Hide();
            return;
        }

        base.OnClosing(e);
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
}
