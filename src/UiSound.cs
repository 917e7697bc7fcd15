using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;

namespace ZenreLio.Launcher;

/// <summary>
/// Attaches interface cues to routed events in one place, so no window declares its own sound.
/// </summary>
public static class UiSound
{
    public static readonly DependencyProperty CueProperty = DependencyProperty.RegisterAttached(
        "Cue", typeof(SoundCue?), typeof(UiSound), new PropertyMetadata(null));

    public static readonly DependencyProperty MuteProperty = DependencyProperty.RegisterAttached(
        "Mute", typeof(bool), typeof(UiSound), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// Install guards with this flag so a repeat call cannot register the class handler twice and
    /// play each click twice.
    /// </summary>
    private static bool installed;

    public static SoundCue? GetCue(DependencyObject element) => (SoundCue?)element.GetValue(CueProperty);
    public static void SetCue(DependencyObject element, SoundCue? value) => element.SetValue(CueProperty, value);
    public static bool GetMute(DependencyObject element) => (bool)element.GetValue(MuteProperty);
    public static void SetMute(DependencyObject element, bool value) => element.SetValue(MuteProperty, value);

    public static void Install()
    {
        if (installed) return;
        installed = true;

        // ButtonBase.Click bubbles, so one class handler covers every button the launcher owns.
        EventManager.RegisterClassHandler(typeof(ButtonBase), ButtonBase.ClickEvent,
            new RoutedEventHandler(ButtonClicked), handledEventsToo: true);
    }

    /// <summary>
    /// Adopts an overlay's visibility as its cue, so every notice and menu is audible without
    /// each window repeating the same two lines. Plays only on an actual transition.
    /// </summary>
    public static void Watch(UIElement overlay, SoundCue open = SoundCue.Open, SoundCue close = SoundCue.Close)
    {
        // The current state is captured first, so only real changes play and the initial state
        // makes no sound.
        var shown = overlay.Visibility == Visibility.Visible;
        var visibility = DependencyPropertyDescriptor.FromProperty(UIElement.VisibilityProperty, typeof(UIElement));
        EventHandler changed = (_, _) =>
            {
                var current = overlay.Visibility == Visibility.Visible;
                if (current == shown) return;
                shown = current;
                // Mute is read when the change happens, and since it inherits, a muted ancestor
                // silences the overlay.
                if (!GetMute(overlay)) LauncherSound.Play(current ? open : close);
            };
        visibility.AddValueChanged(overlay, changed);
        // The descriptor holds the overlay until the handler is removed, so its window's close lets both go.
        if (Window.GetWindow(overlay) is Window window) window.Closed += (_, _) => visibility.RemoveValueChanged(overlay, changed);
    }

    /// <summary>Plays a button's own cue, or Back for closing and dismissing buttons and Click otherwise.</summary>
    private static void ButtonClicked(object sender, RoutedEventArgs args)
    {
        // The name is the automation name, so renaming a button's accessible label changes whether
        // it plays Back or is silent.
        if (sender is not ButtonBase button || !button.IsEnabled || GetMute(button)) return;

        var cue = GetCue(button);
        if (cue is null)
        {
            // Toggles and the minimize button stay silent unless given a cue of their own.
            var name = Name(button);
            // An explicit cue overrides these exclusions, so a toggle can still be given a cue.
            if (button is ToggleButton || name == "Minimize") return;
        }

        LauncherSound.Play(cue ?? (IsBack(button) ? SoundCue.Back : SoundCue.Click));
    }

    private static string Name(ButtonBase button) => AutomationProperties.GetName(button);

    private static bool IsBack(ButtonBase button)
    {
        var name = Name(button);
        return name.StartsWith("Close", StringComparison.Ordinal) || name.StartsWith("Dismiss", StringComparison.Ordinal);
    }
}
