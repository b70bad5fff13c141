/*
 * Runs a loopback HTTP listener that accepts JSON posts for notification events, read and close
 * requests, and narration text. It also answers GET requests for a health check and the stored
 * item list. The accept loop starts each request on its own unawaited task, and each handler
 * updates Store and then raises one of the public Action callbacks. A posted event is upserted and
 * announced through OnItem, and its summary is then requested from a second local service on port
 * 4488 without waiting. OnSummary fires later, once that summary arrives. HookFix rewrites a
 * PowerShell hook script in the user profile, replacing its first SoundPlayer fallback block with
 * a comment.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace Ducking
{
    // Localhost webhook endpoint on :4477. It takes notification events and
    // read/close/narrate requests, and serves a health check and the event list.
    public class DuckServer
    {
        public Action<Item>? OnItem;
        public Action<Item>? OnSummary;
        public Action<List<string>>? OnRead;
        public Action<List<string>>? OnRemove;
        public Action<string>? OnAnimalAssigned;
        public Action<string>? OnNarrate;
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Static, so every DuckServer shares one client, and the 120 second timeout bounds each
        /// summary request.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };

        public void Start()
        {
            // The prefix binds loopback only; if Start throws, the method logs and returns before
            // the loop begins, so nothing is served.
            _listener.Prefixes.Add("http://127.0.0.1:4477/");
            try { _listener.Start(); }
            catch (Exception e) { App.Log("listener start failed: " + e.Message); return; }
            _ = Loop();
        }

        private async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once the listener is stopped or closed, and the catch
                // turns that into the loop's exit.
                try { ctx = await _listener.GetContextAsync(); }
                catch { break; }
                // Not awaited, so a slow body read on one request doesn't hold up accepting the
                // next.
                _ = Handle(ctx);
            }
        }

        private async Task Handle(HttpListenerContext ctx)
        {
            try
            {
                var req = ctx.Request; var res = ctx.Response;
                // A missing Url gives an empty path, which matches no route and ends in the 404
                // below.
                var path = req.Url?.AbsolutePath ?? "";
                var method = req.HttpMethod;

                if (method == "GET" && path == "/health")
                { Json(res, "{\"ok\":true}"); return; }

                if (method == "GET" && path == "/events")
                { Json(res, JsonSerializer.Serialize(Store.Items())); return; }

                if (method == "POST" && path == "/event")
                {
                    var body = await ReadBody(req);
                    Ev? ev = null;
                    // Malformed JSON leaves ev null, which the next check answers with ok:false.
                    try { ev = JsonSerializer.Deserialize<Ev>(body); } catch { }
                    // An event needs at least one of cwd, sound or text; rejection still returns
                    // status 200 with ok:false.
                    if (ev == null || (string.IsNullOrWhiteSpace(ev.cwd) && string.IsNullOrWhiteSpace(ev.sound) && string.IsNullOrWhiteSpace(ev.text)))
                    { Json(res, "{\"ok\":false}"); return; }
                    // A blank repo becomes "unknown", so the Store upsert and the animal lookup
                    // always get a non-empty key.
                    if (string.IsNullOrWhiteSpace(ev.repo)) ev.repo = "unknown";
                    var item = Store.Upsert(ev);
                    OnItem?.Invoke(item);
                    // Fire-and-forget: the reply below is sent before the summary service answers.
                    FetchSummary(item);
                    // OnAnimalAssigned fires only for a repo with no configured animal, and only
                    // when Assign returns non-null.
                    if (!Config.Animals.ContainsKey(item.repo) && AnimalAssign.Assign(item.repo) != null)
                        OnAnimalAssigned?.Invoke(item.repo);
                    Json(res, "{\"ok\":true,\"listeners\":1}"); return;
                }

                if (method == "POST" && path == "/read")
                {
                    var body = await ReadBody(req);
                    var closed = new List<string>();
                    try
                    {
                        using var doc = JsonDocument.Parse(body);
                        // A string "session" wins over "all", and "all" counts only when it is the
                        // JSON literal true.
                        if (doc.RootElement.TryGetProperty("session", out var s) && s.ValueKind == JsonValueKind.String)
                            closed = Store.MarkReadBySession(s.GetString() ?? "");
                        else if (doc.RootElement.TryGetProperty("all", out var all) && all.ValueKind == JsonValueKind.True)
                            closed = Store.MarkAllRead();
                    }
                    catch { }
                    // Bad JSON leaves the list empty, so no callback fires, but the client still
                    // gets ok:true.
                    if (closed.Count > 0) OnRead?.Invoke(closed);
                    Json(res, "{\"ok\":true}"); return;
                }

                if (method == "POST" && path == "/close")
                {
                    var body = await ReadBody(req);
                    var removed = new List<string>();
                    try
                    {
                        using var doc = JsonDocument.Parse(body);
                        if (doc.RootElement.TryGetProperty("session", out var s) && s.ValueKind == JsonValueKind.String)
                            removed = Store.RemoveBySession(s.GetString() ?? "");
                    }
                    catch { }
                    if (removed.Count > 0) OnRemove?.Invoke(removed);
                    Json(res, "{\"ok\":true}"); return;
                }

                if (method == "POST" && path == "/narrate")
                {
                    var body = await ReadBody(req);
                    string text = "";
                    try
                    {
                        using var doc = JsonDocument.Parse(body);
                        if (doc.RootElement.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String)
                            text = t.GetString() ?? "";
                    }
                    catch { }
                    if (!string.IsNullOrWhiteSpace(text)) OnNarrate?.Invoke(text);
                    Json(res, "{\"ok\":true}"); return;
                }

                // Any other method or path gets a 404 with an empty body.
                ctx.Response.StatusCode = 404; ctx.Response.Close();
            }
            catch (Exception e) { App.Log("handle error: " + e.Message); }
        }

        /// <summary>
        /// Decodes the whole body as UTF-8, whatever charset the request declares.
        /// </summary>
        private static async Task<string> ReadBody(HttpListenerRequest req)
        {
            using var sr = new StreamReader(req.InputStream, Encoding.UTF8);
            return await sr.ReadToEndAsync();
        }

        private async Task FetchSummary(Item item)
        {
            try
            {
                var payload = JsonSerializer.Serialize(new { text = item.text, repo = item.repo });
                var r = await _http.PostAsync("http://127.0.0.1:4488/summary",
                    new StringContent(payload, Encoding.UTF8, "application/json"));
                // A failed status leaves the item's summary as it was, with nothing logged.
                if (!r.IsSuccessStatusCode) return;
                using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
                // Save runs even when the summary is empty, but subscribers hear only about
                // non-empty ones; a non-string value throws and ends up in the log.
                if (doc.RootElement.TryGetProperty("summary", out var s))
                {
                    item.summary = s.GetString() ?? "";
                    Store.Save();
                    if (!string.IsNullOrEmpty(item.summary)) OnSummary?.Invoke(item);
                }
            }
            catch (Exception e) { App.Log("summary fetch failed: " + e.Message); }
        }

        /// <summary>
        /// Sets ContentLength64 before writing, then closes to finish the response; write errors,
        /// such as a client that has gone, are swallowed.
        /// </summary>
        private static void Json(HttpListenerResponse res, string s)
        {
            try
            {
                var b = Encoding.UTF8.GetBytes(s);
                res.ContentType = "application/json"; res.ContentLength64 = b.Length;
                res.OutputStream.Write(b, 0, b.Length); res.Close();
            }
            catch { }
        }
    }

    // Removes the hook's local quack-on-exit fallback. Without it, the hook would fall
    // through to a local quack whenever Ducking isn't running. Ducking not running is
    // then SILENT, so quitting really does stop the sounds. Idempotent.
    public static class HookFix
    {
        public static void EnsureNoQuackOnExit()
        {
            try
            {
                // The hook path resolves to .claude\hooks\notify-sound.ps1 under the user profile;
                // a missing file means nothing to patch.
                var hook = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "hooks", "notify-sound.ps1");
                if (!File.Exists(hook)) return;
                var text = File.ReadAllText(hook);
                // Matches an if (-not $deliveredLive ...) block whose body creates a
                // Media.SoundPlayer; the match runs to the first closing brace after that text.
                var rx = new Regex(@"if\s*\(\s*-not\s+\$deliveredLive[^{]*\{[^}]*New-Object\s+Media\.SoundPlayer[^}]*\}", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                // Once patched the pattern no longer matches, so later calls return here without
                // rewriting the file.
                if (!rx.IsMatch(text)) return;
                // A count of 1 replaces only the first matching block.
                var patched = rx.Replace(text, "# Ducking owns playback. When it isn't running we stay SILENT — no local quack\r\n# fallback (so quitting/exiting Ducking really does stop the sounds).", 1);
                File.WriteAllText(hook, patched);
                App.Log("hook patched: removed local quack-on-exit fallback");
            }
            catch (Exception e) { App.Log("hook patch err: " + e.Message); }
        }
    }
}
