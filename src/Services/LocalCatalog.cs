/*
 * JSON shapes for a catalog file holding a list of entries. ServiceName and Domain default to
 * empty strings when their keys are absent, while Tag, Source and Entries stay null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BrabeRio.Services;

public sealed class LocalCatalogEntry
{
    [JsonPropertyName("tag")]
    public string Tag { get; set; }

    [JsonPropertyName("source")]
    public string Source { get; set; }

    [JsonPropertyName("service_name")]
    public string ServiceName { get; set; } = "";

    [JsonPropertyName("domain")]
    public string Domain { get; set; } = "";
}

public sealed class LocalCatalogFile
{
    [JsonPropertyName("entries")]
    public List<LocalCatalogEntry> Entries { get; set; }
}
