namespace MelveLia.App.Views;

/// <summary>The answer to logins that vanished from this PC's store (<see cref="VaultDialogs.ReviewHeldDeletesAsync"/>).</summary>
public enum HeldDeleteChoice
{
    /// <summary>
    /// The first member, so a default value of this type is neither Restore nor Delete.
    /// </summary>
    None,
    Restore,
    Delete,
}
