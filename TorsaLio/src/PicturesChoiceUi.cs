using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TorsaLio.Io;

namespace TorsaLio.UI;

/// <summary>The picture-embedding choice shown wherever a PDF is exported: kept as stored, downsampled to
/// 150 ppi for screens, or downsampled to 300 ppi for print.</summary>
public static class PicturesChoiceUi
{
    /// <summary>Builds the choice with <paramref name="dflt"/> preselected and returns the panel together
    /// with a function that reads the chosen <see cref="PicturePolicy"/>; a print default that already
    /// resamples is returned as it is when print stays chosen.</summary>
    public static (Control Panel, Func<PicturePolicy> Chosen) Build(PicturePolicy dflt, string group)
    {
        var panel = Ui.Column();
        panel.Children.Add(new TextBlock { Text = L10n.L.T("Pictures:"), Margin = new Thickness(0, 6, 0, 0) });
        var keep = new RadioButton { Content = L10n.L.T("Keep as stored"), GroupName = group, IsChecked = !dflt.Resamples };
        var screen = new RadioButton { Content = L10n.L.T("Downsampled to 150 ppi (screens, ebooks)"), GroupName = group, IsChecked = dflt.Ppi == 150 };
        // Any resampling default other than 150 ppi preselects print.
        var print = new RadioButton { Content = L10n.L.T("Downsampled to 300 ppi (print)"), GroupName = group, IsChecked = dflt.Resamples && dflt.Ppi != 150 };
        panel.Children.Add(keep);
        panel.Children.Add(screen);
        panel.Children.Add(print);
        panel.Children.Add(new TextBlock
        {
            Text = L10n.L.T("A picture is downsampled to the size it stands on the page and never enlarged; the saving is stated in the export notes."),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 440, Opacity = 0.8,
        });
        // With print chosen, a default that resamples at another resolution is returned as is, for
        // example a 600 ppi policy stays 600 rather than becoming PicturePolicy.Print. When
        // neither keep nor print is checked, the result is Screen.
        return (panel, () => keep.IsChecked == true ? PicturePolicy.Keep
            : print.IsChecked == true ? (dflt.Resamples && dflt.Ppi != 150 ? dflt : PicturePolicy.Print)
            : PicturePolicy.Screen);
    }
}
