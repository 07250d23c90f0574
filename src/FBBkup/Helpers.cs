/*
 * Fetches an image over HTTP into a local file unless that file already exists, takes a
 * three-character extension from a video URL, and formats a long as text, optionally one less.
 * DownloadImage hands the work to StartDownloadImage and prints any error to the console instead
 * of throwing it.
 */
using System;
using System.IO;
using System.Net;
using System.Drawing;

namespace FBBkup
{
    public class Helpers
    {
        public static void DownloadImage(string URL, string SaveFileName)
        {
            try
            {
                if (!File.Exists(SaveFileName))
                {
                    StartDownloadImage(URL, SaveFileName);
                }
            }
            catch (Exception globalExp)
            {
               
                Console.WriteLine("Exception caught in process: {0}", globalExp.ToString());
            }
        }



        private static void StartDownloadImage(string URL, string SaveFileName)
        {
            HttpWebRequest HttpWReq = (HttpWebRequest)WebRequest.Create(URL);

            HttpWReq.AllowWriteStreamBuffering = true;
            HttpWReq.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.1)";
            HttpWReq.Referer = "http://www.google.com/";
            // Timeout is in milliseconds, so 20 seconds.
            HttpWReq.Timeout = 20000;

            using (WebResponse myResp = HttpWReq.GetResponse())
            {
                Stream tempStream = myResp.GetResponseStream();
                // The body is decoded as an image rather than copied raw, so a response that isn't
                // a readable image throws, and System.Drawing re-encodes what it saves.
                using (System.Drawing.Image p = System.Drawing.Image.FromStream(tempStream))
                {
                    p.Save(SaveFileName);
                }
            }
        }

        public static string GetVideoExtension(string s)
        {
            try
            {
                // Takes the last three characters before any query string: "clip.mov?x=1" gives
                // "mov". Text shorter than three characters makes Substring throw and falls back
                // to "mp4".
                return s.Split('?')[0].Substring(s.Split('?')[0].Length - 3, 3);
            }
            catch
            {
                return "mp4";
            }
        }
        public static string Convert(long value, bool minus)
        {

            string convn = "";
            try
            {
                // With minus set, 42 yields "41"; either way the result is logged.
                if (minus) convn = (value - 1).ToString();
                else convn = value.ToString();
                 
                Console.WriteLine("Converted '{0}' to {1}.", value, convn);
            }

            catch (FormatException)
            {
                Console.WriteLine("Unable to convert '{0}'.", value);
            }
            catch (OverflowException)
            {
                Console.WriteLine("'{0}' is out of range.", value);
            }
            return convn;
        }
    }
}
