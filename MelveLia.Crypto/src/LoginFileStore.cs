/*
 * Keeps each blob as one file, named by its id, in a single folder, and checks every id before a
 * path is built from it.
 */
namespace MelveLia.Crypto;

/// <summary>A folder of sealed file blobs on this PC, one file per blob id.</summary>
public sealed class LoginFileStore(string directory)
{
    public string Directory { get; } = Path.GetFullPath(directory);

    public void Write(string id, byte[] blob)
    {
        ArgumentNullException.ThrowIfNull(blob);
        System.IO.Directory.CreateDirectory(Directory);
        string path = PathOf(id);
        // Writing to a ".tmp" file and then moving it over the target means the id's name never
        // holds a half-written blob; a failed write leaves at most a stray ".tmp", which
        // TotalBytes skips.
        string temp = path + ".tmp";
        File.WriteAllBytes(temp, blob);
        File.Move(temp, path, true);
    }

    public byte[]? Read(string id) => File.Exists(PathOf(id)) ? File.ReadAllBytes(PathOf(id)) : null;

    public bool Has(string id) => File.Exists(PathOf(id));

    /// <summary>The bytes the blobs here take.</summary>
    public long TotalBytes() => System.IO.Directory.Exists(Directory)
        ? new DirectoryInfo(Directory).EnumerateFiles().Where(f => f.Extension != ".tmp").Sum(f => f.Length) : 0;

    public void Delete(string id)
    {
        if (File.Exists(PathOf(id)))
            File.Delete(PathOf(id));
    }

    private string PathOf(string id)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        // Only ASCII letters, digits, '-' and '_' are allowed, up to 128 characters, so an id
        // cannot hold separators or dots: "a/b" throws, and no id can end in ".tmp".
        if (id.Length > 128 || !id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            throw new ArgumentException("not a file id", nameof(id));
        return Path.Combine(Directory, id);
    }
}
