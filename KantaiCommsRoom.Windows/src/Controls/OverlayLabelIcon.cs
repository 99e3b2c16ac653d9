/*
 * Shows an SVG overlay icon chosen by a label key: each change to LabelKey builds a pack URI to an
 * SVG under Resources/Overlays and assigns it as the viewbox source.
 */
using System.Windows;
using System.Windows.Media;
using SharpVectors.Converters;

namespace KantaiCommsRoom.Windows.Controls;

public sealed class OverlayLabelIcon : SvgViewbox
    {
        public OverlayLabelIcon()
        {
            AppName = "KantaiCommsRoom";
            OptimizePath = true;
            IncludeRuntime = false;
            Stretch = Stretch.Uniform;
        }

        public static readonly DependencyProperty LabelKeyProperty =
            DependencyProperty.Register(nameof(LabelKey), typeof(string), typeof(OverlayLabelIcon),
                new PropertyMetadata(string.Empty, OnLabelKeyChanged));

        public string LabelKey
        {
            get => (string)GetValue(LabelKeyProperty);
            set => SetValue(LabelKeyProperty, value);
        }

        private static void OnLabelKeyChanged(DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs e)
        {
            if (dependencyObject is not OverlayLabelIcon icon)
                return;

            // A key that fails validation sets Source to null, which clears any icon shown before.
            icon.Source = CreateLabelUri(e.NewValue as string);
        }

        /// <summary>
        /// Keys that are blank or contain a slash, a backslash or ".." give null, so a key can only
        /// name a file directly in the Overlays folder, e.g. "star" maps to
        /// Resources/Overlays/star.svg.
        /// </summary>
        private static Uri? CreateLabelUri(string? labelKey) =>
            string.IsNullOrWhiteSpace(labelKey) ||
            labelKey.Contains('/') ||
            labelKey.Contains('\\') ||
            labelKey.Contains("..", StringComparison.Ordinal)
                ? null
                : new Uri(
                    $"pack://application:,,,/KantaiCommsRoom;component/Resources/Overlays/{labelKey}.svg",
                    UriKind.Absolute);
    }
