/*
 * Starts a Windows Forms app on StartForm and downloads Graph API album photos into one folder per
 * album under the chosen save location. DownloadAlbums fetches the album list, then each album's
 * photo list, and saves the first image source of each photo. It checks the shared stop flag
 * before each album and photo and reports progress through SetStatus. GetPathInside builds every
 * album folder and image path and refuses any that would land outside its base folder.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace FBBkup
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Blocks until StartForm closes.
            Application.Run(new StartForm());
        }
    }

    public partial class StartForm : Form
    {
        private void DownloadAlbums()
        {
            string albumsUrl = string.Format(GraphUrl + "/me/albums?fields=id,name,cover_photo,count,updated_time&access_token={0}", _AccessToken);
            dynamic results = new Uri(albumsUrl).GetDynamicJsonObject();
            string totalAlbums = results.data.Count.ToString();

            if (!Directory.Exists(textBoxSaveLocation.Text + "\\Albums\\"))
            {
                Directory.CreateDirectory(textBoxSaveLocation.Text + "\\Albums\\");
            }

            // Once stop is set, the remaining iterations still run but do no work.
            for (int i = 0; i < results.data.Count; i++)
            {
                if (!stop)
                {
                    try
                    {
                        string albumName = results.data[i].name.ToString();
                        string albumFolder = GetPathInside(textBoxSaveLocation.Text + "\\Albums\\", albumName);

                        if (!Directory.Exists(albumFolder + "\\"))
                        {
                            Directory.CreateDirectory(albumFolder + "\\");
                        }

                        string requestPart;
                        dynamic resultPart;

                        // If the first request throws, the same request is retried with the other
                        // Convert flag. If that also throws, the outer catch skips the album.
                        try
                        {
                            requestPart = string.Format(GraphUrl + "/{0}/photos?limit=0&fields=images&access_token={1}", Helpers.Convert((long)results.data[i].id, true), _AccessToken);
                            resultPart = new Uri(requestPart).GetDynamicJsonObject();
                        }
                        catch
                        {
                            requestPart = string.Format(GraphUrl + "/{0}/photos?limit=0&fields=images&access_token={1}", Helpers.Convert((long)results.data[i].id, false), _AccessToken);
                            resultPart = new Uri(requestPart).GetDynamicJsonObject();
                        }

                        SetStatus(string.Concat("Processing album: " + results.data[i].name.ToString() + ". " + ((i + 1).ToString()) + " of " + totalAlbums + " albums."));

                        bool failAttempt = false;
                        for (int j = 0; j < resultPart.data.Count; j++)
                        {
                            if (!stop)
                            {
                                try
                                {
                                    // When not Activated, a sixth photo (j = 5) ends this loop.
                                    // The return below then ends the whole download, so at most
                                    // five images of one album are saved.
                                    if (!Activated && j >= 5)
                                    {
                                        failAttempt = true;
                                        break;
                                    }

                                    string result = resultPart.data[j].images[0].source.ToString();
                                    
                                    int index = result.LastIndexOf("/");
                                    string pictureName = result.Substring(index, result.Length - index).Replace("/", string.Empty);
                                    
                                    Helpers.DownloadImage(result, GetPathInside(albumFolder, pictureName));
                                    
                                    Console.WriteLine(pictureName + "/" + j);
                                }
                                catch { /* Ignore */ }

                                SetStatus(string.Concat("Processing album: " + results.data[i].name.ToString() + ". " + ((i + 1).ToString()) + " of " + totalAlbums + " albums. Processing " + ((j + 1).ToString()) + " of " + resultPart.data.Count, " images in album."));
                            }
                        }

                        if (failAttempt) return;
                    }
                    catch { /* Ignore */ }
                }
            }
        }

        private static string GetPathInside(string baseFolder, string relativePath)
        {
            // The base gets exactly one trailing separator, so "C:\save\Albums" cannot match a
            // sibling like "C:\save\Albums2".
            string fullBase = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(fullBase, relativePath));
            // With base "C:\save\Albums\", the name "..\x" resolves to "C:\save\x\". That does not
            // start with the base, so it throws. A name of "." resolves to the base itself and
            // passes.
            if (!(fullPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("Path is outside the target folder.");
            }
            return fullPath.TrimEnd(Path.DirectorySeparatorChar);
        }
    }
}
