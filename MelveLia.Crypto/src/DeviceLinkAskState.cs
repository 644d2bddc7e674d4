using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelveLia.Crypto;

/// <summary>
/// The local memory behind the device's one "this device has been linked"
/// prompt. Two independent facts, deliberately not one flag: <c>Asked</c>
/// is "was this device ever shown the offer" — answered yes, no, or not at
/// all all count; <c>SawLinked</c> is "has this device ever positively
/// observed a link" — a fresh device has seen nobody linked, so asking "is
/// this really the first?" during that silence is speculation wearing the
/// costume of a question. Neither is authoritative about the server's truth,
/// and neither is tombstoned: this is just this device's own person not
/// being asked the same question twice, out of loyalty to the moment the ask
/// was answered.
/// </summary>
/// <param name="Asked">
/// Whether the link offer has been presented at all, answered or not.
/// </param>
/// <param name="SawLinked">
/// Whether a link has ever been positively observed.
/// </param>
public sealed record DeviceLinkAskState(bool Asked = false, bool SawLinked = false)
{
    /// <summary>
    /// The fixed file name of the state file.
    /// </summary>
    public const string FileName = "device-link-ask.json";

    /// <summary>
    /// Reads the state at <paramref name="path"/>, or the empty state if the
    /// file is absent or unreadable. A lost decision costs at most a re-ask; a
    /// failure to start over a prompt-history file, though, is a hard way to
    /// break the whole app — so read, access and parse failures degrade to "fresh".
    /// </summary>
    public static DeviceLinkAskState Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return new DeviceLinkAskState();

            StateFile? file = JsonSerializer.Deserialize<StateFile>(File.ReadAllText(path));
            // JSON that is literally null yields a null file, and keys missing from the object
            // keep their false defaults, so partial files load as "not asked, not seen".
            return new DeviceLinkAskState(file?.Asked ?? false, file?.SawLinked ?? false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new DeviceLinkAskState();
        }
    }

    /// <summary>Persists this state to <paramref name="path"/> durably.</summary>
    /// <exception cref="IOException">
    /// The state file's directory cannot be created, or the write itself fails.
    /// </exception>
    public void Save(string path)
    {
        // Unlike Load, Save fails loudly on a blank path.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // A bare file name gives an empty directory, and a root path gives null, so there is
        // nothing to create.
        string? dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        StateFile file = new() { Asked = Asked, SawLinked = SawLinked };
        DurableFile.WriteAllText(path, JsonSerializer.Serialize(file));
    }

    private sealed class StateFile
    {
        /// <summary>
        /// These key names are the on-disk format: renaming one makes existing files load that flag
        /// as false.
        /// </summary>
        [JsonPropertyName("asked")]
        public bool Asked { get; set; }

        [JsonPropertyName("saw_linked")]
        public bool SawLinked { get; set; }
    }
}
