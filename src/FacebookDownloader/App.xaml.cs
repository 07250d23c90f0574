/*
 * Starts the WPF app only when the command line carries a launch token that the gate store
 * accepts; otherwise it starts an external login executable and shuts down before any window
 * opens. OnStartup drives the check: HasValidLaunchGate finds the token argument,
 * IsLaunchTokenAccepted passes it to LaunchGateStore.TryConsume, and only on success are the
 * global exception handlers attached and the main window shown. The handlers write failures to the
 * console and keep the process going where the event allows it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace FacebookDownloader
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // The gate runs before base.OnStartup, so a rejected launch never reaches normal
            // startup; Shutdown is queued and the return skips handler registration and window
            // creation.
            if (!HasValidLaunchGate(e.Args))
            {
                LaunchLoginApp();
                Shutdown();
                return;
            }

            base.OnStartup(e);

            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        /// <summary>
        /// Only the first argument matching the token option decides the result, and later ones are
        /// ignored. Both the split form (--launch-token abc) and the joined form
        /// (--launch-token=abc) are read, and the joined form also strips surrounding double
        /// quotes, so --launch-token="abc" yields abc. A bare --launch-token as the last argument
        /// returns false.
        /// </summary>
        private static bool HasValidLaunchGate(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                return false;
            }

            for (var index = 0; index < args.Length; index++)
            {
                var arg = args[index]?.Trim();
                if (string.IsNullOrWhiteSpace(arg))
                {
                    continue;
                }

                if (arg.Equals("--launch-token", StringComparison.OrdinalIgnoreCase))
                {
                    return index + 1 < args.Length && IsLaunchTokenAccepted(args[index + 1]);
                }

                if (arg.StartsWith("--launch-token=", StringComparison.OrdinalIgnoreCase))
                {
                    return IsLaunchTokenAccepted(arg.Substring("--launch-token=".Length).Trim().Trim('"'));
                }
            }

            return false;
        }

        /// <summary>
        /// Every non-blank token reaches TryConsume, which deletes the gate file whatever the
        /// outcome, so a token can be checked only once.
        /// </summary>
        private static bool IsLaunchTokenAccepted(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return false;
            }

            return LaunchGateStore.TryConsume(token.Trim());
        }

        private static void LaunchLoginApp()
        {
            // Paths are tried in order and the first existing file is started. A failed path
            // resolution or Process.Start moves on to the next candidate, and the message box
            // appears only if none starts.
            var candidates = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "RenlaLix.exe"),
                Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "SharedDesktopBundle", "RenlaLix.exe"),
                Path.Combine(AppContext.BaseDirectory, "..", "RenlaLix", "bin", "Release", "net8.0-windows", "win-x64", "RenlaLix.exe"),
                Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "..", "RenlaLix", "bin", "Release", "net8.0-windows", "win-x64", "RenlaLix.exe")
            };

            foreach (var candidate in candidates)
            {
                try
                {
                    var fullPath = Path.GetFullPath(candidate);
                    if (!File.Exists(fullPath))
                    {
                        continue;
                    }

                    // The working directory is the executable's own folder, falling back to this
                    // app's base folder.
                    var startInfo = new ProcessStartInfo(fullPath)
                    {
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(fullPath) ?? AppContext.BaseDirectory
                    };

                    Process.Start(startInfo);
                    return;
                }
                catch
                {
                    // Try the next candidate.
                }
            }

            MessageBox.Show(
                "Please sign in through the EVRAREN Video Downloader login app first.",
                "EVRAREN Video Downloader",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                Console.WriteLine("Unhandled UI exception: " + e.Exception);
            }
            catch
            {
            }

            // Marking the exception handled keeps the dispatcher, and so the UI, running after the
            // error is logged.
            e.Handled = true;
        }

        /// <summary>
        /// This only logs, because this event cannot stop the process from terminating.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                Console.WriteLine("Unhandled domain exception: " + (e.ExceptionObject as Exception)?.ToString());
            }
            catch
            {
            }
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                Console.WriteLine("Unobserved task exception: " + e.Exception);
            }
            catch
            {
            }

            // Marking it observed keeps the runtime from escalating the unobserved exception.
            e.SetObserved();
        }
    }
}
