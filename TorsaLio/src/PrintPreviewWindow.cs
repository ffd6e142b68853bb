/*
 * Shows a laid-out document as pages in a scroller, with a command bar docked above it. Buttons,
 * keys and the page box all move through the view's row and page scrolling. Every scroll writes
 * the first page of the top row back into the page box. Zoom is recomputed whenever the zoom
 * choice, spread mode or layout changes, or the window opens, because the two fit choices depend
 * on the viewport size and on spread mode. Refresh swaps in a new layout while keeping the
 * reader's place. Printing and PDF export are delegated to callbacks the caller supplies.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TorsaLio.L10n;
using TorsaLio.Layout;

namespace TorsaLio.UI;

/// <summary>The print preview window: a fixed command bar above the pages, the pages beneath
/// in a scroller.</summary>
public sealed class PrintPreviewWindow : Window
{
    private readonly PrintPreviewView _view;
    private readonly ScrollViewer _scroll;
    private readonly TextBox _pageBox;
    private readonly TextBlock _ofLabel;
    private readonly ComboBox _zoomBox;
    private readonly CheckBox _spreadBox;
    private readonly CheckBox _trimBox;
    /// <summary>
    /// Supplied by the caller and invoked by the Refresh button to get a fresh layout, which is
    /// then passed to Refresh.
    /// </summary>
    private readonly Func<DocumentLayout> _relayout;
    /// <summary>
    /// Re-entry guard for SyncPageBox; true only while it is writing the page box.
    /// </summary>
    private bool _syncing;

    public PrintPreviewWindow(DocumentLayout layout,
        Action<DrawingContext, PageLayout> paint, Func<Task> print, Func<Task> exportPdf,
        Func<DocumentLayout> relayout, string? documentTitle = null)
    {
      Ui.NameOnShow(this);
      _relayout = relayout;
      Title = string.IsNullOrWhiteSpace(documentTitle)
          ? L.T("Print Preview") : L.T("Print Preview — {0}", documentTitle);
      ScreenFit.Prefer(this, 1180, 820);
      MinWidth = 640;
      MinHeight = 420;
      WindowStartupLocation = WindowStartupLocation.CenterOwner;

      _view = new PrintPreviewView(layout, paint);

      var previous = new Button { Content = L.T("◀ Previous") };
      var next = new Button { Content = L.T("Next ▶") };
      ToolTip.SetTip(previous, L.T("The previous spread (Page Up, Left)"));
      ToolTip.SetTip(next, L.T("The next spread (Page Down, Right)"));
      previous.Click += (_, _) => Step(-1);
      next.Click += (_, _) => Step(1);

      _pageBox = new TextBox { Width = 56, Text = "1" };
      _ofLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
      _pageBox.KeyDown += (_, e) =>
      {
          if (e.Key == Key.Return) { GoToBox(); e.Handled = true; }
      };

      _spreadBox = new CheckBox { Content = L.T("Two-page spread"), IsChecked = true,
          VerticalAlignment = VerticalAlignment.Center };
      // Spread mode changes how wide a row is, so the zoom is reapplied to keep the fit choices
      // fitting.
      _spreadBox.IsCheckedChanged += (_, _) =>
      {
        _view.Spread = _spreadBox.IsChecked == true;
        ApplyZoomChoice();
      };

      // The trim-lines option is offered only when some page has a bleed; Refresh re-evaluates
      // this for a new layout.
      var trimVisible = layout.Pages.Any(p => p.Section.Bleed > 0);
      _trimBox = new CheckBox { Content = L.T("Trim lines"), IsChecked = true,
          IsVisible = trimVisible, VerticalAlignment = VerticalAlignment.Center };
      ToolTip.SetTip(_trimBox, L.T("The trimmed edge, drawn inside the bleed; never printed"));
      _trimBox.IsCheckedChanged += (_, _) => _view.TrimLines = _trimBox.IsChecked == true;

      _zoomBox = new ComboBox { Width = 130,
          ItemsSource = new[] { L.T("Fit the spread"), L.T("Fit one page"), "50 %", "75 %", "100 %", "150 %" },
          SelectedIndex = 1 };
      AutomationProperties.SetName(_zoomBox, L.T("Zoom"));
      _zoomBox.SelectionChanged += (_, _) => ApplyZoomChoice();

      var refresh = new Button { Content = L.T("Refresh") };
      ToolTip.SetTip(refresh, L.T("Lay the accepted copy out again after an edit"));
      refresh.Click += (_, _) => Refresh(_relayout());
      var printButton = new Button { Content = L.T("Print…") };
      printButton.Click += async (_, _) => await print();
      var pdfButton = new Button { Content = L.T("Export PDF for Print Publication…") };
      pdfButton.Click += async (_, _) => await exportPdf();
      var closeButton = new Button { Content = L.T("Close") };
      closeButton.Click += (_, _) => Close();

      var commands = new StackPanel
      {
          Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(8, 6),
          Children =
          {
              previous, next,
              new TextBlock { Text = L.T("Page"), VerticalAlignment = VerticalAlignment.Center },
              _pageBox, _ofLabel,
              new Separator { Width = 1, Height = 22 },
              _spreadBox, _trimBox, _zoomBox,
              new Separator { Width = 1, Height = 22 },
              refresh, printButton, pdfButton, closeButton
          }
      };

      // The commands sit outside the ScrollViewer, docked above it, so they never overlap the sheets.
      _scroll = new ScrollViewer
      {
          Content = _view,
          HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
          VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
      };
      // Scrolling by the scrollbar or wheel also updates the page box.
      _scroll.ScrollChanged += (_, _) => SyncPageBox();
      var dock = new DockPanel();
      DockPanel.SetDock(commands, Avalonia.Controls.Dock.Top);
      dock.Children.Add(commands);
      dock.Children.Add(_scroll);
      Content = dock;
      _ofLabel.Text = L.T("of {0}", layout.PageCount);
      // On opening, the zoom is set for the real window size and the view takes focus.
      Opened += (_, _) =>
      {
          ApplyZoomChoice();
          _view.ScrollToRow(0);
          _view.Focus();
      };
      KeyDown += OnKey;
    }

    /// <summary>Replaces the preview with a layout laid out again — the accepted copy changed.</summary>
    public void Refresh(DocumentLayout layout)
    {
        // The top row is read before the layout is replaced, so the reader returns to the same row
        // after the refresh.
        var row = _view.RowAtTop();
        _view.Layout = layout;
        _ofLabel.Text = L.T("of {0}", layout.PageCount);
        _trimBox.IsVisible = layout.Pages.Any(p => p.Section.Bleed > 0);
        ApplyZoomChoice();
        // Queued on the UI thread rather than run now, so the scroll happens after this method has
        // applied the new layout and zoom.
        Dispatcher.UIThread.Post(() => _view.ScrollToRow(row));
    }

    /// <summary>The preview view shown in the window.</summary>
    public PrintPreviewView View => _view;

    private void ApplyZoomChoice()
    {
        // Before the scroller has been measured its bounds are zero, so the window size minus
        // allowances for the scrollbar and command bar is used; a 1180-wide window gives 1160.
        var width = _scroll.Bounds.Width > 0 ? _scroll.Bounds.Width : Width - 20;
        var height = _scroll.Bounds.Height > 0 ? _scroll.Bounds.Height : Height - 60;
        // Indexes follow the zoom list order; any other index, such as -1 with nothing selected,
        // keeps the current zoom.
        _view.Zoom = _zoomBox.SelectedIndex switch
        {
            0 => _view.ZoomToFitWidth(width),
            1 => _view.ZoomToFitPage(width, height),
            2 => 0.50,
            3 => 0.75,
            4 => 1.00,
            5 => 1.50,
            _ => _view.Zoom
        };
    }

    /// <summary>
    /// Moves by rows, one row being a spread or a single page, then updates the page box.
    /// </summary>
    private void Step(int rows)
    {
        _view.ScrollToRow(_view.RowAtTop() + rows);
        SyncPageBox();
    }

    private void GoToBox()
    {
        // Text that is not a whole number is ignored. Otherwise the page is clamped to the
        // document: 40 in a 12-page document goes to page 12, index 11, and a zero page count
        // still gives index 0.
        if (int.TryParse(_pageBox.Text?.Trim(), out var page))
            _view.ScrollToPage(Math.Clamp(page, 1, Math.Max(1, _view.PageCount)) - 1);
        // Focus goes back to the view so the arrow and page keys navigate again, since OnKey
        // ignores them while the box has focus.
        _view.Focus();
    }

    private void SyncPageBox()
    {
        if (_syncing) return;                        // the ensuing ScrollChanged event
        _syncing = true;
        try
        {
          // Shows the 1-based first page of the row at the top.
          if (!_pageBox.IsFocused)                   // do not overwrite a page being typed
              _pageBox.Text = (_view.FirstPageOfRow(_view.RowAtTop()) + 1).ToString();
        }
        finally { _syncing = false; }
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        // While the page box has focus, keys other than Escape are left for typing.
        if (_pageBox.IsFocused && e.Key != Key.Escape) return;
        switch (e.Key)
        {
            case Key.Escape:
                Close(); e.Handled = true; break;
            case Key.Down or Key.Right or Key.PageDown or Key.Space:
                Step(1); e.Handled = true; break;
            case Key.Up or Key.Left or Key.PageUp:
                Step(-1); e.Handled = true; break;
            case Key.Home:
                _view.ScrollToRow(0); SyncPageBox(); e.Handled = true; break;
            case Key.End:
                // End goes to the last row, one less than the row count.
                _view.ScrollToRow(_view.RowCount - 1); SyncPageBox(); e.Handled = true; break;
        }
    }
}
