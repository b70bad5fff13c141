/*
 * These tests check Config's config.json in App.DataDir. Load sets each flag only from a JSON
 * true, drops empty or null animals and keys animals case-insensitively. AnimalFor falls back to
 * the given sound, and Save followed by Load round-trips.
 */
namespace Ducking.Tests;

public class ConfigTests : Fresh
{
    static readonly string FilePath = Path.Combine(App.DataDir, "config.json");

    [Fact]
    public void LoadTakesOnlyJsonTrueAndSkipsEmptyAnimals()
    {
        // Here dontSpeak is the string "true" and recycledV1 the number 1, so neither counts as
        // true.
        File.WriteAllText(FilePath, "{\"noDuck\":true,\"dontSpeak\":\"true\",\"recycledV1\":1,\"animals\":{\"App\":\"cat\",\"Blank\":\"\",\"None\":null}}");
        // These flags start true so the test proves Load resets them to false rather than leaving
        // them.
        Config.DontSpeak = Config.RecycledV1 = true;

        Config.Load();

        Assert.Equal((true, false, false), (Config.NoDuck, Config.DontSpeak, Config.RecycledV1));
        Assert.Equal("cat", Config.Animals["app"]);
        Assert.Single(Config.Animals);
    }

    [Fact]
    public void AnimalForPrefersTheMappingThenTheFallbackAndIsNeverNull()
    {
        Config.Animals["app"] = "cat";

        Assert.Equal("cat", Config.AnimalFor("APP", "quack"));
        Assert.Equal("quack", Config.AnimalFor("other", "quack"));
        Assert.Equal("quack", Config.AnimalFor("", "quack"));
        // A null fallback comes back as an empty string, not null.
        Assert.Equal("", Config.AnimalFor("other", null!));
    }

    [Fact]
    public void SaveThenLoadRoundTrips()
    {
        Config.NoDuck = Config.RecycledV1 = true;
        Config.Animals["App"] = "owl";
        Config.Save();
        Config.NoDuck = Config.RecycledV1 = false;
        // Even with this case-sensitive dictionary in place, "app" finds "App" after Load, so Load
        // builds its own case-insensitive map.
        Config.Animals = new Dictionary<string, string>();

        Config.Load();

        Assert.Equal((true, false, true), (Config.NoDuck, Config.DontSpeak, Config.RecycledV1));
        Assert.Equal("owl", Config.Animals["app"]);
    }
}
