using System.IO;

namespace MelveLia.App;

// Whether the passwords vault can be touched this session. A vault already on this machine can be
// read back whatever the plan says; otherwise the sync entitlement gates. Shared by the surfaces
// that need it, so the gate has one definition.
internal static class PasswordsAccess
{
    // Probed each time rather than trusting a cached flag.
    public static bool Entitled
    {
        get
        {
            // Only I/O and access failures count as not entitled; any other exception reaches the
            // caller, and Available and IsOn then throw too, unless HoldsVault is true and
            // short-circuits the check.
            try
            {
                return MelveLia.App.Sync.VaultSyncService.PasswordsEntitled;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;                // fail closed
            }
        }
    }

    // A local vault stays theirs: its data must still be readable.
    public static bool HoldsVault => Crypto.PasswordsSwitch.Default.VaultExists;

    // Worth keeping the native host up for: something to serve there, or an entitlement that may add one.
    public static bool Available => HoldsVault || Entitled;

    // On here: a vault already on this machine, or the switch turned on by an entitled user.
    public static bool IsOn => HoldsVault || (Crypto.PasswordsSwitch.Default.TurnedOn && Entitled);
}
