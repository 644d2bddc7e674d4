using System.Text.Json.Serialization;

namespace MelveLia.Crypto;

/// <summary>
/// One part number and the URL to upload it to.
/// </summary>
public sealed record UploadPartUrl(
    [property: JsonPropertyName("part")] int    Part,
    [property: JsonPropertyName("url")]  string Url);
