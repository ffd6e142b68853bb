using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
namespace TorsaLio.UI;

/// <summary>
/// Custom-drawn main window (no native title bar). Matches the prism design:
/// amethyst-only palette, ASCII-declared window edges, and squares (not pills) for
/// every interactive widget — folder inputs, campfire fields, and the HUD buttons share one
/// rectan-gle-button geometry. The top row holds [folder] ✦STORY▾ [✦ HePhone] [⚙],
/// then a horizontal Scrivener page:
/// a resizable left file tree, editor ~48&#37; | Cork ~24&#37; | End notes ~28&#37;, and a
/// status bar along the bottom.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Wraps an action for tracing and suppression; a null gesture returns the action unchanged,
    /// skipping both.
    /// </summary>
    private static Action? Traced(string? gesture, Action action)
    {
        if (gesture is null) return action!;
        return () =>
        {
            // Tracing comes before the suppression check, so suppressed gestures still appear in
            // the trace.
            KeyAudit.CommandTrace?.Invoke(gesture);
            if (KeyAudit.Suppressed(gesture)) return; // suppressed → traced only
            action();
        };
    }

    /// <summary>Titled submenu entry: a dim key slammed flush to the right.</summary>
    private static Control KeyedHeader(string header, string key) => new DockPanel
    {
        LastChildFill = true,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        Children =
        {
            new TextBlock { Text = key, Opacity = 0.65, Margin = new Thickness(28, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }
                .Also(t => DockPanel.SetDock(t, Dock.Right)),
            new AccessText { Text = header, VerticalAlignment = VerticalAlignment.Center },
        },
    };
    private void ApplyAlsoKeys()
    {
        // Earlier extra bindings are removed first, so repeated calls replace them instead of
        // stacking; with nothing pending, a call only removes them.
        foreach (var old in _alsoBindings) KeyBindings.Remove(old);
        _alsoBindings.Clear();
        foreach (var (gesture, command) in _alsoKeys)
        {
            var kb = new KeyBinding { Gesture = KeyGesture.Parse(gesture), Command = command };
            KeyBindings.Add(kb);
            _alsoBindings.Add(kb);
        }
        // Pending keys apply once. A malformed gesture makes Parse throw before this, leaving them
        // pending.
        _alsoKeys.Clear();
    }

    /// <summary>Flyout submenu as a SwMenuItem.</summary>
    private static MenuItem Sub(string header, params Control[] items)
    {
        var sub = new SwMenuItem { Header = header };
        foreach (var it in items) sub.Items.Add(it);
        return sub;
    }
}
