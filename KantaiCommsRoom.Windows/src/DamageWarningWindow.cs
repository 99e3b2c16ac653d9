/*
 * Overlay window showing a single warning text, which each SetWarning call replaces with its
 * argument.
 */
using System.Windows.Controls;
using KantaiCommsRoom.Windows.Overlays;

namespace KantaiCommsRoom.Windows;

public partial class DamageWarningWindow : GameOverlayWindow
{
    public DamageWarningWindow() { InitializeComponent(); }

    public void SetWarning(string text) { WarningText.Text = text; }
}
