namespace MelveLia.App;

/// <summary>What a launch is for: the vault's window, or only the work its link carries.</summary>
public enum ColdStartKind { OpenVault, LinkOnly, Background }

/// <summary>
/// The window a launch opens, from its arguments: <c>--passwords</c> (melvelia-proxy asking for an unlock) and a plain
/// launch open the vault; a <c>melvelia:</c> link is handled without one; Windows' start-up run (<see cref="BackgroundSwitch"/>)
/// stays in the tray.
/// </summary>
public static class ColdStart
{
    public const string PasswordsSwitch = "--passwords";
    public const string BackgroundSwitch = "--background";

    public static ColdStartKind Run() => For(Environment.GetCommandLineArgs().Skip(1).ToArray());

    internal static ColdStartKind For(string[] args)
    {
        if (args.Any(a => a.Equals(PasswordsSwitch, StringComparison.OrdinalIgnoreCase))
            || args.Any(ProtocolRegistration.IsPasswordsLink)) return ColdStartKind.OpenVault;
        if (args.Any(a => a.StartsWith(ProtocolRegistration.Scheme + ":", StringComparison.OrdinalIgnoreCase)))
            return ColdStartKind.LinkOnly;
        if (args.Any(a => a.Equals(BackgroundSwitch, StringComparison.OrdinalIgnoreCase))) return ColdStartKind.Background;
        return ColdStartKind.OpenVault;
    }
}
