using System;
using System.IO;

namespace MelveLia.Crypto;

/// <summary>
/// An already running desktop session's receiver for the device-link
/// launch. The file carries the link code from the process started
/// for the link to the session that can finish the pairing.
/// </summary>
public sealed class DeviceLinkInbox
{
    public const string FileName = "device-link-code.txt";

    public DeviceLinkInbox(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        DirectoryPath = directory;
        FilePath = System.IO.Path.Combine(directory, FileName);
    }

    public string DirectoryPath { get; }
    public string FilePath { get; }

    public void Put(string code)
    {
        // Checking before writing means the file only ever holds a well-formed code.
        if (!DeviceLink.IsCode(code))
        {
            throw new ArgumentException("not a link code", nameof(code));
        }
        System.IO.Directory.CreateDirectory(DirectoryPath);
        DurableFile.WriteAllText(FilePath, code);
    }

    public string Take()
    {
        string contents;
        try
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }
            // Deleting right after reading spends the code once; a second Take returns null.
            contents = File.ReadAllText(FilePath);
            File.Delete(FilePath);
        }
        catch (IOException)
        {
            // Another racing consumer, or a transient filesystem state,
            // just means this entry is not ours to spend.
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }

        // Trim allows a trailing newline, and the file is rechecked because it may have been
        // changed since Put.
        string code = contents.Trim();
        return DeviceLink.IsCode(code) ? code : null;
    }
}
