/*
 * Reads the running executable, finds the last occurrence of an ASCII marker, treats every byte
 * after it as a ZIP archive, extracts it into a new uniquely named temp folder and runs
 * install.cmd there. FindMarker locates the archive by scanning the file backward. The exit code
 * is the script's own, or 2 with no marker, 3 with no script, and 1 on any exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;

internal class Program
{
    private static int Main(string[] args)
    {
        try
        {
            var exePath = Process.GetCurrentProcess().MainModule.FileName;
            using (var fs = new FileStream(exePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var marker = Encoding.ASCII.GetBytes("MFITZIP");
                var pos = FindMarker(fs, marker);
                if (pos < 0)
                {
                    Console.WriteLine("Embedded payload marker not found.");
                    return 2;
                }
                // The archive starts right after the marker, so the marker bytes are skipped.
                var dataStart = pos + marker.Length;
                fs.Seek(dataStart, SeekOrigin.Begin);

                var tempDir = Path.Combine(Path.GetTempPath(), "EVRARENInstaller_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempDir);

                // Copying the tail into its own stream puts the archive's first byte at offset
                // zero.
                using (var ms = new MemoryStream())
                {
                    fs.CopyTo(ms);
                    ms.Position = 0;
                    using (var za = new ZipArchive(ms, ZipArchiveMode.Read))
                    {
                        za.ExtractToDirectory(tempDir);
                    }
                }

                var installCmd = Path.Combine(tempDir, "install.cmd");
                if (File.Exists(installCmd))
                {
                    // Waiting for the script lets this process return the script's exit code.
                    var p = Process.Start(new ProcessStartInfo(installCmd)
                    {
                        WorkingDirectory = tempDir,
                        UseShellExecute = true
                    });
                    p.WaitForExit();
                    return p.ExitCode;
                }
                else
                {
                    Console.WriteLine("install.cmd not found in payload.");
                    return 3;
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Installer error: " + ex.ToString());
            return 1;
        }
    }

    private static long FindMarker(FileStream fs, byte[] marker)
    {
        // The extra 1024 bytes leave room for the overlap added at readEnd.
        const int bufSize = 64 * 1024 + 1024;
        var buf = new byte[bufSize];
        long pos = fs.Length;
        while (pos > 0)
        {
            long readStart = Math.Max(0, pos - 64 * 1024);
            // Reading marker.Length - 1 bytes past pos finds a marker that straddles two windows.
            // For a 100000-byte file and a 7-byte marker, the windows are [34464,100000) and then
            // [0,34470).
            long readEnd = Math.Min(fs.Length, pos + marker.Length - 1);
            int toRead = (int)(readEnd - readStart);
            fs.Seek(readStart, SeekOrigin.Begin);
            int read = fs.Read(buf, 0, toRead);
            // Scanning each window, and the windows themselves, from the end returns the marker's
            // last occurrence.
            for (int i = read - marker.Length; i >= 0; i--)
            {
                bool match = true;
                for (int j = 0; j < marker.Length; j++)
                {
                    if (buf[i + j] != marker[j]) { match = false; break; }
                }
                if (match)
                {
                    return readStart + i;
                }
            }
            pos = readStart;
        }
        return -1;
    }
}
