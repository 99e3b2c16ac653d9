using System.Diagnostics;
using Serilog;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// Opens searches and pages in the user's own browser. Source names the screen that asked, for
/// the log.
/// </summary>
public static class ExternalSearchLauncher
{
    /// <summary>
    /// EscapeDataString stops spaces, "&amp;" and "#" in the query from ending or splitting the q
    /// parameter.
    /// </summary>
    public static void OpenGoogleSearch(string query, string source) =>
        OpenExternalUrl("https://www.google.com/search?q=" + Uri.EscapeDataString(query), source, "Google 検索");

    public static void OpenKancolleWikiEquipment(string equipmentName, string source) =>
        OpenExternalUrl("https://wikiwiki.jp/kancolle/" + Uri.EscapeDataString(equipmentName), source, "艦これ攻略Wiki");

    /// <summary>
    /// A failure to start the browser is logged, not thrown, so a click never breaks its window.
    /// </summary>
    public static void OpenExternalUrl(string url, string source, string destination)
    {
        try
        {
            // With UseShellExecute the shell opens the URL in the default browser. Start can
            // return null when no new process is created, hence the null-conditional Dispose.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
            Log.Information("外部ブラウザで開きました: {Destination} source={Source}", destination, source);
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Log.Warning(exception, "外部ブラウザを開けませんでした: {Destination} source={Source}", destination, source);
        }
    }
}
