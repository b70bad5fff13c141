using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Ducking.Tests;

// Store, Config, the sounds folder and icons/ are shared statics: every test starts them empty.
public abstract class Fresh
{
    protected static readonly string SoundsDir = Path.Combine(App.Home, ".claude", "hooks", "sounds");
    protected static readonly string IconsDir = Path.Combine(AppContext.BaseDirectory, "icons");

    protected Fresh()
    {
        Store.ByRepo.Clear();
        Config.Animals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Config.NoDuck = Config.DontSpeak = Config.RecycledV1 = false;
        foreach (var f in Directory.GetFiles(App.DataDir)) File.Delete(f);
        foreach (var d in new[] { SoundsDir, IconsDir })
        {
            if (Directory.Exists(d)) Directory.Delete(d, true);
            Directory.CreateDirectory(d);
        }
        var s = Server.Instance;
        s.OnItem = s.OnSummary = null; s.OnRead = s.OnRemove = null; s.OnAnimalAssigned = s.OnNarrate = null;
    }

    // An animal is available when both its wav and its png are on disk.
    protected static void Animals(params string[] names)
    {
        foreach (var n in names)
        {
            File.WriteAllBytes(Path.Combine(SoundsDir, n + ".wav"), new byte[] { 1 });
            File.WriteAllBytes(Path.Combine(IconsDir, n + ".png"), new byte[] { 1 });
        }
    }
}

// One DuckServer on 127.0.0.1:4477 for the whole run, as the app starts it, and beside it a
// summarizer on 127.0.0.1:4488 whose summary is the repo and the text's first sentence.
public static class Server
{
    public const string Url = "http://127.0.0.1:4477";
    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    public static readonly DuckServer Instance = Start();

    static DuckServer Start()
    {
        var summarizer = new HttpListener();
        summarizer.Prefixes.Add("http://127.0.0.1:4488/");
        summarizer.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var ctx = await summarizer.GetContextAsync();
                using var doc = JsonDocument.Parse(await new StreamReader(ctx.Request.InputStream).ReadToEndAsync());
                var text = doc.RootElement.GetProperty("text").GetString() ?? "";
                var end = text.IndexOf(". ", StringComparison.Ordinal);
                var summary = doc.RootElement.GetProperty("repo").GetString() + ": " + (end < 0 ? text : text[..(end + 1)]);
                var b = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { summary }));
                ctx.Response.OutputStream.Write(b);
                ctx.Response.Close();
            }
        });
        var server = new DuckServer();
        server.Start();
        return server;
    }

    public static async Task<string> Post(string path, object body)
    {
        var r = await Http.PostAsJsonAsync(Url + path, body);
        return await r.Content.ReadAsStringAsync();
    }
}
