/*
 * Hosts a single toast that slides down 40 units while fading in, holds for a set time, then
 * slides back up while fading out and hides. SetContent fills the text and chips and fixes the
 * hold length, and PlayPresentation then starts the show. One DispatcherTimer drives both phases:
 * its first tick starts the exit animation, and its second tick hides the window. presentToken is
 * bumped by each new presentation and by HideImmediate. PresentationCompleted fires only when the
 * token has not changed since the exit began.
 */
using KantaiCommsRoom.Windows.Common;
using KantaiCommsRoom.Windows.Controls;
using KantaiCommsRoom.Windows.Overlays;
using KantaiCommsRoom.Windows.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace KantaiCommsRoom.Windows
{
    public partial class NotificationToastWindow : GameOverlayWindow
    {
        static readonly TimeSpan EntryDuration = TimeSpan.FromSeconds(0.5);
        static readonly TimeSpan ExitDuration = TimeSpan.FromSeconds(0.30);

        /// <summary>Slide distance between the off-screen rest position and the shown position.</summary>
        public const double SlideDistance = 40.0;
        static readonly TimeSpan DefaultHoldDuration = TimeSpan.FromSeconds(5);
        // With notifications waiting in the backlog, a visible toast's hold is
        // shortened to this duration.
        static readonly TimeSpan BacklogHoldDuration = TimeSpan.FromSeconds(1.2);

        // Chip text colours.
        static readonly Brush ChipNameBrush = BrushFactory.Frozen(Color.FromRgb(0xC7, 0xD2, 0xE3));
        static readonly Brush ChipGainBrush = BrushFactory.Frozen(Color.FromRgb(0x7C, 0xE0, 0xA6));
        static readonly Brush ChipDetailBrush = BrushFactory.Frozen(Color.FromRgb(0x8E, 0x9C, 0xB5));
        static readonly Brush ChipMaxBrush = BrushFactory.Frozen(Color.FromRgb(0xFF, 0xD2, 0x4A));
        static readonly Brush ChipBackgroundBrush = BrushFactory.Frozen(Color.FromArgb(0x66, 0x2C, 0x3B, 0x52));

        /// <summary>
        /// Measures time since the current presentation started, so ExpediteHold can work out how
        /// much of the shortened hold is left.
        /// </summary>
        readonly Stopwatch holdWatch = new Stopwatch();
        /// <summary>
        /// Reused for both the hold and the exit animation, and the exiting flag tells
        /// OnHoldElapsed which phase has just ended.
        /// </summary>
        readonly DispatcherTimer holdTimer;
        TimeSpan holdDuration = DefaultHoldDuration;
        TimeSpan effectiveHold = DefaultHoldDuration;
        int presentToken;
        bool exiting;
        int exitToken;

        /// <summary>Raised once a presented toast has fully completed its progress; a replaced
        /// or interrupted presentation never raises it.</summary>
        public event Action PresentationCompleted;

        public NotificationToastWindow()
        {
            InitializeComponent();
            // Ticks are dispatched at Send, the highest dispatcher priority.
            holdTimer = new DispatcherTimer(DispatcherPriority.Send) { Interval = DefaultHoldDuration };
            holdTimer.Tick += OnHoldElapsed;
        }

        /// <summary>Fills the toast from a notification payload.</summary>
        public void SetContent(NotificationToastContent content)
        {
            // A missing, zero or negative HoldSeconds falls back to the 5 second default.
            holdDuration = content.HoldSeconds is double seconds && seconds > 0
                ? TimeSpan.FromSeconds(seconds)
                : DefaultHoldDuration;
            ToastIcon.IconKey = string.IsNullOrWhiteSpace(content.IconKey) ? "bell" : content.IconKey;
            LabelText.Text = content.Label ?? string.Empty;
            LabelText.Visibility = string.IsNullOrWhiteSpace(content.Label) ? Visibility.Collapsed : Visibility.Visible;
            SubjectText.Text = content.Subject ?? string.Empty;
            SubjectText.Visibility = string.IsNullOrWhiteSpace(content.Subject) ? Visibility.Collapsed : Visibility.Visible;

            var chips = content.Chips ?? Array.Empty<ToastChip>();
            if (chips.Count > 0)
            {
                // Chips replace the message body.
                BuildChips(chips);
                ChipsPanel.Visibility = Visibility.Visible;
                MessageText.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Old chips are cleared here too, so a toast without chips does not keep chips
                // from an earlier notification.
                ChipsPanel.Children.Clear();
                ChipsPanel.Visibility = Visibility.Collapsed;
                MessageText.Text = content.Message ?? string.Empty;
                MessageText.Visibility = string.IsNullOrWhiteSpace(content.Message) ? Visibility.Collapsed : Visibility.Visible;
            }

            // Forces a layout pass so the window's size reflects the new content right away.
            UpdateLayout();
        }

        /// <summary>Slides the toast in and starts its hold; with expedite the hold is capped
        /// at the backlog duration.</summary>
        public void PlayPresentation(bool expedite = false)
        {
            // Bumping the token means a completion check left over from an earlier exit no longer
            // matches.
            presentToken++;
            exiting = false;

            // Stops any running hold or exit tick before the timer is restarted with the new hold
            // below.
            holdTimer.Stop();
            AnimateSlide(-SlideDistance, 0, EntryDuration, new CubicEase { EasingMode = EasingMode.EaseOut });
            AnimateOpacity(0, 1, EntryDuration);

            // With expedite, a 5 second hold becomes 1.2 seconds, while a 0.8 second hold is
            // already shorter and stays 0.8.
            effectiveHold = expedite && holdDuration > BacklogHoldDuration ? BacklogHoldDuration : holdDuration;
            holdWatch.Restart();
            holdTimer.Interval = effectiveHold;
            holdTimer.Start();
        }

        /// <summary>Caps the hold at BacklogHoldDuration counted from the start of the
        /// presentation; ends the hold at once if that time has already passed.</summary>
        public void ExpediteHold()
        {
            // Does nothing once the exit has begun, when no hold is running, or when the hold is
            // already no longer than the backlog cap.
            if (exiting || !holdTimer.IsEnabled || effectiveHold <= BacklogHoldDuration)
            {
                return;
            }
            effectiveHold = BacklogHoldDuration;
            // Counts from the presentation start, not from now: with 0.4 s elapsed the hold ends
            // 0.8 s later, and with 2 s elapsed remaining is negative and the exit starts at once.
            var remaining = BacklogHoldDuration - holdWatch.Elapsed;
            holdTimer.Stop();
            if (remaining <= TimeSpan.Zero)
            {
                OnHoldElapsed(this, EventArgs.Empty);
                return;
            }
            holdTimer.Interval = remaining;
            holdTimer.Start();
        }

        /// <summary>Drops the window straight to the off-screen rest position without completing
        /// the progress.</summary>
        public void HideImmediate()
        {
            presentToken++;
            exiting = false;
            holdTimer.Stop();
            // Passing null removes the running animations, so the local value set for Opacity
            // takes effect and the slide transform is no longer animated.
            SlideTransform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null);
            ToastPanel.BeginAnimation(OpacityProperty, null);
            ToastPanel.Opacity = 0;
            Hide();
        }

        protected override void OnShutdown()
        {
            holdTimer.Stop();
        }

        void OnHoldElapsed(object sender, EventArgs e)
        {
            holdTimer.Stop();
            // First tick of a cycle: the hold is over, so the exit animation starts and the timer
            // is rearmed for ExitDuration.
            if (!exiting)
            {
                exiting = true;
                // Records which presentation this exit belongs to.
                exitToken = presentToken;
                AnimateSlide(0, -SlideDistance, ExitDuration, new CubicEase { EasingMode = EasingMode.EaseIn });
                AnimateOpacity(1, 0, ExitDuration);
                holdTimer.Interval = ExitDuration;
                holdTimer.Start();
                return;
            }

            // Second tick: the exit animation has finished.
            exiting = false;
            // A PlayPresentation or HideImmediate since the exit began changes presentToken, and
            // then the completion event is not raised.
            if (presentToken == exitToken)
            {
                Hide();
                PresentationCompleted?.Invoke();
            }
        }

        void AnimateSlide(double from, double to, TimeSpan duration, IEasingFunction ease)
        {
            var animation = new DoubleAnimation(from, to, duration) { EasingFunction = ease };
            SlideTransform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, animation);
        }

        DoubleAnimation AnimateOpacity(double from, double to, TimeSpan duration)
        {
            var animation = new DoubleAnimation(from, to, duration);
            ToastPanel.BeginAnimation(OpacityProperty, animation);
            return animation;
        }

        void BuildChips(IReadOnlyList<ToastChip> chips)
        {
            ChipsPanel.Children.Clear();
            for (var index = 0; index < chips.Count; index++)
            {
                // Only the first chip has no left margin, so the gaps fall between chips.
                ChipsPanel.Children.Add(CreateChip(chips[index], index == 0));
            }
        }

        static System.Windows.Controls.Border CreateChip(ToastChip chip, bool isFirst)
        {
            var text = new System.Windows.Controls.TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = FontScaleService.Resolve("KcrFontPanelTitle", 14),
            };
            // The text is split at the first " +", and the gain part keeps its leading space:
            // "Name +3" becomes a semi-bold "Name" and a bold green " +3".
            var separator = chip.Text.IndexOf(" +", StringComparison.Ordinal);
            if (separator >= 0)
            {
                text.Inlines.Add(new Run(chip.Text.Substring(0, separator))
                {
                    Foreground = ChipNameBrush,
                    FontWeight = FontWeights.SemiBold,
                });
                text.Inlines.Add(new Run(chip.Text.Substring(separator))
                {
                    Foreground = ChipGainBrush,
                    FontWeight = FontWeights.Bold,
                });
            }
            else
            {
                text.Inlines.Add(new Run(chip.Text)
                {
                    Foreground = ChipNameBrush,
                    FontWeight = FontWeights.SemiBold,
                });
            }
            if (!string.IsNullOrWhiteSpace(chip.Detail))
            {
                // The detail is set off by two spaces. With emphasis it is bold yellow at the body
                // size, which is 13 by default, and otherwise it uses the muted colour at the tiny
                // size, which is 11 by default.
                text.Inlines.Add(new Run("  " + chip.Detail)
                {
                    Foreground = chip.DetailEmphasis ? ChipMaxBrush : ChipDetailBrush,
                    FontWeight = chip.DetailEmphasis ? FontWeights.Bold : FontWeights.Normal,
                    FontSize = chip.DetailEmphasis ? FontScaleService.Resolve("KcrFontBody", 13) : FontScaleService.Resolve("KcrFontTiny", 11),
                });
            }

            return new System.Windows.Controls.Border
            {
                Background = ChipBackgroundBrush,
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(9, 3, 9, 3),
                Margin = new Thickness(isFirst ? 0 : 7, 0, 0, 0),
                Child = text,
            };
        }
    }
}
