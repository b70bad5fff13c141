// Test-only stand-in for the WPF App class, which cannot load on Linux: the plain .NET
// sources compiled here call App.DataDir and App.Log and nothing else of it. Data goes to a
// fresh temp folder, and HOME (the user profile on Linux) points at another one, so the
// sounds folder and the hook file are the test's own.
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ducking;

public static class App
{
    static readonly string Root = Path.Combine(Path.GetTempPath(), "ducking-tests-" + Guid.NewGuid().ToString("N"));
    public static string DataDir => Path.Combine(Root, "data");
    public static string Home => Path.Combine(Root, "home");

    public static void Log(string msg) { }

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
    }
}
