/*
 * Adds an extension on Uri that downloads the address as UTF-8 text with a fixed User-Agent and
 * parses it into a dynamic JsonObject; download and parse errors reach the caller.
 */
using System;
using System.Text;
using System.Net;

using JsonUtils;

namespace System
{
    public static class JsonExtensions
    {
        public static dynamic GetDynamicJsonObject(this Uri uri)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers["User-Agent"] = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.1; .NET CLR 2.0.50727; .NET4.0C; .NET4.0E)";

                string json_data = wc.DownloadString(uri.ToString());

                return JsonObject.GetDynamicJsonObject(json_data);
            }
        }
    }
}
