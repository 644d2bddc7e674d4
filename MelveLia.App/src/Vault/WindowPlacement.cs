using System;
using MelveLia.Crypto;

namespace MelveLia.App.Vault;

/// <summary>
/// Where the app's window was left the last time it was saved: one line,
/// <c>x,y,width,height</c>, in its own file.
/// </summary>
public static class WindowPlacement
{
    public const string FileName = "ui-window.txt";

    /// <summary>
    /// Recomputed on each access, so it follows VaultPaths.UseDirectory.
    /// </summary>
    public static string FilePath => System.IO.Path.Combine(VaultPaths.DirectoryPath, FileName);

    /// <summary>Null when nothing usable is saved.</summary>
    public static Rect? Load()
    {
        try
        {
            // A missing or unreadable file gives null. Exceptions other than these two still
            // propagate.
            return System.IO.File.Exists(FilePath) ? Parse(System.IO.File.ReadAllText(FilePath)) : null;
        }
        catch (System.IO.IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// The four numbers only if they are all there and sane: four integers and a
    /// size of at least 960 by 600. Anything else gives null, and the next save
    /// corrects the file.
    /// </summary>
    public static Rect? Parse(string? raw)
    {
        // Null is read as empty, which splits into one field and so gives null.
        var fields = (raw ?? "").Trim().Split(',');
        if (fields.Length != 4)
        {
            return null;
        }

        var values = new int[4];
        for (var at = 0; at < 4; at++)
        {
            // Fields are trimmed, so "10, 20, 1200, 800" parses. A number outside the int range
            // also gives null.
            if (!int.TryParse(fields[at].Trim(), out values[at]))
            {
                return null;
            }
        }

        // Only the size is checked. Negative X and Y are accepted as they stand.
        if (values[2] < 960 || values[3] < 600)
        {
            return null;
        }

        return new Rect(values[0], values[1], values[2], values[3]);
    }

    /// <summary>
    /// Remembers the window's rect. A window smaller than 960 by 600 is not
    /// saved, matching what <see cref="Parse"/> accepts.
    /// </summary>
    public static void Save(Rect rect)
    {
        // This uses the same bounds as Parse, so anything written here reads back.
        if (rect.Width < 960 || rect.Height < 600)
        {
            return;
        }

        try
        {
            // This creates the directory on a first save, before anything else has made it.
            System.IO.Directory.CreateDirectory(VaultPaths.DirectoryPath);
            DurableFile.WriteAllText(
                FilePath, $"{rect.X},{rect.Y},{rect.Width},{rect.Height}");
        }
        catch (System.IO.IOException) { } // best effort: a missing window position is not worth a crash
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>A saved window rect.</summary>
    public readonly record struct Rect(int X, int Y, int Width, int Height);
}
