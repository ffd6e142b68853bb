/*
 * Runs Read Aloud for the main window. A speaker's events are wired up through Attach, and the
 * handlers post their work to the UI thread. There they drop any event that arrives after reading
 * stopped or whose generation differs from _readGeneration. Word events select the spoken word in
 * the editor, and a finished item moves on through SpeakNext. A failure on Windows swaps in a
 * WindowsSpeaker and restarts the current paragraph. A floating bar on the Overlay canvas is built
 * once and then reused; it holds pause, skip, pace, voice and stop. The rest covers window-level
 * handlers, Escape, error reporting, clipboard formats and a check for duplicate menu access keys.
 */
namespace TorsaLio.UI;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TorsaLio.L10n;

public partial class MainWindow : Window
{
    #region Read Aloud

    /// <summary>Selects the paragraph being read and scrolls it into view.</summary>
    void ShowParagraphBeingRead()
    {
        // There is nothing to show with no reading list, or with an index outside it, such as -1
        // before the first item is spoken.
        if (_readItems is null || _readIndex < 0 || _readIndex >= _readItems.Count)
        {
            return;
        }

        var item = _readItems[_readIndex];
        var ed = View.Editor;
        // A paragraph inside a table cell is addressed through an edit context for that cell; any
        // other item lives in the body.
        var ctx = item.Cell is not null
            ? new TorsaLio.Layout.EditContext(item.Cell, null)
            : TorsaLio.Layout.EditContext.Body;
        // The whole item is selected: with Offset 10 and a 25-character Text, the selection runs
        // from 10 to 35 within that paragraph.
        ed.SetCaret(ctx, new TorsaLio.Layout.DocPosition(item.Paragraph,
            item.Offset));
        ed.ExtendTo(new TorsaLio.Layout.DocPosition(item.Paragraph,
            item.Offset + item.Text.Length));
        View.EnsureCaretVisible();
        View.InvalidateVisual();
    }

    /// <summary>A voice crossed a word: the highlight sits there for the reading of
    /// it (driven by the voice, not a clock, so any rate keeps to the speech).</summary>
    void OnWordSpoken(int generation, int position, int count)
    {
        // The editor and view are touched only on the UI thread, so the whole handling is posted
        // there rather than run on the thread that raised the event.
        Dispatcher.UIThread.Post(() =>
        {
            // This is set before the guard, so even a word event that is dropped below records
            // that this voice reports words.
            _voiceFollowsWords = true;
            // An event from another speech request has a different generation, and anything
            // arriving after reading stopped is dropped, as is an index outside the list.
            if (!_reading || generation != _readGeneration || _readItems is null
                || _readIndex < 0 || _readIndex >= _readItems.Count)
            {
                return;
            }

            var item = _readItems[_readIndex];
            var ed = View.Editor;
            var ctx = item.Cell is not null
                ? new TorsaLio.Layout.EditContext(item.Cell, null)
                : TorsaLio.Layout.EditContext.Body;
            // The position and count are relative to the item's text, and negatives clamp to zero:
            // Offset 10, position 4 and count 5 select 14 to 19.
            int from = item.Offset + System.Math.Max(0, position);
            int to = from + System.Math.Max(0, count);
            ed.SetCaret(ctx, new TorsaLio.Layout.DocPosition(item.Paragraph, from));
            ed.ExtendTo(new TorsaLio.Layout.DocPosition(item.Paragraph, to));
            View.EnsureCaretVisible();
            View.InvalidateVisual();
        });
    }

    void OnItemFinished(int generation) => Dispatcher.UIThread.Post(() =>
    {
        // A finished item moves the reading on only if this reading is still the live one;
        // otherwise the stale event does nothing.
        if (!_reading || generation != _readGeneration)
        {
            return;
        }
        SpeakNext();
    });

    void Attach(TorsaLio.Speech.ISpeaker speaker)
    {
        // Each speaker created here needs these handlers; the fallback path calls this again for
        // its new speaker.
        speaker.WordSpoken += OnWordSpoken;
        speaker.Finished += OnItemFinished;
        speaker.Failed += OnItemFailed;
    }

    void OnItemFailed(int generation, string why) => Dispatcher.UIThread.Post(() =>
    {
        if (!_reading || generation != _readGeneration || _speaker is null)
        {
            return;
        }

        // The fallback applies only on Windows and only when the failing speaker is not already
        // the classic one. Anywhere else the reading ends.
        if (_speaker is not TorsaLio.Speech.WindowsSpeaker
            && System.OperatingSystem.IsWindows())
        {
            // The pace is taken before disposal so the replacement reads at the same rate.
            int rate = _speaker.Rate;
            try
            {
                // Any error while disposing the failed speaker is ignored so that the switch still
                // goes ahead.
                _speaker.Dispose();
            }
            catch
            {
            }

            _speaker = new TorsaLio.Speech.WindowsSpeaker(silent: false)
            {
                Rate = rate
            };
            // The events are wired before ReadSkip(0), so that the new speaker's first words and
            // its end reach these handlers.
            Attach(_speaker);
            // The voice box now lists the replacement speaker's voices instead of the old one's.
            FillVoiceBox();
            SetMessage(
                L.T("Read Aloud switched to Windows' classic voices for this reading: the newer speech interface reported “{0}”.", why));
            // ReadSkip(0) says the current paragraph again, this time with the classic voice.
            ReadSkip(0);
            return;
        }

        // The error text from the voice is appended after the localized lead-in.
        StopReadAloud(L.T("Read Aloud stopped: the voice reported an error. ") + why);
    });

    void StopReadAloud(string? message)
    {
        // The old state is kept so that releasing the selection and showing the message happen
        // only when a reading was actually running; an idle call just hides the bar and refocuses.
        bool was = _reading;
        // The flag is cleared before Stop, so any Finished or Failed event the stop causes fails
        // the handlers' guard.
        _reading = false;
        _speaker?.Stop();
        if (_readBar is not null)
        {
            _readBar.IsVisible = false;
        }

        // Release the word-by-word selection.
        var ed = View.Editor;
        if (was && !ed.Selection.IsEmpty)
        {
            // The word highlight collapses to a caret at its start.
            ed.SetCaret(ed.Selection.Start);
            View.InvalidateVisual();
        }

        if (was)
        {
            SetMessage(message);
        }

        // Focus goes back to the document, for example after a click on the bar's stop button.
        View.Focus();
    }

    void ReadPauseResume()
    {
        if (_speaker is null || !_reading)
        {
            return;
        }

        // Pause and resume toggle on the speaker's own state; the bar glyph is then redrawn to
        // match it.
        if (_speaker.IsPaused)
        {
            _speaker.Resume();
        }
        else
        {
            _speaker.Pause();
        }

        UpdatePlayGlyph();
    }

    void ReadSkip(int delta)
    {
        if (_speaker is null || !_reading)
        {
            return;
        }

        // Index 5: a delta of -1 gives 3, and SpeakNext then speaks 4. A delta of 0 gives 4 and
        // repeats 5. A delta of +1 gives 5 and speaks 6.
        _readIndex += delta - 1; // SpeakNext advances by one; delta ±1 net
        // The clamp means skipping back from the first item (index 0 gives -2) still lands on item
        // 0 rather than before the list.
        if (_readIndex < -1)
        {
            _readIndex = -1;
        }

        SpeakNext();
    }

    void ReadRate(int delta)
    {
        if (_speaker is null)
        {
            return;
        }

        // The pace stays within -10 to 10; the bar steps by 2, so five presses of + from 0 reach
        // the top. A change applies and is saved even when nothing is being read.
        _speaker.Rate = System.Math.Clamp(_speaker.Rate + delta, -10, 10);
        _prefs.ReadAloudRate = _speaker.Rate;
        _prefs.Save();
        UpdateSpeedLabel();
        if (_reading)
        {
            // Restart the current paragraph at the new pace so the change is immediate.
            ReadSkip(0);
        }
    }

    void UpdatePlayGlyph()
    {
        if (_readPlay is null)
        {
            return;
        }

        // With no speaker the bar counts as not paused and shows the pause glyph.
        bool paused = _speaker?.IsPaused ?? false;
        _readPlay.Content = Captioned(
            new TextBlock { Text = paused ? "▶" : "⏸", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center },
            paused ? L.T("Resume") : L.T("Pause"));
        ToolTip.SetTip(_readPlay, paused ? L.T("Resume reading") : L.T("Pause reading"));
    }

    void UpdateSpeedLabel()
    {
        if (_readSpeedLabel is null)
        {
            return;
        }

        int r = _speaker?.Rate ?? _prefs.ReadAloudRate;
        // A pace of 0 shows as Normal, positive values get a plus and negatives keep their own
        // minus: 4 shows "+4" and -2 shows "-2".
        _readSpeedLabel.Text = r == 0 ? L.T("Normal") : (r > 0 ? "+" : "") + r;
    }

    /// <summary>The bar's reason to exist (what "faster" and "slower" mean) is its
    /// own caption — never guesswork a user must learn.</summary>
    void ShowReadBar()
    {
        // Without the Overlay canvas the bar cannot be placed, so Read Aloud runs with no bar.
        var overlay = this.FindControl<Canvas>("Overlay");
        if (overlay is null)
        {
            return;
        }

        // The bar and its event subscriptions are created only on the first showing; later calls
        // only refresh and reveal it.
        if (_readBar is null)
        {
            _readPlay = ToolButton("⏸", L.T("Pause reading"), ReadPauseResume, L.T("Pause"));
            _readSpeedLabel = new TextBlock { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, MinWidth = 48, TextAlignment = Avalonia.Media.TextAlignment.Center };
            ToolTip.SetTip(_readSpeedLabel, L.T("Pace: Normal is the voice's own; − and + step it"));
            _readVoices = new ComboBox { MinWidth = 170, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            ToolTip.SetTip(_readVoices, L.T("Voice — the voices installed in the system (Windows: Settings ▸ Time & language ▸ Speech adds more; Linux: Speech Dispatcher's modules)"));
            var panel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 4 };
            panel.Children.Add(new TextBlock { Text = L.T("Read Aloud"), FontWeight = Avalonia.Media.FontWeight.Bold,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(4, 0, 6, 0) });
            panel.Children.Add(ToolButton("⏮", L.T("Previous paragraph"), () => ReadSkip(-1), L.T("Previous")));
            panel.Children.Add(_readPlay);
            panel.Children.Add(ToolButton("⏭", L.T("Next paragraph"), () => ReadSkip(+1), L.T("Next")));
            // The Slower and Faster buttons move the pace two steps at a time within ReadRate's
            // clamp.
            panel.Children.Add(ToolButton("−", L.T("Slower"), () => ReadRate(-2), L.T("Slower")));
            panel.Children.Add(_readSpeedLabel);
            panel.Children.Add(ToolButton("+", L.T("Faster"), () => ReadRate(+2), L.T("Faster")));
            panel.Children.Add(_readVoices);
            panel.Children.Add(ToolButton("✕", L.T("Stop reading (Escape)"), () => StopReadAloud(L.T("Read Aloud stopped.")), L.T("Stop")));
            _readBar = new Border { Classes = { "sw-toolbar", "sw-minibar" }, Child = panel };
            overlay.Children.Add(_readBar);
            // The bar is placed again whenever the overlay resizes, so it stays near the right
            // edge.
            overlay.SizeChanged += (_, _) => PlaceReadBar();
            _readVoices.SelectionChanged += (_, _) =>
            {
                // Changes that FillVoiceBox makes itself, and picks of the voice already in use,
                // neither save anything nor restart the paragraph.
                if (_fillingVoices || _speaker is null || _readVoices.SelectedItem is not string pick ||
                    pick == _speaker.Voice)
                {
                    return;
                }

                _speaker.Voice = pick;
                _prefs.ReadAloudVoice = pick;
                _prefs.Save();
                if (_reading)
                {
                    // The new voice says the current paragraph itself.
                    ReadSkip(0);
                }
            };
        }

        // These are refreshed on every showing, so the list, pace and glyph match whichever
        // speaker is current.
        FillVoiceBox();
        UpdateSpeedLabel();
        UpdatePlayGlyph();
        _readBar.IsVisible = true;
        PlaceReadBar();
    }

    void FillVoiceBox()
    {
        if (_speaker is null || _readVoices is null)
        {
            return;
        }

        // The flag is cleared in finally, so an exception while filling cannot leave it set and
        // silence later voice picks.
        _fillingVoices = true;
        try
        {
            var voices = _speaker.Voices;
            _readVoices.ItemsSource = voices;
            // The box selects the entry equal to the speaker's current voice, and shows no
            // selection if none matches.
            _readVoices.SelectedItem = System.Linq.Enumerable.FirstOrDefault(voices, v => v == _speaker.Voice);
        }
        finally
        {
            _fillingVoices = false;
        }
    }

    void PlaceReadBar()
    {
        var overlay = this.FindControl<Canvas>("Overlay");
        if (overlay is null || _readBar is null || !_readBar.IsVisible)
        {
            return;
        }

        // Measuring against infinite space gives the bar's natural width, even before it has been
        // laid out.
        _readBar.Measure(Avalonia.Size.Infinity);
        // The bar sits 24 px in from the right edge but never left of 4: an 800-wide overlay with
        // a 400-wide bar gives 376, and a 300-wide overlay gives 4.
        Avalonia.Controls.Canvas.SetLeft(_readBar, System.Math.Max(4, overlay.Bounds.Width - _readBar.DesiredSize.Width - 24));
        Avalonia.Controls.Canvas.SetTop(_readBar, 8);
    }

    #endregion

    static readonly List<(string Gesture, System.Windows.Input.ICommand Command)> _alsoKeys = new();


    static readonly Avalonia.Media.IBrush TintBlue = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#1F6FD6"));
    static readonly Avalonia.Media.IBrush TintGreen = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#2E7D32"));
    static readonly Avalonia.Media.IBrush TintGold = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#B8860B"));
    static readonly Avalonia.Media.IBrush TintMark = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#5069A5"));

    static readonly (double Size, double Bold, double Italic, double Underline)[] ToolbarSteps =
    {
        (12, 190, 70, 3),
        ( 8, 160, 66, 3),
        ( 4, 130, 62, 2),
    };

    // The rich-text formats by their platform names: Windows, then MIME.
    static readonly DataFormat<byte[]> HtmlFormatWin = DataFormat.CreateBytesPlatformFormat("HTML Format");
    static readonly DataFormat<byte[]> HtmlFormatMime = DataFormat.CreateBytesPlatformFormat("text/html");
    static readonly DataFormat<byte[]> RtfFormatWin = DataFormat.CreateBytesPlatformFormat("Rich Text Format");
    static readonly DataFormat<byte[]> RtfFormatMime = DataFormat.CreateBytesPlatformFormat("text/rtf");

    /// <summary>Our own format, for copies pasted back within TorsaLio.</summary>
    static readonly DataFormat<TorsaLio.Editing.ClipContent> OwnClipFormat =
        DataFormat.CreateInProcessFormat<TorsaLio.Editing.ClipContent>("TorsaLio.Clip");

    /// <summary>
    /// The underscore in each label marks its access key, the same convention Collect checks for
    /// clashes.
    /// </summary>
    static readonly (string Label, string Code)[] UnitChoices =
    {
        (L.N("From the _Windows region"), ""),
        (L.N("_Inches"), "in"),
        (L.N("_Centimetres"), "cm"),
        (L.N("_Millimetres"), "mm"),
        (L.N("_Points"), "pt"),
    };

    /// <summary>The picture file extensions accepted.</summary>
    static readonly HashSet<string> PictureExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff",
    };

    void GoCut() => CutAsync();
    void GoCopy() => CopyAsync();
    void GoPaste() => PasteAsync();
    /// <summary>
    /// Apply does nothing unless the format painter is armed.
    /// </summary>
    void GoApply()
    {
        if (_painterArmed)
        {
            ApplyPainter();
        }
    }

    void OnNavPanelAttached()
    {
        if (_prefs.ShowNavigator)
        {
            _navTimer?.Start();
        }
    }

    void OnNavTick(object? a, System.EventArgs b)
    {
        // The timer is stopped on its tick, so each start produces a single navigator refresh.
        _navTimer!.Stop();
        RefreshNavigator();
    }

    void OnNavSelect(object? a, SelectionChangedEventArgs b) => JumpToNavigatorItem();

    void OnCommentSelect(object? a, SelectionChangedEventArgs b) => JumpToComment();

    void OnRecover(object? a, RoutedEventArgs b) => Go(RecoverAsync, L.T("Recover"));

    void OnRecoveryDismiss(object? a, RoutedEventArgs b) =>
        this.FindControl<Border>("RecoveryBar")!.IsVisible = false;

    void OnFontBarDismiss(object? a, RoutedEventArgs b)
    {
        var bar = this.FindControl<Border>("FontBar");
        if (bar is not null)
        {
            bar.IsVisible = false;
        }
    }

    void OnAboutLicence(object? a, RoutedEventArgs b) => Go(LicenceWindowAsync, L.T("About TorsaLio"));

    void OnLockDismiss(object? a, RoutedEventArgs b)
    {
        var bar = this.FindControl<Border>("TrialBar");
        if (bar is not null)
        {
            bar.IsVisible = false;
        }
    }

    void OnLockLicence(object? a, RoutedEventArgs b) => Go(LicenceWindowAsync, L.T("About TorsaLio"));
    void OnLockBuy(object? a, RoutedEventArgs b) => Go(() => AboutDialog.BuyAsync(this), L.T("Buy a Licence"));
    void OnSwitchPdf(object? a, RoutedEventArgs b) => Go(SwitchPdfAsync, L.T("Open a PDF"));
    void OnTabs() => Go(TabsAsync, L.T("Tabs"));

    void OnNavToggle(object? a, RoutedEventArgs b) => ToggleNavigator();
    void OnCommentsOpen(object? a, RoutedEventArgs b)
    {
        ShowCommentsPane(false, true);
        View.Focus();
    }

    void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Escape is handled here; every other key passes through untouched.
        if (e.Key != Key.Escape)
        {
            return;
        }

        // Read Aloud's stop belongs to the reading, wherever the focus sits;
        // only then may Escape do its usual job of leaving a mode.
        if (_reading)
        {
            StopReadAloud(L.T("Read Aloud stopped."));
            e.Handled = true;
            return;
        }

        // Disarming the painter leaves Handled unset, so the same Escape may also leave focus mode
        // below.
        if (_painterArmed)
        {
            DisarmPainter();
            SetMessage(L.T("Copy format cancelled."));
        }

        if (_focus)
        {
            ToggleFocus();
            e.Handled = true;
        }
    }

    /// <summary>A command that failed reports itself in the status line and in a
    /// message box.</summary>
    void OnUnobservedUiError(Exception ex)
    {
        // The status line changes at once; the dialog is then awaited and adds the exception's
        // type name to its message.
        Dispatcher.UIThread.Post(async () =>
        {
            SetMessage(L.T("That command failed: ") + ex.Message);
            await MessageDialog.Show(this, L.T("That did not work"),
                ex.Message + "\n\n" + ex.GetType().Name, MessageDialog.Buttons.Ok);
        });
    }

    /// <summary>A task that faulted and nobody awaited: mark it observed and report
    /// it in the status line.</summary>
    void OnUnobservedTaskError(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        e.SetObserved();
        // GetBaseException unwraps the aggregate to its innermost cause, so the status line shows
        // the underlying message.
        var ex = e.Exception.GetBaseException();
        Dispatcher.UIThread.Post(() => SetMessage(L.T("A background step failed: ") + ex.Message));
    }

    void OnWindowClosed(object? a, System.EventArgs b)
    {
        ReleaseLock();
        // The window unsubscribes from language and shortcut changes, so a closed window gets no
        // more updates from them.
        L.Changed -= ApplyLanguage;
        Shortcuts.Changed -= ApplyKeyboard;
    }

    void OnWindowDrop(object? a, DragEventArgs e)
    {
        // Only drops that carry files start the drop handling; any other dragged data is ignored.
        if (e.DataTransfer.Contains(DataFormat.File))
        {
            Go(() => DropAsync(e), L.T("Drop"));
        }
    }

    void OnAutoSave(object? a, System.EventArgs b)
    {
        // Both automatic saves stop their timer first, so each start leads to one save.
        _autosave.Stop();
        KeepRecoveryCopyAsync();
    }

    void OnAutoFile(object? a, System.EventArgs b)
    {
        _autoFileTimer.Stop();
        AutoSaveFileAsync();
    }

    internal static T Chrome<T>(T b) where T : Button
    {
        // The button is made flat and compact; the generic type hands back the same button with
        // its own type, ready for chaining.
        b.Padding = new Thickness(6, 0);
        b.MinHeight = 0;
        b.FontSize = 12;
        b.Background = Avalonia.Media.Brushes.Transparent;
        b.BorderThickness = new Thickness(0);
        return b;
    }

    void OnFocusShow(object? a, RoutedEventArgs b) => ToggleFocus();

    internal static Button ToolButton(string glyph, Action click, string tip)
    {
        var d = Chrome(new Button { Content = new TextBlock { Text = glyph, FontSize = 14 } });
        // The click handler calls the given action and ignores the event arguments.
        d.Click += (_, _) => click();
        ToolTip.SetTip(d, tip);
        // A screen reader reads the automation name, not the tooltip.
        AutomationProperties.SetName(d, tip);
        return d;
    }

    void OnAutoSaveToggle(object? a, RoutedEventArgs b)
    {
        // An undetermined toggle state counts as off.
        SetAutoSaveAsync(_autoSaveToggle!.IsChecked ?? false);
    }

    void OnSave() => SaveAsync(false);

    void OnUndo() => UndoRedo(true);

    void OnRedo() => UndoRedo(false);

    /// <summary>Reports the access keys that more than one entry of a menu claims,
    /// submenus included.</summary>
    static void Collect(string owner, IEnumerable<object> items, List<string> found)
    {
        // Entry names are gathered by their upper-cased access key, so "_save" and "_Stop" both
        // fall under S.
        var keys = new Dictionary<char, List<string>>();
        foreach (var o in items)
        {
            if (o is not MenuItem mi)
            {
                continue;
            }

            if (mi.Header is string h)
            {
                // "__" is a literal underscore, not a key: mark it aside before
                // looking for one.
                int ki = h.Replace("__", "\u0001\u0001").IndexOf('_');
                // "_File" gives index 0 and key F. "Save__As" has no key. A trailing underscore,
                // as in "Exit_", fails the length check and claims nothing. The placeholder has
                // the same length as "__", so ki stays valid in the original h.
                if (ki >= 0 && ki + 1 < h.Length)
                {
                    var k = char.ToUpperInvariant(h[ki + 1]);
                    if (!keys.TryGetValue(k, out var names))
                    {
                        keys[k] = names = new List<string>();
                    }

                    // Names are listed with their underscores removed, so "_Save" is reported as
                    // "Save".
                    names.Add(h.Replace("_", ""));
                }

                // A submenu reports its own keys.
                if (mi.Items.Count > 0)
                {
                    // The submenu's cleaned header becomes the owner of its report, and every
                    // level adds to the same found list. Only entries with string headers are
                    // searched.
                    Collect(h.Replace("_", ""), mi.Items.Cast<object>(), found);
                }
            }
        }

        // Only keys claimed by two or more entries are reported, for example "File: S: Save,
        // Send".
        foreach (var (k, names) in keys)
        {
            if (names.Count > 1)
            {
                found.Add(owner + ": " + k + ": " + string.Join(", ", names));
            }
        }
    }

    /// <summary>Paragraphs holding an index field.</summary>
    int CountIndexes()
    {
        // A paragraph with no TOC field, or with one that is not an index, does not count.
        return View.Editor.Document.Paragraphs.Count(p =>
            p.TocField is { IsIndex: true });
    }

    /// <summary>Paragraphs holding a caption-listing field: the tables of figures.</summary>
    int CountCaptions()
    {
        // A field counts only when its caption label is set; paragraphs without a field are
        // skipped.
        return View.Editor.Document.Paragraphs.Count(p =>
            p.TocField is { CaptionLabel: not null });
    }

    /// <summary>A wrapping line of text for dialogs, optionally semi-bold.</summary>
    internal static TextBlock MessageText(string t, bool bold = false)
    {
        // MaxWidth caps each line at 520 so long messages wrap instead of widening the dialog.
        return new TextBlock
        {
            Text = t,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            MaxWidth = 520,
            FontWeight = bold ? Avalonia.Media.FontWeight.SemiBold : Avalonia.Media.FontWeight.Normal,
        };
    }
}
