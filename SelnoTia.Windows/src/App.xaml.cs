/*
 * Starts the desktop booth, keeps one instance per machine through a named mutex, and writes a
 * startup log under local application data. A second launch raises the already running window and
 * exits; the first launch starts the background process guard, applies an optional --servers
 * address to the account, AI proxy and update clients, stamps the machine, and shows MainWindow.
 * Exception handlers from the constructor on record failures to the same log, and OnExit stops the
 * camera host.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using SelnoTia.Cameras.DigiCamControl;
using System.Threading;
using System.Diagnostics;
using SelnoTia.Core.Account;
using SelnoTia.Core.AI;
using SelnoTia.Core.Models;
using SelnoTia.Core.Updates;

namespace SelnoTia.Windows
{
    /// <summary>
    /// Logika interakcji dla klasy App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Mutex name shared by every instance, so a second launch sees the first one's mutex.
        /// </summary>
        public const string SingleInstanceName = "SelnoTia.SingleInstance";
        /// <summary>
        /// Held for the process lifetime and released only by ReleaseSingleInstance.
        /// </summary>
        private static Mutex? _singleInstance;

        /// <summary>
        /// Handlers are hooked here, before OnStartup, so faults during startup reach the log too.
        /// </summary>
        public App()
        {
            Log("App ctor");
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                LogFatal("Task", e.Exception);
            };
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            Log("OnStartup begin");
            // firstStart is false when another process already created the named mutex.
            _singleInstance = new Mutex(true, SingleInstanceName, out bool firstStart);
            if (!firstStart)
            {
                Log("Druga kopia — pokazuję działającą budkę i kończę.");
                // Ponowne uruchomienie przywraca główne okno działającej budki, np. gdy zostało zminimalizowane.
                BringRunningBoothToFront();
                Shutdown();
                return;
            }

            // Zamykaj działającą w tle kopię dslrBooth, dopóki działa nasz program.
            DslrBoothGuard.Start();

            try
            {
                base.OnStartup(e);

                // --servers URL: the account site, AI proxy and update site at one address, e.g. the
                // stand-in server; without it the built-in addresses stay.
                var serversArg = Array.IndexOf(e.Args, "--servers");
                // A --servers flag given as the last argument has no value and is ignored.
                if (serversArg >= 0 && serversArg + 1 < e.Args.Length)
                {
                    // A value ending in '/' loses that slash before the three clients receive it.
                    var url = e.Args[serversArg + 1].TrimEnd('/');
                    BoothAccountSettings.OfficialSite = url;
                    FalProxyClient.BaseUrl = url;
                    BoothUpdateClient.UpdateHost = url;
                    Log("Serwery: " + url);
                }

                // A failed machine stamp is ignored so the window still opens.
                try { BoothMachineStamp.Touch(); } catch { }

                var window = new MainWindow();
                MainWindow = window;
                window.Show();
                Log("MainWindow shown");
            }
            catch (Exception ex)
            {
                LogFatal("OnStartup", ex);
                ShowFatal(ex);
                // Exit code 1 marks a failed start after the error is logged and shown.
                Shutdown(1);
            }
        }

        internal static void ReleaseSingleInstance()
        {
            // ReleaseMutex throws when the calling thread does not own the mutex; that is ignored,
            // and dispose and reset still run, so a second call does nothing.
            try { _singleInstance?.ReleaseMutex(); }
            catch { }
            _singleInstance?.Dispose();
            _singleInstance = null;
        }

        private static void BringRunningBoothToFront()
        {
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            static extern bool ShowWindow(nint hWnd, int nCmdShow);
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            static extern bool SetForegroundWindow(nint hWnd);
            try
            {
                var currentId = Environment.ProcessId;
                var name = Process.GetCurrentProcess().ProcessName;
                // Raises only the first other process with this name that has a main window;
                // processes without one are skipped.
                foreach (var process in Process.GetProcessesByName(name))
                {
                    if (process.Id == currentId || process.MainWindowHandle == nint.Zero) continue;
                    ShowWindow(process.MainWindowHandle, 9);
                    SetForegroundWindow(process.MainWindowHandle);
                    break;
                }
            }
            catch { }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // A failing camera host stop is ignored so base.OnExit still runs.
            try { DigiCamControlHost.Stop(); } catch { }
            base.OnExit(e);
        }

        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogFatal("Dispatcher", e.Exception);
            // Marking the exception handled keeps the dispatcher running after the log entry.
            e.Handled = true; // nie wywalaj apki
        }

        private static void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception, so anything else is wrapped with its text,
            // or with "unknown" when null.
            var ex = e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString() ?? "unknown");
            LogFatal("AppDomain", ex);
            ShowFatal(ex);
        }

        private static void ShowFatal(Exception? ex)
        {
            // The message box includes the log path so the full trace can be found.
            try { MessageBox.Show(ex?.ToString() + "\n\nLog: " + LogFilePath(), "SelnoTia — blad startu", MessageBoxButton.OK, MessageBoxImage.Error); }
            catch { }
        }

        internal static void Log(string message)
        {
            try
            {
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}";
                // Every call rebuilds the path, creating the folder if needed; any write failure
                // is swallowed so logging never throws.
                File.AppendAllText(LogFilePath(), line, Encoding.UTF8);
            }
            catch { }
        }

        private static void LogFatal(string source, Exception? ex)
        {
            try
            {
                // Header with the source tag, then the full exception text on following lines.
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} FATAL [{source}]{Environment.NewLine}{ex}{Environment.NewLine}";
                File.AppendAllText(LogFilePath(), line, Encoding.UTF8);
            }
            catch { }
        }

        private static string LogFilePath()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelnoTia");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "startup.log");
        }
    }
}
