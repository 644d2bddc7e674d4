/*
 * Hashes every regular file under a root directory with SHA-256 and compares the result against an
 * expected map of relative path to hash. TryHash drives the recursive Walk, which fills one shared
 * case-insensitive dictionary. WhatChanged reports only the first difference it finds: a missing
 * file, then a rewritten one, then an added one.
 */
using System.Security.Cryptography;

namespace MelveLia.App.Update;

/// <summary>
/// Hashes the staged update tree so the helper can refuse a payload rewritten
/// after staging.
/// </summary>
internal static class StagedTree
{
    public static Dictionary<string, string>? TryHash(string root)
    {
        // Keys ignore case, so "Bin\A.dll" and "bin\a.dll" count as the same file.
        var into = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var dir = new DirectoryInfo(Path.GetFullPath(root));
            // A false result from Walk throws away the partial map.
            return Walk(dir, dir.FullName, into) ? into : null;
        }
        catch (Exception)
        {
            // Any read or hashing error also gives null, which WhatChanged reports as an
            // unreadable tree.
            return null;
        }
    }

    /// <summary>Null when the tree is exactly what was packaged; otherwise the first change.</summary>
    public static string? WhatChanged(string root, IReadOnlyDictionary<string, string> expected)
    {
        var actual = TryHash(root);
        if (actual is null)
        {
            return "tree could not be read";
        }

        foreach (var (name, sha) in expected)
        {
            if (!actual.TryGetValue(name, out var seen))
            {
                return $"missing {name}";
            }

            // Sha256 produces lowercase hex, so expected hashes must be lowercase too.
            if (!seen.Equals(sha, StringComparison.Ordinal))
            {
                return $"rewritten {name}";
            }
        }

        foreach (var name in actual.Keys)
        {
            if (!expected.ContainsKey(name))
            {
                return $"added {name}";
            }
        }

        return null;
    }

    private static bool Walk(DirectoryInfo dir, string root, Dictionary<string, string> into)
    {
        foreach (var entry in dir.EnumerateFileSystemInfos())
        {
            // A symlink or junction rejects the whole tree instead of being followed.
            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return false;
            }

            if (entry is DirectoryInfo sub)
            {
                if (!Walk(sub, root, into))
                {
                    return false;
                }
            }
            else if (entry is FileInfo file)
            {
                var rel = Path.GetRelativePath(root, file.FullName);
                into[rel] = Sha256(file.FullName);
            }
            else
            {
                return false;
            }
        }

        return true;
    }

    private static string Sha256(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
