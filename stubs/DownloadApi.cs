// Stand-in for the download API ("Facebook Video Downloader API"), the separate local server that
// FacebookDownloader posts reels to. GET /health names the service; POST /api/download with
// { "url", "quality", "outputDir" } fetches the page at url, finds its video (og:video, or a
// <video>/<source> src), saves it into outputDir and answers { "status", "savedPath", "videoUrl" }.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class DownloadApi : StubServer
    {
        public DownloadApi(int port) : base(port) { }

        protected override void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            if (path == "/health")
            {
                Send(context, 200, "text/plain", Encoding.UTF8.GetBytes("Facebook Video Downloader API (stand-in) is running"));
                return;
            }
            if (path != "/api/download" || context.Request.HttpMethod != "POST")
            {
                Send(context, 404, "text/plain", new byte[0]);
                return;
            }

            JObject request = JObject.Parse(ReadBody(context));
            string pageUrl = (string)request["url"];
            string outputDir = (string)request["outputDir"];
            using (var client = new WebClient())
            {
                string html = client.DownloadString(pageUrl);
                Match match = Regex.Match(html, "<meta[^>]+property=[\"']og:video(?::url|:secure_url)?[\"'][^>]+content=[\"']([^\"']+)", RegexOptions.IgnoreCase);
                if (!match.Success)
                    match = Regex.Match(html, "<(?:video|source)\\b[^>]*\\bsrc=[\"']([^\"']+)", RegexOptions.IgnoreCase);
                if (!match.Success)
                {
                    SendJson(context, 422, new JObject { ["status"] = "Error: no video found on the page" });
                    return;
                }

                Uri videoUri = new Uri(new Uri(pageUrl), WebUtility.HtmlDecode(match.Groups[1].Value));
                string name = Uri.UnescapeDataString(Path.GetFileName(videoUri.AbsolutePath));
                name = Path.GetInvalidFileNameChars().Aggregate(name, (n, c) => n.Replace(c, '_'));
                string savedPath = Path.Combine(outputDir, name.Length == 0 ? "video.mp4" : name);
                string status = "File already downloaded";
                if (!File.Exists(savedPath))
                {
                    Directory.CreateDirectory(outputDir);
                    client.DownloadFile(videoUri, savedPath);
                    status = "Download Complete";
                }
                SendJson(context, 200, new JObject { ["status"] = status, ["savedPath"] = savedPath, ["videoUrl"] = videoUri.ToString() });
            }
        }
    }
}
