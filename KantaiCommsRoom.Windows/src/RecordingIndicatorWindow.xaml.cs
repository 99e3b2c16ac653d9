using System.Windows.Media.Animation;
using KantaiCommsRoom.Windows.Overlays;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// Small red dot shown during active recording.
/// </summary>
public partial class RecordingIndicatorWindow : GameOverlayWindow
{
    public RecordingIndicatorWindow()
    {
        // Loads the XAML markup, which creates the 12x12 red RecDot ellipse.
        InitializeComponent();
    }
}
