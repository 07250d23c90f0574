using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RenlaLix;

/// <summary>
/// Keeps the remembered session token for the current Windows user, protected as LaunchGateStore
/// protects the gate file.
/// </summary>
public static class SessionStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("EVRAREN-NM.VideoDownloader.Session.v1");
    private static readonly string SessionPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FBVideoDownloader",
        "session.dat");

    public static void Save(string sessionToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SessionPath)!);
        File.WriteAllBytes(SessionPath, ProtectedData.Protect(Encoding.UTF8.GetBytes(sessionToken), Entropy, DataProtectionScope.CurrentUser));
    }

    public static string? Load()
    {
        try
        {
            return File.Exists(SessionPath)
                ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(SessionPath), Entropy, DataProtectionScope.CurrentUser))
                : null;
        }
        catch
        {
            return null;
        }
    }

    public static void Clear()
    {
        try
        {
            File.Delete(SessionPath);
        }
        catch
        {
            // A session that cannot be removed is checked again at the next start.
        }
    }
}
