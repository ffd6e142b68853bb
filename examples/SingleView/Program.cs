using Avalonia;

namespace TorsaLio.Examples;

/// <summary>Starts TorsaLio's App on the desktop platform as a single-view host would, leaving
/// App.DesktopWindowFactory unset so that App puts MainView in its own window.</summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
        => AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace()
            .StartWithClassicDesktopLifetime(args);
}
