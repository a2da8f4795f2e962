// dslrBooth po uruchomieniu zajmuje aparat i nie zwalnia go, gdy startuje nasza budka.
// Strażnik co 2 sekundy zamyka (a w razie potrzeby kończy siłą) procesy dslrBooth
// przez cały czas działania budki. Sam program dslrBooth pozostaje zainstalowany.

using System;
using System.Diagnostics;
using System.Threading;

namespace SelnoTia.Windows
{
    public static class DslrBoothGuard
    {
        private static System.Threading.Timer? _timer;
        private static int _logged;

        public static void Start()
        {
            // The first pass runs at once, before any window opens; the timer then repeats it
            // every 2 seconds.
            Quiet();
            // The static field keeps the timer referenced so it keeps firing until the process
            // ends.
            _timer = new System.Threading.Timer(_ => Quiet(), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
        }

        private static void Quiet()
        {
            Process[] processes;
            try { processes = Process.GetProcesses(); }
            catch { return; }
            foreach (var process in processes)
            {
                try
                {
                    var name = process.ProcessName;
                    // Names containing this text are excluded before the broader "dslr" match.
                    if (name.Contains("zenviren", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!name.Contains("dslr", StringComparison.OrdinalIgnoreCase)) continue;
                    // A polite close is tried first. If there is no main window, or the process
                    // doesn't exit within 1200 ms, the whole process tree is killed.
                    if (!process.CloseMainWindow() || !process.WaitForExit(1200))
                        if (!process.HasExited) process.Kill(entireProcessTree: true);
                    // Jedna informacja w dzienniku, bez powtarzania co 2 sekundy.
                    if (Interlocked.Exchange(ref _logged, 1) == 0)
                        App.Log("dslrBooth działał w tle i został uśpiony. Program zostaje zainstalowany.");
                }
                catch { }
                finally { process.Dispose(); }
            }
        }
    }
}
