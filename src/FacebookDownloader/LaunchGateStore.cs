/*
 * Checks a single-use launch token that another process leaves in a per-user file under local
 * application data. The file is decrypted with Windows DPAPI for the current user plus a fixed
 * entropy value and parsed as JSON into a token and an expiry. It is accepted only when the token
 * matches exactly and has not yet expired.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FacebookDownloader
{
    public static class LaunchGateStore
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("EVRAREN-NM.VideoDownloader.LaunchGate.v1");
        private static readonly string GatePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FBVideoDownloader",
            "desktop-launch-gate.dat");

        /// <summary>
        /// A missing file, a decryption error or malformed JSON all return false, the last two
        /// through the catch.
        /// </summary>
        public static bool TryConsume(string expectedToken)
        {
            try
            {
                if (!File.Exists(GatePath))
                {
                    return false;
                }

                var encrypted = File.ReadAllBytes(GatePath);
                var decrypted = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
                var payload = JsonSerializer.Deserialize<LaunchGatePayload>(Encoding.UTF8.GetString(decrypted));
                if (payload == null || string.IsNullOrWhiteSpace(payload.Token))
                {
                    return false;
                }

                if (!string.Equals(payload.Token, expectedToken, StringComparison.Ordinal))
                {
                    return false;
                }

                // An expiry equal to now is rejected. A payload without an expiry field
                // deserializes to the minimum date, so it is rejected too.
                if (payload.ExpiresUtc <= DateTimeOffset.UtcNow)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // The file is deleted after every call, accepted or not, so a written gate serves
                // one check. Deletion errors are swallowed so they cannot change the result.
                try
                {
                    if (File.Exists(GatePath))
                    {
                        File.Delete(GatePath);
                    }
                }
                catch
                {
                }
            }
        }

        private sealed class LaunchGatePayload
        {
            public string Token { get; set; }
            public DateTimeOffset ExpiresUtc { get; set; }
        }
    }
}
