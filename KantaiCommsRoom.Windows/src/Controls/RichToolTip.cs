/*
 * Attaches WPF tooltips built from arbitrary content, either declaratively through the Content and
 * ContentTemplate attached properties or in code through Attach. Both paths build a ToolTip with
 * Build and hand it to ToolTipService, and null content removes the tooltip instead.
 */
using System.Windows;
using System.Windows.Controls;

namespace KantaiCommsRoom.Windows.Controls;

/// <summary>Shared rich tooltip helper for hover interactions.</summary>
public static class RichToolTip
{
    public static readonly DependencyProperty ContentProperty =
        DependencyProperty.RegisterAttached(
            "Content",
            typeof(object),
            typeof(RichToolTip),
            new PropertyMetadata(null, OnToolTipPropertyChanged));

    public static readonly DependencyProperty ContentTemplateProperty =
        DependencyProperty.RegisterAttached(
            "ContentTemplate",
            typeof(DataTemplate),
            typeof(RichToolTip),
            new PropertyMetadata(null, OnToolTipPropertyChanged));

    public static void SetContent(DependencyObject element, object? value)
    {
        element.SetValue(ContentProperty, value);
    }

    public static object? GetContent(DependencyObject element)
    {
        return element.GetValue(ContentProperty);
    }

    public static void SetContentTemplate(DependencyObject element, DataTemplate? value)
    {
        element.SetValue(ContentTemplateProperty, value);
    }

    public static DataTemplate? GetContentTemplate(DependencyObject element)
    {
        return (DataTemplate?)element.GetValue(ContentTemplateProperty);
    }

    /// <summary>
    /// Both attached properties share this callback, so it rereads both values rather than using
    /// e.NewValue. Changing only the template therefore rebuilds the tooltip with the current
    /// content. Elements that are not a FrameworkElement are ignored.
    /// </summary>
    private static void OnToolTipPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element)
            return;

        var content = GetContent(element);
        var tooltip = content is null ? null : Build(content, GetContentTemplate(element));
        ToolTipService.SetToolTip(element, tooltip);
    }

    /// <summary>Build a ToolTip control with optional content template.</summary>
    public static ToolTip Build(object content, DataTemplate? contentTemplate = null)
    {
        return new ToolTip
        {
            Content = content,
            ContentTemplate = contentTemplate
        };
    }

    /// <summary>Attach a rich tooltip to a framework element.</summary>
    public static void Attach(FrameworkElement element, object? content, DataTemplate? contentTemplate = null)
    {
        // Attach does not set the Content or ContentTemplate properties on the element, so a later
        // change to either property replaces the tooltip set here.
        var tooltip = content is null ? null : Build(content, contentTemplate);
        ToolTipService.SetToolTip(element, tooltip);
    }
}
