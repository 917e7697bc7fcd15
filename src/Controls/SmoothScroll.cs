// Smooth wheel scrolling plus an edge fade.
//
// ScrollViewer scrolls by jumping a fixed distance on each wheel notch. This
// gives the viewer a settle to the goal instead, attached per viewer so only
// the scrollable areas that ask for it use it. While content sits beyond an
// edge, a mask fades it out near that edge to show the list carries more, and
// releases the edge once there is nothing to scroll back to.
//
// The glide rides CompositionTarget.Rendering and unhooks itself once it has
// settled or the viewer is no longer visible; the next notch hooks it again.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ZenreLio.Launcher.Controls;

public static class SmoothScroll
{
    public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached(
        "IsEnabled", typeof(bool), typeof(SmoothScroll), new PropertyMetadata(false, Changed));

    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached("State", typeof(State), typeof(SmoothScroll));

    public static bool GetIsEnabled(DependencyObject element) => (bool)element.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject element, bool value) => element.SetValue(IsEnabledProperty, value);

    private static void Changed(DependencyObject element, DependencyPropertyChangedEventArgs args)
    {
        // Only the first enable on a ScrollViewer attaches; turning it off later leaves the
        // handlers in place.
        if (element is not ScrollViewer viewer
            || args.NewValue is not true
            || viewer.GetValue(StateProperty) is not null) return;

        var state = new State(viewer);
        state.Build();
        viewer.SetValue(StateProperty, state);
        viewer.OpacityMask = state.Mask;
        viewer.PreviewMouseWheel += state.Wheel;
        viewer.ScrollChanged += state.Scrolled;
    }

    private sealed class State(ScrollViewer viewer)
    {
        public LinearGradientBrush Mask { get; } = new()
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1)
        };

        // Distances from an end over which content fades fully out.
        private const double FadeTop = 26;
        private const double FadeBottom = 40;

        private readonly GradientStop topClear = new(Colors.Black, 0);
        private readonly GradientStop bottomClear = new(Colors.Black, 1);
        private double target;
        // Zero until the first step of a glide has run.
        private TimeSpan lastFrame;
        private bool running;

        public void Build()
        {
            // Stop order is transparent, clear, clear, transparent; moving the clear stops sets
            // each fade's depth.
            Mask.GradientStops.Add(new GradientStop(Colors.Transparent, 0));
            Mask.GradientStops.Add(topClear);
            Mask.GradientStops.Add(bottomClear);
            Mask.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
        }

        public void Wheel(object sender, MouseWheelEventArgs args)
        {
            // With nothing to scroll, the event is left unhandled so an outer scroller still gets
            // the wheel.
            if (viewer.ScrollableHeight <= 0) return;

            args.Handled = true;
            // A notch during a glide stacks on the pending target rather than the current offset,
            // so fast wheeling adds up instead of being lost.
            double goal = running ? target : viewer.VerticalOffset;
            // Each notch of 120 moves 84 pixels, kept within 0 and ScrollableHeight.
            target = Math.Clamp(goal - args.Delta * 0.7, 0, viewer.ScrollableHeight);

            // With motion turned off, jump straight to the target.
            if (!Motion.Enabled)
            {
                viewer.ScrollToVerticalOffset(target);
                return;
            }
            // One hooked Step is enough; a second would double the speed.
            if (running) return;
            running = true;
            lastFrame = TimeSpan.Zero;
            CompositionTarget.Rendering += Step;
        }

        public void Scrolled(object sender, ScrollChangedEventArgs args)
        {
            double viewport = Math.Max(1, viewer.ActualHeight);
            // The half-pixel margin keeps rounding near an end from leaving a fade on.
            bool upper = viewer.VerticalOffset > 0.5;
            bool lower = viewer.VerticalOffset < viewer.ScrollableHeight - 0.5;
            // Fade depth is capped at 40% of the viewer; a 50-pixel tall viewer fades its top 0.4
            // rather than 0.52.
            topClear.Offset = upper ? Math.Min(0.4, FadeTop / viewport) : 0;
            bottomClear.Offset = lower ? 1 - Math.Min(0.4, FadeBottom / viewport) : 1;
        }

        // One step per rendered frame, unhooked once the glide has settled
        // or the viewer is hidden.
        private void Step(object? sender, EventArgs args)
        {
            TimeSpan now = (args as RenderingEventArgs)?.RenderingTime ?? TimeSpan.Zero;
            if (now == lastFrame) return; // same frame reported again
            // The first frame of a glide has no earlier time to measure from, so it assumes one 60
            // Hz frame; later gaps are capped at 0.1s so a stalled frame can't overshoot.
            double dt = lastFrame == TimeSpan.Zero ? 1.0 / 60 : Math.Min(0.1, (now - lastFrame).TotalSeconds);
            lastFrame = now;

            // 12/s: 95% of the way in ~0.25s, a settle rather than control.
            double current = viewer.VerticalOffset;
            // At 60 Hz each step closes about 18% of the remaining gap.
            double next = current + (target - current) * (1 - Math.Exp(-dt * 12));
            // Hiding the viewer snaps to the target, so the glide never keeps running off screen.
            if (Math.Abs(target - next) < 0.4 || !viewer.IsVisible)
            {
                next = target;
                running = false;
                CompositionTarget.Rendering -= Step;
            }
            viewer.ScrollToVerticalOffset(next);
        }
    }
}
