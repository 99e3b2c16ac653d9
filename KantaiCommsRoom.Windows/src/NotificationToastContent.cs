/*
 * Immutable records describe a notification toast and its chips.
 */
using System.Collections.Generic;

namespace KantaiCommsRoom.Windows;

public sealed record ToastChip(
    string Text,
    string? Detail = null,
    bool DetailEmphasis = false);

/// <summary>
/// Only IconKey and Label are required, and every other member defaults to null.
/// </summary>
public sealed record NotificationToastContent(
    string IconKey,
    string Label,
    string? Subject = null,
    string? Message = null,
    IReadOnlyList<ToastChip>? Chips = null,
    double? HoldSeconds = null);
