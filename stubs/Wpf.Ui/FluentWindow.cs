// Stand-in for WPF-UI's FluentWindow: a plain WPF window.
using System.Windows;

namespace Wpf.Ui.Controls;

public class FluentWindow : Window
{
}
