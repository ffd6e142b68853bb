using Avalonia.Controls;
using Avalonia.Media;
using TorsaLio.L10n;
using TorsaLio.Model;
using TorsaLio.Text;

namespace TorsaLio.UI;

/// <summary>One style's name drawn in its own look, shared by the style lists.</summary>
public static class StylePreview
{
    /// <summary>One line with a style's name in its own look, its size capped at <c>maxPx</c>. A character style is drawn over Normal.</summary>
    public static Avalonia.Controls.Control Line(Style? s, StyleSheet sheet, double maxPx)
    {
        // A null style still yields a control, so the list template always has something to draw.
        if (s == null) return new TextBlock();
        // A character style's own look may lack settings, so it is merged over Normal's run
        // formatting.
        RunFormat f = s.Kind == StyleKind.Character ? sheet.ResolveRun("Normal").MergedWith(sheet.CharLook(s.Id)) : sheet.ResolveRun(s.Id);
        // A style with no colour is drawn in black.
        Rgb c = f.Color ?? Rgb.Black;
        return new TextBlock
        {
            Text = StyleNames.Display(s.Name) + (s.Kind == StyleKind.Character ? "  " + L.T("(character)") : "")
                                              + (s.Hidden ? "  " + L.T("(hidden)") : ""),
            FontFamily = FontFamilies.Resolve(f.FontFamily),
            FontSize = Math.Clamp((f.FontSize ?? 11) * 96.0 / 72.0, 10, maxPx),
            FontWeight = f.Bold == true ? FontWeight.Bold : FontWeight.Normal,
            FontStyle = f.Italic == true ? FontStyle.Italic : FontStyle.Normal,
            Foreground = new SolidColorBrush(Avalonia.Media.Color.FromRgb(c.R, c.G, c.B)),
        };
    }
}
