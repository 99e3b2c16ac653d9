// Stand-in for WPF-UI's TitleBar: shows the title as text; the window keeps its own caption buttons.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

public class TitleBar : ContentControl
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title),
        typeof(string),
        typeof(TitleBar),
        new PropertyMetadata(string.Empty, (d, e) => ((TitleBar)d).Content = e.NewValue));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }
}
