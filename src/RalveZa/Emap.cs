/*
 * Holds JSON data shapes: a document with a count, two strings and a list of entries, each entry
 * having two integers and a string, plus a plan that pairs such a document with an entry list, a
 * byte total and strings keyed by unsigned integers.
 */
using System.Collections.Generic;

namespace RalveZa;

public sealed class EmapEntry
{
    [System.Text.Json.Serialization.JsonPropertyName("h")] public long H { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("s")] public long S { get; set; }
    /// <summary>
    /// Defaults to empty, so an object with no "c" still gives a non-null string.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("c")] public string C { get; set; } = "";
}

public sealed class Emap
{
    [System.Text.Json.Serialization.JsonPropertyName("count")] public int Count { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("wdf")] public string Wdf { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("entries")] public List<EmapEntry> Entries { get; set; } = new();
}

public sealed class EntrySyncPlan
{
    /// <summary>
    /// Each required member must be set in the object initializer, or construction fails to
    /// compile.
    /// </summary>
    public required Emap Emap { get; init; }
    public required List<EmapEntry> NeedBlobs { get; init; }
    public required long DownloadBytes { get; init; }
    public required Dictionary<uint, string> LocalShas { get; init; }
}
