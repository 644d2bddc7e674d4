using System.Runtime.Versioning;
using MelveLia.App.Reminders;
using MelveLia.Crypto;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace MelveLia.App;

/// <summary>Says why MelveLia did not start when its lock is held and no MelveLia runs: this launch has no window to say it in.</summary>
[SupportedOSPlatform("windows10.0.17763.0")]
internal static class InstanceBlockedToast
{
    public static void Show()
    {
        ToastAumid.Ensure();
        var doc = new XmlDocument();
        doc.LoadXml(ToastXml.Notice(SingleInstance.BlockedTitle, SingleInstance.BlockedBody, null, ""));
        ToastNotificationManager.CreateToastNotifier(ToastAumid.Id).Show(new ToastNotification(doc));
    }
}
