using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using FBBkup;
using SoltaRix.CalvaVio;
using Stubs;
using Xunit;

// Runs StartForm's own code against the Graph and licence stand-ins on 127.0.0.1, as a demo copy.
public class StartFormTests
{
    private const string Token = "test-token";
    private static readonly string Data = NewFolder();
    private static readonly GraphApi Graph;
    private static readonly LicenseApi License;

    static StartFormTests()
    {
        int port = new Random().Next(20000, 40000);
        Graph = new GraphApi(port, Data, Token);
        License = new LicenseApi(port + 1);
        Environment.SetEnvironmentVariable("FBBKUP_GRAPH_URL", Graph.BaseUrl);
        Environment.SetEnvironmentVariable("FBBKUP_ACTIVATION_URL", License.BaseUrl + "/api/activate");
        Images("Trip", 7);
        Images("Party", 3);
        Images("Escape", 2);
        // Three known bytes, so the video test can compare the saved content exactly.
        File.WriteAllBytes(Path.Combine(Data, "clip.avi"), new byte[] { 1, 2, 3 });
        // Six statuses dated the 1st to the 6th, so the status test can check that the sixth is
        // left out.
        string statuses = string.Join(",", Enumerable.Range(1, 6).Select(i => "{\"message\":\"status " + i + "\",\"updated_time\":\"2011-03-0" + i + "T14:20:00+0000\"}"));
        // The first album is named "..\x", a name that starts with a parent-folder step, and maps
        // to folder Escape with two images. The photo test requires that nothing from it appears
        // in the save folder and that all five saved photos come from Trip. The video name "a/b"
        // holds a path separator.
        File.WriteAllText(Path.Combine(Data, "graph.json"), "{\"name\":\"Ann Smith\"," +
            "\"albums\":[{\"name\":\"..\\\\x\",\"folder\":\"Escape\"},{\"name\":\"Trip\",\"folder\":\"Trip\"},{\"name\":\"Party\",\"folder\":\"Party\"}]," +
            "\"videos\":[{\"name\":\"a/b\",\"file\":\"clip.avi\"}],\"statuses\":[" + statuses + "]}");
        Graph.Start();
        License.Start();
    }

    private static string NewFolder()
    {
        string path = Path.Combine(Path.GetTempPath(), "fbbkup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    private static void Images(string folder, int count)
    {
        Directory.CreateDirectory(Path.Combine(Data, folder));
        for (int i = 0; i < count; i++)
            using (var bitmap = new Bitmap(4, 4))
                bitmap.Save(Path.Combine(Data, folder, folder + i + ".png"), ImageFormat.Png);
    }

    private static object Field(StartForm form, string name)
    {
        // Private members are reached by name, so a renamed field makes GetField return null and
        // this line throws NullReferenceException.
        return typeof(StartForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    private static object Call(StartForm form, string method, params object[] args)
    {
        // An exception thrown by the invoked method reaches the test wrapped in
        // TargetInvocationException.
        return typeof(StartForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
    }

    // A logged-in form whose save folder is a new empty folder.
    private static StartForm LoggedIn(out string saveFolder)
    {
        var form = new StartForm();
        typeof(StartForm).GetField("_AccessToken", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, Token);
        saveFolder = NewFolder();
        ((TextBox)Field(form, "textBoxSaveLocation")).Text = saveFolder;
        return form;
    }

    // Presses Login and types the token into the login dialog once it opens.
    private static void Login(StartForm form, string token)
    {
        // The timer is started before the click because the tick has to come while the handler is
        // still running. A Windows Forms timer ticks through this thread's message loop, which the
        // open dialog keeps running.
        var timer = new Timer { Interval = 200 };
        timer.Tick += (s, e) =>
        {
            var dialog = Application.OpenForms.OfType<FacebookLoginDialog>().FirstOrDefault();
            if (dialog == null) return;
            timer.Stop();
            dialog.Controls.OfType<TextBox>().Single().Text = token;
            ((Button)dialog.AcceptButton).PerformClick();
        };
        timer.Start();
        Call(form, "buttonLogout_Click", Field(form, "buttonLogout"), EventArgs.Empty);
    }

    [Fact]
    public void LoginShowsTheUserAndLogoutClearsIt()
    {
        var form = new StartForm();
        var button = (Button)Field(form, "buttonLogout");
        Login(form, "wrong");
        Assert.Equal("", Field(form, "_AccessToken"));
        Assert.Equal("Login", button.Text);

        Login(form, Token);
        Assert.Equal("Welcome: Ann Smith", ((Label)Field(form, "labelUser")).Text);
        Assert.Equal("Logout", button.Text);

        // With a token present, the same button logs out; no timer is set for this call.
        Call(form, "buttonLogout_Click", button, EventArgs.Empty);
        Assert.Equal("", Field(form, "_AccessToken"));
        Assert.Equal("Login", button.Text);
    }

    [Fact]
    public void PhotosInDemoModeSaveFiveThenStopAndNothingClimbsOutOfAlbums()
    {
        string saveFolder;
        var form = LoggedIn(out saveFolder);
        Call(form, "DownloadAlbums");
        string albums = Path.Combine(saveFolder, "Albums");
        // The save folder must hold only Albums, so the "..\x" album wrote nothing beside it.
        Assert.Equal(new[] { "Albums" }, Directory.GetFileSystemEntries(saveFolder).Select(Path.GetFileName));
        Assert.Equal(new[] { "Trip" }, Directory.GetDirectories(albums).Select(Path.GetFileName));
        // Trip has seven photos but only Trip0 to Trip4 are expected, and Party is not reached at
        // all.
        Assert.Equal(Enumerable.Range(0, 5).Select(i => "Trip" + i + ".png"), Directory.GetFiles(Path.Combine(albums, "Trip")).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void VideoNameIsCleanedAndExtensionComesFromUrl()
    {
        string saveFolder;
        var form = LoggedIn(out saveFolder);
        Call(form, "DownloadVideos");
        // The video named "a/b" is expected as a_b with the .avi extension of its clip.avi source
        // URL.
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(saveFolder, "Videos", "a_b.avi")));
    }

    [Fact]
    public void DemoWritesFiveStatuses()
    {
        string saveFolder;
        var form = LoggedIn(out saveFolder);
        Call(form, "DownloadStatuses");
        string text = File.ReadAllText(Path.Combine(saveFolder, "Statuses.txt"));
        Assert.Contains(" status 1", text);
        Assert.Contains(" status 5", text);
        Assert.DoesNotContain("status 6", text);
        // Lines that begin with five dashes are counted as status entries, and five are expected
        // for the first five statuses.
        Assert.Equal(5, text.Split('\n').Count(l => l.StartsWith("-----")));
    }

    [Fact]
    public void ActivationIsRefusedByTheLicenceServer()
    {
        var form = new StartForm();
        string message = (string)Call(form, "Activate", "ABCD-1234");
        Assert.StartsWith("Refused", message);
        Assert.False(form.Activated);
    }
}
