using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelveLia.Crypto;

/// <summary>
/// Local progress record for an interrupted chunked upload.
/// </summary>
public sealed class UploadState
{
    // Lifecycle states.
    public const string Uploading = "uploading";
    /// <summary>
    /// State holds one of these exact lowercase strings; changing a value changes what an existing
    /// State must match.
    /// </summary>
    public const string Finishing = "finishing";
    public const string Done      = "done";
    public const string Failed    = "failed";

    /// <summary>Surrogate id.</summary>
    public string Id { get; set; } = "";

    // Identity / target.
    public string?         Filename { get; set; }
    public string?         Purpose  { get; set; }

    // Geometry. PartSize is part-size, not file-size.
    public long Size      { get; set; }
    public long PartSize  { get; set; }
    /// <summary>
    /// Kept as int to match the int Part number in UploadPartDone and UploadPartUrl.
    /// </summary>
    public int  PartCount { get; set; }

    // Progress.
    public List<UploadPartDone> PartsDone { get; set; } = new();

    // Terminal fields.
    public string?              State    { get; set; }
    /// <summary>
    /// Both default to null, so readers must handle them being unset.
    /// </summary>
    public int?                 Status   { get; set; }
    public JsonElement?         Response { get; set; }
}

/// <summary>
/// One completed part with its ETag.
/// </summary>
public sealed record UploadPartDone(
    [property: JsonPropertyName("part")] int Part,
    [property: JsonPropertyName("etag")] string Etag,
    [property: JsonPropertyName("size")] long Size = 0);
