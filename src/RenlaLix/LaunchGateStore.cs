/*
 * Hands a short-lived launch token from one process to another through a per-user file. Save
 * serializes the token with a five-minute expiry, encrypts it with Windows DPAPI under the current
 * user, and overwrites the file. TryConsume decrypts the file and checks the token and expiry.
 * Every TryConsume call deletes the file, so a saved token can be accepted at most once.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenlaLix;

public sealed class LaunchGateStore
{
    /// <summary>
    /// Extra entropy passed to both Protect and Unprotect; changing it makes files already written
    /// undecryptable, which TryConsume reports as false.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("EVRAREN-NM.VideoDownloader.LaunchGate.v1");
    private static readonly string GatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FBVideoDownloader",
        "desktop-launch-gate.dat");

    public static void Save(string launchToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(GatePath)!);
        var payload = JsonSerializer.Serialize(new LaunchGatePayload
        {
            Token = launchToken,
            ExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(5)
        });
        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(payload), Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(GatePath, bytes);
    }

    public static bool TryConsume(string expectedToken)
    {
        try
        {
            if (!File.Exists(GatePath))
            {
                return false;
            }

            var bytes = File.ReadAllBytes(GatePath);
            var payload = JsonSerializer.Deserialize<LaunchGatePayload>(
                Encoding.UTF8.GetString(ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser)));
            if (payload is null || string.IsNullOrWhiteSpace(payload.Token))
            {
                return false;
            }

            if (!string.Equals(payload.Token, expectedToken, StringComparison.Ordinal))
            {
                return false;
            }

            // The expiry check is strict, so a token read exactly at its expiry time is rejected.
            return payload.ExpiresUtc > DateTimeOffset.UtcNow;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Runs on every path, including mismatches and decryption failures, so a wrong token
            // also uses up the stored one.
            try
            {
                if (File.Exists(GatePath))
                {
                    File.Delete(GatePath);
                }
            }
            catch
            {
                // Best-effort one-time use.
            }
        }
    }

    private sealed class LaunchGatePayload
    {
        public string Token { get; set; } = string.Empty;
        public DateTimeOffset ExpiresUtc { get; set; }
    }
}
