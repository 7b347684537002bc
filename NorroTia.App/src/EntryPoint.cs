using System.IO;
using NorroTia.App.Taskbar;

namespace NorroTia.App;

internal static class EntryPoint
{
    [STAThread]
    internal static int Main(string[] args)
    {
        var processPath = Environment.ProcessPath;
        // A copy of this binary named NorroTia.TaskbarGuard.exe runs only as the helper and never
        // starts the WPF app. Unknown helper arguments exit with 2.
        if (!string.IsNullOrWhiteSpace(processPath)
            && string.Equals(Path.GetFileName(processPath), "NorroTia.TaskbarGuard.exe", StringComparison.OrdinalIgnoreCase))
        {
            if (args is ["--watch-taskbar-host", { } launchIdArgument]
                && Guid.TryParseExact(launchIdArgument, "N", out var launchId))
                return TaskbarFullHideRecovery.Watch(launchId);

            if (args is ["--restore-taskbar"])
                return TaskbarFullHideRecovery.Restore(null, 30) ? 0 : 1;

            return 2;
        }

        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
