/*
 * Switches the Avalonia application between three named themes by setting its light or dark theme
 * variant and replacing a set of brush resources with colours from a fixed palette. Normalize maps
 * any stored name onto one of the offered names, and Apply uses the result to pick the variant and
 * the palette. Every palette defines the same fifteen keys, so each switch overwrites all the
 * brushes the previous theme set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace TorsaLio;

/// <summary>
/// The application's three themes.
///
/// The palettes sit in the application's own resources rather than in a
/// stylesheet: the styles read them as dynamic resources, so switching is
/// reassigning fifteen of them instead of reloading the window.
/// </summary>
public static class Themes
{
    public const string Classic = "Classic";
    public const string LexingtonRoad = "Lexington Road";
    public const string Dark = "Dark";

    /// <summary>
    /// Lists the names Normalize accepts; each has a palette in Palettes, so a lookup by a
    /// normalized name always finds one.
    /// </summary>
    public static readonly string[] All = [Classic, LexingtonRoad, Dark];

    /// <summary>An old preference's theme name, whatever it was, that this
    /// program no longer offers falls back to Classic rather than to Dark.</summary>
    public static string Normalize(string? name)
        => All.FirstOrDefault(t => string.Equals(t, name,
            StringComparison.OrdinalIgnoreCase)) ?? Classic;

    /// <summary>
    /// With no current Avalonia application, returns without changing anything; otherwise a name
    /// like "dark" normalizes to Dark and an unknown one to Classic.
    /// </summary>
    public static void Apply(string? name)
    {
        var app = Avalonia.Application.Current;
        if (app is null) return;
        var theme = Normalize(name);

        // Only Dark selects the dark variant; Classic and Lexington Road both run on the light
        // one.
        app.RequestedThemeVariant = theme == Dark
            ? ThemeVariant.Dark : ThemeVariant.Light;
        // Each key gets a new brush parsed from its #RRGGBB string, replacing the resource that
        // the styles look up dynamically.
        foreach (var (key, hex) in Palettes[theme])
            app.Resources[key] = new SolidColorBrush(Color.Parse(hex));
    }

    /// <summary>
    /// Keyed by the theme constants; every palette must carry the same keys, or switching would
    /// leave a brush from the previous theme in place.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>>
        Palettes = new()
        {
            [Classic] = new()
            {
                ["SwMenuBackground"] = "#ECECEC",
                ["SwMenuForeground"] = "#1E1E1E",
                ["SwMenuHover"] = "#DCDCDC",
                ["SwChromeBackground"] = "#FAFAFA",
                ["SwChromeForeground"] = "#222222",
                ["SwAccent"] = "#F1E4B8",
                ["SwAccentSoft"] = "#ECECEC",
                ["SwAccentText"] = "#4A0A0A",
                ["SwToolbarBorder"] = "#858585",
                ["SwSignature"] = "#C9A227",
                ["SwWorkspace"] = "#D7DAE0",
                ["SwPageLabel"] = "#3A3A3A",
                ["SwPanelBackground"] = "#FFFFFF",
                ["SwPanelForeground"] = "#1E1E1E",
                ["SwPaneBackground"] = "#ECECEC",
            },
            [LexingtonRoad] = new()
            {
                ["SwMenuBackground"] = "#C9A227",
                ["SwMenuForeground"] = "#4A0A0A",
                ["SwMenuHover"] = "#E6CF7A",
                ["SwChromeBackground"] = "#E8D48C",
                ["SwChromeForeground"] = "#4A0A0A",
                ["SwAccent"] = "#14213D",
                ["SwAccentSoft"] = "#F3E6B8",
                ["SwAccentText"] = "#F3E9C6",
                ["SwToolbarBorder"] = "#7A5F1E",
                ["SwSignature"] = "#14213D",
                ["SwWorkspace"] = "#3B4A6B",
                ["SwPageLabel"] = "#F3E9C6",
                ["SwPanelBackground"] = "#FFFFFF",
                ["SwPanelForeground"] = "#14213D",
                ["SwPaneBackground"] = "#F3E9C6",
            },
            [Dark] = new()
            {
                ["SwMenuBackground"] = "#2A2A2E",
                ["SwMenuForeground"] = "#E8D9A0",
                ["SwMenuHover"] = "#3A3A40",
                ["SwChromeBackground"] = "#1E1E22",
                ["SwChromeForeground"] = "#D8D8D8",
                ["SwAccent"] = "#B0912A",
                ["SwAccentSoft"] = "#34343A",
                ["SwAccentText"] = "#141414",
                ["SwToolbarBorder"] = "#76767E",
                ["SwSignature"] = "#B0912A",
                ["SwWorkspace"] = "#2B2B30",
                ["SwPageLabel"] = "#D8D8D8",
                ["SwPanelBackground"] = "#232327",
                ["SwPanelForeground"] = "#E6E6E6",
                ["SwPaneBackground"] = "#2A2A2E",
            },
        };
}
