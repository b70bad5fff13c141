/*
 * Provides the application's data folder and queue file locations.
 */
using System.IO;
using System.Windows;

namespace Ducking;

public partial class App : System.Windows.Application
{
    public static readonly string Dir = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "Ducking");
    /// <summary>
    /// Recomputed on each read; the file may not exist yet.
    /// </summary>
    public static string QueuePath => System.IO.Path.Combine(Dir, "queue.json");
}
