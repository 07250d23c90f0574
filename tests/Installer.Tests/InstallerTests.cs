/*
 * Tests the installer by building a runnable copy of it with a marker and a zip payload appended,
 * running that copy and checking its exit code and output. Every test goes through Run, which
 * copies the built host, its dll and its runtime config into a fresh temp directory, appends the
 * payload and starts the process. The cases cover an install.cmd whose exit code is passed back, a
 * payload with no marker, which gives 2, and a payload with no install.cmd, which gives 3 and a
 * message.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using Xunit;

public class InstallerTests
{
    private static readonly string Apphost = Path.Combine(AppContext.BaseDirectory, "Installer");

    // Copies the built installer and appends the marker and a zip built from the given entries.
    private static (int Code, string Output) Run(string? marker, params (string Name, string Text)[] entries)
    {
        // Each run gets its own temp directory, so the appended bytes never touch the shared build
        // output.
        var dir = Directory.CreateTempSubdirectory("installer-test").FullName;
        var exe = Path.Combine(dir, "Installer");
        File.Copy(Apphost, exe);
        // The copied host needs these files beside it in order to start.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Installer.dll"), Path.Combine(dir, "Installer.dll"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Installer.runtimeconfig.json"), Path.Combine(dir, "Installer.runtimeconfig.json"));
        var payload = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed, and disposing it
        // is what writes the zip's central directory.
        using (var zip = new ZipArchive(payload, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, text) in entries)
            {
                var entry = zip.CreateEntry(name);
                // By the zip convention, a Unix mode in the high 16 bits of the external
                // attributes marks each entry as an executable file with mode 755.
                entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
                using var w = new StreamWriter(entry.Open());
                w.Write(text);
            }
        }
        // The marker and then the zip are appended directly after the host bytes; a null marker
        // leaves a bare zip.
        using (var fs = new FileStream(exe, FileMode.Append))
        {
            if (marker != null) fs.Write(Encoding.ASCII.GetBytes(marker));
            payload.WriteTo(fs);
        }
        // Gives the copy the original host's Unix mode, so the process can be started.
        File.SetUnixFileMode(exe, File.GetUnixFileMode(Apphost));
        using var p = Process.Start(new ProcessStartInfo(exe) { RedirectStandardOutput = true })!;
        // Output is read to the end before WaitForExit, so a full pipe cannot block the child
        // process.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    [Fact]
    public void RunsInstallCmdFromPayloadAndReturnsItsExitCode()
    {
        var target = Path.Combine(Path.GetTempPath(), "installer-test-" + Guid.NewGuid().ToString("N"));
        // The script proves that it ran by writing to a unique file, and exits with 7 to show that
        // its code is passed through.
        var (code, output) = Run("MFITZIP", ("install.cmd", $"#!/bin/sh\necho installed > \"{target}\"\nexit 7\n"));
        // The captured output becomes the failure message.
        Assert.True(code == 7, output);
        Assert.Equal("installed", File.ReadAllText(target).Trim());
    }

    [Fact]
    public void MissingMarkerReturns2()
    {
        Assert.Equal(2, Run(null, ("install.cmd", "#!/bin/sh\nexit 0\n")).Code);
    }

    [Fact]
    public void PayloadWithoutInstallCmdReturns3()
    {
        var (code, output) = Run("MFITZIP", ("readme.txt", "no script"));
        Assert.Equal(3, code);
        Assert.Contains("install.cmd not found", output);
    }
}
