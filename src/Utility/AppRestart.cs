using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Elrelio.Client.Services.Logging;
using Elrelio.Client.Window;

namespace Elrelio.Client.Utility
{
    /// <summary>
    /// Relaunches the app: starts a new instance with the same arguments, then quits this one.
    /// </summary>
    public static class AppRestart
    {
        private static ICustomLogger logger = new PrefixedLogger(nameof(AppRestart));

        public static void RestartApp()
        {
            // Run through the dotnet host, the first argument is the program itself and stays.
            var args = Environment.GetCommandLineArgs().Skip(Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? 0 : 1);
            logger.Log("Restarting the app");
            Process.Start(new ProcessStartInfo(Environment.ProcessPath, args) { UseShellExecute = false });
            WindowVisibilityManager.Quit();
        }
    }
}
