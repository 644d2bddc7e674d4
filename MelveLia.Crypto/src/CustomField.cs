namespace MelveLia.Crypto;

/// <summary>A named field the user added to an item; a concealed one is shown as dots.</summary>
public sealed record CustomField(string Name, string Value, bool Concealed);
