using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace FacebookDownloader
{
    public partial class MainWindow : Window
    {
        // Port of the local download API ("Facebook Video Downloader API").
        private readonly int apiPort = 5000;
        // Chosen with the save-folder button; null keeps the default of the user's Downloads folder.
        private string? downloadRoot;
        // Set by each download: the status text of the last download and the path it saved.
        private string? cachedDownloadStatus;
        private string? cachedSavedPath;
        private readonly DownloadStatusControls statusControls;

        public MainWindow()
        {
            InitializeComponent();
            // The tag must hold CreatorTabStats before BtnAuto_Click casts it, since any other
            // value would make that cast throw.
            tabCreator.Tag = new CreatorTabStats();
            // Bundles this window's status controls so download code can write to whichever tab's
            // controls it is handed.
            statusControls = new DownloadStatusControls
            {
                CreatorValue = creatorValue,
                CurrentReelValue = currentReelValue,
                QualityValue = qualityValue,
                SaveFolderValue = saveFolderValue,
                StatusValue = statusValue,
                ProgressBar = progressBar,
                ProgressPercent = progressPercent,
                SavedFile = savedFile
            };
            // Shows the resolved folder from the start, for example <profile>\Downloads\Facebook
            // when no folder has been chosen.
            saveFolderValue.Text = SaveFolder();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            apiStatusText.Text = $"Waiting for the Facebook Video Downloader API on 127.0.0.1:{apiPort}...";
            RefreshMultiReelStatus();
            // Not awaited yet: the API wait runs while WebView2 initializes, and its result is
            // awaited only after navigation is attempted, so a WebView2 failure still lets the API
            // status be reported.
            var apiAvailable = WaitForApiAvailableAsync(CancellationToken.None);
            try
            {
                await fbView.EnsureCoreWebView2Async();
                fbView.CoreWebView2.Navigate("https://www.facebook.com/");
            }
            catch (Exception ex)
            {
                statusValue.Text = "WebView2 could not start: " + ex.Message;
            }
            apiStatusText.Text = await apiAvailable
                ? $"Facebook Video Downloader API is available on 127.0.0.1:{apiPort}."
                : $"Facebook Video Downloader API did not answer on 127.0.0.1:{apiPort}.";
        }

        private async void BtnDownload_Click(object sender, RoutedEventArgs e)
        {
            // Clicks before WebView2 has initialized, or after it failed to start, are ignored.
            if (fbView.CoreWebView2 == null)
                return;
            // The button is disabled for the whole download and re-enabled in finally, so a
            // throwing download still restores it.
            btnDownload.IsEnabled = false;
            try
            {
                await DownloadCurrentForAsync(fbView.CoreWebView2, fbView, comboQuality);
            }
            finally
            {
                btnDownload.IsEnabled = true;
            }
        }

        // Starts AutoDownloadLoop, or stops the running loop by cancelling it.
        private async void BtnAuto_Click(object sender, RoutedEventArgs e)
        {
            // A second click while running only cancels the token; the awaiting call below then
            // finishes and its finally block restores the button text and status.
            if (autoRunning)
            {
                autoCts?.Cancel();
                return;
            }
            if (fbView.CoreWebView2 == null)
            {
                SetAutoUi("The page is not ready yet.");
                return;
            }

            var stats = (CreatorTabStats)tabCreator.Tag;
            autoCts = new CancellationTokenSource();
            autoRunning = true;
            stats.AutoRunning = true;
            btnAuto.Content = "Stop auto-download";
            RefreshMultiReelStatus();
            try
            {
                // The callback is marshalled through Dispatcher.Invoke because the counts and the
                // status line belong to the UI thread; true counts one download and false counts
                // one skip.
                await AutoDownloadLoop(fbView.CoreWebView2, fbView, comboQuality, autoCts.Token, -1, downloaded =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        if (downloaded) stats.DownloadedCount++;
                        else stats.SkippedCount++;
                        RefreshMultiReelStatus();
                    });
                });
            }
            finally
            {
                stats.AutoRunning = false;
                btnAuto.Content = "Start auto-download";
                RefreshMultiReelStatus();
            }
        }

        private void BtnSaveFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog { Title = "Choose the save folder" };
            if (dialog.ShowDialog(this) == true)
            {
                downloadRoot = dialog.FolderName;
                saveFolderValue.Text = SaveFolder();
            }
        }

        // <download root>\Facebook, where every download is saved.
        private string SaveFolder()
        {
            return Path.Combine(downloadRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"), "Facebook");
        }

        private void SetAutoUi(string status)
        {
            autoStatusText.Text = status;
        }

        // Writes the multi-reel state and the counts of all creator tabs into the API tab.
        private void PublishMultiReelStatsFromTabs(string state)
        {
            // Tabs whose Tag is not CreatorTabStats drop out of the OfType filter, so the sums
            // cover only creator tabs; with none, both sums are 0.
            var stats = mainTabControl.Items.OfType<TabItem>().Select(t => t.Tag).OfType<CreatorTabStats>().ToList();
            multiReelStatusText.Text = $"Multi-reel: {state}. Downloaded {stats.Sum(s => s.DownloadedCount)}, skipped {stats.Sum(s => s.SkippedCount)}.";
        }

        private static bool IsSuccessfulDownloadStatus(string? status)
        {
            // Either phrase may appear anywhere in the status and case is ignored, so "Video
            // already downloaded" counts as success just as "Download Complete" does; null or
            // empty is never a success.
            return !string.IsNullOrEmpty(status)
                && (status.IndexOf("Download Complete", StringComparison.OrdinalIgnoreCase) >= 0
                    || status.IndexOf("already downloaded", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // The reel id in /reel/<id>, v=<id> or fb.watch/<id>; null when the URL names none.
        private static string? ExtractReelId(string? url)
        {
            // Each URL form has its own capture group: "/reel/123?x=1" captures 123 in group 1,
            // and "watch?v=456&t=2" captures 456 in group 2. Only the first match in the URL is
            // used.
            var match = Regex.Match(url ?? "", @"/reel/([^/?#&]+)|[?&]v=([^&#]+)|fb\.watch/([^/?#]+)", RegexOptions.IgnoreCase);
            if (!match.Success)
                return null;
            // Group 0 is the whole match, so skipping it and taking the first successful group
            // returns the id from whichever form matched.
            return match.Groups.Cast<Group>().Skip(1).First(g => g.Success).Value;
        }

        private void RefreshMultiReelStatus()
        {
            // The state is Running if any tab other than the API tab reports AutoRunning, and the
            // scan stops at the first such tab.
            bool running = false;
            try
            {
                // The null-conditional chain covers calls made before the tab control exists, and
                // any exception during the scan leaves the state at Ready.
                foreach (var ti in (mainTabControl?.Items?.OfType<TabItem>() ?? Enumerable.Empty<TabItem>()))
                {
                    if (ti != null && ti != tabApi)
                    {
                        var cs = ti.Tag as CreatorTabStats;
                        if (cs != null && cs.AutoRunning)
                        {
                            running = true;
                            break;
                        }
                    }
                }
            }
            catch { }
            PublishMultiReelStatsFromTabs(running ? "Running" : "Ready");
        }

        // Lightweight holder for a tab's download-status controls. This lets callers
        // pass the correct UI references for their origin (main window vs an internal tab).
        private class DownloadStatusControls
        {
            public TextBlock CreatorValue { get; set; }
            public TextBlock CurrentReelValue { get; set; }
            public TextBlock QualityValue { get; set; }
            public TextBlock SaveFolderValue { get; set; }
            public TextBlock StatusValue { get; set; }
            public ProgressBar ProgressBar { get; set; }
            public TextBlock ProgressPercent { get; set; }
            public TextBlock SavedFile { get; set; }
        }

        // Per-tab stats helper
        private class CreatorTabStats
        {
            /// <summary>
            /// Incremented on the UI thread by BtnAuto_Click's callback and summed across tabs by
            /// PublishMultiReelStatsFromTabs.
            /// </summary>
            public int DownloadedCount { get; set; }
            public int SkippedCount { get; set; }
            /// <summary>
            /// Set true only while an auto-download run is awaited, and RefreshMultiReelStatus
            /// reads it to choose between Running and Ready.
            /// </summary>
            public bool AutoRunning { get; set; }
        }
        // Helper class for JS candidates
        private class JsCandidate
        {
            /// <summary>
            /// Each property holds one value read from a page element: its position, tag, class,
            /// aria label, title, text, markup, SVG paths and data id, plus visibility and
            /// close-button flags.
            /// </summary>
            public int Index { get; set; }
            public string Tag { get; set; }
            public string ClassName { get; set; }
            public string Aria { get; set; }
            public string Title { get; set; }
            public string Text { get; set; }
            public string OuterHTML { get; set; }
            public string[] SvgPaths { get; set; }
            public bool Visible { get; set; }
            public bool IsClose { get; set; }
            public string DataId { get; set; }
        }
    }
}
