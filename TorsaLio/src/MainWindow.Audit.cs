using Avalonia.Controls;

namespace TorsaLio.UI;

// Members the window audits (FitAudit) reach from outside.
public partial class MainWindow
{
    /// <summary>
    /// Fits the formatting toolbar to the window at the given width now, rather than on its
    /// next layout pass, so what the audit counts next reflects that width.
    /// </summary>
    internal void ApplyToolbarFit(double width)
    {
        if (this.FindControl<WrapPanel>("Toolbar") is not { } bar) return;
        if (!double.IsNaN(width) && width > 0 && Width != width) Width = width;
        UpdateLayout();
        FitToolbar(bar);
        UpdateLayout();
    }
}
