using Microsoft.Web.WebView2.Wpf;

namespace KantaiCommsRoom.Windows.Browser;

/// <summary>
/// The game's WebView2. Remote pointer input from a paired phone reaches it through
/// RemoteWebViewPointerReceiver, which injects the events over the DevTools protocol.
/// </summary>
public class RemoteInputWebView2 : WebView2
{
}
