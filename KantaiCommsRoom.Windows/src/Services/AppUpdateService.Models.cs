/*
 * Holds one update platform choice as a single immutable value.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Toolkit.Uwp.Notifications;

namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// Record equality compares all three values.
/// </summary>
internal sealed record AppUpdatePlatformSelection(
    string RuntimeIdentifier,
    AppUpdatePlatformManifest Platform,
    string Channel);
