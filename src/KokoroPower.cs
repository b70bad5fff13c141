using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Ducking
{
    // Don't-speak mode = "Kokoro is off". It suspends the process listening on Kokoro's
    // port and trims its working set, so it holds no CPU or RAM while speech isn't needed.
    // Resume thaws it. Nothing is lost; the first audio afterwards is just slower.
    internal static class KokoroPower
    {
        const int Port = 4489;
        const int PROCESS_SUSPEND_RESUME = 0x0800;
        const int PROCESS_QUERY_INFORMATION = 0x0400;
        /// <summary>
        /// EmptyWorkingSet needs PROCESS_SET_QUOTA, and the access rights are requested together;
        /// without it the trim fails, even though the suspend would still work.
        /// </summary>
        const int PROCESS_SET_QUOTA = 0x0100;   // EmptyWorkingSet needs SET_QUOTA

        [DllImport("ntdll.dll")] static extern int NtSuspendProcess(nint h);
        [DllImport("ntdll.dll")] static extern int NtResumeProcess(nint h);
        [DllImport("psapi.dll")] static extern bool EmptyWorkingSet(nint h);   // evict freed pages
        [DllImport("kernel32.dll", SetLastError = true)] static extern nint OpenProcess(int access, bool inherit, int pid);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(nint h);

        // Freeze the process, then push its pages out of RAM.
        public static void Pause() => With(h => { NtSuspendProcess(h); EmptyWorkingSet(h); });

        public static void Resume() => With(h => NtResumeProcess(h));

        /// <summary>
        /// Lookup failures, a missing process or a refused OpenProcess all do nothing quietly. The
        /// handle is always closed.
        /// </summary>
        private static void With(Action<nint> act)
        {
            try
            {
                int pid = FindPid();
                if (pid == 0) return;
                nint h = OpenProcess(PROCESS_SUSPEND_RESUME | PROCESS_QUERY_INFORMATION | PROCESS_SET_QUOTA, false, pid);
                if (h == IntPtr.Zero) return;
                try { act(h); }
                finally { CloseHandle(h); }
            }
            catch { }
        }

        // The PID listening on Kokoro's port, taken from netstat; 0 if none.
        private static int FindPid()
        {
            try
            {
                var psi = new ProcessStartInfo("netstat", "-ano") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
                using var p = Process.Start(psi);
                if (p == null) return 0;
                var output = p.StandardOutput.ReadToEnd();
                // Stdout is read to the end before the wait, so a full pipe can't deadlock
                // netstat. The 3 s wait is only a cap.
                p.WaitForExit(3000);
                foreach (var line in output.Split('\n'))
                {
                    if (line.IndexOf(":" + Port, StringComparison.Ordinal) < 0 || line.IndexOf("LISTENING", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    var parts = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    // parts[1] is the local address column. This filters out lines where :4489
                    // appears only as the remote end.
                    if (parts.Length > 1 && !parts[1].EndsWith(":" + Port, StringComparison.Ordinal)) continue;
                    // The last column of a netstat -ano line is the owning PID; the first
                    // listening match wins.
                    if (parts.Length != 0 && int.TryParse(parts[^1], out var pid)) return pid;
                }
            }
            catch { }
            return 0;
        }
    }
}
