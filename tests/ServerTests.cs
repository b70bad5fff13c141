/*
 * These tests drive the shared DuckServer over HTTP and check its routes. /event stores, lists and
 * summarizes an item through the side summarizer, and gives its project an animal. /read and
 * /close act by session, /narrate passes text on, and /health answers while other paths give 404.
 * Each test sets only the callbacks it watches, after Fresh has cleared them all.
 */
using System.Net;
using System.Text.Json;

namespace Ducking.Tests;

public class ServerTests : Fresh
{
    [Fact]
    public async Task PostedEventIsStoredListedAndSummarized()
    {
        Item? announced = null;
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline inside
        // the OnSummary call.
        var summarized = new TaskCompletionSource<Item>(TaskCreationOptions.RunContinuationsAsynchronously);
        Server.Instance.OnItem = it => announced = it;
        // The task completes only for repo "app".
        Server.Instance.OnSummary = it => { if (it.repo == "app") summarized.TrySetResult(it); };

        var reply = await Server.Post("/event", new { sessionId = "s1", cwd = "/w/app", repo = "app", sound = "quack", text = "Tests pass now. Also renamed a file.", file = "/w/app/a.cs" });

        Assert.Equal("{\"ok\":true,\"listeners\":1}", reply);
        Assert.Equal("app", announced?.repo);
        var listed = JsonSerializer.Deserialize<List<Item>>(await Server.Http.GetStringAsync(Server.Url + "/events"))!;
        Assert.Equal(("app", "s1", "/w/app/a.cs"), (listed.Single().repo, listed.Single().sessionId, listed.Single().file));
        // The summary comes after the reply, so the test waits up to ten seconds. The summarizer
        // returns the repo plus the text up to the first ". ", which gives "app: Tests pass now.".
        var it = await summarized.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("app: Tests pass now.", Store.ByRepo["app"].summary);
        // OnSummary receives the very Item held in Store, and the summary is also written to
        // items.json.
        Assert.Same(Store.ByRepo["app"], it);
        Assert.Contains("app: Tests pass now.", File.ReadAllText(Path.Combine(App.DataDir, "items.json")));
    }

    [Fact]
    public async Task EmptyOrMalformedEventIsRefusedAndBlankRepoBecomesUnknown()
    {
        var fired = 0;
        Server.Instance.OnItem = _ => fired++;

        // With every field blank, the event is refused, and so is a body that is not JSON. Neither
        // refusal calls OnItem or stores anything.
        Assert.Equal("{\"ok\":false}", await Server.Post("/event", new { cwd = "", sound = " ", text = "", repo = "app" }));
        var r = await Server.Http.PostAsync(Server.Url + "/event", new StringContent("{not json"));
        Assert.Equal("{\"ok\":false}", await r.Content.ReadAsStringAsync());
        Assert.Equal(0, fired);
        Assert.Empty(Store.ByRepo);

        // A repo of only spaces is stored as "unknown".
        await Server.Post("/event", new { text = "done", repo = "  " });
        Assert.Equal("unknown", Store.Items().Single().repo);
    }

    [Fact]
    public async Task ReadMarksBySessionOrAllAndNeitherChangesNothing()
    {
        Store.Upsert(new Ev { repo = "a", sessionId = "s1", ts = 1 });
        Store.Upsert(new Ev { repo = "b", sessionId = "s2", ts = 2 });
        var calls = new List<List<string>>();
        Server.Instance.OnRead = repos => calls.Add(repos);

        // Only the s1 call marks anything, and it marks "a". An empty body does nothing, and so
        // does all given as the string "true". A session that matches nothing does nothing too,
        // even with all true.
        await Server.Post("/read", new { session = "s1" });
        await Server.Post("/read", new { });
        await Server.Post("/read", new { all = "true" });
        await Server.Post("/read", new { session = "nobody", all = true });
        Assert.Equal(new[] { "a" }, calls.Single());
        Assert.False(Store.ByRepo["b"].read);

        // all true marks the one unread item left, b, and passes only b to OnRead.
        Assert.Equal("{\"ok\":true}", await Server.Post("/read", new { all = true }));
        Assert.Equal(new[] { "b" }, calls[1]);
        Assert.True(Store.ByRepo["b"].read);
    }

    [Fact]
    public async Task CloseRemovesTheSessionsRepos()
    {
        Store.Upsert(new Ev { repo = "a", sessionId = "s1" });
        Store.Upsert(new Ev { repo = "b", sessionId = "s1" });
        Store.Upsert(new Ev { repo = "c", sessionId = "s2" });
        var calls = new List<List<string>>();
        Server.Instance.OnRemove = repos => calls.Add(repos);

        // An unknown session removes nothing and never calls OnRemove, so calls holds one entry.
        await Server.Post("/close", new { session = "nobody" });
        await Server.Post("/close", new { session = "s1" });

        // Both s1 repos arrive in one call in no fixed order, so they are sorted.
        Assert.Equal(new[] { "a", "b" }, calls.Single().Order());
        Assert.Equal("c", Store.Items().Single().repo);
    }

    [Fact]
    public async Task NarrateHandsOnTextButNotBlankText()
    {
        var said = new List<string>();
        Server.Instance.OnNarrate = said.Add;

        await Server.Post("/narrate", new { text = "  " });
        // Blank text and non-string text are not passed on.
        await Server.Post("/narrate", new { text = 5 });
        Assert.Equal("{\"ok\":true}", await Server.Post("/narrate", new { text = "Read this aloud." }));

        Assert.Equal(new[] { "Read this aloud." }, said);
    }

    [Fact]
    public async Task HealthAnswersAndUnknownPathsAre404()
    {
        Assert.Equal("{\"ok\":true}", await Server.Http.GetStringAsync(Server.Url + "/health"));
        Assert.Equal(HttpStatusCode.NotFound, (await Server.Http.GetAsync(Server.Url + "/nothing")).StatusCode);
        // A GET to /event is 404, so routes match on method as well as path.
        Assert.Equal(HttpStatusCode.NotFound, (await Server.Http.GetAsync(Server.Url + "/event")).StatusCode);
    }

    [Fact]
    public async Task EventAssignsItsProjectAnAnimalOnce()
    {
        Animals("cat", "dog", "owl");
        var assigned = new List<string>();
        Server.Instance.OnAnimalAssigned = assigned.Add;

        // "my-owl-site" contains owl, so it gets owl, and its second event does not fire
        // OnAnimalAssigned again.
        await Server.Post("/event", new { repo = "my-owl-site", text = "first" });
        await Server.Post("/event", new { repo = "my-owl-site", text = "second" });

        Assert.Equal(new[] { "my-owl-site" }, assigned);
        Assert.Equal("owl", Config.Animals["my-owl-site"]);
    }
}
