/*
 * Saves the reel shown in a WebView2, then keeps moving to the next reel and saving it. It stops
 * when cancelled, when a download limit is reached, or after three failures in a row. Each save
 * first tries a direct fast path, then falls back to DownloadCurrentForAsync run on the UI
 * dispatcher. Success is judged afterwards by reading cachedSavedPath and cachedDownloadStatus on
 * the UI thread. A per-session set of saved paths keeps one file from being counted twice, and
 * each counted save is appended to a tab-separated log. Progress is shown through SetAutoUi, and
 * the finally block resets autoRunning and autoCts on every exit.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Controls;

namespace FacebookDownloader
{
    public partial class MainWindow : Window
    {

        // Auto-download controls/state
        private CancellationTokenSource? autoCts;
        /// <summary>
        /// Cleared together with autoCts in the finally block of AutoDownloadLoop, whichever way
        /// the loop ends.
        /// </summary>
        private bool autoRunning = false;
        /// <summary>
        /// A negative maxDownloads means no limit. onReelProcessed receives true for each counted
        /// save and false for each reel that was not saved. Exceptions thrown by the callback are
        /// swallowed at every call site.
        /// </summary>
        private async Task AutoDownloadLoop(CoreWebView2 coreWebView, WebView2 fbView, ComboBox comboQuality, CancellationToken ct, int maxDownloads = -1, Action<bool>? onReelProcessed = null)
        {
            try
            {
                // Failures in a row. Reaching three in the Next loop ends the run, and only a
                // counted save sets it back to zero.
                int consecutiveFailures = 0;
                // Baseline identifier for the reel on screen, so
                // ClickNextAndWaitForReelChangeAsync can tell whether Next actually changed it.
                string? prevUnique = await GetReelUniqueIdentifierAsync(fbView);
                int downloadedCount = 0;
            // Paths already counted this run, compared case-insensitively. A status check that
            // succeeds but reports a path already in the set is not counted again.
            var savedFilesThisSession = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string? downloadLogPath = null;
            try
            {
                // The log goes to autodownload_log.txt in the save folder, <root>\Facebook.
                downloadLogPath = Path.Combine(SaveFolder(), "autodownload_log.txt");
                // A failure here is ignored. A later append would then throw and be reported on
                // the console, and downloading would go on.
                try { Directory.CreateDirectory(Path.GetDirectoryName(downloadLogPath)); } catch { }
            }
            catch { downloadLogPath = null; }

                // Initial save: download current reel as-is first, then continue with Next sequence.
            try
            {
                // SetAutoUi is always marshalled through the dispatcher, because this method keeps
                // running after awaits.
                Dispatcher.Invoke(() => SetAutoUi("Saving current reel first..."));
                bool initialReelDownloaded = false;
                bool initialDirectOk = false;
                string? initialVideoUrl = null;
                try
                {
                    // A failure here or in the fast path is only logged. initialDirectOk stays
                    // false and the fallback below runs.
                    initialVideoUrl = await GetBestDownloadSourceUrlAsync(fbView);
                    // The fast path reports its result only through cachedSavedPath and
                    // cachedDownloadStatus, which are read on the UI thread below.
                    initialDirectOk = await TryDownloadVisibleVideoDirectAsync(fbView, coreWebView, initialVideoUrl, "Auto initial direct fast-path");
                }
                catch (Exception ex) { Console.WriteLine("[AutoDownload] Initial direct fast-path error: " + ex.Message); }
                if (initialDirectOk)
                {
                    string? saved = null;
                    string? status = null;
                    try { saved = Dispatcher.Invoke(() => cachedSavedPath); } catch { }
                    try { status = Dispatcher.Invoke(() => cachedDownloadStatus); } catch { }
                    // Counted only when the status is a success, the path is not blank, and the
                    // path is new to this session.
                    initialReelDownloaded = IsSuccessfulDownloadStatus(status) && !string.IsNullOrWhiteSpace(saved) && !savedFilesThisSession.Contains(saved);
                    if (initialReelDownloaded)
                    {
                        try { onReelProcessed?.Invoke(true); } catch { }
                        savedFilesThisSession.Add(saved);
                        downloadedCount++;
                        Console.WriteLine($"[AutoDownload] DownloadedCount={downloadedCount} Saved={saved} (Initial reel)");
                        try
                        {
                            if (!string.IsNullOrEmpty(downloadLogPath))
                            {
                                // Each log line holds the UTC time in the universal "u" format, a
                                // tab, the running count, a tab, and the saved path.
                                File.AppendAllText(downloadLogPath, $"{DateTime.UtcNow:u}\t{downloadedCount}\t{saved}{Environment.NewLine}");
                            }
                        }
                        catch (Exception ex) { Console.WriteLine("[AutoDownload] Log write failed: " + ex.Message); }
                    }
                }
                if (!initialReelDownloaded)
                {
                    // reset the stored status, then run the regular download helper
                    Dispatcher.Invoke(() => fbView.CoreWebView2.ExecuteScriptAsync("try{localStorage.removeItem('fb_downloader_status');localStorage.removeItem('fb_downloader_saved');}catch(e){}"));
                    // InvokeAsync runs the async lambda on the UI thread and returns a task of a
                    // task. Unwrap makes this await wait for the download to finish, not just for
                    // the lambda to be dispatched, so the cached values read next reflect this
                    // attempt.
                    await fbView.Dispatcher.InvokeAsync(async () => await DownloadCurrentForAsync(coreWebView, fbView, comboQuality)).Task.Unwrap();

                    string? saved2 = null;
                    string? status2 = null;
                    try { saved2 = Dispatcher.Invoke(() => cachedSavedPath); } catch { }
                    try { status2 = Dispatcher.Invoke(() => cachedDownloadStatus); } catch { }
                    initialReelDownloaded = IsSuccessfulDownloadStatus(status2) && !string.IsNullOrWhiteSpace(saved2) && !savedFilesThisSession.Contains(saved2);
                    if (initialReelDownloaded)
                    {
                        try { onReelProcessed?.Invoke(true); } catch { }
                        savedFilesThisSession.Add(saved2);
                        downloadedCount++;
                        Console.WriteLine($"[AutoDownload] DownloadedCount={downloadedCount} Saved={saved2} (Initial fallback)");
                        try
                        {
                            if (!string.IsNullOrEmpty(downloadLogPath))
                            {
                                File.AppendAllText(downloadLogPath, $"{DateTime.UtcNow:u}\t{downloadedCount}\t{saved2}{Environment.NewLine}");
                            }
                        }
                        catch (Exception ex) { Console.WriteLine("[AutoDownload] Log write failed: " + ex.Message); }
                    }
                }
                // A missed initial reel is reported to the callback but does not raise
                // consecutiveFailures. The Next sequence starts either way.
                if (!initialReelDownloaded)
                {
                    try { onReelProcessed?.Invoke(false); } catch {}
                    Console.WriteLine("[AutoDownload] Initial reel was not downloaded; continuing with Next sequence.");
                }

                // With maxDownloads 1 and the initial reel saved, downloadedCount is 1 and the run
                // ends here. With maxDownloads 0 it always ends here. The return still passes
                // through the finally block.
                if (maxDownloads >= 0 && downloadedCount >= maxDownloads)
                {
                    Dispatcher.Invoke(() => SetAutoUi($"Auto-download complete ({downloadedCount})"));
                    return;
                }

                if (initialReelDownloaded)
                {
                    Dispatcher.Invoke(() => SetAutoUi("Initial reel saved, slight delay before Next..."));
                    // ContinueWith with an empty body always completes normally, so cancelling
                    // during the delay does not throw. The while condition below then sees the
                    // cancellation.
                    try { await Task.Delay(3000, ct).ContinueWith(t => { }); } catch { }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Console.WriteLine("[AutoDownload] Initial reel step failed: " + ex.Message); }

            // Keep restarting the cycle until cancelled. Each cycle: click Next, wait for change, then download the new reel
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    Dispatcher.Invoke(() => SetAutoUi("Waiting 1s before Next..."));
                    Console.WriteLine($"[AutoDownload] Attempting ClickNext... PrevUnique={prevUnique}");
                    // Waits up to 15000 ms for the identifier to differ from prevUnique. A false
                    // result or an exception falls through to the failure count after the if
                    // block.
                    bool moved = await ClickNextAndWaitForReelChangeAsync(fbView, prevUnique, ct, 15000, 300);
                    if (moved)
                    {
                        // Re-evaluate unique ID before any further work
                        var newUnique = await GetReelUniqueIdentifierAsync(fbView);
                        Console.WriteLine($"[AutoDownload] OldUnique={prevUnique} NewUnique={newUnique}");
                        // An empty identifier keeps the old baseline instead of clearing it.
                        if (!string.IsNullOrEmpty(newUnique)) prevUnique = newUnique;
                        // The failure counter is shared by "could not move" and "could not
                        // download". Only a saved reel resets it.

                        try
                        {
                            // Attempt direct download first
                            bool directOk = false;
                            string? directVideoUrl = null;
                            try
                            {
                                directVideoUrl = await GetBestDownloadSourceUrlAsync(fbView);
                                directOk = await TryDownloadVisibleVideoDirectAsync(fbView, coreWebView, directVideoUrl, "Auto post-next direct fast-path");
                            }
                            catch (Exception ex) { Console.WriteLine("[AutoDownload] Direct fast-path error: " + ex.Message); }
                            if (directOk)
                            {
                                string? saved = null;
                                string? status = null;
                                try { saved = Dispatcher.Invoke(() => cachedSavedPath); } catch { }
                                try { status = Dispatcher.Invoke(() => cachedDownloadStatus); } catch { }
                                // This check is stricter than IsSuccessfulDownloadStatus: the
                                // status must contain "Download Complete". If it fails, or the
                                // path was already counted, control falls through to the fallback
                                // attempts below.
                                bool good = !string.IsNullOrEmpty(saved) && !string.IsNullOrEmpty(status) && status.IndexOf("Download Complete", StringComparison.OrdinalIgnoreCase) >= 0;
                                if (good && !savedFilesThisSession.Contains(saved))
                                {
                                    try { onReelProcessed?.Invoke(true); } catch { }
                                    savedFilesThisSession.Add(saved);
                                    downloadedCount++;
                                    consecutiveFailures = 0;
                                    Console.WriteLine($"[AutoDownload] DownloadedCount={downloadedCount} Saved={saved} (Direct fast-path)");
                                    try
                                    {
                                        if (!string.IsNullOrEmpty(downloadLogPath))
                                        {
                                            File.AppendAllText(downloadLogPath, $"{DateTime.UtcNow:u}\t{downloadedCount}\t{saved}{Environment.NewLine}");
                                        }
                                    }
                                    catch (Exception ex) { Console.WriteLine("[AutoDownload] Log write failed: " + ex.Message); }

                                    if (maxDownloads >= 0 && downloadedCount >= maxDownloads)
                                    {
                                        Dispatcher.Invoke(() => SetAutoUi($"Auto-download complete ({downloadedCount})"));
                                        // The break leaves the while loop, not just the inner
                                        // block.
                                        break;
                                    }

                                    Dispatcher.Invoke(() => SetAutoUi("URL ready — preparing to download..."));
                                    try { await Task.Delay(3000, ct).ContinueWith(t => { }); } catch { }
                                    // The continue skips the shared "Waiting between reels" delay,
                                    // because a 3000 ms delay has just been done.
                                    continue;
                                }
                            }

                            // Wait for FB to populate a downloadable video URL before triggering our Download.
                            // We try to trigger Download for up to 3 attempts until we see a completed download.
                            var readyUrl = await WaitForDownloadableFacebookUrlAsync(fbView, ct, 4000);
                            // readyUrl is passed on to DownloadCurrentForAsync as it was returned,
                            // with no check that it is non-empty.
                            Console.WriteLine($"[AutoDownload] URL ready for download: {readyUrl}");
                            Dispatcher.Invoke(() => SetAutoUi("URL ready — attempting download..."));

                            bool downloadSucceeded = false;
                            // Up to three attempts. The loop ends early once a successful status
                            // and a non-empty saved path are seen, for example after attempt 2, so
                            // attempt 3 is skipped.
                            for (int attempt = 1; attempt <= 3 && !downloadSucceeded; attempt++)
                            {
                                // Before each attempt, clears the page's stored status and saved
                                // entries so the values read afterwards come from this attempt.
                                try { Dispatcher.Invoke(() => fbView.CoreWebView2.ExecuteScriptAsync("try{localStorage.removeItem('fb_downloader_status');localStorage.removeItem('fb_downloader_saved');}catch(e){}")); } catch { }
                                Console.WriteLine($"[AutoDownload] Starting DownloadCurrentForAsync attempt {attempt}/3 on UI thread...");
                                await fbView.Dispatcher.InvokeAsync(async () => await DownloadCurrentForAsync(coreWebView, fbView, comboQuality, readyUrl)).Task.Unwrap();
                                Console.WriteLine($"[AutoDownload] DownloadCurrentForAsync attempt {attempt}/3 completed.");
                                string? status = null;
                                string? saved = null;
                                try { status = Dispatcher.Invoke(() => cachedDownloadStatus); } catch { }
                                try { saved = Dispatcher.Invoke(() => cachedSavedPath); } catch { }
                                bool ok = IsSuccessfulDownloadStatus(status);
                                if (ok && !string.IsNullOrEmpty(saved))
                                {
                                    downloadSucceeded = true;
                                    break;
                                }
                                Console.WriteLine($"[AutoDownload] Attempt {attempt} did not complete. Status='{status}' Saved='{saved}'");
                                // Without ContinueWith, a cancelled delay throws. The empty catch
                                // swallows it and the next attempt still runs, so cancellation is
                                // noticed later.
                                try { await Task.Delay(1200, ct); } catch { }
                            }

                            // Evaluate final result after attempts
                            string? savedPath = null;
                            string? finalStatus = null;
                            // The final values are read again here rather than taken from the
                            // attempt loop. The duplicate-path check is also applied, so a success
                            // that repeats a known path goes to the failure branch.
                            try { savedPath = Dispatcher.Invoke(() => cachedSavedPath); } catch { savedPath = null; }
                            try { finalStatus = Dispatcher.Invoke(() => cachedDownloadStatus); } catch { finalStatus = null; }
                            bool okFinal = IsSuccessfulDownloadStatus(finalStatus);
                            if (!string.IsNullOrEmpty(savedPath) && okFinal && !savedFilesThisSession.Contains(savedPath))
                            {
                                try { onReelProcessed?.Invoke(true); } catch { }
                                savedFilesThisSession.Add(savedPath);
                                downloadedCount++;
                                consecutiveFailures = 0;
                                Console.WriteLine($"[AutoDownload] DownloadedCount={downloadedCount} Saved={savedPath}");
                                try
                                {
                                    if (!string.IsNullOrEmpty(downloadLogPath))
                                    {
                                        File.AppendAllText(downloadLogPath, $"{DateTime.UtcNow:u}\t{downloadedCount}\t{savedPath}{Environment.NewLine}");
                                    }
                                }
                                catch (Exception ex) { Console.WriteLine("[AutoDownload] Log write failed: " + ex.Message); }
                                if (maxDownloads >= 0 && downloadedCount >= maxDownloads)
                                {
                                    Dispatcher.Invoke(() => SetAutoUi($"Auto-download complete ({downloadedCount})"));
                                    break;
                                }
                            }
                            else
                            {
                                // Did not see confirmation for a new file — treat as failure
                                try { onReelProcessed?.Invoke(false); } catch { }
                                consecutiveFailures++;
                                Console.WriteLine($"[AutoDownload] Download did not complete for new reel. Status='{finalStatus}' Saved='{savedPath}' Failures={consecutiveFailures}");
                                // For example, three reels in a row that move but never produce a
                                // new file stop the run at this point.
                                if (consecutiveFailures >= 3)
                                {
                                    Dispatcher.Invoke(() => SetAutoUi("Stopped after 3 failed download attempts."));
                                    break;
                                }
                            }
                        }
                        catch (OperationCanceledException) { break; }
                        catch (Exception ex)
                        {
                            // Any non-cancellation error in the download step counts toward the
                            // same three-failure limit as an incomplete download.
                            Console.WriteLine("AutoDownload DownloadCurrent failed: " + ex.ToString());
                            try { onReelProcessed?.Invoke(false); } catch { }
                            consecutiveFailures++;
                            if (consecutiveFailures >= 3)
                            {
                                Dispatcher.Invoke(() => SetAutoUi("Stopped after 3 failed download attempts."));
                                break;
                            }
                        }

                        // Small delay between reels
                        Dispatcher.Invoke(() => SetAutoUi("Waiting between reels..."));
                        // Runs only after a reel was reached, whether or not it was saved, and
                        // then starts the next cycle.
                        try { await Task.Delay(3000, ct).ContinueWith(t => { }); } catch { }
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    // The error is only logged. Control continues to the failure count below, as
                    // when Next did not reach a new reel.
                    Console.WriteLine("[AutoDownload] click attempt error: " + ex.ToString());
                }

                // Next reel was not reached — count as failure
                consecutiveFailures++;
                // Reached when moved is false or the click step threw. With failures at 1 and then
                // 2, the loop retries after 500 ms. The third failure stops it.
                Dispatcher.Invoke(() => SetAutoUi($"Next reel not found (failures: {consecutiveFailures})"));
                if (consecutiveFailures >= 3)
                {
                    Dispatcher.Invoke(() => SetAutoUi("Stopped after 3 failed attempts to reach the next reel."));
                    break;
                }
                // The short delay also completes normally if cancelled. The while condition then
                // ends the loop.
                try { await Task.Delay(500, ct).ContinueWith(t => { }); } catch { }
                }
        }
        catch (OperationCanceledException) { }
            catch (Exception ex) { Console.WriteLine("AutoDownloadLoop error: " + ex.ToString()); }
            finally
            {
                // Runs on every exit, including the return after the initial reel, breaks,
                // cancellation and unexpected errors.
                try { Dispatcher.Invoke(() => SetAutoUi("Stopped")); } catch {}
                // Marks the run as finished and drops the reference to the token source.
                try { autoRunning = false; autoCts = null; } catch {}
            }
        }
    }
}
