// Stand-in for Facebook's Graph API server, which cannot be had here. It answers FBBkup's
// requests (/me, /me/albums, /{album id}/photos, /me/videos/uploaded, /me/statuses) from a data
// folder, serves that folder's files at the source URLs it returns (/files/...), and refuses a
// wrong access_token or an unknown id with HTTP 400 and an error object, as Graph does.
// The data folder holds graph.json:
//   { "name": "...", "albums": [ { "name": "...", "folder": "..." } ],
//     "videos": [ { "name": "...", "file": "..." } ],
//     "statuses": [ { "message": "...", "updated_time": "2011-03-05T14:20:00+0000" } ] }
// beside the album folders (every file in one is a photo) and video files it names.
using System;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class GraphApi : StubServer
    {
        private readonly string dataFolder;
        private readonly string accessToken;

        public GraphApi(int port, string dataFolder, string accessToken) : base(port)
        {
            this.dataFolder = Path.GetFullPath(dataFolder);
            this.accessToken = accessToken;
        }

        protected override void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath.Trim('/');
            if (path.StartsWith("files/"))
            {
                string file = Path.GetFullPath(Path.Combine(dataFolder, Uri.UnescapeDataString(path.Substring(6))));
                if (file.StartsWith(dataFolder + Path.DirectorySeparatorChar) && File.Exists(file))
                    Send(context, 200, "application/octet-stream", File.ReadAllBytes(file));
                else
                    Send(context, 404, "text/plain", new byte[0]);
                return;
            }
            if (context.Request.QueryString["access_token"] != accessToken)
            {
                SendJson(context, 400, Error("Invalid OAuth access token.", "OAuthException", 190));
                return;
            }

            JObject data = JObject.Parse(File.ReadAllText(Path.Combine(dataFolder, "graph.json")));
            JArray albums = (JArray)data["albums"] ?? new JArray();
            JObject answer = null;
            if (path == "me")
                answer = new JObject { ["id"] = "1", ["name"] = data["name"] };
            else if (path == "me/albums")
                answer = List(albums.Select((album, i) => new JObject { ["id"] = AlbumId(i), ["name"] = album["name"], ["count"] = Photos(album).Length }));
            else if (path == "me/videos/uploaded")
                answer = List(((JArray)data["videos"] ?? new JArray()).Select((video, i) => new JObject { ["id"] = (3001 + i).ToString(), ["name"] = video["name"], ["source"] = FileUrl((string)video["file"]) }));
            else if (path == "me/statuses")
                answer = List(((JArray)data["statuses"] ?? new JArray()).Select((status, i) => new JObject { ["id"] = (4001 + i).ToString(), ["message"] = status["message"], ["updated_time"] = status["updated_time"] }));
            else
            {
                for (int i = 0; i < albums.Count; i++)
                {
                    if (path == AlbumId(i) + "/photos")
                        answer = List(Photos(albums[i]).Select((photo, j) => new JObject
                        {
                            ["id"] = (5001 + 1000 * i + j).ToString(),
                            ["images"] = new JArray(new JObject { ["source"] = FileUrl(photo) })
                        }));
                }
            }

            if (answer == null)
                SendJson(context, 400, Error("Unsupported get request. Object with ID '" + path.Split('/')[0] + "' does not exist.", "GraphMethodException", 100));
            else
                SendJson(context, 200, answer);
        }

        // Album ids are two apart, so the id next to one names no object.
        private static string AlbumId(int index)
        {
            return (1001 + 2 * index).ToString();
        }

        private string[] Photos(JToken album)
        {
            string folder = Path.Combine(dataFolder, (string)album["folder"]);
            return Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => (string)album["folder"] + "/" + Path.GetFileName(f)).ToArray();
        }

        private string FileUrl(string relativePath)
        {
            return BaseUrl + "/files/" + string.Join("/", relativePath.Split('/').Select(Uri.EscapeDataString));
        }

        private static JObject List(System.Collections.Generic.IEnumerable<JObject> items)
        {
            return new JObject { ["data"] = new JArray(items) };
        }

        private static JObject Error(string message, string type, int code)
        {
            return new JObject { ["error"] = new JObject { ["message"] = message, ["type"] = type, ["code"] = code } };
        }
    }
}
