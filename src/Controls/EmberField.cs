using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace ZenreLio.Launcher.Controls;

/// <summary>
/// Small glowing dots rising through the background. ParallaxBackground drives it from its own
/// render callback, so the field keeps no timer of its own.
/// </summary>
public sealed class EmberField : FrameworkElement
{
    const int Count = 38;

    static readonly Brush Glow = Frozen(new RadialGradientBrush(Color.FromArgb(230, 255, 176, 96), Color.FromArgb(0, 255, 120, 40)));

    readonly Random random = new();
    readonly List<Ember> embers = new();
    Vector parallax;

    public EmberField()
    {
        IsHitTestVisible = false;
    }

    /// <summary>Scatters the embers over the whole height, so a fresh start is not one wave rising from the bottom.</summary>
    public void Seed()
    {
        embers.Clear();
        for (var i = 0; i < Count; i++) {
            embers.Add(Spawn(random.NextDouble()));
        }

        InvalidateVisual();
    }

    /// <summary>Lifts and sways every ember; <paramref name="parallax"/> is the damped pointer offset, -1..1 on each axis.</summary>
    public void Step(double seconds, Vector parallax)
    {
        this.parallax = parallax;
        for (var i = 0; i < embers.Count; i++) {
            var ember = embers[i];
            // Positions are fractions of the field, so a resize never bunches the embers.
            ember.Phase += seconds * ember.Sway;
            ember.Y -= ember.Speed * seconds;
            ember.X += Math.Sin(ember.Phase) * 0.004 * seconds;
            // One that has left the top comes back in below the bottom edge.
            embers[i] = ember.Y < -0.05 ? Spawn(1.05) : ember;
        }

        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext context)
    {
        foreach (var ember in embers) {
            // Nearer embers are larger, brighter and shifted further against the pointer.
            var center = new Point(
                ember.X * ActualWidth - parallax.X * 44 * ember.Depth,
                ember.Y * ActualHeight - parallax.Y * 26 * ember.Depth);
            var radius = 1.2 + ember.Depth * 2.6;
            context.PushOpacity(0.25 + 0.6 * ember.Depth * (0.6 + 0.4 * Math.Sin(ember.Phase * 1.7)));
            context.DrawEllipse(Glow, null, center, radius, radius);
            context.Pop();
        }
    }

    Ember Spawn(double y) => new()
    {
        X = random.NextDouble(),
        Y = y,
        Depth = random.NextDouble(),
        Speed = 0.015 + random.NextDouble() * 0.035,
        Sway = 0.4 + random.NextDouble() * 0.8,
        Phase = random.NextDouble() * Math.Tau
    };

    static Brush Frozen(Brush brush)
    {
        brush.Freeze();
        return brush;
    }

    struct Ember
    {
        public double X, Y, Depth, Speed, Sway, Phase;
    }
}
