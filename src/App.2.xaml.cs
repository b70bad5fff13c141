using System.IO;
using System.Windows;

namespace Ducking;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Root folder for the queue file and debug log; created at startup before any window loads.
    /// </summary>
    public static readonly string Dir = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "Ducking");
    public static string QueuePath => System.IO.Path.Combine(Dir, "queue.json");

    protected override void OnStartup(StartupEventArgs e)
    {
        Directory.CreateDirectory(Dir);
        base.OnStartup(e);
        var hud = new HudWindow();
        MainWindow = hud;
        hud.Load += (_, _) => Server.Start(hud);
    }

    /// <summary>
    /// Best-effort logging: any write failure is swallowed so logging can never throw into callers.
    /// </summary>
    public static void Log(string m)
    {
        try { File.AppendAllText(System.IO.Path.Combine(Dir, "router-debug.log"), $"{DateTime.Now:O} {m}\r\n"); }
        catch { }
    }
}
