/*
 * Makes any FrameworkElement with IsActive set pulse its Opacity between a bright and a dim level,
 * driven by one shared DispatcherTimer for all such elements. Setting IsActive hooks Loaded,
 * Unloaded and IsVisibleChanged, and each of those events re-runs UpdateRegistration, which keeps
 * the element in ActiveElements only while it is active, loaded and visible. Each tick toggles
 * elements whose interval has elapsed and advances fades a step at a time, then ScheduleNextTick
 * re-arms the timer for the earliest pending deadline. Opacity is written with SetCurrentValue and
 * cleared with InvalidateProperty, so the element's own Opacity value returns once blinking stops.
 */
using System.Windows;
using System.Windows.Threading;

namespace KantaiCommsRoom.Windows;

public static class AttentionBlink
{
    /// <summary>
    /// Defaults to false; any change re-wires the element's lifecycle handlers through
    /// OnIsActiveChanged.
    /// </summary>
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.RegisterAttached(
            "IsActive",
            typeof(bool),
            typeof(AttentionBlink),
            new PropertyMetadata(false, OnIsActiveChanged));

    /// <summary>
    /// Milliseconds between toggles; CoerceInterval raises anything below 100 to 100, so 20 acts as
    /// 100.
    /// </summary>
    public static readonly DependencyProperty IntervalMillisecondsProperty =
        DependencyProperty.RegisterAttached(
            "IntervalMilliseconds",
            typeof(int),
            typeof(AttentionBlink),
            new PropertyMetadata(DefaultIntervalMilliseconds, OnAppearanceChanged, CoerceInterval));

    /// <summary>
    /// Opacity while dimmed, clamped to the 0 to 1 range by CoerceOpacity, so 1.4 becomes 1.
    /// </summary>
    public static readonly DependencyProperty DimOpacityProperty =
        DependencyProperty.RegisterAttached(
            "DimOpacity",
            typeof(double),
            typeof(AttentionBlink),
            new PropertyMetadata(DefaultDimOpacity, OnAppearanceChanged, CoerceOpacity));

    public static readonly DependencyProperty BrightOpacityProperty =
        DependencyProperty.RegisterAttached(
            "BrightOpacity",
            typeof(double),
            typeof(AttentionBlink),
            new PropertyMetadata(1.0, OnAppearanceChanged, CoerceOpacity));

    internal const int DefaultIntervalMilliseconds = 650;
    internal const double DefaultDimOpacity = 0.28;
    /// <summary>
    /// A fade has six steps, 36 ms apart, and the first one runs at once, so a full fade lands on
    /// its target about 5 × 36 = 180 ms after the toggle.
    /// </summary>
    internal const int FadeStepCount = 6;
    internal const int FadeStepMilliseconds = 36;

    /// <summary>
    /// Static state shared by every blinking element. The dictionary holds strong references, so an
    /// entry lasts until Remove runs on Unloaded, on a failed check or when IsActive turns off.
    /// </summary>
    private static readonly Dictionary<FrameworkElement, BlinkState> ActiveElements = [];
    /// <summary>
    /// The single shared timer, null while nothing blinks; it belongs to one Dispatcher.
    /// </summary>
    private static DispatcherTimer? timer;

    public static void SetIsActive(DependencyObject element, bool value) =>
        element.SetValue(IsActiveProperty, value);

    public static bool GetIsActive(DependencyObject element) =>
        (bool)element.GetValue(IsActiveProperty);

    public static void SetIntervalMilliseconds(DependencyObject element, int value) =>
        element.SetValue(IntervalMillisecondsProperty, value);

    public static int GetIntervalMilliseconds(DependencyObject element) =>
        (int)element.GetValue(IntervalMillisecondsProperty);

    public static void SetDimOpacity(DependencyObject element, double value) =>
        element.SetValue(DimOpacityProperty, value);

    public static double GetDimOpacity(DependencyObject element) =>
        (double)element.GetValue(DimOpacityProperty);

    public static void SetBrightOpacity(DependencyObject element, double value) =>
        element.SetValue(BrightOpacityProperty, value);

    public static double GetBrightOpacity(DependencyObject element) =>
        (double)element.GetValue(BrightOpacityProperty);

    private static void OnIsActiveChanged(
        DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs e)
    {
        // Loaded and IsLoaded exist only on FrameworkElement, so any other DependencyObject
        // accepts the property but never blinks.
        if (dependencyObject is not FrameworkElement element)
        {
            return;
        }

        // Unsubscribing first means an element never carries duplicate handlers, and it detaches
        // them when IsActive turns false.
        element.Loaded -= OnElementLoaded;
        element.Unloaded -= OnElementUnloaded;
        element.IsVisibleChanged -= OnElementIsVisibleChanged;
        if ((bool)e.NewValue)
        {
            element.Loaded += OnElementLoaded;
            element.Unloaded += OnElementUnloaded;
            element.IsVisibleChanged += OnElementIsVisibleChanged;
        }

        // With false, this removes the element and restores its Opacity; with true, blinking
        // starts at once if the element is already loaded and visible.
        UpdateRegistration(element);
    }

    private static void OnAppearanceChanged(
        DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs e)
    {
        // Elements that are not blinking ignore the change and read the new values when they next
        // register.
        if (dependencyObject is not FrameworkElement element
            || !ActiveElements.TryGetValue(element, out var state))
        {
            return;
        }

        // Cancels any fade in progress, snaps to the level for the current phase and restarts the
        // interval from now. For example, changing DimOpacity while dimmed shows the new level
        // immediately.
        state.FadeStepsRemaining = 0;
        element.SetCurrentValue(UIElement.OpacityProperty, state.IsDimmed
            ? GetDimOpacity(element)
            : GetBrightOpacity(element));
        state.NextToggleAt = Environment.TickCount64 + GetIntervalMilliseconds(element);
        ScheduleNextTick(element.Dispatcher);
    }

    private static object CoerceInterval(DependencyObject dependencyObject, object value) =>
        Math.Max(100, (int)value);

    private static object CoerceOpacity(DependencyObject dependencyObject, object value) =>
        Math.Clamp((double)value, 0, 1);

    private static void OnElementLoaded(object sender, RoutedEventArgs e) =>
        UpdateRegistration((FrameworkElement)sender);

    private static void OnElementUnloaded(object sender, RoutedEventArgs e) =>
        Remove((FrameworkElement)sender);

    private static void OnElementIsVisibleChanged(
        object sender,
        DependencyPropertyChangedEventArgs e) =>
        UpdateRegistration((FrameworkElement)sender);

    private static void UpdateRegistration(FrameworkElement element)
    {
        // All three conditions must hold. They are checked again on every lifecycle event and for
        // each element on every tick.
        if (!GetIsActive(element) || !element.IsLoaded || !element.IsVisible)
        {
            Remove(element);
            return;
        }

        // A new element starts bright and not dimmed, and first toggles one interval from now; an
        // element already registered keeps its phase.
        if (!ActiveElements.ContainsKey(element))
        {
            element.SetCurrentValue(UIElement.OpacityProperty, GetBrightOpacity(element));
            ActiveElements.Add(
                element,
                new BlinkState(Environment.TickCount64 + GetIntervalMilliseconds(element)));
        }

        // Runs for registered elements too, so the timer is re-timed and rebuilt on this element's
        // Dispatcher if it belongs to another one.
        ScheduleNextTick(element.Dispatcher);
    }

    private static void Remove(FrameworkElement element)
    {
        // Removing an element that is not registered changes no entry, but its Opacity is still
        // invalidated.
        ActiveElements.Remove(element);
        // InvalidateProperty removes the SetCurrentValue override, so the element returns to its own
        // Opacity binding or local value.
        element.InvalidateProperty(UIElement.OpacityProperty);
        if (ActiveElements.Count == 0)
        {
            StopTimer();
        }
    }

    private static void OnTimerTick(object? sender, EventArgs e)
    {
        // The timer stays stopped during the pass and is re-armed at the end, so each tick works
        // as a one-shot.
        timer?.Stop();
        long now = Environment.TickCount64;
        // Iterates over a copy because Remove changes the dictionary inside the loop.
        foreach (var (element, state) in ActiveElements.ToArray())
        {
            if (!GetIsActive(element) || !element.IsLoaded || !element.IsVisible)
            {
                Remove(element);
                continue;
            }

            // A due fade step runs before the toggle check; if both are due, Toggle fades from
            // whatever opacity that step just set.
            if (state.FadeStepsRemaining > 0 && state.NextFadeStepAt <= now)
            {
                AdvanceFadeStep(element, state, now);
            }

            if (state.NextToggleAt <= now)
            {
                Toggle(element, state);
                // Measured from now rather than from the missed deadline, so a late tick pushes
                // later toggles back instead of bunching them.
                state.NextToggleAt = now + GetIntervalMilliseconds(element);
            }
        }

        if (ActiveElements.Count > 0)
        {
            // With elements on several Dispatchers, the timer follows whichever key the dictionary
            // returns first.
            ScheduleNextTick(ActiveElements.Keys.First().Dispatcher);
        }
    }

    private static void ScheduleNextTick(Dispatcher dispatcher)
    {
        if (ActiveElements.Count == 0)
        {
            StopTimer();
            return;
        }

        // A DispatcherTimer fires on the Dispatcher it was created with, so a timer for another
        // Dispatcher is discarded and replaced.
        if (timer is null || !ReferenceEquals(timer.Dispatcher, dispatcher))
        {
            StopTimer();
            timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher);
            timer.Tick += OnTimerTick;
        }

        long now = Environment.TickCount64;
        // Takes the earliest deadline across all elements. For example, a toggle due in 400 ms and
        // a fade step due in 20 ms give a 20 ms interval.
        long nextTickAt = ActiveElements.Values.Min(state =>
            state.FadeStepsRemaining > 0
                ? Math.Min(state.NextFadeStepAt, state.NextToggleAt)
                : state.NextToggleAt);
        // Overdue deadlines give a gap of zero or less, which is raised to 1 ms so the timer still
        // fires.
        timer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, nextTickAt - now));
        timer.Start();
    }

    private static void StopTimer()
    {
        if (timer is null)
        {
            return;
        }

        timer.Stop();
        timer.Tick -= OnTimerTick;
        timer = null;
    }

    private static void Toggle(FrameworkElement element, BlinkState state)
    {
        // Flips the phase and fades toward the new level from the current opacity, which may be
        // partway through a fade. The first of the six steps is applied right away.
        state.IsDimmed = !state.IsDimmed;
        state.FadeFrom = element.Opacity;
        state.FadeStepsRemaining = FadeStepCount;
        AdvanceFadeStep(element, state, Environment.TickCount64);
    }

    private static void AdvanceFadeStep(
        FrameworkElement element,
        BlinkState state,
        long now)
    {
        double targetOpacity = state.IsDimmed
            ? GetDimOpacity(element)
            : GetBrightOpacity(element);
        state.FadeStepsRemaining--;

        if (state.FadeStepsRemaining <= 0)
        {
            element.SetCurrentValue(UIElement.OpacityProperty, targetOpacity);
            return;
        }

        // Smoothstep easing. At the first step, progress is 1/6 ≈ 0.167 and the eased value ≈
        // 0.074, so a fade from 1.0 to 0.28 first shows about 0.947. At the middle step both
        // values are 0.5.
        double progress = (FadeStepCount - state.FadeStepsRemaining) / (double)FadeStepCount;
        double smoothProgress = progress * progress * (3 - 2 * progress);
        element.SetCurrentValue(
            UIElement.OpacityProperty,
            state.FadeFrom + (targetOpacity - state.FadeFrom) * smoothProgress);
        state.NextFadeStepAt = now + FadeStepMilliseconds;
    }

    /// <summary>
    /// Applies only the first fade step and leaves the rest to the timer; elements that are not
    /// blinking are skipped.
    /// </summary>
    internal static void BeginToggleForTesting(FrameworkElement element)
    {
        if (ActiveElements.TryGetValue(element, out var state))
        {
            Toggle(element, state);
        }
    }

    internal static void ToggleForTesting(FrameworkElement element)
    {
        if (ActiveElements.TryGetValue(element, out var state))
        {
            Toggle(element, state);
            FinishFadeForTesting(element);
        }
    }

    /// <summary>
    /// Runs the remaining steps back to back without waiting for their deadlines, leaving Opacity
    /// at the target.
    /// </summary>
    internal static void FinishFadeForTesting(FrameworkElement element)
    {
        if (ActiveElements.TryGetValue(element, out var state))
        {
            while (state.FadeStepsRemaining > 0)
            {
                AdvanceFadeStep(element, state, Environment.TickCount64);
            }
        }
    }

    /// <summary>
    /// Per-element phase and fade progress. NextToggleAt and NextFadeStepAt are
    /// Environment.TickCount64 milliseconds, and FadeFrom is the opacity when the fade began.
    /// </summary>
    private sealed class BlinkState(long nextToggleAt)
    {
        public long NextToggleAt { get; set; } = nextToggleAt;
        public bool IsDimmed { get; set; }
        public int FadeStepsRemaining { get; set; }
        public long NextFadeStepAt { get; set; }
        public double FadeFrom { get; set; }
    }
}
