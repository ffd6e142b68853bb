using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using TorsaLio.Io;
using TorsaLio.L10n;

namespace TorsaLio.UI;

/// <summary>
/// Converts a whole folder of documents into another format. The folders are checked
/// before the dialog closes, and a problem is shown in the dialog instead.
/// </summary>
public static class ConvertFolderDialog
{
    public sealed record Job(string Source, string Output, string Target, bool Recurse, string ReportExtension);

    // The fixed list a folder is converted into, so the choice is part of the same screen
    // as the folder rather than one more picker open afterwards. The extension rides next
    // to the label, which keeps the pairing in one place.
    static readonly (string Label, string Ext)[] Targets =
    {
        (L.N("Word (.docx)"), ".docx"),
        (L.N("PDF (.pdf)"), ".pdf"),
        (L.N("OpenDocument (.odt)"), ".odt"),
        (L.N("EPUB 3 (.epub)"), ".epub"),
        (L.N("Rich Text (.rtf)"), ".rtf"),
        (L.N("Web page (.html)"), ".html"),
        (L.N("Markdown (.md)"), ".md"),
        (L.N("Plain text (.txt)"), ".txt"),
    };

    public static async Task<Job?> Show(Window owner, string startFolder)
    {
        // Stays null unless Convert passes validation, so Cancel and closing the window both
        // return null.
        Job? chosen = null;
        var panel = Ui.Column(8);
        panel.Children.Add(new TextBlock
        {
            Text = L.T("Convert every document in a folder. Nothing in the source folder is changed, and the ")
                 + L.T("document you have open is left alone. A report is written into the destination saying ")
                 + L.T("what came through and what the destination format could not carry."),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 520,
        });

        // The folder to convert and the one it goes into, one after the other. The
        // destination is left for the writer to choose rather than defaulted. The start
        // folder, when there is one, fills in the source.
        var startSource = "";
        // GetFullPath throws on a malformed path, and then the source box simply starts empty.
        try { startSource = string.IsNullOrWhiteSpace(startFolder) ? "" : System.IO.Path.GetFullPath(startFolder); }
        catch { }
        TextBox srcBox = new() { Text = startSource, Width = 360 };
        TextBox outBox = new() { Text = "", Width = 360 };
        async Task<string?> Pick(string title)
        {
            var folders = await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title, AllowMultiple = false });
            // TryGetLocalPath gives null for a folder with no local path, which leaves the text
            // box as it was.
            return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
        }
        async void PickSrc() { var p = await Pick(L.T("Folder to convert")); if (p is not null) srcBox.Text = p; }
        async void PickOut() { var p = await Pick(L.T("Where the converted files go")); if (p is not null) outBox.Text = p; }
        var sourceRow = Ui.Row(8);
        sourceRow.Children.Add(Ui.Label(L.T("From this folder:")));
        sourceRow.Children.Add(srcBox);
        sourceRow.Children.Add(Ui.Button(L.T("Browse…"), PickSrc));
        var outRow = Ui.Row(8);
        outRow.Children.Add(Ui.Label(L.T("Into this folder:")));
        outRow.Children.Add(outBox);
        outRow.Children.Add(Ui.Button(L.T("Browse…"), PickOut));
        panel.Children.Add(sourceRow);
        panel.Children.Add(outRow);
        if (OperatingSystem.IsIOS())
            panel.Children.Add(new TextBlock
            {
                Text = L.T("The folder window on an iPhone or iPad has an Open button: go into the folder you want, then tap Open to choose it."),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                MaxWidth = 520, Foreground = Avalonia.Media.Brushes.Gray,
            });

        var target = new ComboBox { Width = 220 };
        // The item order must match Targets, because the selected index is what looks up the
        // extension.
        foreach (var t in Targets) target.Items.Add(L.T(t.Label));
        target.SelectedIndex = 0;
        panel.Children.Add(Ui.Labeled(L.T("Convert to:"), target));

        // What the converted files are reported as. One report for a whole folder rather
        // than a sheet laid inside each file: twenty copies of the same sentence is a lot
        // of paper for nobody, and "what did my twenty conversions leave out" is long
        // enough to want a page of its own.
        var reportKind = new ComboBox { Width = 220 };
        foreach (var r in new[] { L.T("Word (.docx)"), L.T("PDF (.pdf)"), L.T("Web page (.html)") })
            reportKind.Items.Add(r);
        reportKind.SelectedIndex = 0;
        panel.Children.Add(Ui.Labeled(L.T("Report as:"), reportKind));

        var recurse = Ui.Check(L.T("Include folders inside this one"), false);
        panel.Children.Add(recurse);

        // A warning apart from the problem box, saying what the chosen format cannot carry.
        // Blank and hidden for a target nothing is lost into.
        var warn = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 520, Opacity = 0.85 };
        void ShowLimits()
        {
            // SelectedIndex is -1 when nothing is selected, so it is clamped to the first target
            // rather than indexing out of range.
            var limits = FileFormats.FormatLimits(Targets[Math.Max(0, target.SelectedIndex)].Ext);
            warn.Text = limits.Count > 0 ? string.Join(" ", limits) : "";
            warn.IsVisible = limits.Count > 0;
        }
        target.SelectionChanged += (_, _) => ShowLimits();
        // Run once here so the first target's warning shows before any selection change.
        ShowLimits(); panel.Children.Add(warn);

        var problem = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 520, IsVisible = false,
            Foreground = Avalonia.Media.Brushes.Firebrick };
        // An old message is hidden as soon as either folder is edited, so it never describes text
        // that has since changed.
        srcBox.TextChanged += (_, _) => problem.IsVisible = false;
        outBox.TextChanged += (_, _) => problem.IsVisible = false;
        panel.Children.Add(problem);

        // Declared before the handlers so they can close it. It is assigned before the dialog is
        // shown, so it is set by the time a button can be pressed.
        Window? w = null;

        void Convert()
        {
            var source = (srcBox.Text ?? "").Trim();
            var output = (outBox.Text ?? "").Trim();
            // Checks run in order and the first message wins. BatchConvert.Validate is reached
            // only with a non-empty, existing source and a non-empty output, and a null result
            // means the choices are accepted.
            string? bad = source.Length == 0 ? L.T("Choose the folder to convert.")
                        : !System.IO.Directory.Exists(source) ? L.T("There is no folder at {0}.", source)
                        : output.Length == 0 ? L.T("Choose where the converted files should go.")
                        : BatchConvert.Validate(source, output, recurse.IsChecked == true);
            if (bad is not null) { problem.Text = bad; problem.IsVisible = true; return; }
            // The index mapping follows the order of the report list above (Word, PDF, web page),
            // so the two must change together. Any other index, including -1 when nothing is
            // selected, falls back to .docx. Full paths are taken only after validation has
            // passed.
            var sourceFull = System.IO.Path.GetFullPath(source); var outputFull = System.IO.Path.GetFullPath(output); var reportExt = reportKind.SelectedIndex switch { 1 => ".pdf", 2 => ".html", _ => ".docx" };
            chosen = new Job(sourceFull, outputFull, Targets[Math.Max(0, target.SelectedIndex)].Ext, recurse.IsChecked == true, reportExt);
            w!.Close();
        }

        panel.Children.Add(Ui.Buttons(new Button[]
        {
            Ui.Button(L.T("Convert"), Convert, isDefault: true),
            Ui.Button(L.T("Cancel"), () => { chosen = null; w!.Close(); }),
        }));

        w = Ui.Dialog(L.T("Convert a Folder"), 640, panel);
        await w.ShowDialog(owner);
        return chosen;
    }

    /// <summary>
    /// Paths are compared fully resolved, ignoring case and one trailing separator, so "C:\Docs\"
    /// equals "c:\docs". A path that cannot be resolved counts as different.
    /// </summary>
    static bool Same(string a, string b)
    {
        try
        {
            return string.Equals(
                System.IO.Path.GetFullPath(a).TrimEnd(System.IO.Path.DirectorySeparatorChar),
                System.IO.Path.GetFullPath(b).TrimEnd(System.IO.Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
