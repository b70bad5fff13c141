/*
 * This test checks HookFix.EnsureNoQuackOnExit on the hook script under HOME. The block that plays
 * the wav when live delivery failed is replaced by a comment, and a second run leaves the file
 * unchanged. A script with a different shape is not touched.
 */
namespace Ducking.Tests;

public class HookFixTests
{
    static readonly string Hook = Path.Combine(App.Home, ".claude", "hooks", "notify-sound.ps1");

    [Fact]
    public void QuackFallbackIsReplacedOnceAndOtherHooksStayAsTheyAre()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Hook)!);
        File.WriteAllText(Hook, "$deliveredLive = Send-Event\nif (-not $deliveredLive) {\n  (New-Object Media.SoundPlayer $wav).PlaySync()\n}\nexit 0\n");

        // It runs twice so the final assert can show the second pass changes nothing.
        HookFix.EnsureNoQuackOnExit();
        var patched = File.ReadAllText(Hook);
        HookFix.EnsureNoQuackOnExit();

        Assert.DoesNotContain("SoundPlayer", patched);
        Assert.StartsWith("$deliveredLive = Send-Event\n# Ducking owns playback.", patched);
        Assert.EndsWith("stop the sounds).\nexit 0\n", patched);
        Assert.Equal(patched, File.ReadAllText(Hook));

        // This script has the same markers but nested braces on one line, so it is left byte for
        // byte.
        var other = "if (-not $deliveredLive) { if ($x) { $y } New-Object Media.SoundPlayer }\n";
        File.WriteAllText(Hook, other);
        HookFix.EnsureNoQuackOnExit();
        Assert.Equal(other, File.ReadAllText(Hook));
    }
}
