/*
 * Plain data classes: Ev for queue entries and Item for HUD rows. All string properties default to
 * empty rather than null.
 */
namespace Ducking;

// queue.json entries.
public class Ev
{
    public int id { get; set; }
    public long ts { get; set; }
    public string sessionId { get; set; } = "";
    public string cwd { get; set; } = "";
    public string repo { get; set; } = "";
    public string sound { get; set; } = "";
    public string text { get; set; } = "";
    public string file { get; set; } = "";
}

// An item shown in the HUD: event fields plus summary and read state.
public class Item
{
    public long ts { get; set; }
    public bool read { get; set; }
    public bool hidden { get; set; }
    /// <summary>
    /// Player keys its per-repo caches on this value, comparing case-insensitively.
    /// </summary>
    public string repo { get; set; } = "";
    public string sound { get; set; } = "";
    public string sessionId { get; set; } = "";
    /// <summary>
    /// Filled separately from text; Player waits up to about twenty seconds for it before falling
    /// back to a generic line.
    /// </summary>
    public string summary { get; set; } = "";
    public string text { get; set; } = "";
    public string file { get; set; } = "";
    public string cwd { get; set; } = "";
}
