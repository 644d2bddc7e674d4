using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using MelveLia.App.Vault;

namespace MelveLia.App.Sync;

/// <summary>
/// The HTTP handler every call to the account goes through: no redirects (a token never follows one
/// off the origin), and only a certificate chain the system trusts; a refused chain is written to the
/// TLS log so support can see why sign-in failed.
/// </summary>
public static class PinnedHttp
{
    // The tests answer in place of the account server.
    internal static Func<HttpMessageHandler>? Replaced;

    /// <summary>
    /// A replacement set through Replaced wins over the real handler, so tests never reach the
    /// network.
    /// </summary>
    public static HttpMessageHandler Handler() => Replaced?.Invoke() ?? new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        SslOptions = new SslClientAuthenticationOptions { RemoteCertificateValidationCallback = Check },
    };

    private static bool Check(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        // Only a chain with no policy errors passes; everything below logs a refusal.
        if (errors == SslPolicyErrors.None) return true;
        try
        {
            // A null chain still logs the error line, with no certificate lines under it.
            var lines = chain?.ChainElements.Select(e => "  " + e.Certificate.Subject + " (" + e.Certificate.Thumbprint + ")") ?? [];
            File.AppendAllText(VaultPaths.TlsLogFile, $"{DateTimeOffset.UtcNow:O} refused: {errors}{Environment.NewLine}"
                + string.Join(Environment.NewLine, lines) + Environment.NewLine);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // The chain is refused even when the log could not be written.
        return false;
    }
}
