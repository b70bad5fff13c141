/*
 * These tests check Store, which maps each repo case-insensitively to one Item. Upsert reuses and
 * resets an existing item, and MarkReadBySession and HideRepo change flags. Items lists items
 * newest first by ts, and Load reads the saved file back into a case-insensitive map.
 */
namespace Ducking.Tests;

public class StoreTests : Fresh
{
    [Fact]
    public void UpsertOfAKnownRepoStartsItAfresh()
    {
        var first = Store.Upsert(new Ev { repo = "app", text = "one", ts = 5 });
        // These fields are set so the next Upsert can be seen to clear them.
        first.read = true; first.hidden = true; first.summary = "old";

        // "APP" hits the same item, which keeps the spelling "app". Text and ts are replaced, read
        // and hidden are cleared, and the summary becomes empty.
        var again = Store.Upsert(new Ev { repo = "APP", text = "two", ts = 9 });

        Assert.Same(first, again);
        Assert.Equal(("app", "two", 9L, false, false, ""), (again.repo, again.text, again.ts, again.read, again.hidden, again.summary));
        // An event without ts still gets a positive one.
        Assert.True(Store.Upsert(new Ev { repo = "other" }).ts > 0);
    }

    [Fact]
    public void ReadBySessionUnhidesAndHideRepoHides()
    {
        var hiddenRead = Store.Upsert(new Ev { repo = "a", sessionId = "s" });
        hiddenRead.read = true; hiddenRead.hidden = true;
        Store.Upsert(new Ev { repo = "b", sessionId = "s" }).read = true;
        Store.Upsert(new Ev { repo = "c", sessionId = "s" });

        // Only newly read repos come back: b was already read, but a was read and hidden, so it is
        // listed and unhidden.
        Assert.Equal(new[] { "a", "c" }, Store.MarkReadBySession("s").Order());
        Assert.False(hiddenRead.hidden);
        Assert.All(Store.Items(), it => Assert.True(it.read));

        Store.HideRepo("c");
        // An unknown repo is ignored, and a hidden item still appears in Items.
        Store.HideRepo("missing");
        Assert.True(Store.ByRepo["c"].hidden);
        Assert.Equal(3, Store.Items().Count);
    }

    [Fact]
    public void ItemsAreNewestFirstAndLoadBackCaseInsensitive()
    {
        Store.Upsert(new Ev { repo = "Old", ts = 1 });
        Store.Upsert(new Ev { repo = "New", ts = 3, text = "saved" });
        Store.Upsert(new Ev { repo = "Mid", ts = 2 });
        Assert.Equal(new[] { "New", "Mid", "Old" }, Store.Items().Select(i => i.repo));

        // With this case-sensitive dictionary in place, "new" still matches after Load, and order
        // still follows ts rather than insertion.
        Store.ByRepo = new Dictionary<string, Item>();
        Store.Load();

        Assert.Equal("saved", Store.ByRepo["new"].text);
        Assert.Equal(new[] { "New", "Mid", "Old" }, Store.Items().Select(i => i.repo));
    }
}
