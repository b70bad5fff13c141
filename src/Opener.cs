using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace Ducking;

public static class Opener
{
    // Find the VS Code window showing this project and raise it.
    // Windows are titled "<file> - <folder> - Visual Studio Code"; bring the
    // one whose title contains the candidate folder name forward.
    public static void Open(string file, string dir, string repo)
    {
        // Focus failures are logged only; opening never throws to the caller.
        try { App.Log("open focus=" + FocusProjectWindow(Candidates(file, dir, repo))); }
        catch (Exception e) { App.Log("focus failed: " + e.Message); }
    }

    // Folder names that could appear in <file> - <folder> - VS Code, longest first.
    private static List<string> Candidates(string file, string dir, string repo)
    {
        var list = new List<string>();
        // segment after a "CustomApps2" path component
        void cand(string p)
        {
            if (string.IsNullOrEmpty(p)) return;
            var segs = p.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < segs.Length; i++)
                if (segs[i].Equals("CustomApps2", StringComparison.OrdinalIgnoreCase) && i + 1 < segs.Length)
                    list.Add(segs[i + 1]);
        }
        cand(file); cand(dir);
        // the opened file's own folder name, which the window title usually shows
        try
        {
            var folder = System.IO.Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(folder)) list.Add(System.IO.Path.GetFileName(folder));
        }
        catch { }
        if (!string.IsNullOrWhiteSpace(repo)) list.Add(repo);
        // dedupe, longest first (specific > generic, e.g. a multi-root workspace title naming both folders)
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var uniq = new List<string>();
        foreach (var c in list) if (!string.IsNullOrWhiteSpace(c) && seen.Add(c)) uniq.Add(c);
        // Longest first so a title naming both "app" and "app-web" matches "app-web" before the
        // shorter, more generic name.
        uniq.Sort((a, b) => b.Length - a.Length);
        return uniq;
    }

    private const int SW_RESTORE = 9;
    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);
    [DllImport("user32.dll")] private static extern int GetWindowTextLength(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();

    private static bool FocusProjectWindow(List<string> candidates)
    {
        if (candidates.Count == 0) return false;
        var found = IntPtr.Zero;
        // Stops at the first visible VS Code window whose title contains any candidate;
        // enumeration order decides ties.
        EnumWindows((h, l) =>
        {
            if (!IsWindowVisible(h)) return true;
            var len = GetWindowTextLength(h);
            if (len == 0) return true;
            // One extra slot for the terminating null that GetWindowText writes.
            var sb = new StringBuilder(len + 1);
            GetWindowText(h, sb, sb.Capacity);
            var title = sb.ToString();
            if (title.IndexOf("Visual Studio Code", StringComparison.OrdinalIgnoreCase) < 0) return true;
            foreach (var c in candidates)
                if (title.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0) { found = h; return false; }
            return true; // keep scanning
        }, IntPtr.Zero);
        if (found == IntPtr.Zero) return false;
        ForceForeground(found);
        return true;
    }

    // Windows blocks a process from stealing the foreground, so attach our
    // thread input to the target's, then restore + foreground the window.
    private static void ForceForeground(IntPtr hWnd)
    {
        try
        {
            // A minimized window must be restored first or it gains focus while staying hidden.
            if (IsIconic(hWnd)) ShowWindow(hWnd, SW_RESTORE);
            var fg = GetForegroundWindow();
            var fgThread = GetWindowThreadProcessId(fg, out _);
            var me = GetCurrentThreadId();
            var target = GetWindowThreadProcessId(hWnd, out _);
            // Attaching to both the current foreground thread and the target's lets
            // SetForegroundWindow succeed; detach in reverse order afterwards.
            AttachThreadInput(me, fgThread, true);
            AttachThreadInput(me, target, true);
            SetForegroundWindow(hWnd);
            AttachThreadInput(me, target, false);
            AttachThreadInput(me, fgThread, false);
        }
        catch { }
    }
}
