namespace MelveLia.App.Views.Panes;

/// <summary>The Settings cog's MelveLia sign-in row, as the window wires it. Pure state in,
/// wording out, so the window holds no copy of its own.</summary>
public static class AccountRowWords
{
    public const string Connect = "Connect MelveLia account";
    /// <summary>
    /// SyncHint also opens its sentence with this text, so rewording it changes that hint as well.
    /// </summary>
    public const string SignInAgain = "Sign in again";
    public const string StopWaiting = "Stop waiting for the browser";
    public const string NotConnectedLine = "No MelveLia account connected";
    public const string SignedOutLine = "MelveLia signed this PC out.";
    public const string NotConnected = "Not connected";
    public const string SignedOut = "Signed out";

    /// Connect until this device holds a session, then sign in again; while waiting for the
    /// browser the same control cancels the wait.
    public static string Button(bool awaitingBrowser, bool connected, bool signedOut) =>
        awaitingBrowser ? StopWaiting : connected || signedOut ? SignInAgain : Connect;

    /// Disconnect removes a session, so it stays off the screen until there is one to remove.
    public static bool OffersDisconnect(bool connected, bool signedOut) => connected || signedOut;

    /// <summary>
    /// Only a signed-out PC gets its own line; every other state reads as no account connected.
    /// </summary>
    public static string Line(bool signedOut) => signedOut ? SignedOutLine : NotConnectedLine;

    public static string Status(bool signedOut) => signedOut ? SignedOut : NotConnected;

    /// The line under the connect row, telling what signing in means for the vault or for
    /// reminders.
    public static string ConnectRowLine(bool passwordsOn, bool connected, bool signedOut)
    {
        // Connected or signed out means this device has held a session, so the wording is signing
        // in rather than connecting.
        string verb = connected || signedOut ? "Signing in opens your browser." : "Connecting opens your browser to sign in.";
        return passwordsOn
            ? verb + " Your vault passphrase is separate from that sign-in."
            : verb + " Reminders ring on this PC once it is connected.";
    }

    /// The note under the connect button, naming the page the browser comes back to.
    public static string SyncHint(bool signedOut, string origin) =>
        (signedOut ? SignInAgain : "Connect") + " opens a browser on " + origin + ". Once you approve there, the card above says connected.";
}
