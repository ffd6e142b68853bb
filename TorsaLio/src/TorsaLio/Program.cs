using System;

using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Headless;
using TorsaLio.Cli;
using TorsaLio.Io;
using Velopack;

namespace TorsaLio;

public static class Program
{
    /// <summary>
    /// Every verb the headless surface serves. One authoritative set, taken from the command-line
    /// verb table.
    /// </summary>
    public static readonly HashSet<string> Verbs = new HashSet<string>(CommandLine.Verbs.Select(v => v.Name),
        StringComparer.Ordinal);

    [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);
    /// <summary>
    /// The application's entry point: builds the Avalonia application and starts the desktop
    /// lifetime with the controller window.
    /// </summary>
    [System.STAThread]
    public static int Main(string[] args)
    {
        // This comes before anything reads args, because Velopack invokes the app with its own
        // hook arguments during install, update and uninstall and runs the matching callback
        // there.
        VelopackApp.Build()
            .OnAfterInstallFastCallback(_ =>
            {
                // Each hook goes through the wrappers, which swallow every failure so registration
                // trouble cannot fail an install or update.
                SafeRegister();
            })
            .OnAfterUpdateFastCallback(_ =>
            {
                SafeRegister();
            })
            .OnFirstRun(_ =>
            {
                // A first run registers again, covering a machine where the install hook did not
                // register.
                SafeRegister();
            })
            .OnBeforeUninstallFastCallback(_ =>
            {
                SafeUnregister();
            })
            .Run();

        // True only for a process file named TorsaLio-cli, in any case; an unknown process path
        // counts as the windowed build.
        bool cliBin = string.Equals(Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? ""), "TorsaLio-cli", StringComparison.OrdinalIgnoreCase);

        // Installing a licence without a terminal. Double-clicking a .skyelicense file installs it
        // before the editor opens, so a holder can be told at once whether it was accepted.
        if (args.Length == 1 && OperatingSystem.IsWindows()
                             && string.Equals(Path.GetExtension(args[0]), ".skyelicense", StringComparison.OrdinalIgnoreCase)
                             && File.Exists(args[0]))
        {
            var (accepted, message) = UI.AboutInfo.Install(args[0]);
            if (cliBin)
            {
                Console.WriteLine(message);
                return accepted ? 0 : 1;
            }

            // 0x40 shows the information icon and 0x10 the error icon.
            MessageBoxW(IntPtr.Zero, message, accepted ? "TorsaLio — licence installed" : "TorsaLio — licence not accepted", (uint)(accepted ? 0x40 : 0x10));

            // Both builds give the same exit codes: 0 accepted, 1 refused.
            return accepted ? 0 : 1;
        }

        // A verb given on the command line is served headlessly: no window, the
        // verb's result printed to standard output, exit 0 or its own code.
        var cmd = CommandLine.Parse(args, OperatingSystem.IsWindows());
        if (cmd.Verb != null)
        {
            if (cmd.Error != null)
            {
                Console.Error.WriteLine(cmd.Error);
                // Exit 2 marks a malformed command line, kept apart from the verbs' own codes.
                return 2;
            }

            // These verbs always run on the headless platform, as does any verb when
            // TORSALIO_HEADLESS=1 or when there is no display.
            bool avaloniaVerb = cmd.Verb is "--dialognames" or "--keyaudit" or "--menuparity" or "--fitaudit" or "--functions";
            AppBuilder builder = HasDisplay && !avaloniaVerb && Environment.GetEnvironmentVariable("TORSALIO_HEADLESS") != "1"
                ? BuildAvaloniaApp()
                : BuildHeadlessApp();
            // This initialises the chosen platform without starting a lifetime, so no window
            // opens.
            builder.SetupWithoutStarting();
            if (cmd.Lang is { Length: > 0 } lang)
            {
                try
                {
                    // An unknown language is ignored and the verb runs in the current language.
                    L10n.L.SetLanguage(lang);
                }
                catch { }
            }

            // --layout decides the layout for the whole run.
            Headless.LayoutOverride = cmd.Layout;
            // The converter must be set before the verb runs, since any verb may need it.
            FileFormats.DocConverter = Platform.LibreOfficeInterop.ForThisSystem();
            return Headless.Run(cmd.VerbArgs);
        }

        // A command-line slip — an unrecognised flag, a verb you typed wrong —
        // must never open a blank window. Print the problem and how to list the
        // verbs, and exit non-zero, deterministically on any platform.
        if (cmd.Error != null)
        {
            Console.Error.WriteLine(cmd.Error);
            // Sorted ordinally, so the list reads the same on every run and culture.
            Console.Error.WriteLine("Verbs: " + string.Join(" ", Verbs.OrderBy(v => v, StringComparer.Ordinal)));
            return 2;
        }

        // Stash the parsed command line so the UI can honour --to / --report / a
        // document path.
        App.StartupCommandLine = cmd;

        // TorsaLio-cli is a terminal tool with no window of its own. Reaching the GUI here means
        // the user typed "TorsaLio-cli" with no verb — say so and point at the GUI.
        if (cliBin)
        {
            Console.Error.WriteLine("TorsaLio-cli.exe runs the verbs only, for scripts and terminals; the window is TorsaLio.exe.");
            Console.Error.WriteLine("Verbs: " + string.Join(" ", Verbs.OrderBy(v => v, StringComparer.Ordinal)));
            // A verb-only binary with no verb is a usage error, so it exits 2 instead of opening a
            // window.
            return 2;
        }

        // The factory that makes the editor's main window.
        App.DesktopWindowFactory = (prefs, file) => new TorsaLio.UI.MainWindow(prefs)
            { OpenFileOnStartup = file };

        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// This does nothing off Windows, and swallows all failures.
    /// </summary>
    static void SafeRegister()
    {
        try
        {
            // Any failure here is ignored so that registration still runs.
            L10n.L.SetLanguage("");
        }
        catch
        {
        }

        try
        {
            if (OperatingSystem.IsWindows())
            {
                Platform.WindowsRegistration.Register();
            }
        }
        catch
        {
        }
    }

    static void SafeUnregister()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                Platform.WindowsRegistration.Unregister();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// True when there is a display to draw to: always on Windows and macOS,
    /// elsewhere when an X11 or Wayland display is set.
    /// </summary>
    internal static bool HasDisplay =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
        || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))
        || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));

    /// <summary>
    /// Used for the editor and for verbs when a display is present.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    /// <summary>
    /// The headless platform, used for the verbs when there is no display.
    /// </summary>
    public static AppBuilder BuildHeadlessApp()
        => AppBuilder.Configure<App>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .UseSkia()
            .WithInterFont()
            .LogToTrace();
}
