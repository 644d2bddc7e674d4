using MelveLia.App.Vault;
using MelveLia.Crypto;

namespace MelveLia.App.Sync;

/// <summary>The MelveLia site this PC talks to, as saved in Settings; production when none is.</summary>
public sealed class SiteOriginSettings(string path)
{
    public static SiteOriginSettings Default { get; } = new(Path.Combine(VaultPaths.DirectoryPath, "site-origin.txt"));

    /// <summary>The saved origin as written, even one sync refuses, so Settings can say which it is.</summary>
    public string ResolvedOrigin()
    {
        string saved = SettingFile.Read(path) ?? "";
        // A missing or empty file means production. A saved origin that Normalize rejects is still
        // returned, with trailing slashes trimmed, so Settings can show what is saved.
        return saved.Length == 0 ? SiteOrigin.Production : SiteOrigin.Normalize(saved) ?? saved.TrimEnd('/');
    }

    /// <summary>Points this PC at <paramref name="origin"/>; production clears the saved one.</summary>
    public void SetOverride(string origin)
    {
        string normalized = SiteOrigin.Normalize(origin) ?? throw new ArgumentException("MelveLia does not know " + origin, nameof(origin));
        // Production is never written; deleting the file makes ResolvedOrigin fall back to it.
        if (normalized == SiteOrigin.Production) { if (File.Exists(path)) File.Delete(path); return; }
        SettingFile.Write(path, normalized);
    }
}

/// <summary>Whether the files on logins are kept on this PC, or fetched each time they are opened.</summary>
public sealed class KeepFilesSettings(string folder)
{
    private string FilePath => Path.Combine(folder, "keep-files.txt");

    /// <summary>
    /// Anything but "1" after trimming, or no file at all, means files are not kept.
    /// </summary>
    public bool KeepOnThisPc => File.Exists(FilePath) && File.ReadAllText(FilePath).Trim() == "1";

    public void Save(bool keep)
    {
        SettingFile.Write(FilePath, keep ? "1" : "0");
    }
}
