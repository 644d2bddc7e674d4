namespace MelveLia.Crypto;

/// <summary>One website a login fills on, and how far the match reaches.</summary>
public sealed record Website(string Url, WebsiteMatch Match);

/// <summary>
/// Members take values in order, so WholeSite is 0 and is what default(WebsiteMatch) gives.
/// </summary>
public enum WebsiteMatch { WholeSite, ThisAddress, Never }
