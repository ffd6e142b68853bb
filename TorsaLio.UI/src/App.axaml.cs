using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using TorsaLio.Cli;
using TorsaLio.Io.Pdf;
using TorsaLio.L10n;
using TorsaLio.Model;
using TorsaLio.Text;
using TorsaLio.UI;

namespace TorsaLio;

/// <summary>An Avalonia application: desktop lifetime shows the window directly; phone lifetime hosts the
/// single-view MainView.</summary>
public class App : Avalonia.Application
{
    /// <summary>Desktop-only window factory, given the preferences and the file to open at startup.
    /// Null means App creates its own default Window. Not used by the phone lifetime.</summary>
    public static Func<Preferences, string?, global::Avalonia.Controls.Window>? DesktopWindowFactory { get; set; }

    /// <summary>Phone hosts set this to build the single view instead of App's own MainView.</summary>
    public static Func<Preferences, global::Avalonia.Controls.Control>? PhoneViewFactory { get; set; }

    /// <summary>Runs when the app is sent to the background; when unset, the current MainView
    /// autosaves instead.</summary>
    public static Action? PhoneGoingToBackground { get; set; }

    /// <summary>Receives a file handed over by the operating system after it was copied to a temp path,
    /// together with its original name. When unset, MainView.OpenExternal is called directly.</summary>
    public static Action<string, string>? PhoneOpenHandedOver { get; set; }

    /// <summary>Parsed command line, set by the desktop entry point before framework initialization:
    /// a non-empty language overrides the saved one, a named file opens at startup, and NoSplash
    /// suppresses the splash.</summary>
    public static ParsedCommandLine? StartupCommandLine { get; set; }

    /// <summary>Optional platform print hook, set by the host.</summary>
    public static Func<string, string, System.Threading.Tasks.Task>? PrintPdf { get; set; }

    /// <summary>Optional platform text-to-speech engine; null when the platform has none.</summary>
    public static Func<IPlatformSpeech>? PlatformSpeech { get; set; }

    /// <summary>Optional platform photo picker returning the chosen file's bytes and name.</summary>
    public static Func<System.Threading.Tasks.Task<(byte[] Bytes, string Name)?>>? PickPhoto { get; set; }

    /// <summary>Optional hook that hands the given stored files to the platform's save path and returns
    /// the file bytes that were actually handed off.</summary>
    public static Func<IReadOnlyList<string>, System.Threading.Tasks.Task<IReadOnlyList<byte[]>>>? SaveFilesOut { get; set; }

    /// <summary>Build label set by the host at startup.</summary>
    public static string? BuildLabel { get; set; }

    public override void Initialize()
    {
        // Fonts are registered after the XAML loads and before OnFrameworkInitializationCompleted
        // builds any view.
        AvaloniaXamlLoader.Load(this);
        RegisterBundledFonts();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        var prefs = Preferences.Load();
        Themes.Apply(prefs.EffectiveTheme);
        // Phone lifetimes have no command-line args, so this is empty there and the language falls
        // back to the saved preference.
        var args = (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Args ?? [];
        var langAt = Array.IndexOf(args, "--lang");
        var cliLang = StartupCommandLine?.Lang;
        // A non-empty language from the parsed command line wins; otherwise the value after a raw
        // "--lang" is used. A trailing "--lang" with nothing after it is ignored.
        var lang = !string.IsNullOrEmpty(cliLang)
                   ? cliLang
                   : (langAt >= 0 && langAt + 1 < args.Length ? args[langAt + 1] : null);
        // Each saved setting is applied in its own try, so one bad value neither blocks the others
        // nor stops startup.
        try { L.SetLanguage(lang ?? prefs.Language); } catch { }
        try { Shortcuts.Use(prefs.KeyboardSet); } catch { }
        try { DocumentInfo.NewDocumentLanguage = prefs.EffectiveNewDocumentLanguage; } catch { }
        try { PaperSize.NewDocument = prefs.EffectivePaper; } catch { }

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The file to open comes from the parsed command line, or else from the first argument that
            // is not an option; such an argument naming a missing file is dropped.
            var path = StartupCommandLine?.File;
            // The fallback skips options and the value after "--lang"; for "--lang de notes.txt"
            // it picks "notes.txt".
            if (StartupCommandLine is null)
                path = desktop.Args?.Where((a, i) => !a.StartsWith("--")
                                                     && (langAt < 0 || i != langAt + 1)).FirstOrDefault();
            // Only the fallback path is checked for existence; a file from the parsed command line
            // is passed on as given.
            if (StartupCommandLine is null && path is not null && !File.Exists(path)) path = null;
            SplashWindow? splash = null;
            // Any one of the saved preference, the parsed NoSplash flag or a raw "--nosplash"
            // argument suppresses the splash.
            if (prefs.ShowSplash && StartupCommandLine?.NoSplash != true
                                 && desktop.Args?.Contains("--nosplash") != true)
            {
                splash = new SplashWindow("TorsaLio", "Brarerex Evvetec Software", SplashWindow.Hawk.TorsaLio);
                splash.SetStatus(path is null ? L.T("Preparing the page") : L.T("Opening {0}", Path.GetFileName(path)));
                splash.Show();
            }
            // A host-supplied window factory replaces the default window.
            var wnd = DesktopWindowFactory?.Invoke(prefs, path) ?? new global::Avalonia.Controls.Window
            {
                Title = L.T("TorsaLio"), Width = prefs.WindowWidth, Height = prefs.WindowHeight,
                Content = new MainView(prefs)
            };
            // Without a host's window, the named file opens in App's own MainView, now the current one.
            if (DesktopWindowFactory is null && path is not null) MainView.OpenExternal(path, Path.GetFileName(path));
            // The splash is dismissed when the window opens, including a window from the host
            // factory.
            if (splash is not null)
                wnd.Opened += (_, _) => splash.DismissAsync();
            desktop.MainWindow = wnd;
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime single)
        {
            single.MainView = PhoneViewFactory?.Invoke(prefs) ?? new MainView(prefs);
        }

        // Activation handling is wired everywhere but Android.
        bool IsDesktopFeaturePath() => !OperatingSystem.IsAndroid();
        if (IsDesktopFeaturePath() && TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime activatable)
        {
            activatable.Activated += (_, e) =>
            {
                // Runs without awaiting; OpenActivatedFileAsync reports its own failures, so
                // nothing escapes the handler.
                if (e is FileActivatedEventArgs file) _ = OpenActivatedFileAsync(file.Files);
            };
            // Going to the background runs the host's hook, or else autosaves the current view.
            activatable.Deactivated += (_, e) =>
            {
                // Only a move to the background triggers autosave; other deactivation kinds are
                // ignored.
                if (e.Kind == ActivationKind.Background)

                {
                    if (PhoneGoingToBackground is { } hook) hook();
                    else MainView.Current?.AutosaveNow();
                }
            };
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Files handed over by the operating system while the app runs: the first file is copied
    /// to its own temp folder under a sanitized name and then opened through the host's hook or
    /// MainView.OpenExternal with its original name. A failure is reported with its reason.</summary>
    private static async System.Threading.Tasks.Task OpenActivatedFileAsync(IReadOnlyList<Avalonia.Platform.Storage.IStorageItem> items)
    {
        foreach (var item in items)
        {
            if (item is not Avalonia.Platform.Storage.IStorageFile file) continue;
            try
            {
                // Stage to our own temp path so the file stays readable for the whole session.
                var safeName = new string(file.Name.Select(c => c is '/' or '\\' || Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c).ToArray());
                // A fresh folder per handover keeps the original name while two files with the
                // same name never overwrite each other.
                var tmp = Path.Combine(Path.GetTempPath(), "torsalio_open_" + Guid.NewGuid().ToString("N"), safeName);
                Directory.CreateDirectory(Path.GetDirectoryName(tmp)!);
                await using (var src = await file.OpenReadAsync()) await using (var dst = File.Create(tmp)) await src.CopyToAsync(dst);
                // The hook is read once, so the null check and the call see the same delegate.
                var handover = PhoneOpenHandedOver;
                if (handover is not null) handover(tmp, file.Name);
                else MainView.OpenExternal(tmp, file.Name);
            }
            catch (Exception ex)
            {
                // A staging failure is reported instead of vanishing.
                MainView.ExternalOpenFailed(ex.Message);
            }
            // Only the first storage file is handled, whether it opened or failed; later items are
            // ignored.
            break;
        }
    }

    /// <summary>Switch between the Classic-Mac look and the dark theme after launch.</summary>
    public static void SetDark(bool dark) => Themes.Apply(dark ? "Dark" : "Classic");

    /// <summary>Key of the app's bundled font collection, registered from the embedded Assets/Fonts
    /// resources.</summary>
    public static readonly Uri BundledFontKey = new("fonts:TorsaLio", UriKind.Absolute);
    private static readonly Uri BundledFontSource = new("avares://TorsaLio.UI/Assets/Fonts", UriKind.Absolute);

    /// <summary>Registers the bundled font collection with the font manager and prepares the font files
    /// for PDF output. A failure is reported to the error output and startup continues.</summary>
    public static void RegisterBundledFonts()
    {
        try
        {
            // A failure here is logged and does not stop the font files from being prepared for
            // PDF output.
            Avalonia.Media.FontManager.Current.AddFontCollection(
                new Avalonia.Media.Fonts.EmbeddedFontCollection(BundledFontKey, BundledFontSource));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("bundled fonts not registered: " + ex.GetType().Name + ": " + ex.Message);
        }

        EnsureBundledFontFiles();
    }

    /// <summary>Makes the bundled .ttf files available at a real path for the PDF font resolver: the
    /// Fonts folder beside the app when it holds fonts, otherwise a copy of the embedded fonts under the
    /// preferences folder.</summary>
    private static void EnsureBundledFontFiles()
    {
        try
        {
            // A published app ships its fonts beside the executable; use them directly.
            var candidate = Path.Combine(AppContext.BaseDirectory, "Fonts");
            // A Fonts folder without any .ttf file does not count, and the embedded copy is used
            // instead.
            if (Directory.Exists(candidate) && Directory.EnumerateFiles(candidate, "*.ttf").Any())
            {
                TorsaLio.Io.Pdf.FontFileResolver.BundledFontDirectory = candidate;
                return;
            }

            // Otherwise copy the embedded fonts into Preferences.Folder once: resources are read-only
            // and the resolver needs a real readable path.
            var target = Path.Combine(Preferences.Folder, "Fonts");
            Directory.CreateDirectory(target);
            foreach (var u in Avalonia.Platform.AssetLoader.GetAssets(BundledFontSource, null))
            {
                var name = Path.GetFileName(u.AbsolutePath);
                // Only .ttf resources are copied; other assets in the folder are skipped.
                if (!name.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)) continue;
                var dest = Path.Combine(target, name);
                // Existing files are never overwritten, so each font is copied once and a file
                // already in place is kept as is.
                if (File.Exists(dest)) continue;
                using var stream = Avalonia.Platform.AssetLoader.Open(u, null);
                using var output = File.Create(dest);
                stream.CopyTo(output);
            }

            TorsaLio.Io.Pdf.FontFileResolver.BundledFontDirectory = target;
            // Only this copy path sends the notification; the beside-executable path returns
            // without it.
            TorsaLio.Text.FontFamilies.BundledFolderIsReady();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("bundled font files not prepared: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
