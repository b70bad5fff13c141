/*
 * Checks a remote build-info JSON for a newer version than the local version.txt. If one exists,
 * it downloads the update zip to the temp folder. It then writes a PowerShell script that waits
 * for this app to exit, extracts the zip over the app folder and relaunches it. Finally it shuts
 * the WPF app down so that script can proceed. Any exception along the way is appended to
 * App.LogPath.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace Ducking;

public static class UpdateService
{
    private static readonly HttpClient http = new();
    private const string BuildInfoUrl = "https://updates.example/build-info.json";
    private const string UpdateZipUrl = "https://updates.example/Ducking-Update.zip";

    public static async Task CheckAndUpdateAsync()
    {
        try
        {
            var localVersion = "0.0.0";
            var localVf = Path.Combine(AppContext.BaseDirectory, "version.txt");
            // Without version.txt the local version stays "0.0.0", so any parseable remote version
            // above it counts as newer.
            if (File.Exists(localVf)) localVersion = File.ReadAllText(localVf).Trim();

            // The millisecond timestamp is added to each request URL to keep it distinct, and it
            // also names this run's temp files.
            var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            var json = await http.GetStringAsync(BuildInfoUrl + "?t=" + ts);
            using var doc = JsonDocument.Parse(json);
            // GetProperty throws if "version" is absent; the outer catch logs the error.
            var remote = doc.RootElement.GetProperty("version").GetString() ?? "0.0.0";

            if (!IsNewer(localVersion, remote)) return;

            var zip = Path.Combine(Path.GetTempPath(), $"Ducking-Update-{remote}-{ts}.zip");
            using (var resp = await http.GetAsync($"{UpdateZipUrl}?v={remote}&t={ts}"))
            {
                resp.EnsureSuccessStatusCode();
                using var fs = new FileStream(zip, FileMode.Create, FileAccess.Write, FileShare.None);
                await resp.Content.CopyToAsync(fs);
            }

            var appDir = AppContext.BaseDirectory.TrimEnd('\\', '/');
            var exe = Path.Combine(appDir, "Ducking.exe");
            var script = Path.Combine(Path.GetTempPath(), "duck-update-" + ts + ".ps1");
            // Doubling single quotes escapes them inside PowerShell single-quoted literals, for
            // example C:\a'b becomes C:\a''b.
            var zipPs = zip.Replace("'", "''");
            var appDirPs = appDir.Replace("'", "''");
            var exePs = exe.Replace("'", "''");
            var remotePs = remote.Replace("'", "''");

            // The script polls every 300 ms for up to 30 seconds until no Ducking process remains,
            // then extracts the zip. It relaunches the exe only if the extracted version.txt
            // equals the remote version. Afterwards it deletes the zip and itself.
            var updateScript = $@"
$deadline=[DateTime]::UtcNow.AddSeconds(30)
while ((Get-Process -Name 'Ducking' -ErrorAction SilentlyContinue) -and [DateTime]::UtcNow -lt $deadline) {{ Start-Sleep -Milliseconds 300 }}
Start-Sleep -Seconds 1
try {{
    Expand-Archive -LiteralPath '{zipPs}' -DestinationPath '{appDirPs}' -Force
    $vf = Join-Path '{appDirPs}' 'version.txt'
    if ((Test-Path $vf) -and ((Get-Content $vf -Raw).Trim() -eq '{remotePs}')) {{ Start-Process -FilePath '{exePs}' -ErrorAction SilentlyContinue }}
}} catch {{ }}
Remove-Item -LiteralPath '{zipPs}' -Force -ErrorAction SilentlyContinue
Remove-Item -LiteralPath $MyInvocation.MyCommand.Path -Force -ErrorAction SilentlyContinue
".Trim();

            await File.WriteAllTextAsync(script, updateScript);
            Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-WindowStyle Hidden -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\"",
                UseShellExecute = false,
                CreateNoWindow = true
            });

            // Shutdown runs on the UI dispatcher thread. The app must exit for the script's wait
            // loop to end before extraction.
            System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Application.Current.Shutdown());
        }
        catch (Exception ex)
        {
            try { File.AppendAllText(App.LogPath, "update err: " + ex + "\n"); } catch { }
        }
    }

    private static bool IsNewer(string local, string remote)
    {
        // Version compares numeric parts, so "1.9.0" to "1.10.0" is newer. A string like
        // "1.2-beta" fails to parse, which gives false and skips the update.
        if (Version.TryParse(local, out var lv) && Version.TryParse(remote, out var rv))
            return rv > lv;
        return false;
    }
}
