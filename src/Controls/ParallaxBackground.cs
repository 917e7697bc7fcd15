/*
 * Draws the window's animated backdrop: two image slides that crossfade through a fixed scene list
 * every 12 seconds, tiled fog, gradient shades and an ember field, all behind the content. Pointer
 * position from the host window sets a target vector. A per-frame Render handler eases a shared
 * current vector toward it and turns that vector into offsets for the image field, the fog and any
 * elements registered through Track. Loaded and Unloaded attach and detach the window handlers,
 * and Pause and Resume start and stop the scene timer, the frame handler and the fog drift
 * together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace ZenreLio.Launcher.Controls;

/// <summary>
/// Layered atmosphere for the window: crossfading art, slow fog strips, drifting embers.
/// Parallax rides CompositionTarget.Rendering because several quiet layers feel better with
/// exponential damping than with independent WPF animations. The render callback is hooked
/// only while loaded and not minimized, so the launcher holds no frame loop of its own.
/// </summary>
public sealed class ParallaxBackground : Grid
{
    static readonly (string File, string Caption)[] Scenes =
    [
        ("01-vigil-hollow.jpg", "Vigil Hollow"),
        ("02-saints-court.jpg", "The Saints' Court"),
        ("03-bridge-infirmary.jpg", "The Bridge Infirmary"),
        ("04-choirs-ring.jpg", "The Choir's Ring"),
        ("05-pallid-wood.jpg", "The Pallid Wood"),
        ("06-hoarfrost-waste.jpg", "The Hoarfrost Waste")
    ];

    public event Action<string>? SceneChanged;

    /// <summary>
    /// Pointer-driven shift applied to the whole slide field, after its fixed 1.07 overscale.
    /// </summary>
    readonly TranslateTransform imageShift = new();

    readonly TranslateTransform fogShift = new();
    readonly TranslateTransform[] fogStrips = [new(), new()];

    /// <summary>
    /// Two slots that NextScene swaps between; front is the index of the slot currently on top.
    /// </summary>
    readonly Image[] slides = new Image[2];
    readonly ScaleTransform[] zooms = [new(), new()];
    readonly TranslateTransform[] drifts = [new(), new()];
    /// <summary>
    /// Decoded bitmaps by scene index, filled lazily by Load. Failed loads stay null and are
    /// retried.
    /// </summary>
    readonly BitmapSource?[] images = new BitmapSource?[Scenes.Length];
    readonly EmberField embers = new();
    /// <summary>
    /// Elements from Track, each with the pixel offset it moves at full pointer deflection.
    /// </summary>
    readonly List<(TranslateTransform Transform, double Depth)> tracked = new();
    readonly System.Windows.Threading.DispatcherTimer sceneTimer = new() { Interval = TimeSpan.FromSeconds(12) };

    Window? window;
    /// <summary>
    /// target is the pointer position in -1..1 on each axis; current eases toward it each frame.
    /// </summary>
    Vector target;
    Vector current;
    /// <summary>
    /// TimeSpan.Zero marks that no frame has run since Resume.
    /// </summary>
    TimeSpan lastFrame;
    int scene;
    int front;
    bool running;

    public ParallaxBackground()
    {
        ClipToBounds = true;
        // Mouse input passes through to the content, which is why pointer tracking hooks the
        // window rather than this control.
        IsHitTestVisible = false;
        Background = Frozen(new SolidColorBrush(Color.FromRgb(11, 9, 8)));

        // Crossfade layer. Both slides live in a centered Grid so one zoom/shift group moves
        // them together: they fill the window immediately instead of popping in at the
        // breathing baseline.
        var field = new Grid { RenderTransformOrigin = new Point(0.5, 0.5) };
        // Scaling by 1.07 about the center leaves 3.5% overscan per side, for example 35 px on a
        // 1000 px wide window. That is more than the 14 px maximum horizontal shift applied in
        // Render.
        field.RenderTransform = new TransformGroup { Children = { new ScaleTransform(1.07, 1.07), imageShift } };
        for (var i = 0; i < slides.Length; i++) {
            slides[i] = new Image { Stretch = Stretch.UniformToFill, RenderTransformOrigin = new Point(0.5, 0.5) };
            slides[i].RenderTransform = new TransformGroup { Children = { zooms[i], drifts[i] } };
            RenderOptions.SetBitmapScalingMode(slides[i], BitmapScalingMode.HighQuality);
            field.Children.Add(slides[i]);
        }
        slides[0].Source = Load(0);
        // Only slot 0 starts visible; the second slot fades in on the first scene change.
        slides[1].Opacity = 0;
        Children.Add(field);
        Children.Add(new Rectangle { Fill = Frozen(new SolidColorBrush(Color.FromArgb(28, 22, 18, 15))) });

        // Fog: two strips with different tile widths, so the layers never lock into a loop.
        // BitmapCacheOption.OnLoad decodes once; the frozen source is shared by every tile.
        var fogSource = new BitmapImage();
        fogSource.BeginInit();
        fogSource.UriSource = new Uri("pack://application:,,,/Assets/Ui/fog.png");
        fogSource.CacheOption = BitmapCacheOption.OnLoad;
        fogSource.EndInit();
        fogSource.Freeze();
        var fog = new Canvas { RenderTransform = fogShift, Opacity = 0.9 };
        // Each strip holds four tiles. The differing tile widths and drift durations keep the two
        // strips out of step.
        fog.Children.Add(FogStrip(fogSource, fogStrips[0], 1500, 560, 0.3, 300));
        fog.Children.Add(FogStrip(fogSource, fogStrips[1], 1150, 430, 0.22, 330));
        Children.Add(fog);

        // Shades legibility toward the copy (left) and toward the stronghold (bottom).
        Children.Add(Shade(new LinearGradientBrush(new GradientStopCollection
        {
            new(Color.FromArgb(230, 12, 10, 8), 0), new(Color.FromArgb(150, 12, 10, 8), 0.30),
            new(Color.FromArgb(20, 12, 10, 8), 0.62), new(Color.FromArgb(0, 12, 10, 8), 1)
        }, new Point(0, 0), new Point(1, 0))));
        Children.Add(Shade(new LinearGradientBrush(new GradientStopCollection
        {
            new(Color.FromArgb(153, 12, 10, 8), 0), new(Color.FromArgb(0, 12, 10, 8), 0.16),
            new(Color.FromArgb(0, 12, 10, 8), 0.60), new(Color.FromArgb(235, 12, 10, 8), 1)
        }, new Point(0, 0), new Point(0, 1))));
        Children.Add(Shade(new RadialGradientBrush
        {
            Center = new Point(0.62, 0.42), GradientOrigin = new Point(0.62, 0.42), RadiusX = 0.78, RadiusY = 0.9,
            GradientStops = { new(Color.FromArgb(0, 8, 6, 5), 0.5), new(Color.FromArgb(140, 8, 6, 5), 1) }
        }));

        Children.Add(embers);

        sceneTimer.Tick += (_, _) => NextScene();
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
    }

    public string Caption => Scenes[scene].Caption;

    /// <summary>Registers an element for parallax; higher depth moves further.</summary>
    public void Track(UIElement element, double depth)
    {
        var transform = new TranslateTransform();
        // Overwrites any existing RenderTransform on the element.
        element.RenderTransform = transform;
        tracked.Add((transform, depth));
    }

    void Attach()
    {
        // This may be null when the control is not inside a Window; pointer and state tracking are
        // then skipped, but everything else still starts.
        window = Window.GetWindow(this);
        if (window != null) {
            window.PreviewMouseMove += PointerMoved;
            window.MouseLeave += PointerLeft;
            window.StateChanged += WindowStateChanged;
        }

        embers.Seed();
        // Starts the slow zoom on whichever slot is currently in front.
        StartKenBurns(front);
        Resume();
    }

    void Detach()
    {
        Pause();
        if (window != null) {
            window.PreviewMouseMove -= PointerMoved;
            window.MouseLeave -= PointerLeft;
            window.StateChanged -= WindowStateChanged;
            window = null;
        }
    }

    void WindowStateChanged(object? sender, EventArgs args)
    {
        if (window?.WindowState == WindowState.Minimized) {
            Pause();
        } else {
            Resume();
        }
    }

    void Resume()
    {
        // The timer runs even with motion off, so scenes still change, just with a shorter fade.
        sceneTimer.Start();
        var motion = Motion.Enabled;
        embers.Visibility = motion ? Visibility.Visible : Visibility.Collapsed;
        // The running flag keeps Render from being subscribed twice when Resume is called
        // repeatedly.
        if (running || !motion) {
            return;
        }

        running = true;
        // Resetting the frame clock makes the first frame after a pause use a nominal 1/60 s step
        // instead of the whole paused interval.
        lastFrame = TimeSpan.Zero;
        CompositionTarget.Rendering += Render;
        Drift(fogStrips[0], 1500, 110);
        Drift(fogStrips[1], 1150, 170);
    }

    void Pause()
    {
        sceneTimer.Stop();
        if (!running) {
            return;
        }

        running = false;
        CompositionTarget.Rendering -= Render;
        foreach (var strip in fogStrips) {
            // Repeating animations can be neither completed nor filled, so stop-and-freeze
            // by hand: read the interpolated position, detach, and hold the value.
            var x = strip.X;
            strip.BeginAnimation(TranslateTransform.XProperty, null);
            strip.X = x;
        }
    }

    void PointerMoved(object? sender, MouseEventArgs args)
    {
        // Normalized -1..1 from center; parallax is a genuine depth cue here (background is
        // art, not readable copy).
        var point = args.GetPosition(this);
        // Guards the division below before layout has sized the control.
        if (ActualWidth <= 0 || ActualHeight <= 0) {
            return;
        }

        // Maps the control's size to -1..1: x = 300 on a 1200 px width gives 0.25 * 2 - 1 = -0.5.
        // Points outside the control clamp to the edges.
        target = new Vector(
            Math.Clamp(point.X / ActualWidth * 2 - 1, -1, 1),
            Math.Clamp(point.Y / ActualHeight * 2 - 1, -1, 1));
    }

    /// <summary>
    /// The layers ease back to center rather than jumping, because Render approaches target
    /// gradually.
    /// </summary>
    void PointerLeft(object? sender, MouseEventArgs args) => target = new Vector();

    void Render(object? sender, EventArgs args)
    {
        var now = (args as RenderingEventArgs)?.RenderingTime ?? TimeSpan.Zero;
        // Rendering can fire more than once with the same RenderingTime, and the repeats are
        // ignored.
        if (now == lastFrame) {
            return;
        }

        // Steps are capped at 0.1 s so that a stall does not snap the layers to the target. At
        // 1/60 s the approach below closes 1 - e^(-0.057), about 5.5% of the remaining gap; at the
        // 0.1 s cap it closes about 29%.
        var seconds = lastFrame == TimeSpan.Zero ? 1 / 60.0 : Math.Min(0.1, (now - lastFrame).TotalSeconds);
        lastFrame = now;

        // Frame-rate-independent exponential approach to the pointer target.
        current += (target - current) * (1 - Math.Exp(-seconds * 3.4));
        // Layers move opposite to the pointer, and deeper layers move less: the image up to 14 by
        // 9 px, the fog up to 30 by 14 px.
        imageShift.X = -current.X * 14;
        imageShift.Y = -current.Y * 9;
        fogShift.X = -current.X * 30;
        fogShift.Y = -current.Y * 14;
        foreach (var item in tracked) {
            item.Transform.X = -current.X * item.Depth;
            // Tracked elements move vertically at 0.6 of their horizontal depth.
            item.Transform.Y = -current.Y * item.Depth * 0.6;
        }

        // The embers receive the same elapsed time and smoothed pointer vector.
        embers.Step(seconds, current);
    }

    void NextScene()
    {
        // Resting on a missing file is kinder than a blank launcher. The next tick retries.
        var next = (scene + 1) % Scenes.Length;
        // When the next file fails to load, scene and front stay unchanged, so the following tick
        // tries the same index again.
        var source = Load(next);
        if (source == null) {
            return;
        }

        // scene must be updated before StartKenBurns, which derives its zoom and pan direction
        // from it.
        scene = next;
        // Flips between slot 0 and slot 1.
        var incoming = 1 - front;
        var slide = slides[incoming];
        slide.Source = source;
        // The incoming slide is raised above the old one and fades from 0 to 1 over it. The old
        // slide stays opaque underneath, so no dark gap appears mid-fade.
        Panel.SetZIndex(slide, 1);
        Panel.SetZIndex(slides[front], 0);
        StartKenBurns(incoming);
        slide.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(Motion.Enabled ? 2.8 : 1.2))
        {
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
        });
        front = incoming;
        // Caption already reflects the new scene at this point.
        SceneChanged?.Invoke(Caption);
    }

    void StartKenBurns(int slot)
    {
        var zoom = zooms[slot];
        var drift = drifts[slot];
        if (!Motion.Enabled) {
            // With motion off, the zoom animations are cleared, leaving the slide at its base
            // scale.
            zoom.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            zoom.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            return;
        }

        // Slow asymmetric zoom-and-pan starting from rest: the scene never pops in at its
        // final size, it arrives within the first seconds.
        var inbound = scene % 2 == 0;
        var sign = scene % 3 == 1 ? -1 : 1;
        var duration = TimeSpan.FromSeconds(17);
        var scale = new DoubleAnimation(inbound ? 1 : 1.09, inbound ? 1.09 : 1, duration);
        zoom.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
        zoom.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
        // The horizontal pan spans 24 px and flips direction with sign; the vertical pan always
        // runs from 5 to -5.
        drift.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-12 * sign, 12 * sign, duration));
        drift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(5, -5, duration));
    }

    /// <summary>
    /// Starts from the strip's current offset reduced modulo one tile width, so a resumed strip
    /// continues where Pause froze it. For example, X = -1800 with width 1500 restarts from -300
    /// and runs to -1800, then repeats; because the tiles repeat every width, each restart lands on
    /// identical imagery.
    /// </summary>
    static void Drift(TranslateTransform strip, double width, double seconds)
        => strip.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(strip.X % width, strip.X % width - width, TimeSpan.FromSeconds(seconds))
        {
            RepeatBehavior = RepeatBehavior.Forever
        });

    static UIElement FogStrip(BitmapSource fog, TranslateTransform transform, double tileWidth, double tileHeight, double opacity, double top)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Opacity = opacity, RenderTransform = transform };
        for (var i = 0; i < 4; i++) {
            row.Children.Add(new Image { Source = fog, Width = tileWidth, Height = tileHeight, Stretch = Stretch.Fill });
        }

        // The row starts 120 px left of the canvas edge.
        Canvas.SetLeft(row, -120);
        Canvas.SetTop(row, top);
        return row;
    }

    BitmapSource? Load(int index)
    {
        // Returns the cached bitmap without touching the file again.
        if (images[index] != null) {
            return images[index];
        }

        try {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri($"pack://application:,,,/Assets/Backgrounds/{Scenes[index].File}");
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            // OnLoad decodes fully during EndInit, and freezing makes the bitmap shareable between
            // the two slides.
            image.Freeze();
            images[index] = image;
            return image;
        } catch (Exception ex) when (ex is IOException or NotSupportedException) {
            return null;
        }
    }

    static Rectangle Shade(Brush brush) => new() { Fill = Frozen(brush) };

    /// <summary>
    /// Freezing means the brush cannot be changed afterwards.
    /// </summary>
    static Brush Frozen(Brush brush)
    {
        brush.Freeze();
        return brush;
    }
}
