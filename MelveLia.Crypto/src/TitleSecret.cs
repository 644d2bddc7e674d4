namespace MelveLia.Crypto;

/// <summary>A secret found in an item's title, and the field it belongs in.</summary>
public sealed record TitleSecret(string Field, string Value);
