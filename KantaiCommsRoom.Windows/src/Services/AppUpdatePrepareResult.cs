/*
 * Records for preparing an update: its outcome, message and restart mode, and progress as a stage
 * with completed out of total.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;

namespace KantaiCommsRoom.Windows.Services;

public sealed record AppUpdatePrepareResult(
    bool UpdateAvailable,
    bool RestartRequired,
    string? ReleaseId,
    string Message,
    AppUpdateRestartMode RestartMode = AppUpdateRestartMode.None);

public sealed record AppUpdateProgress(
    string Stage,
    int Completed,
    int Total);
