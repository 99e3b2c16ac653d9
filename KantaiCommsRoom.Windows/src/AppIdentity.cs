using System.Reflection;
using KantaiCommsRoom.Windows.Services;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// アプリ名と、情報欄に出す版・配布チャンネルの表示。
/// </summary>
public static class AppIdentity
{
    public const string ProductName = "艦隊通信部室";

    /// <summary>
    /// For example "艦隊通信部室 1.4.0 (安定版)". The build metadata after "+" (the commit) is left
    /// out; without an informational version the assembly version is shown.
    /// </summary>
    public static string GetDisplayVersionText(Assembly assembly, string channel)
    {
        var informationalVersion = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion;
        var version = string.IsNullOrWhiteSpace(informationalVersion)
            ? assembly.GetName().Version?.ToString(3) ?? "不明"
            : informationalVersion.Split('+')[0];
        // An unknown channel is shown as its raw text.
        var channelText = channel switch
        {
            AppRuntimePaths.StableReleaseChannel => "安定版",
            AppRuntimePaths.DevelopmentReleaseChannel => "開発版",
            _ => channel,
        };
        return $"{ProductName} {version} ({channelText})";
    }
}
