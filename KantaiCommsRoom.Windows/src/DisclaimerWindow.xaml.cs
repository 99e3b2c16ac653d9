using System.Windows;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// Shown once on the first start; the acknowledgement is saved however the window is closed.
/// </summary>
public partial class DisclaimerWindow
{
    public DisclaimerWindow()
    {
        InitializeComponent();
    }

    private void OnAcknowledgeClick(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes a window opened with ShowDialog, which then returns true.
        DialogResult = true;
    }
}
