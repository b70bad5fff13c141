using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Threading;

namespace Ducking;

// Announcement engine. One job at a time:
//   [animal duck sound] -> TTS speech of the item's summary -> next queued item
//
// Summaries and full texts are TTS'd by a local service and cached per repo.
// A cached full plays at once; otherwise the text is chunked at sentence ends
// and the next chunk's TTS is generated while the current one plays.
// Idle time prebuilds missing summary and full caches in the background.
public class Player
{
    public bool Muted { get; set; }
    public bool IsPaused => _paused;
    private readonly System.Windows.Threading.Dispatcher _ui;

    private MediaPlayer? _media;
    private TaskCompletionSource<bool>? _playTcs;
    /// <summary>
    /// Generation counter: every new job or stop bumps it, and any async step holding an older
    /// value abandons its work.
    /// </summary>
    private int _gen;
    private bool _active, _paused;
    private readonly Queue<Item> _queue = new();
    private readonly Dictionary<string, (string file, string text)> _full = new(StringComparer.OrdinalIgnoreCase);
    private readonly LinkedList<string> _fullOrder = new();
    private readonly Dictionary<string, (string file, string text)> _summary = new(StringComparer.OrdinalIgnoreCase);
    private readonly LinkedList<string> _summaryOrder = new();
    private const int FullCacheMax = 5;
    private const int SummaryCacheMax = 12;
    private bool _buildingFull;

    public Action<string>? OnFullReady;        // repo with a cached full -> UI
    public Action<Item>? OnAnnounceStart;      // duck start -> UI lights the row

    // One shared client for all TTS calls.
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(90) };

    public Player(System.Windows.Threading.Dispatcher ui) => _ui = ui;

    /// <summary>
    /// A cached full counts only if it was built from this exact text and the file still exists.
    /// </summary>
    public bool HasFull(Item? it) => it is not null && _full.TryGetValue(it.repo ?? "", out var f) && f.text == it.text && File.Exists(f.file);

    public void Enqueue(Item it)
    {
        if (Muted) return;
        // Runs on the UI thread so _active, _paused and _queue are only touched there.
        _ui.BeginInvoke(() => { if (!_active && !_paused) StartAnnounce(it); else _queue.Enqueue(it); });
    }

    public void Replay(Item it) => _ui.BeginInvoke(() => { Interrupt(); StartAnnounce(it); });

    public void PlayFull(Item it) => _ui.BeginInvoke(async () =>
    {
        Interrupt();
        // Claim a new generation before any await so an older job's continuations see themselves
        // as stale.
        var g = ++_gen; _active = true;
        try
        {
            if (_full.TryGetValue(it.repo ?? "", out var f) && f.text == it.text && File.Exists(f.file))
            { App.Log($"full play (cached) {it.repo}"); await PlayFile(g, f.file); return; }

            App.Log($"full stream {it.repo}");
            var chunks = Chunk(it.text);
            // Starts the first chunk's TTS before the loop; each iteration starts the next one
            // before playing, overlapping generation with playback.
            Task<string?>? next = chunks.Count > 0 ? BuildTts(chunks[0]) : null;
            for (var i = 0; i < chunks.Count && g == _gen; i++)
            {
                var part = await next!;
                next = i + 1 < chunks.Count ? BuildTts(chunks[i + 1]) : null;
                // Interrupted while waiting: discard the fresh temp file instead of playing it.
                if (g != _gen) { Delete(part); break; }
                if (part != null)
                {
                    await PlayFile(g, part);
                    Delete(part);
                }
            }
            // A prefetched chunk left over after an early exit must still be awaited so its temp
            // file can be deleted.
            if (next != null) { try { Delete(await next); } catch { } }
        }
        catch (Exception ex) { App.Log("full err: " + ex.Message); }
        finally { EndJob(g); }
    });

    // Speak arbitrary text, chunked like a full narration.
    public void SpeakText(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        _ui.BeginInvoke(async () =>
        {
            Interrupt();
            var g = ++_gen; _active = true;
            try
            {
                App.Log($"narrate");
                var chunks = Chunk(text);
                // Send the first so it starts sooner, then create each next one while the
                // previous is playing.
                Task<string?>? next = chunks.Count > 0 ? BuildTts(chunks[0]) : null;
                for (var i = 0; i < chunks.Count && g == _gen; i++)
                {
                    var part = await next!;
                    next = i + 1 < chunks.Count ? BuildTts(chunks[i + 1]) : null; // create ahead
                    if (g != _gen) { Delete(part); break; }
                    if (part != null) { await PlayFile(g, part); Delete(part); }
                }
                if (next != null) { try { Delete(await next); } catch { } }
            }
            catch (Exception ex) { App.Log("narrate err: " + ex.Message); }
            finally { EndJob(g); }
        });
    }

    private void Interrupt()
    {
        // Completes any pending playback await with false so the job waiting on it can unwind.
        _playTcs?.TrySetResult(false);
        try { _media?.Close(); } catch { }
        _media = null;
        _paused = false;
    }

    public void Stop() => _ui.BeginInvoke(() =>
    {
        // Unlike Interrupt, also bumps the generation and clears the queue, so running jobs stop
        // and nothing starts next.
        ++_gen; _playTcs?.TrySetResult(false);
        try { _media?.Close(); } catch { }
        _media = null; _queue.Clear(); _active = false; _paused = false;
    });

    // start building caches in the background when idle
    public void KickPrebuild() => _ui.BeginInvoke(() => { if (!_active && !_paused) _ = MaybePrebuildFull(); });

    // ---------- announce job (always plays the SUMMARY) ----------

    private void StartAnnounce(Item it)
    {
        var g = ++_gen; _active = true;
        _ = AnnounceJob(g, it);
    }

    private async Task AnnounceJob(int g, Item it)
    {
        App.Log($"announce repo={it.repo}");
        string? file = null;
        MediaPlayer? voice = null;
        try
        {
            // Prepare the speech before the duck so it is ready when the duck ends.
            file = await PrepareTts(g, it);
            // A newer job took over while the speech was being prepared.
            if (g != _gen) return;
            // Open the speech while the duck plays, held silent (Volume 0) until the duck ends.
            if (file is not null && File.Exists(file))
            {
                try
                {
                    // Opening at volume 0 lets media load during the duck sound so speech starts
                    // without a gap.
                    voice = new MediaPlayer { Volume = 0 };
                    voice.Open(new Uri(file));
                }
                catch { voice = null; }
            }
            OnAnnounceStart?.Invoke(it);
            await PlaySound(g, it);
            // Raise the volume and play as soon as the duck finishes.
            if (g == _gen && voice != null)
            {
                App.Log("speech play");
                await PlayPrepared(g, voice);
            }
        }
        catch (Exception ex) { App.Log("announce err: " + ex.Message); }
        finally
        {
            // Close the pre-opened player only if it never became the current _media; otherwise
            // Interrupt or the next play owns closing it.
            if (voice != null && _media != voice) try { voice.Close(); } catch { }
            EndJob(g);
        }
    }

    // The speech MediaPlayer was pre-opened during the duck; here we just raise
    // its volume and Play() it. MediaEnded/Failed signal playback completion.
    private Task<bool> PlayPrepared(int g, MediaPlayer mp)
    {
        var tcs = new TaskCompletionSource<bool>();
        // Stale generation: close the unused player so it is not leaked.
        if (g != _gen) { try { mp.Close(); } catch { } tcs.TrySetResult(false); return tcs.Task; }
        mp.MediaEnded += (_, _) => tcs.TrySetResult(true);
        mp.MediaFailed += (_, _) => tcs.TrySetResult(false);
        try { _media?.Close(); } catch { }
        _media = mp;
        _playTcs = tcs;
        mp.Volume = 0.5;
        // While paused the player is made current but not started; Resume calls Play on it.
        try { if (!_paused) mp.Play(); } catch { tcs.TrySetResult(false); }
        return tcs.Task;
    }

    private void EndJob(int g)
    {
        // A stale job finishing must not clear _active or dequeue on behalf of the newer job.
        if (g != _gen) return;
        _active = false;
        if (!_paused && _queue.Count > 0) { StartAnnounce(_queue.Dequeue()); return; }
        _ = MaybePrebuildFull();
    }

    // While idle: first build any missing summary cache, then the full narration
    // of the first item without a matching full cached. One build at a time;
    // each finished build re-kicks the pass. A cached entry with a different
    // text is stale and gets rebuilt.
    private async Task MaybePrebuildFull()
    {
        // _buildingFull keeps at most one background TTS build running.
        if (_buildingFull || _active || _paused) return;
        foreach (var it in Store.Items())
        {
            if (string.IsNullOrWhiteSpace(it.summary)) continue;
            if (_summary.TryGetValue(it.repo ?? "", out var s) && s.text == it.summary && File.Exists(s.file)) continue;
            _buildingFull = true;
            string? summaryFile = null;
            try
            {
                summaryFile = await BuildTts(it.summary!);
                if (summaryFile != null) { CacheSummary(it.repo ?? "", it.summary!, summaryFile); App.Log($"prebuilt summary {it.repo}"); }
            }
            catch { }
            finally { _buildingFull = false; }
            // Re-kick only on success; a failed build stops the pass until the next idle kick
            // instead of retrying in a loop.
            if (summaryFile != null && !_active && !_paused) _ = MaybePrebuildFull();
            return; // one at a time; the continuation re-kicks the pass
        }
        Item? target = null;
        foreach (var it in Store.Items())
        {
            if (string.IsNullOrWhiteSpace(it.text)) continue;
            if (_full.TryGetValue(it.repo ?? "", out var f) && f.text == it.text && File.Exists(f.file)) continue;
            target = it; break;
        }
        if (target is null) return;
        _buildingFull = true;
        string? file = null;
        try
        {
            file = await BuildTts(target.text!);
            if (file != null) { CacheFull(target.repo ?? "", target.text!, file); App.Log($"prebuilt full {target.repo}"); }
        }
        catch { }
        finally { _buildingFull = false; }
        if (file != null && !_active && !_paused) _ = MaybePrebuildFull();
    }

    private void CacheFull(string repo, string text, string file)
    {
        if (_full.TryGetValue(repo, out var old)) { Delete(old.file); _fullOrder.Remove(repo); }
        _full[repo] = (file, text);
        _fullOrder.AddFirst(repo);
        OnFullReady?.Invoke(repo);
        // Evicts least recently added repos beyond 5, deleting their files too.
        while (_fullOrder.Count > FullCacheMax)
        {
            var n = _fullOrder.Last; if (n == null) break;
            var r = n.Value; _fullOrder.RemoveLast();
            if (_full.TryGetValue(r, out var o)) { Delete(o.file); _full.Remove(r); }
        }
    }

    // ---------- the summary (always spoken on announce) ----------

    // Resolve what to speak: wait briefly for the item's own summary, else a
    // generic "Update from <repo>." line. The speech file is cached per repo.
    private async Task<string?> PrepareTts(int g, Item it)
    {
        // Polls every 150 ms, up to 20000 ms (about 133 checks), for a late-arriving summary;
        // stops early if interrupted.
        for (var waited = 0; string.IsNullOrEmpty(it.summary) && g == _gen; waited += 150)
        {
            if (waited >= 20000) break;
            await Task.Delay(150);
        }
        if (g != _gen) return null;
        var text = !string.IsNullOrWhiteSpace(it.summary) ? it.summary!
            : "Update from " + (string.IsNullOrWhiteSpace(it.repo) ? "your project" : it.repo) + ".";
        // The cache key is the repo but a hit also requires identical text, so a changed summary
        // rebuilds.
        if (_summary.TryGetValue(it.repo ?? "", out var e) && e.text == text && File.Exists(e.file)) return e.file;
        var file = await BuildTts(text);
        if (file == null && g == _gen)  // one quiet retry after a short pause, then give up silently
        {
            App.Log($"tts retry {it.repo}");
            await Task.Delay(500);
            file = await BuildTts(text);
        }
        if (file == null)
        {
            // no speech for this item (sound only)
            App.Log($"voice skipped (tts null) {it.repo}");
            return null;
        }
        CacheSummary(it.repo ?? "", text, file);
        return file;
    }

    private void CacheSummary(string repo, string text, string file)
    {
        if (_summary.TryGetValue(repo, out var old))
        {
            // Skip deleting when the same file is being re-cached, or the new entry would point at
            // a deleted file.
            if (old.file != file) Delete(old.file);
            _summaryOrder.Remove(repo);
        }
        _summary[repo] = (file, text);
        _summaryOrder.AddFirst(repo);
        while (_summaryOrder.Count > SummaryCacheMax)
        {
            var n = _summaryOrder.Last; if (n == null) break;
            var r = n.Value; _summaryOrder.RemoveLast();
            if (_summary.TryGetValue(r, out var o)) { Delete(o.file); _summary.Remove(r); }
        }
    }

    private async Task PlaySound(int g, Item it)
    {
        if (g != _gen) return;
        var a = Config.AnimalFor(it.repo, it.sound ?? "");
        var file = Path.Combine(AnimalAssign.SoundsDir, a + ".wav");
        // Duck sound plays only when NoDuck is off and a wav named after the animal exists;
        // otherwise it is silently skipped.
        if (!Config.NoDuck && !string.IsNullOrEmpty(a) && File.Exists(file)) await PlayFile(g, file);
    }

    private Task<bool> PlayFile(int g, string path)
    {
        var tcs = new TaskCompletionSource<bool>();
        if (g != _gen) { tcs.TrySetResult(false); return tcs.Task; }
        // Set before opening so Interrupt can cancel this playback even if Open throws.
        _playTcs = tcs;
        try
        {
            try { _media?.Close(); } catch { }
            _media = new MediaPlayer();
            _media.MediaEnded += (_, _) => tcs.TrySetResult(true);
            _media.MediaFailed += (_, _) => tcs.TrySetResult(false);
            _media.Open(new Uri(path));
            if (!_paused) _media.Play();
        }
        catch { tcs.TrySetResult(false); }
        return tcs.Task;
    }

    private async Task<string?> BuildTts(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Returns null rather than throwing on any failure; callers treat null as "no speech".
        if (Config.DontSpeak) return null;
        try
        {
            var body = JsonSerializer.Serialize(new { text });
            var r = await _http.PostAsync("http://127.0.0.1:4489/tts", new StringContent(body, Encoding.UTF8, "application/json"));
            if (!r.IsSuccessStatusCode) return null;
            var bytes = await r.Content.ReadAsByteArrayAsync();
            // A unique temp name per request so concurrent prefetches never collide.
            string tmp = Path.Combine(Path.GetTempPath(), "ducking_tts_" + Guid.NewGuid().ToString("N") + ".wav");
            await File.WriteAllBytesAsync(tmp, bytes);
            return tmp;
        }
        catch { return null; }
    }

    private static void Delete(string? f) { try { if (f != null && File.Exists(f)) File.Delete(f); } catch { } }

    // Break text into chunks at sentence ends, first chunk small so playback
    // starts sooner.
    private static List<string> Chunk(string text)
    {
        var list = new List<string>();
        text = (text ?? "").Trim();
        if (text.Length == 0) return list;
        var sb = new StringBuilder();
        // First chunk splits at a sentence end after 120 chars, later ones after 280; any chunk is
        // forced to split at 320 even mid-word.
        var target = 120;
        for (var k = 0; k < text.Length; k++)
        {
            var ch = text[k];
            sb.Append(ch);
            var boundary = ch == '.' || ch == '!' || ch == '?';
            // A sentence end counts only when followed by whitespace or end of text, so "3.5" or
            // "e.g.x" does not split.
            if ((boundary && (k + 1 >= text.Length || text[k + 1] == ' ' || text[k + 1] == '\n' || text[k + 1] == '\r') && sb.Length >= target) || sb.Length >= 320)
            {
                list.Add(sb.ToString().Trim());
                sb.Clear();
                target = 280;
            }
        }
        if (sb.Length > 0) list.Add(sb.ToString().Trim());
        list.RemoveAll(s => s.Length == 0);
        return list;
    }

    // ---------- pause / resume ----------

    public void Pause()
    {
        // Set immediately so jobs started before the UI callback runs will not call Play.
        _paused = true;
        _ui.BeginInvoke(() => { try { _media?.Pause(); } catch { } });
    }

    public void Resume()
    {
        _paused = false;
        _ui.BeginInvoke(() =>
        {
            try { _media?.Play(); } catch { }
            // Resuming drains the queue that Enqueue filled while paused.
            if (!_active && _queue.Count > 0) StartAnnounce(_queue.Dequeue());
        });
    }
}
