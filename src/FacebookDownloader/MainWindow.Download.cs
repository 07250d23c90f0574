using System.Runtime.CompilerServices;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.IO;
using System.Windows.Threading;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace FacebookDownloader
{
    public partial class MainWindow : Window
    {
        // Run ffmpeg to normalize a file to H.264/AAC MP4.
        private async Task NormalizeToWindowsMp4Async(string filePath, DownloadStatusControls sc, string context)
        {
            // Every failure path returns and leaves the original file in place, so callers can
            // always go on to show a result. The outer catch turns any exception into a console
            // line.
            try
            {
                if (string.IsNullOrWhiteSpace(filePath) || !System.IO.File.Exists(filePath))
                    return;

                // Check codec; if already H.264, skip
                var codec = await ProbeVideoCodecAsync(filePath);
                // A null codec (ffprobe missing or silent) is not "h264", so conversion is still
                // tried in that case.
                if (string.Equals(codec, "h264", System.StringComparison.OrdinalIgnoreCase))
                    return;

                string ffmpegPath = ResolveFfmpegPath();
                // Without ffmpeg the file is kept unchanged and the method returns quietly.
                if (string.IsNullOrWhiteSpace(ffmpegPath))
                {
                    System.Console.WriteLine($"[{context}] ffmpeg not found; leaving file as-is. File={filePath} Codec={codec ?? "unknown"}");
                    return;
                }

                // Update UI to converting
                Dispatcher.Invoke(() =>
                {
                    // Dispatcher.Invoke is used because this method may continue off the UI thread
                    // after its awaits. The null-conditional checks let a caller pass null for sc.
                    // The controls are left in this converting state; both callers call
                    // ShowDownloadResult afterwards to reset them.
                    if (sc?.StatusValue != null) sc.StatusValue.Text = "Normalizing codec (H.264)...";
                    if (sc?.ProgressBar != null) sc.ProgressBar.IsIndeterminate = true;
                    if (sc?.ProgressPercent != null) sc.ProgressPercent.Text = "Converting...";
                });

                // The output goes to a sibling temp file so the original survives a failed encode.
                // For example, a file ending "123.mp4" gets the temp name
                // "123.mp4.normalize.tmp.mp4".
                string tempOut = filePath + ".normalize.tmp.mp4";
                // A leftover temp file from an earlier run is removed first; a failure to delete
                // it is ignored, and ffmpeg's "-y" overwrites it anyway.
                try { if (System.IO.File.Exists(tempOut)) System.IO.File.Delete(tempOut); } catch { }

                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // ArgumentList passes each argument separately, so paths with spaces need no
                // quoting. The video is re-encoded with libx264 (veryfast preset, CRF 23) and the
                // audio with AAC at 128k, and "+faststart" places the MP4 index at the front of
                // the file so playback can start before the whole file is read.
                foreach (var arg in new[] { "-y", "-i", filePath, "-c:v", "libx264", "-preset", "veryfast", "-crf", "23", "-c:a", "aac", "-b:a", "128k", "-movflags", "+faststart", tempOut })
                    psi.ArgumentList.Add(arg);
                using var proc = System.Diagnostics.Process.Start(psi);
                if (proc == null)
                {
                    System.Console.WriteLine($"[{context}] Failed to start ffmpeg process; keeping original file.");
                    return;
                }
                // Both redirected streams are drained at the same time before waiting for exit. If
                // either pipe's buffer filled, ffmpeg could block forever.
                var stdoutTask = proc.StandardOutput.ReadToEndAsync();
                var stderrTask = proc.StandardError.ReadToEndAsync();
                await Task.WhenAll(stdoutTask, stderrTask);
                await proc.WaitForExitAsync();

                // A zero exit code alone is not trusted; the temp file must also exist.
                if (proc.ExitCode != 0 || !File.Exists(tempOut))
                {
                    // The error log includes ffmpeg's stderr, which is already complete because
                    // both read tasks finished above.
                    System.Console.WriteLine($"[{context}] ffmpeg normalize failed (exit={proc.ExitCode}); keeping original file. Err={stderrTask.Result}");
                    try { if (File.Exists(tempOut)) File.Delete(tempOut); } catch { }
                    return;
                }

                // Validate output
                if (!IsLikelyPlayableMp4(tempOut, out var failReason))
                {
                    // Output that is too small or lacks an "ftyp" header is discarded and the
                    // original is kept.
                    System.Console.WriteLine($"[{context}] Normalized output failed MP4 validation: {failReason}. Keeping original file.");
                    try { File.Delete(tempOut); } catch { }
                    return;
                }

                // Ensure codec is H.264 (should be due to conversion)
                var newCodec = await ProbeVideoCodecAsync(tempOut);
                // The codec is probed a second time on the new file. When ffprobe is missing this
                // probe also gives null, so the conversion is thrown away and the original file
                // stays.
                if (!string.Equals(newCodec, "h264", System.StringComparison.OrdinalIgnoreCase))
                {
                    System.Console.WriteLine($"[{context}] Normalized output codec is not h264 ({newCodec ?? "unknown"}); keeping original file.");
                    try { File.Delete(tempOut); } catch { }
                    return;
                }

                // Replace original file
                try { File.Delete(filePath); } catch { }
                // The original is deleted first, and Move is still called with overwrite in case
                // that delete failed. After this, the path the caller holds points at the
                // re-encoded file.
                File.Move(tempOut, filePath, overwrite: true);
                System.Console.WriteLine($"[{context}] Normalized codec to H.264/AAC: " + filePath);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[{context}] Normalize exception; keeping original file: " + ex.Message);
            }
        }

        // Execute JS on UI thread and return result as string
        private async Task<string> ExecuteScriptOnUiThreadAsync(WebView2 fbView, string js)
        {
            // Awaiting Dispatcher.InvokeAsync with an async lambda completes as soon as the lambda
            // hands back its Task, not when the script has finished. The TaskCompletionSource is
            // therefore what carries the real script result back to the caller.
            var tcs = new TaskCompletionSource<string>();
            try
            {
                await fbView.Dispatcher.InvokeAsync(async () =>
                {
                    try
                    {
                        // A view whose CoreWebView2 is not initialised yields an empty string
                        // rather than an exception.
                        if (fbView?.CoreWebView2 == null)
                        {
                            tcs.TrySetResult(string.Empty);
                            return;
                        }
                        // ExecuteScriptAsync returns the script's value JSON-encoded, so a string
                        // comes back wrapped in quotes. Callers decode it themselves.
                        var res = await fbView.CoreWebView2.ExecuteScriptAsync(js);
                        tcs.TrySetResult(res ?? string.Empty);
                    }
                    catch (Exception ex)
                    {
                        tcs.TrySetException(ex);
                    }
                });
                // Any exception, whether from the dispatcher or rethrown from the script, ends as
                // an empty string, so callers only need to test for empty.
                return await tcs.Task;
            }
            catch { return string.Empty; }
        }
        /// <summary>
        /// Returns the page's current URL. When the script fails or gives nothing, it falls back to
        /// the view's Source, and to "" when that is null as well.
        /// </summary>
        private async Task<string> GetLocationHrefFromViewAsync(WebView2 fbView)
        {
            try
            {
                string js = "location.href";
                string result = await ExecuteScriptOnUiThreadAsync(fbView, js);
                // An empty result means the script could not run, so the navigation Source is used
                // instead.
                if (string.IsNullOrEmpty(result)) return fbView.Source?.ToString() ?? "";
                try
                {
                    // The script result is a JSON string literal. Deserializing removes the quotes
                    // and unescapes characters; a JSON null gives null, which also falls back to
                    // Source.
                    var parsed = System.Text.Json.JsonSerializer.Deserialize<string>(result);
                    return parsed ?? (fbView.Source?.ToString() ?? "");
                }
                catch
                {
                    // If the result is not valid JSON, the surrounding quotes are simply trimmed.
                    return result.Trim('"');
                }
            }
            catch { return fbView.Source?.ToString() ?? ""; }
        }

        /// <summary>
        /// Best source URL for /api/download. Facebook often keeps location.href on the feed while a reel
        /// is in the modal; prefer reel/watch URLs from canonical/og:url or same-page links.
        /// </summary>
        private async Task<string> GetBestDownloadSourceUrlAsync(WebView2 fbView)
        {
            // The script tries sources in order: the address bar if it is already video-like, then
            // link rel=canonical, then meta og:url, then the first anchor pointing at a reel, a
            // "v=" query or fb.watch. If none of these match, it returns location.href. The anchor
            // scan does not accept /watch/ paths, which the earlier checks do.
            try
            {
                // The abs helper resolves relative hrefs against the page URL and turns
                // unparseable values into "". The script's own catch still tries location.href so
                // that something is returned.
                string js = @"(function(){
try {
    var abs = function(v){ try { return new URL(v, location.href).href; } catch(e){ return ''; } };
    var href = location && location.href ? String(location.href) : '';
    var isVideoLike = function(v){ return /facebook\.com\/(reel|watch)\//i.test(v) || /[?&]v=[^&#]+/i.test(v) || /fb\.watch\//i.test(v); };

    if (isVideoLike(href)) return href;

    var canonical = document.querySelector('link[rel=""canonical""]');
    if (canonical && canonical.href && isVideoLike(canonical.href)) return abs(canonical.href);

    var og = document.querySelector('meta[property=""og:url""]');
    if (og && og.content && isVideoLike(og.content)) return abs(og.content);

    var anchors = Array.from(document.querySelectorAll('a[href]'));
    var reelLink = anchors
        .map(function(a){ return a.getAttribute('href') || ''; })
        .map(abs)
        .find(function(v){ return /facebook\.com\/reel\//i.test(v) || /[?&]v=[^&#]+/i.test(v) || /fb\.watch\//i.test(v); });
    if (reelLink) return reelLink;

    return href;
} catch(e) {
    try { return location.href || ''; } catch(_) { return ''; }
}
})();";

                // An empty script result falls back to the plain location lookup.
                string result = await ExecuteScriptOnUiThreadAsync(fbView, js);
                if (string.IsNullOrWhiteSpace(result))
                    return await GetLocationHrefFromViewAsync(fbView);

                try
                {
                    // The result is decoded the same way as in GetLocationHrefFromViewAsync. A
                    // JSON null here falls back to the trimmed raw text rather than to Source.
                    var parsed = System.Text.Json.JsonSerializer.Deserialize<string>(result);
                    return parsed ?? result.Trim('"');
                }
                catch
                {
                    return result.Trim('"');
                }
            }
            catch
            {
                // Any unexpected exception also falls back to the plain location lookup.
                return await GetLocationHrefFromViewAsync(fbView);
            }
        }

        /// <summary>
        /// Polls every 350 ms, for up to timeoutMs or until cancelled, for a URL that is both on a
        /// Facebook host and video-like. After the loop it returns whatever
        /// GetBestDownloadSourceUrlAsync gives, even a URL that did not pass these checks.
        /// </summary>
        private async Task<string> WaitForDownloadableFacebookUrlAsync(WebView2 fbView, CancellationToken ct, int timeoutMs = 4000)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (!ct.IsCancellationRequested && sw.ElapsedMilliseconds < timeoutMs)
            {
                try
                {
                    var candidate = await GetBestDownloadSourceUrlAsync(fbView);
                    if (!string.IsNullOrWhiteSpace(candidate))
                    {
                        bool facebookHost = System.Text.RegularExpressions.Regex.IsMatch(
                            candidate,
                            "^https?:\\/\\/(www\\.|web\\.|m\\.)?facebook\\.com\\/.*$",
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                            || System.Text.RegularExpressions.Regex.IsMatch(
                            candidate,
                            "^https?:\\/\\/fb\\.watch\\/.*$",
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                        // A URL counts as video-like if it has a non-empty /reel/ segment, a "v="
                        // query value or an fb.watch path. For example, a facebook.com /reel/123
                        // URL passes, while the bare feed URL fails and polling continues.
                        bool looksVideoLike = System.Text.RegularExpressions.Regex.IsMatch(candidate, "\\/reel\\/[^\\/?#&]+", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                            || System.Text.RegularExpressions.Regex.IsMatch(candidate, "[?&]v=[^&#]+", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                            || System.Text.RegularExpressions.Regex.IsMatch(candidate, "fb\\.watch\\/[^\\/?#]+", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                        if (facebookHost && looksVideoLike)
                            return candidate;
                    }
                }
                catch { }

                try
                {
                    // On cancellation Delay throws, the exception is swallowed, and the loop
                    // condition then ends polling.
                    await Task.Delay(350, ct);
                }
                catch { }
            }

            return await GetBestDownloadSourceUrlAsync(fbView);
        }

        // Wait until the reel unique identifier changes (or timeout). Returns true if change detected.
        private async Task<bool> WaitForReelChangeAsync(WebView2 fbView, string oldUnique, CancellationToken ct, int timeoutMs = 10000)
        {
            // Polls every 500 ms until a non-empty identifier different from oldUnique appears. An
            // empty reading is never counted as a change.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (!ct.IsCancellationRequested && sw.ElapsedMilliseconds < timeoutMs)
            {
                try
                {
                    var now = await GetReelUniqueIdentifierAsync(fbView);
                    if (!string.IsNullOrEmpty(now) && now != oldUnique)
                        return true;
                }
                catch { }
                // The continuation swallows the cancellation exception from Delay, so cancellation
                // ends the loop through its condition and the method returns false.
                await Task.Delay(500, ct).ContinueWith(t => { });
            }
            return false;
        }

        // Compute identifier for current reel: prefer explicit reel id from URL, fallback to video src
        private async Task<string> GetReelUniqueIdentifierAsync(WebView2 fbView)
        {
            // The first choice is the reel id taken from the page URL, prefixed "id:" so that it
            // can never equal a value produced by the video-source fallback below.
            try
            {
                string locRaw = await GetLocationHrefFromViewAsync(fbView);
                string id = ExtractReelId(locRaw);
                if (!string.IsNullOrEmpty(id)) return "id:" + id;
            }
            catch { }
            try
            {
                // fallback: collect video src if available
                string jsV = "(function(){try{var v=document.querySelector('video'); if(v){return v.currentSrc||v.src||'';} var og=document.querySelector('meta[property=\"og:video:url\"]'); if(og) return og.content||''; return location.href;}catch(e){return location.href;}})();";
                string result = await ExecuteScriptOnUiThreadAsync(fbView, jsV);
                // "" means no identifier could be read. WaitForReelChangeAsync ignores that value.
                if (string.IsNullOrEmpty(result)) return "";
                try
                {
                    var parsed = System.Text.Json.JsonSerializer.Deserialize<string>(result);
                    return parsed ?? result.Trim('"');
                }
                catch { return result.Trim('"'); }
            }
            catch { }
            return "";
        }

        // Click Next and wait for reel change (does NOT start downloads).
        private async Task<bool> ClickNextAndWaitForReelChangeAsync(WebView2 fbView, string prevUnique, CancellationToken ct, int timeoutMs = 10000, int postDelayMs = 300)
        {
            // Returns true when the click is reported as sent, even if the reel does not change
            // within timeoutMs, so the caller may go on to download. It returns false when no
            // click was sent or on error and cancellation.
            try
            {
                // small wait for any UI updates
                try { await Task.Delay(postDelayMs, ct).ContinueWith(t => { }); } catch { }

                // attempt click on next control
                string clickScript = @"(function(){try{var el=document.querySelector('div[aria-label=""Next Card"" ][role=""button""]')||document.querySelector('div[aria-label=""Next Card"" ]'); if(!el) return JSON.stringify({found:false}); try{ el.scrollIntoView({block:'center',inline:'center'}); el.focus(); }catch(e){} try{ el.click(); return JSON.stringify({found:true,clicked:true,method:'click'}); }catch(e){} try{ el.dispatchEvent(new MouseEvent('click',{bubbles:true,cancelable:true,view:window})); return JSON.stringify({found:true,clicked:true,method:'dispatch'}); }catch(e){} return JSON.stringify({found:true,clicked:false,method:'none'});}catch(err){return JSON.stringify({found:false,error:String(err)});} })();";
                string resRaw = null;
                try
                {
                    var tcs = new TaskCompletionSource<string>();
                    await fbView.Dispatcher.InvokeAsync(async () =>
                    {
                        // Same TaskCompletionSource pattern as ExecuteScriptOnUiThreadAsync,
                        // because awaiting InvokeAsync alone would not wait for the script. If
                        // CoreWebView2 is null, the exception lands in this catch and resRaw stays
                        // null.
                        try { var r = await fbView.CoreWebView2.ExecuteScriptAsync(clickScript); tcs.SetResult(r); }
                        catch (Exception ex) { tcs.SetException(ex); }
                    });
                    resRaw = await tcs.Task;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[AutoDownload] Click exec error: " + ex.ToString());
                }

                Console.WriteLine("[AutoDownload] ClickNext raw: " + resRaw);
                string res = resRaw;
                try
                {
                    // Because the script returns a JSON string, ExecuteScriptAsync encodes it
                    // twice. The outer layer, a quoted string, is decoded here to get the inner
                    // object text.
                    if (!string.IsNullOrEmpty(res) && res.StartsWith("\"") && res.EndsWith("\""))
                    {
                        res = System.Text.Json.JsonSerializer.Deserialize<string>(res) ?? res.Trim('"');
                    }
                }
                catch { res = res?.Trim('"') ?? ""; }

                Console.WriteLine("[AutoDownload] ClickNext decoded: " + res);

                bool found = false;
                bool clicked = false;
                // parse JSON when possible
                try
                {
                    // A null or empty result is parsed as "{}", which leaves both found and
                    // clicked false and leads to the requery below.
                    using var docClick = System.Text.Json.JsonDocument.Parse(string.IsNullOrEmpty(res) ? "{}" : res);
                    var rootClick = docClick.RootElement;
                    if (rootClick.TryGetProperty("found", out var fEl)) found = fEl.GetBoolean();
                    if (rootClick.TryGetProperty("clicked", out var cEl)) clicked = cEl.GetBoolean();
                }
                catch { clicked = res?.ToLower().Contains("true") ?? false; }

                Console.WriteLine($"[AutoDownload] Next found={found} clicked={clicked}");

                if (!clicked)
                {
                    // try a short requery
                    string jsFind = @"(function(){try{var el=document.querySelector('div[aria-label=""Next Card"" ][role=""button""]')||document.querySelector('div[aria-label=""Next Card"" ]'); if(!el) return JSON.stringify({found:false}); try{ el.scrollIntoView({block:'center',inline:'center'}); el.focus(); }catch(e){} try{ el.dispatchEvent(new MouseEvent('click',{bubbles:true,cancelable:true,view:window})); return JSON.stringify({found:true,clicked:true,method:'dispatch'}); }catch(e){} return JSON.stringify({found:true,clicked:false,method:'none'});}catch(err){return JSON.stringify({found:false,error:String(err)});} })();";
                    string res2 = null;
                    try
                    {
                        var tcs2 = new TaskCompletionSource<string>();
                        await fbView.Dispatcher.InvokeAsync(async () =>
                        {
                            try { var requeryResult = await fbView.CoreWebView2.ExecuteScriptAsync(jsFind); tcs2.SetResult(requeryResult); }
                            catch (Exception ex) { tcs2.SetException(ex); }
                        });
                        res2 = await tcs2.Task;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[AutoDownload] Requery exec error: " + ex.ToString());
                    }

                    Console.WriteLine("[AutoDownload] Requery raw: " + res2);
                    string r2 = res2;
                    // The requery result is decoded twice, the same way as the first click result.
                    try { if (!string.IsNullOrEmpty(r2) && r2.StartsWith("\"") && r2.EndsWith("\"")) r2 = System.Text.Json.JsonSerializer.Deserialize<string>(r2) ?? r2.Trim('"'); } catch { r2 = r2?.Trim('"') ?? ""; }

                    Console.WriteLine("[AutoDownload] Requery decoded: " + r2);
                    try
                    {
                        using var doc = System.Text.Json.JsonDocument.Parse(string.IsNullOrEmpty(r2) ? "{}" : r2);
                        var root = doc.RootElement;
                        if (root.TryGetProperty("clicked", out var clkEl)) clicked = clkEl.GetBoolean();
                        else
                        {
                            // Without a "clicked" property, a text search for "true" decides the
                            // outcome.
                            clicked = r2?.ToLower().Contains("\"clicked\":true") == true || (r2?.ToLower().Contains("true") ?? false);
                        }
                    }
                    catch { clicked = r2?.ToLower().Contains("\"clicked\":true") == true || (r2?.ToLower().Contains("true") ?? false); }
                }

                if (clicked)
                {
                    Console.WriteLine("[AutoDownload] Click sent, waiting for reel change...");
                    // wait for reel change; if it doesn't change, still proceed only if click succeeded
                    var changedOk = await WaitForReelChangeAsync(fbView, prevUnique, ct, timeoutMs);
                    if (!changedOk)
                    {
                        Console.WriteLine("[AutoDownload] Reel unique did not change before timeout; proceeding with download attempt after successful click.");
                    }
                    return true; // clicked was successful; caller can proceed to download
                }

                return false;
            }
            catch (OperationCanceledException) { return false; }
            catch (Exception exOuter)
            {
                Console.WriteLine("[AutoDownload] ClickNextAndWait error: " + exOuter.ToString());
                return false;
            }
        }

        /// <summary>
        /// Polls the API's /health endpoint once per second until it answers or timeoutMs passes.
        /// explicitBaseUrl takes precedence over the port.
        /// </summary>
        private async Task<bool> WaitForApiAvailableAsync(CancellationToken ct, int timeoutMs = 30000, int? port = null, string? explicitBaseUrl = null)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The 2-second per-request timeout stops one hung request from using up the whole
            // wait.
            using var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            // For example, a base URL with a trailing slash has that slash removed before
            // "/health" is appended. With no base URL and no port, apiPort is used on 127.0.0.1.
            string healthUrl = string.IsNullOrWhiteSpace(explicitBaseUrl)
                ? $"http://127.0.0.1:{port ?? apiPort}/health"
                : explicitBaseUrl.TrimEnd('/') + "/health";
            while (!ct.IsCancellationRequested && sw.ElapsedMilliseconds < timeoutMs)
            {
                try
                {
                    var resp = await client.GetAsync(healthUrl);
                    if (resp.IsSuccessStatusCode)
                    {
                        var text = await resp.Content.ReadAsStringAsync();
                        // Success needs a 2xx status and a body containing "Facebook Video
                        // Downloader API", so some other server answering on the port does not
                        // count.
                        if (!string.IsNullOrEmpty(text) && text.IndexOf("Facebook Video Downloader API", StringComparison.OrdinalIgnoreCase) >= 0)
                            return true;
                    }
                }
                catch { }
                // GetAsync is not given ct, so cancellation is noticed only between polls.
                try { await Task.Delay(1000, ct).ContinueWith(t => { }); } catch { } // best-effort delay
            }
            return false;
        }

        // ffmpeg.exe beside the program, else on PATH, else null.
        private static string? ResolveFfmpegPath()
        {
            return ResolveTool("ffmpeg.exe");
        }

        /// <summary>
        /// Searches the program's base directory first and then each PATH entry in order, returning
        /// the first existing file. It returns null when no file is found.
        /// </summary>
        private static string? ResolveTool(string exeName)
        {
            var candidates = new[] { AppContext.BaseDirectory }
                .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));
            foreach (var dir in candidates)
            {
                try
                {
                    // Spaces and quotes around PATH entries are removed. An entry that makes
                    // Path.Combine throw is skipped; an empty entry leaves the bare name, which is
                    // checked against the current directory.
                    var path = Path.Combine(dir.Trim().Trim('"'), exeName);
                    if (File.Exists(path)) return path;
                }
                catch { }
            }
            return null;
        }

        // ffprobe's codec name of the first video stream; null when ffprobe is missing or says nothing.
        private static async Task<string?> ProbeVideoCodecAsync(string filePath)
        {
            try
            {
                string? ffprobePath = ResolveTool("ffprobe.exe");
                if (ffprobePath == null) return null;
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = ffprobePath,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // "v:0" selects the first video stream, and the default writer with nokey and
                // noprint_wrappers prints only the bare codec name, for example "h264".
                foreach (var arg in new[] { "-v", "error", "-select_streams", "v:0", "-show_entries", "stream=codec_name", "-of", "default=noprint_wrappers=1:nokey=1", filePath })
                    psi.ArgumentList.Add(arg);
                using var proc = System.Diagnostics.Process.Start(psi);
                if (proc == null) return null;
                // Both pipes are drained together before waiting for exit so that a full buffer
                // cannot stall ffprobe.
                var stdoutTask = proc.StandardOutput.ReadToEndAsync();
                var stderrTask = proc.StandardError.ReadToEndAsync();
                await Task.WhenAll(stdoutTask, stderrTask);
                await proc.WaitForExitAsync();
                var codec = stdoutTask.Result.Trim();
                // A file with no video stream gives empty output and therefore null, just like a
                // non-zero exit.
                return proc.ExitCode == 0 && codec.Length > 0 ? codec : null;
            }
            catch { return null; }
        }

        // An MP4 starts with an "ftyp" box; a file of a few bytes is not a video.
        private static bool IsLikelyPlayableMp4(string filePath, out string reason)
        {
            try
            {
                // The checks are cheap, and only the first 8 bytes are read.
                var info = new FileInfo(filePath);
                if (!info.Exists) { reason = "file missing"; return false; }
                // The 1024-byte minimum also guarantees that the 8-byte read below cannot run
                // short.
                if (info.Length < 1024) { reason = $"file too small ({info.Length} bytes)"; return false; }
                var header = new byte[8];
                using (var fs = File.OpenRead(filePath)) fs.ReadExactly(header);
                // In an MP4 file the first box's four size bytes come before its four-byte type,
                // so bytes 4 to 7 must read "ftyp".
                if (System.Text.Encoding.ASCII.GetString(header, 4, 4) != "ftyp") { reason = "no ftyp box at the start"; return false; }
                reason = "";
                return true;
            }
            catch (Exception ex)
            {
                // I/O errors become the reason text instead of propagating to the caller.
                reason = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Sets the controls directly, which WPF allows only on the UI thread. A successful status
        /// fills the bar to 100 and shows "100%"; any other status empties the bar. A null path
        /// clears the saved-file text.
        /// </summary>
        private void ShowDownloadResult(DownloadStatusControls sc, string status, string? savedPath)
        {
            bool ok = IsSuccessfulDownloadStatus(status);
            sc.StatusValue.Text = status;
            sc.ProgressBar.IsIndeterminate = false;
            sc.ProgressBar.Value = ok ? 100 : 0;
            sc.ProgressPercent.Text = ok ? "100%" : "";
            sc.SavedFile.Text = savedPath ?? "";
        }

        // Saves the visible <video>'s http(s) source straight into <folder>\Facebook. False for a
        // blob: source, no video, or a failed download, so the caller falls back to the API.
        private async Task<bool> TryDownloadVisibleVideoDirectAsync(WebView2 fbView, CoreWebView2 coreWebView, string? pageUrl, string context)
        {
            // savePath is non-null only while the HTTP body is being written, so the catch deletes
            // only a partial file from this call and never an existing one.
            string? savePath = null;
            try
            {
                // Picks the first <video> with a nonzero box that overlaps the viewport
                // vertically, otherwise the first <video>. It returns its currentSrc or src, or ""
                // when there is none.
                string js = "(function(){var vs=Array.from(document.querySelectorAll('video'));var v=vs.find(function(x){var r=x.getBoundingClientRect();return r.width>0&&r.height>0&&r.bottom>0&&r.top<innerHeight;})||vs[0];return v?(v.currentSrc||v.src||''):'';})();";
                string raw = await ExecuteScriptOnUiThreadAsync(fbView, js);
                string src = string.IsNullOrEmpty(raw) ? "" : JsonSerializer.Deserialize<string>(raw) ?? "";
                // blob: sources, which cannot be fetched from outside the page, and empty sources
                // return false here.
                if (!Regex.IsMatch(src, "^https?://", RegexOptions.IgnoreCase))
                    return false;

                string folder = SaveFolder();
                Directory.CreateDirectory(folder);
                // The file name is the reel id from pageUrl if one is found, otherwise the last
                // path segment of the source without its extension; for example, a source path
                // ending "clip.mp4" gives "clip".
                string name = ExtractReelId(pageUrl) ?? Path.GetFileNameWithoutExtension(new Uri(src).AbsolutePath);
                // Characters not allowed in file names become '_'. An empty name becomes "video"
                // on the next line.
                name = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
                string path = Path.Combine(folder, (name.Length == 0 ? "video" : name) + ".mp4");
                string status = "File already downloaded";
                // An existing file is not downloaded again and is reported as "File already
                // downloaded".
                if (!File.Exists(path))
                {
                    statusControls.StatusValue.Text = "Downloading...";
                    statusControls.ProgressBar.IsIndeterminate = true;
                    savePath = path;
                    // ResponseHeadersRead streams the body to disk instead of buffering the whole
                    // video in memory. The 10-minute timeout applies to the whole request.
                    using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
                    using (var resp = await client.GetAsync(src, HttpCompletionOption.ResponseHeadersRead))
                    {
                        resp.EnsureSuccessStatusCode();
                        using var fs = File.Create(path);
                        await resp.Content.CopyToAsync(fs);
                    }
                    // Cleared before normalizing, because the file is now complete and must not be
                    // deleted if normalizing fails.
                    savePath = null;
                    await NormalizeToWindowsMp4Async(path, statusControls, context);
                    status = "Download Complete";
                }
                // The cache is written in the same form as DownloadCurrentForAsync, so readers see
                // the same result whichever path saved the video.
                cachedDownloadStatus = status;
                cachedSavedPath = path;
                ShowDownloadResult(statusControls, status, path);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[{context}] Direct download failed: " + ex.Message);
                // A partial file would later pass for an earlier download.
                try { if (savePath != null) File.Delete(savePath); } catch { }
                return false;
            }
        }

        // Posts the reel to the download API (POST /api/download) and shows its answer. The status
        // goes to cachedDownloadStatus and the saved path to cachedSavedPath, which AutoDownloadLoop
        // reads.
        private async Task DownloadCurrentForAsync(CoreWebView2 coreWebView, WebView2 fbView, ComboBox comboQuality, string? sourceUrl = null)
        {
            // Both cached fields are reset first, so an exception before the end leaves
            // cachedSavedPath null.
            var controls = statusControls;
            cachedDownloadStatus = null;
            cachedSavedPath = null;
            try
            {
                // An explicit sourceUrl is used as given. Otherwise the page is asked for its best
                // reel or watch URL.
                string url = string.IsNullOrWhiteSpace(sourceUrl) ? await GetBestDownloadSourceUrlAsync(fbView) : sourceUrl;
                // The quality sent is the selected item's text, and "best" when nothing is
                // selected.
                string quality = (comboQuality.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "best";
                string folder = SaveFolder();
                controls.CreatorValue.Text = coreWebView.DocumentTitle;
                controls.CurrentReelValue.Text = ExtractReelId(url) ?? url;
                controls.QualityValue.Text = quality;
                controls.SaveFolderValue.Text = folder;
                controls.StatusValue.Text = "Downloading...";
                controls.ProgressBar.IsIndeterminate = true;
                controls.ProgressPercent.Text = "";

                using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
                // The request body is a JSON object with the properties url, quality and
                // outputDir.
                var body = JsonSerializer.Serialize(new { url, quality, outputDir = folder });
                using var resp = await client.PostAsync($"http://127.0.0.1:{apiPort}/api/download", new StringContent(body, System.Text.Encoding.UTF8, "application/json"));
                string? status = null;
                string? saved = null;
                try
                {
                    // The body is read whatever the HTTP status, so an error response that carries
                    // a "status" is shown as is. A body that is not JSON is ignored.
                    using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                    if (doc.RootElement.TryGetProperty("status", out var statusEl)) status = statusEl.GetString();
                    if (doc.RootElement.TryGetProperty("savedPath", out var savedEl)) saved = savedEl.GetString();
                }
                catch (JsonException) { }
                // With no usable status, one is built from the HTTP code, for example "Error: HTTP
                // 500".
                status ??= $"Error: HTTP {(int)resp.StatusCode}";

                // Only a successful status with a saved path leads to re-encoding. The path then
                // points at the normalized file, or at the untouched original if normalizing
                // failed.
                if (IsSuccessfulDownloadStatus(status) && !string.IsNullOrEmpty(saved))
                    await NormalizeToWindowsMp4Async(saved, controls, "Download");
                cachedDownloadStatus = status;
                cachedSavedPath = saved;
                ShowDownloadResult(controls, status, saved);
            }
            catch (Exception ex)
            {
                // Network errors, timeouts and a non-string JSON property all end here with an
                // "Error: " status and no saved path.
                cachedDownloadStatus = "Error: " + ex.Message;
                ShowDownloadResult(controls, cachedDownloadStatus, null);
            }
        }
    }
}
