namespace MelveLia.App.Views;

/// <summary>
/// Editing a stored password: the field shows a mask, and only a newly typed
/// value replaces what is stored.
/// </summary>
public static class PasswordEdit
{
    public const int MaskLength = 10;
    public const string Mask = "••••••••••";

    public static string ToSave(bool replacing, string? typed, string? stored)
    {
        var entered = typed ?? "";
        // An empty field keeps the stored value even when replacing, so this never clears a
        // password.
        if (replacing && entered.Length > 0)
        {
            return entered;
        }

        return stored ?? "";
    }
}
