using System.Security;
using MelveLia.App.Vault;
using MelveLia.Crypto;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace MelveLia.App.Sync;

/// <summary>
/// This PC's link with the account's browser reminders (NativeDeviceLinkApi), on the connected
/// session: its status, setting it up, redeeming the code a <c>melvelia://link</c> brings, forgetting
/// it, and the one ask after a reminder rang while nothing is linked.
/// </summary>
public static class DeviceLinks
{
    // The account's page that links the browser to this PC by the code minted for it.
    private const string SetUpPath = "/app/device-link";

    private static string AskStateFile => Path.Combine(VaultPaths.DirectoryPath, DeviceLinkAskState.FileName);

    /// <summary>What the account says about links, or null when it could not say.</summary>
    public static async Task<DeviceLinkStatus?> StatusAsync()
    {
        var answer = await WithApiAsync(api => api.StatusAsync()).ConfigureAwait(false);
        if (answer?.Status is { } status) Remember(s => DeviceLinkAsk.Observe(s, status));
        return answer?.Status;
    }

    public static async Task<bool> AnyLinkedAsync() => (await StatusAsync().ConfigureAwait(false))?.Linked > 0;

    /// <summary>Mints a code for this PC and opens the account's link page with it in the browser.
    /// False when the account gave no code or the browser could not be opened.</summary>
    public static async Task<bool> SetUpAsync()
    {
        Remember(s => s with { Asked = true });
        var mint = await WithApiAsync(api => api.MintCodeAsync()).ConfigureAwait(false);
        if (mint is not { Outcome: DeviceLinkOutcome.Done, Code: { } code }) return false;
        return LinkOpener.Open(SiteOrigin.MarkWindowsHost(
            VaultSyncService.Origin() + SetUpPath + "?code=" + Uri.EscapeDataString(code)));
    }

    /// <summary>Redeems a link code with the account; true once the account counts this PC linked.</summary>
    public static async Task<bool> RedeemAsync(string code)
    {
        if (!DeviceLink.IsCode(code)) return false;
        var answer = await WithApiAsync(api => api.RedeemAsync(code)).ConfigureAwait(false);
        if (answer is not { Outcome: DeviceLinkOutcome.Done, Status: { } status }) return false;
        Remember(s => DeviceLinkAsk.Observe(s, status));
        return status.Linked > 0;
    }

    /// <summary>Unlinks this PC at the account and forgets what it was asked.</summary>
    public static async Task ForgetThisPcAsync()
    {
        var answer = await WithApiAsync(api => api.UnlinkAsync()).ConfigureAwait(false);
        if (answer is { Outcome: DeviceLinkOutcome.Done } && File.Exists(AskStateFile)) File.Delete(AskStateFile);
    }

    /// <summary>A reminder rang: a minute later, when the account offers a link and none was seen or
    /// asked about, the ask is shown once.</summary>
    public static void AfterRing() => _ = Task.Run(async () =>
    {
        await Task.Delay(DeviceLinkAsk.AfterRing).ConfigureAwait(false);
        var status = await StatusAsync().ConfigureAwait(false);
        if (!DeviceLinkAsk.ShouldAsk(DeviceLinkAskState.Load(AskStateFile), status)) return;
        Remember(s => s with { Asked = true });
        ShowAsk();
    });

    private static void ShowAsk()
    {
        var xml = new XmlDocument();
        xml.LoadXml($"""
            <toast launch="{DeviceLinkAsk.SetUpArgument}"><visual><binding template="ToastGeneric">
            <text>{SecurityElement.Escape(DeviceLinkAsk.AskTitle)}</text><text>{SecurityElement.Escape(DeviceLinkAsk.AskBody)}</text>
            </binding></visual><actions><action content="{DeviceLinkAsk.SetUpLabel}" arguments="{DeviceLinkAsk.SetUpArgument}"/></actions></toast>
            """);
        try { ToastNotificationManager.CreateToastNotifier("MelveLia.App").Show(new ToastNotification(xml)); }
        catch (Exception) { ToastNotificationManager.CreateToastNotifier().Show(new ToastNotification(xml)); }
    }

    private static void Remember(Func<DeviceLinkAskState, DeviceLinkAskState> change)
    {
        var before = DeviceLinkAskState.Load(AskStateFile);
        var after = change(before);
        if (after != before) after.Save(AskStateFile);
    }

    // Runs one call on the connected session; null when not connected or the account cannot be reached.
    private static async Task<T?> WithApiAsync<T>(Func<NativeDeviceLinkApi, Task<T>> call) where T : class
    {
        if (!VaultSyncService.IsConnected || !VaultSyncService.CanSyncOrigin()) return null;
        var token = await VaultSyncService.TryAccessTokenAsync().ConfigureAwait(false);
        if (string.IsNullOrEmpty(token)) return null;
        try
        {
            using var http = new HttpClient(PinnedHttp.Handler()) { Timeout = TimeSpan.FromSeconds(15) };
            var api = new NativeDeviceLinkApi(http, VaultSyncService.Origin());
            api.SetBearer(token);
            return await call(api).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return null; }
    }
}
