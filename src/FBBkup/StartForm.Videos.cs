/*
 * Downloads the signed-in user's uploaded videos from the Graph API into a Videos folder under the
 * chosen save location. One request fetches every video's name and source link. The loop then
 * reports progress through SetStatus and saves each video as a file named after it.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Drawing.Imaging;

namespace FBBkup
{
    public partial class StartForm : System.Windows.Forms.Form
    {
        void DownloadVideos()
        {
            var root = new Uri(GraphUrl + "/me/videos/uploaded?limit=0&fields=name,source&access_token=" + _AccessToken).GetDynamicJsonObject();
            string total = (root.data.Count).ToString();
            if (!System.IO.Directory.Exists(textBoxSaveLocation.Text + "\\Videos\\"))
                System.IO.Directory.CreateDirectory(textBoxSaveLocation.Text + "\\Videos\\");
            for (int i = 0; i < root.data.Count; i++)
            {
                // Once stop is set, the loop runs on but skips every remaining video.
                if (stop)
                    continue;
                // An error on one video is swallowed, so the loop moves on to the next.
                try
                {
                    // When not Activated, only the first five videos (indices 0 to 4) are saved.
                    if (!Activated && i >= 5)
                        return;

                    SetStatus("Downloading video: " + root.data[i].name.ToString() + ". " + (i + 1).ToString() + " of " + total + " videos.");
                    System.Net.WebClient wc = new System.Net.WebClient();
                    try
                    {
                        string filename = root.data[i].name.ToString();
                        // Each character not allowed in file names becomes an underscore, so "a/b"
                        // is saved as "a_b".
                        System.Array.ForEach(Path.GetInvalidFileNameChars(), (c) => filename = filename.Replace(c, '_'));
                        wc.DownloadFile(root.data[i].source.ToString(), textBoxSaveLocation.Text + "\\Videos\\" + filename + "." + Helpers.GetVideoExtension(root.data[i].source.ToString()));
                    }
                    finally
                    {
                        if (wc != null)
                            wc.Dispose();
                    }
                }
                catch
                {
                }
            }
        }
    }
}
