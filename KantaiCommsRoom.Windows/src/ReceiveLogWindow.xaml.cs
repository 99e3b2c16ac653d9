/*
 * Shows received log entries newest first, keeping at most 600. A user close only hides the
 * window, and CloseForShutdown is the path that really closes it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using KantaiCommsRoom.Core.Diagnostics;

namespace KantaiCommsRoom.Windows;

public partial class ReceiveLogWindow
{
    private const int MaxEntries = 600;
    private bool allowClose;

    public ReceiveLogWindow()
    {
        InitializeComponent();
        TopmostToggle.Initialize(this, TopmostToggleButton);
        DataContext = this;
    }

    public ObservableCollection<ReceiveLogEntry> Entries { get; } = new();

    public void AddEntry(ReceiveLogEntry entry)
    {
        // Entries is bound to the UI, so calls from other threads re-enter synchronously on the
        // dispatcher thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => AddEntry(entry));
            return;
        }

        Entries.Insert(0, entry);
        // Trims the oldest entries from the end after each insert at the front.
        while (Entries.Count > MaxEntries)
            Entries.RemoveAt(Entries.Count - 1);
    }

    public void CloseForShutdown()
    {
        allowClose = true;
        Close();
    }

    private void OnToggleTopmostClick(object sender, RoutedEventArgs e)
    {
        TopmostToggle.Toggle(this, TopmostToggleButton);
    }

    /// <summary>
    /// Unless shutdown set allowClose, the close is cancelled and the window hidden, so it can be
    /// shown again with its entries intact.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (allowClose)
            return;

        e.Cancel = true;
        Hide();
    }
}
