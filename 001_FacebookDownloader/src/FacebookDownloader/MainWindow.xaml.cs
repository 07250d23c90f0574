using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace FacebookDownloader
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Sets the shared multi-reel status from the creator tabs: "Running" if any tab other than
        /// tabApi has AutoRunning set in its CreatorTabStats Tag, otherwise "Ready".
        /// </summary>
        private void RefreshMultiReelStatus()
        {
            bool running = false;
            try
            {
                // With no tab control or no items the loop is empty and the status is "Ready".
                foreach (var ti in (mainTabControl?.Items?.OfType<TabItem>() ?? Enumerable.Empty<TabItem>()))
                {
                    if (ti != null && ti != tabApi)
                    {
                        // Tabs whose Tag is missing or not a CreatorTabStats count as not running.
                        var cs = ti.Tag as CreatorTabStats;
                        if (cs != null && cs.AutoRunning)
                        {
                            running = true;
                            // One running tab settles the result, so the remaining tabs are not
                            // checked.
                            break;
                        }
                    }
                }
            }
            catch { }
            // Always publishes, even after an exception in the scan; running then holds whatever
            // was found before the failure, so the status can read "Ready" while a later tab is
            // still running.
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
            public int DownloadedCount { get; set; }
            public int SkippedCount { get; set; }
            public bool AutoRunning { get; set; }
        }
        // Helper class for JS candidates
        private class JsCandidate
        {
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
