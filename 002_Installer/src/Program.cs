/*
 * Starts the Avalonia desktop app with the classic lifetime and declares ManifestException, raised
 * when the embedded launcher payload is missing.
 */
using Avalonia;

namespace Installer;

sealed class Program
{
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp()
        .StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}

public class ManifestException : Exception
{
    public ManifestException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
