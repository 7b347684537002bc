/*
 * Main picks its role from the running executable's file name: under the guard name it runs only
 * taskbar recovery commands, and under any other name it starts the WPF application.
 */
using System;
using System.IO;

namespace NorroTia.App;

internal static class EntryPoint
{
    [STAThread]
    internal static int Main(string[] args)
    {
        if (string.Equals(Path.GetFileName(Environment.ProcessPath), "NorroTia.TaskbarGuard.exe", StringComparison.OrdinalIgnoreCase))
        {
            if (args is ["--restore-taskbar"])
            {
                return NorroTia.App.Taskbar.TaskbarFullHideRecovery.Restore(null, 30) ? 0 : 1;
            }

            // The watch form needs exactly two arguments, the second a 32-digit hex GUID without
            // hyphens; a GUID that fails to parse also ends in exit code 2.
            if (args is ["--watch-taskbar-host", { } guidValue]
                && Guid.TryParseExact(guidValue, "N", out var taskbar))
            {
                return NorroTia.App.Taskbar.TaskbarFullHideRecovery.Watch(taskbar);
            }

            return 2;
        }

        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
