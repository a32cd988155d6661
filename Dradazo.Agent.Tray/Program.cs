using Avalonia;

namespace Dradazo.Agent.Tray;

public static class Program
{
    /// <summary>
    /// Windows COM features such as the clipboard need a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main(string[] args) => AppBuilder.Configure<AgentApp>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
}
