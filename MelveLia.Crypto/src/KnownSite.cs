namespace MelveLia.Crypto;

/// <summary>A site from MelveLia's site list, by the name it is known under.</summary>
public sealed record KnownSite(string Name);
