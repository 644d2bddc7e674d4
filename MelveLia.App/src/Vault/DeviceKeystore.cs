using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using MelveLia.Crypto;
using Windows.Security.Credentials;

namespace MelveLia.App.Vault;

/// <summary>What protects this PC's copy of the Secret Key on disk.</summary>
public enum DeviceWrapKind { None, Dpapi, Hello, Unknown }

/// <param name="HelloSupported">Windows Hello is set up on this PC.</param>
/// <param name="HelloRequested">The user asked for the Secret Key to be wrapped to Windows Hello.</param>
/// <param name="OnDisk">What actually wraps the copy on disk.</param>
/// <param name="DeviceKeyStranded">The copy is wrapped to a Hello credential that is gone.</param>
public sealed record DeviceKeystoreStatus(bool HelloSupported, bool HelloRequested, DeviceWrapKind OnDisk, bool DeviceKeyStranded);

/// <summary>
/// This PC's keystore for the vault's copy of the Secret Key: DPAPI for the Windows account, or,
/// when asked for, a key only MelveLia's Windows Hello credential can give. The Hello key is the
/// SHA-256 of the credential's signature over a random challenge kept in the wrap; an RSA signature
/// is the same every time, which <see cref="PrepareWindowsHello"/> checks before anything uses it.
/// </summary>
public sealed class DeviceKeystore : IDeviceKeystore
{
    /// <summary>
    /// Every Hello wrap is tied to the credential with this name. Renaming it leaves those wraps
    /// unable to open.
    /// </summary>
    private const string CredentialName = "MelveLia Secret Key";
    /// <summary>
    /// The first byte of every wrap. Changing either tag makes files already written read as
    /// Unknown.
    /// </summary>
    private const byte DpapiTag = 1;
    private const byte HelloTag = 2;
    private const int ChallengeBytes = 32;
    /// <summary>
    /// DPAPI needs this same entropy to unprotect. Changing it breaks every existing DPAPI wrap.
    /// </summary>
    private static readonly byte[] Entropy = "MelveLia device Secret Key"u8.ToArray();

    /// <summary>
    /// Asked once per instance. A change to Hello set up after the first ask is not seen.
    /// </summary>
    private readonly Lazy<bool> _helloSupported = new(() => Wait(KeyCredentialManager.IsSupportedAsync()));

    public DeviceKeystore(string directory)
    {
        Settings = new HelloSetting(Path.Combine(directory, "windows-hello.txt"));
    }

    public HelloSetting Settings { get; }

    public byte[] Wrap(byte[] secret)
    {
        ArgumentNullException.ThrowIfNull(secret);
        // Without the Hello credential (Hello reset or gone from this PC) the copy goes under the Windows account.
        if (!Settings.UseWindowsHello || !CredentialExists())
            return [DpapiTag, .. ProtectedData.Protect(secret, Entropy, DataProtectionScope.CurrentUser)];
        var challenge = RandomNumberGenerator.GetBytes(ChallengeBytes);
        var key = HelloKey(challenge);
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        var sealedBytes = new byte[secret.Length];
        using (var aes = new AesGcm(key, tag.Length))
            aes.Encrypt(nonce, secret, sealedBytes, tag, new byte[] { HelloTag });
        key.Wipe();
        // Layout: tag, 32-byte challenge, 12-byte nonce, 16-byte GCM tag, then the sealed bytes. A
        // 32-byte secret makes 1 + 32 + 12 + 16 + 32 = 93 bytes.
        return [HelloTag, .. challenge, .. nonce, .. tag, .. sealedBytes];
    }

    public byte[] Unwrap(byte[] wrapped)
    {
        ArgumentNullException.ThrowIfNull(wrapped);
        switch (KindOf(wrapped))
        {
            case DeviceWrapKind.Dpapi:
                return ProtectedData.Unprotect(wrapped[1..], Entropy, DataProtectionScope.CurrentUser);
            case DeviceWrapKind.Hello:
                // Offsets for that layout: nonce at 33, tag at 45, sealed bytes from 61.
                int nonceAt = 1 + ChallengeBytes, tagAt = nonceAt + AesGcm.NonceByteSizes.MaxSize,
                    sealedAt = tagAt + AesGcm.TagByteSizes.MaxSize;
                // The Hello key comes from signing the stored challenge again. It opens only if
                // the credential signs as it did at Wrap.
                var key = HelloKey(wrapped[1..nonceAt]);
                var secret = new byte[wrapped.Length - sealedAt];
                try
                {
                    using var aes = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
                    // A wrong key or altered bytes make Decrypt throw. The key is wiped either
                    // way.
                    aes.Decrypt(wrapped[nonceAt..tagAt], wrapped[sealedAt..], wrapped[tagAt..sealedAt], secret, new byte[] { HelloTag });
                }
                finally { key.Wipe(); }
                return secret;
            default:
                throw new CryptographicException("This PC's copy of the Secret Key is in a form MelveLia does not know.");
        }
    }

    public bool CanUnwrap(byte[] wrapped)
    {
        ArgumentNullException.ThrowIfNull(wrapped);
        switch (KindOf(wrapped))
        {
            case DeviceWrapKind.Dpapi:
                try
                {
                    // DPAPI is tested by really unprotecting, and the result is wiped at once.
                    ProtectedData.Unprotect(wrapped[1..], Entropy, DataProtectionScope.CurrentUser).Wipe();
                    return true;
                }
                catch (CryptographicException) { return false; }
            case DeviceWrapKind.Hello:
                // Only checks that the credential exists. It does not ask Hello to sign, so a true
                // answer does not promise Unwrap will succeed.
                return CredentialExists();
            default:
                return false;
        }
    }

    /// <summary>
    /// Before the setting turns on: creates the Hello credential and checks that it signs the same
    /// challenge the same way twice. Null when ready, else what went wrong. Turning it off needs nothing.
    /// </summary>
    public string? PrepareWindowsHello(bool on)
    {
        if (!on) return null;
        if (!_helloSupported.Value) return "Windows Hello is not set up on this PC.";
        // ReplaceExisting makes a new key pair. Anything wrapped to the old credential no longer
        // opens.
        var created = Wait(KeyCredentialManager.RequestCreateAsync(CredentialName, KeyCredentialCreationOption.ReplaceExisting));
        if (created.Status != KeyCredentialStatus.Success) return Refusal(created.Status);
        var challenge = RandomNumberGenerator.GetBytes(ChallengeBytes);
        try
        {
            // Each HelloKey call asks Windows Hello to sign, so this asks the user twice.
            var first = HelloKey(challenge);
            var second = HelloKey(challenge);
            bool same = CryptographicOperations.FixedTimeEquals(first, second);
            first.Wipe();
            second.Wipe();
            // The wrap key is derived from the signature, so a credential that signs differently
            // each time could never open what it wrapped.
            return same ? null : "Windows Hello did not answer the same way twice, so MelveLia cannot lock the Secret Key with it on this PC.";
        }
        catch (CryptographicException ex) { return ex.Message; }
    }

    /// <summary>Deletes MelveLia's Hello credential, once nothing is wrapped to it.</summary>
    public void ForgetWindowsHello()
    {
        if (_helloSupported.Value)
            Wait(KeyCredentialManager.DeleteAsync(CredentialName));
    }

    public DeviceKeystoreStatus Status(string secretKeyFile)
    {
        var onDisk = DeviceWrapKind.None;
        if (File.Exists(secretKeyFile))
        {
            // The file holds the wrap as Base64 text. Text that is not Base64 or cannot be read
            // counts as Unknown.
            try { onDisk = KindOf(Convert.FromBase64String(File.ReadAllText(secretKeyFile).Trim())); }
            catch (FormatException) { onDisk = DeviceWrapKind.Unknown; }
            catch (IOException) { onDisk = DeviceWrapKind.Unknown; }
        }
        bool supported = _helloSupported.Value;
        return new DeviceKeystoreStatus(supported, Settings.UseWindowsHello, onDisk,
            onDisk == DeviceWrapKind.Hello && supported && !CredentialExists());
    }

    private static DeviceWrapKind KindOf(byte[] wrapped) => wrapped switch
    {
        [DpapiTag, _, ..] => DeviceWrapKind.Dpapi,
        [HelloTag, ..] when wrapped.Length > 1 + ChallengeBytes + AesGcm.NonceByteSizes.MaxSize + AesGcm.TagByteSizes.MaxSize
            => DeviceWrapKind.Hello,
        _ => DeviceWrapKind.Unknown,
    };

    /// <summary>
    /// Unsupported means false without asking Windows for the credential.
    /// </summary>
    private bool CredentialExists()
        => _helloSupported.Value && Wait(KeyCredentialManager.OpenAsync(CredentialName)).Status == KeyCredentialStatus.Success;

    // Asks Windows Hello to sign the challenge: the user's face, fingerprint or PIN.
    private static byte[] HelloKey(byte[] challenge)
    {
        var opened = Wait(KeyCredentialManager.OpenAsync(CredentialName));
        if (opened.Status != KeyCredentialStatus.Success)
            throw new CryptographicException(Refusal(opened.Status));
        var signed = Wait(opened.Credential.RequestSignAsync(challenge.AsBuffer()));
        if (signed.Status != KeyCredentialStatus.Success)
            throw new CryptographicException(Refusal(signed.Status));
        var signature = signed.Result.ToArray();
        try { return SHA256.HashData(signature); }
        finally { signature.Wipe(); }
    }

    private static string Refusal(KeyCredentialStatus status) => status switch
    {
        KeyCredentialStatus.UserCanceled => "Windows Hello was cancelled.",
        KeyCredentialStatus.NotFound => "MelveLia's Windows Hello credential is gone from this PC.",
        KeyCredentialStatus.UserPrefersPassword => "Windows Hello was declined.",
        KeyCredentialStatus.SecurityDeviceLocked => "Windows Hello is locked after too many tries.",
        _ => "Windows Hello did not confirm it was you.",
    };

    /// <summary>
    /// Blocks the calling thread until the WinRT operation ends, including any Hello prompt.
    /// Failures surface as exceptions.
    /// </summary>
    private static T Wait<T>(Windows.Foundation.IAsyncOperation<T> operation) => operation.AsTask().GetAwaiter().GetResult();

    private static void Wait(Windows.Foundation.IAsyncAction action) => action.AsTask().GetAwaiter().GetResult();

    /// <summary>Whether the user asked for Windows Hello, saved beside the vault.</summary>
    public sealed class HelloSetting(string path)
    {
        public bool UseWindowsHello
        {
            get
            {
                try { return File.Exists(path) && File.ReadAllText(path).Trim() == "on"; }
                catch (IOException) { return false; }
            }
        }

        public void Save(bool on)
        {
            SettingFile.Write(path, on ? "on" : "off");
        }
    }
}
