/*
 * Provides shared fade, slide and shake helpers for WPF elements. Each helper is gated by Enabled,
 * so reduced-motion or low-tier rendering snaps straight to final values instead of animating.
 * FadeIn, FadeOut and Shake reuse one TranslateTransform per element, obtained through Translate,
 * and route their value changes through Animate. Reveal walks the logical tree for elements whose
 * RevealOrder is zero or higher and staggers their fade-ins by that order.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ZenreLio.Launcher.Controls;

/// <summary>
/// Small shared motion vocabulary. Motion.Enabled folds in the system animation setting and
/// rendering tier, so every reveal, shake and ambient loop disappears together.
/// </summary>
public static class Motion
{
    /// <summary>
    /// Defaults to -1, which Collect treats as not opted in. Any value from 0 up joins Reveal.
    /// </summary>
    public static readonly DependencyProperty RevealOrderProperty =
        DependencyProperty.RegisterAttached("RevealOrder", typeof(int), typeof(Motion), new PropertyMetadata(-1));

    /// <summary>
    /// Freezing lets one instance be shared by every animation built here.
    /// </summary>
    static readonly IEasingFunction EaseOut = Frozen(new CubicEase { EasingMode = EasingMode.EaseOut });
    static readonly IEasingFunction EaseInOut = Frozen(new SineEase { EasingMode = EasingMode.EaseInOut });

    /// <summary>
    /// The rendering tier sits in the high word of RenderCapability.Tier, so shifting by 16 yields
    /// 0, 1 or 2. Tier 0 disables motion.
    /// </summary>
    public static bool Enabled => SystemParameters.ClientAreaAnimation && RenderCapability.Tier >> 16 > 0;

    public static int GetRevealOrder(DependencyObject element) => (int)element.GetValue(RevealOrderProperty);

    public static void SetRevealOrder(DependencyObject element, int value) => element.SetValue(RevealOrderProperty, value);

    public static void Animate(IAnimatable target, DependencyProperty property, double from, double to, double milliseconds, double delay = 0, Action? completed = null)
    {
        // Any running animation is removed first, because a held animation value would otherwise
        // hide the SetValue below. The callback still runs, synchronously, so a caller's
        // completion logic works either way.
        if (!Enabled || milliseconds <= 0) {
            target.BeginAnimation(property, null);
            if (target is DependencyObject dependencyObject) {
                dependencyObject.SetValue(property, to);
            }

            completed?.Invoke();
            return;
        }

        // BeginTime postpones the start by delay, and until then the property shows its base
        // value.
        var animation = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(milliseconds))
        {
            BeginTime = TimeSpan.FromMilliseconds(delay),
            EasingFunction = EaseOut
        };
        if (completed != null) {
            animation.Completed += (_, _) => completed();
        }

        target.BeginAnimation(property, animation);
    }

    public static TranslateTransform Translate(UIElement element)
    {
        // A frozen transform can't be animated. Any other RenderTransform, such as a group, is
        // replaced outright.
        if (element.RenderTransform is TranslateTransform translate && !translate.IsFrozen) {
            return translate;
        }

        translate = new TranslateTransform();
        element.RenderTransform = translate;
        return translate;
    }

    public static void FadeIn(UIElement element, double offsetX, double offsetY, double milliseconds, double delay = 0)
    {
        var transform = Translate(element);
        // During the delay the animation is not yet active, so without this the element would show
        // at full opacity before fading.
        element.Opacity = Enabled ? 0 : 1;
        Animate(element, UIElement.OpacityProperty, 0, 1, milliseconds, delay);
        // The slide runs 80 ms longer than the fade, so the element settles after it is fully
        // opaque.
        Animate(transform, TranslateTransform.XProperty, offsetX, 0, milliseconds + 80, delay);
        Animate(transform, TranslateTransform.YProperty, offsetY, 0, milliseconds + 80, delay);
    }

    public static void FadeOut(UIElement element, double offsetX, double offsetY, double milliseconds, Action? completed = null)
    {
        var transform = Translate(element);
        // Starting from the current values lets a fade-out that interrupts a fade-in continue
        // without a jump. Only the opacity animation carries completed.
        Animate(transform, TranslateTransform.XProperty, transform.X, offsetX, milliseconds);
        Animate(transform, TranslateTransform.YProperty, transform.Y, offsetY, milliseconds);
        Animate(element, UIElement.OpacityProperty, element.Opacity, 0, milliseconds, 0, completed);
    }

    /// <summary>Staggers 420ms fades of every element that opted in via RevealOrder.</summary>
    public static void Reveal(DependencyObject root, double startDelay = 0)
    {
        var items = new List<UIElement>();
        Collect(root, items);
        foreach (var element in items) {
            if (element.Visibility == Visibility.Visible) {
                // Each order step adds 70 ms, so order 3 with startDelay 100 begins at 310 ms.
                // Hidden elements are skipped.
                FadeIn(element, 0, 14, 420, startDelay + GetRevealOrder(element) * 70);
            }
        }
    }

    /// <summary>Horizontal rejection shake, used for wrong passphrases.</summary>
    public static void Shake(UIElement element)
    {
        // This runs before the Enabled check, so the element gets its transform either way.
        var transform = Translate(element);
        if (!Enabled) {
            return;
        }

        var animation = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(380) };
        double[] values = [0, -7, 6, -4, 3, -1.5, 0];
        for (var i = 0; i < values.Length; i++) {
            // Seven values give key times of i/6, about 63 ms apart over 380 ms. The last value is
            // 0, so no offset remains.
            animation.KeyFrames.Add(new EasingDoubleKeyFrame(values[i], KeyTime.FromPercent(i / (double)(values.Length - 1)), EaseInOut));
        }

        transform.BeginAnimation(TranslateTransform.XProperty, animation);
    }

    static void Collect(DependencyObject parent, List<UIElement> items)
    {
        // The walk is depth-first over the logical tree. Children that aren't DependencyObjects,
        // such as strings, are skipped, and opted-in elements still have their own children
        // searched.
        foreach (var child in LogicalTreeHelper.GetChildren(parent)) {
            if (child is not DependencyObject element) {
                continue;
            }

            if (element is UIElement uiElement && GetRevealOrder(uiElement) >= 0) {
                items.Add(uiElement);
            }

            Collect(element, items);
        }
    }

    static IEasingFunction Frozen(EasingFunctionBase easing)
    {
        easing.Freeze();
        return easing;
    }
}
