/*
 * These tests check how AnimalAssign hands each project an animal. Only names with both a wav in
 * the sounds folder and a png in icons are available. A project whose name contains an animal gets
 * that one, and any other project gets an unused one. The choice is stored in Config.Animals, and
 * Recycle makes the animals of stored repos distinct, newest first.
 */
namespace Ducking.Tests;

public class AnimalAssignTests : Fresh
{
    [Fact]
    public void AvailableNeedsBothWavAndPng()
    {
        // With both folders empty, no animal is available, so Assign returns null.
        Assert.Empty(AnimalAssign.Available());
        Assert.Null(AnimalAssign.Assign("app"));

        Animals("owl", "dog");
        // Cat.wav with cat.png counts as "cat", so name matching ignores case. The yak has only a
        // wav, the emu only a png, and notes.txt is not a wav, so none of them appear.
        File.WriteAllBytes(Path.Combine(SoundsDir, "Cat.wav"), new byte[] { 1 });
        File.WriteAllBytes(Path.Combine(IconsDir, "cat.png"), new byte[] { 1 });
        File.WriteAllBytes(Path.Combine(SoundsDir, "yak.wav"), new byte[] { 1 });
        File.WriteAllBytes(Path.Combine(IconsDir, "emu.png"), new byte[] { 1 });
        File.WriteAllBytes(Path.Combine(SoundsDir, "notes.txt"), new byte[] { 1 });

        Assert.Equal(new[] { "cat", "dog", "owl" }, AnimalAssign.Available());
    }

    [Fact]
    public void AssignPrefersTheNamedAnimalThenAnUnusedOneAndKeepsIt()
    {
        Animals("cat", "dog", "owl");

        // "My-Owl-Site" contains "owl" in another case, so it gets owl even though cat and dog
        // sort first.
        Assert.Equal("owl", AnimalAssign.Assign("My-Owl-Site"));
        var second = AnimalAssign.Assign("backend");
        Assert.Contains(second, new[] { "cat", "dog" });
        // "owl-tools" also names owl, but owl is taken, so it gets the one animal left. The sorted
        // trio proves all three picks differ.
        var third = AnimalAssign.Assign("owl-tools");
        Assert.Equal(new[] { "cat", "dog", "owl" }, new[] { "owl", second, third }.Order());
        // Both calls return null: all three animals are taken, the first name already holds one
        // under another case, and the second is blank.
        Assert.Null(AnimalAssign.Assign("my-owl-site"));
        Assert.Null(AnimalAssign.Assign(" "));
        Assert.Equal(second, Config.Animals["backend"]);
    }

    [Fact]
    public void RecycleMakesAnimalsDistinctAndKeepsTheRest()
    {
        Animals("cat", "dog");
        Store.Upsert(new Ev { repo = "older", ts = 1 });
        Store.Upsert(new Ev { repo = "newer", ts = 2 });
        Config.Animals["older"] = "cat";
        Config.Animals["newer"] = "cat";
        Config.Animals["gone"] = "dog";

        // Ts 2 beats ts 1, so "newer" keeps cat and "older" moves to the free dog. "gone" has no
        // stored item and keeps dog even though "older" now shares it.
        AnimalAssign.Recycle();
        Assert.Equal(("cat", "dog", "dog"), (Config.Animals["newer"], Config.Animals["older"], Config.Animals["gone"]));

        // A third repo gets one of the two animals while the earlier pair stays where it was.
        Store.Upsert(new Ev { repo = "third", ts = 3 });
        AnimalAssign.Recycle();
        Assert.Equal(("cat", "dog"), (Config.Animals["newer"], Config.Animals["older"]));
        Assert.Contains(Config.Animals["third"], new[] { "cat", "dog" });
    }
}
