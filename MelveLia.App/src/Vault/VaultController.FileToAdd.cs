/*
 * Nests an immutable record pairing a path with a name in VaultController, compared by value.
 */
namespace MelveLia.App.Vault;

public sealed partial class VaultController
{
    public sealed record FileToAdd(string Path, string Name);
}
