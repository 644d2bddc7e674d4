namespace MelveLia.Crypto;

/// <summary>
/// Enum members are numbered by position, so reordering them changes any value already held as a
/// number.
/// </summary>
public enum CompleteOutcome { Completed, Gone, Changed, Archived, ReadOnly, Failed, Unreachable }
/// <summary>
/// Members are numbered by position as well: Done is 0 and Retry is 4.
/// </summary>
public enum DeviceLinkOutcome
{
    /// <summary>It worked: the user is signed in. The page prepares and then continues to <c>/app</c>.</summary>
    Done,

    /// <summary>A wrong, expired or already-used code: back to the code entry, which flashes.</summary>
    CodeInvalid,

    /// <summary>The code came from a different login than the app has open: it can not be used with this account.</summary>
    OtherAccount,

    /// <summary>Refused for some other reason, shown with the request Id.</summary>
    Refused,

    /// <summary>Nothing happened: the network, or the phone is still saying the password first. Try again.</summary>
    Retry
}
// What adding a file can be refused for (FilesVM.Refusal), so the page can say why.
public enum FileAddRefusal { AtCap, NameTaken, NameEmpty, TooLarge, StorageFull, LoginInBin }
// What saving/removing a file body can be refused for (the worker's reply), so the page can say so. TooLarge /
// StorageFull / LoginInBin mean something specific happened; IdTaken is a rare race (a fresh random id)
// and FilesTab asks for a retry.
public enum FileRefusal { TooLarge, StorageFull, LoginInBin, IdTaken }
// Whether a signed-in instance owns this browser instance's identity, when one is generated locally.
public enum InstanceClaim { Owned, HandOver, Blocked }
// A photo or file's place between our Added changes and the server having them (the Saved changes caption
// and each row's state; no change is lost either way, they wait). Ready = the server has it (or it was
// never part of the Saved changes section); WaitingToUpload = it isn't, expected (a connection problem is
// why it isn't there); Gone / Unreadable = a local file we can't use.
public enum LoginFileState { Ready, WaitingToUpload, Gone, Unreadable }
public enum AlertSoundVerdict { Play, Quiet, Unknown }
public enum BreachCheckState { None, Done, Failed }
/// <summary>
/// Numbered by position too, so new separators go after Underscore to keep existing values.
/// </summary>
public enum PassphraseSeparator { Hyphen, Period, Space, None, Underscore }
public enum ReminderAccountCheck { Same, FirstSeen, SwitchedAccount, NeverLoaded }
public enum ToastActivationKind { Ignore, SetUp, Press, Open }
public enum ToastAudio { WindowsSound, Silent }
