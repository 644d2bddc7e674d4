/*
 * Declares two private enums nested in PasswordVault, so only that class can use their explicitly
 * numbered values.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Konscious.Security.Cryptography;

namespace MelveLia.Crypto
{
    public sealed partial class PasswordVault : ILocalStateAuthenticator, ILocalStateCipher
    {
        private enum SecretKeyWrite
        {
            Written = 0,
            NoKey = 1,
            Removed = 2,
            Abandoned = 3,
            NotWritten = 4,
        }

        private enum StoreMacShape
        {
            /// <summary>
            /// Zero value, so a default or uninitialized StoreMacShape reads as None.
            /// </summary>
            None = 0,
            Current = 1,
            BeforeSyncFields = 2,
        }
    }
}
