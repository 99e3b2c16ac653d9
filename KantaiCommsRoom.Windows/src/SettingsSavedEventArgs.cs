using KantaiCommsRoom.Windows.Services;
using System.Collections.Generic;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// 設定保存イベントの引数。保存された AppSettings と、再起動が必要な項目名の一覧を保持する。
/// </summary>
/// <param name="Settings">保存された設定。</param>
/// <param name="RestartRequired">再起動が必要な項目名の一覧。</param>
public sealed record SettingsSavedEventArgs(AppSettings Settings, IReadOnlyList<string> RestartRequired);
