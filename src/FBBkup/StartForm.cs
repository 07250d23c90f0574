/*
 * A Windows Forms window that logs the user in through a Facebook login dialog, keeps the access
 * token, and backs up the chosen kinds of data into a folder on disk. The Start button checks
 * login, selection and folder, then runs the download routines on a BackgroundWorker. SetStatus
 * carries progress text back to the UI thread, and the download loops poll a shared stop flag that
 * the Stop button sets. A separate activation request posts a code to a server and sets the public
 * Activated flag, which the downloads read to cap their output in demo mode.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Collections;
using SoltaRix.CalvaVio;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;

namespace FBBkup
{
    public partial class StartForm : Form
    {
        public StartForm()
        {
            InitializeComponent();
        }

        public Hashtable Images = new Hashtable();
        public bool Activated = false;
        private string _appId = "YOUR_APP_ID";
        private string[] _extendedPermissions = new string[] { "user_about_me", "user_photos", "friends_photos", "user_videos", "user_status" };
        /// <summary>
        /// An empty token means logged out; buttonLogout_Click and buttonStart_Click both test its
        /// length.
        /// </summary>
        private string _AccessToken = "";
        /// <summary>
        /// Written on the UI thread and read by the worker thread; buttonStart_Click resets it
        /// before each run.
        /// </summary>
        private bool stop = false;
        /// <summary>
        /// Both endpoints can be overridden through environment variables; they are read once when
        /// the type is first used, so a change needs a restart.
        /// </summary>
        private static readonly string GraphUrl = Environment.GetEnvironmentVariable("FBBKUP_GRAPH_URL") ?? "https://graph.facebook.com";
        private static readonly string ActivationUrl = Environment.GetEnvironmentVariable("FBBKUP_ACTIVATION_URL") ?? "https://backup-tool.example/api/activate";

        private CheckBox checkBoxStatus;
        private GroupBox groupBox1;
        private CheckBox checkBoxVideos;
        private CheckBox checkBoxImages;
        private GroupBox groupBox2;
        private Button buttonBrowse;
        private TextBox textBoxSaveLocation;
        private Label label1;
        private FolderBrowserDialog folderBrowserDialog1;
        private Button buttonStart;
        private ProgressBar progressBar1;
        private Button buttonLogout;
        private BackgroundWorker backgroundWorker1;
        private Label labelStatus;
        private Button buttonStop;
        private Label labelUser;
        private Button buttonActivate;
        private IContainer components = null;

        private void StartForm_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Shows the login dialog modally, then requests the profile from the Graph /me endpoint to
        /// greet the user. _AccessToken is assigned only after that request succeeds, so an
        /// exception from the dialog result or the request is caught and leaves the form logged
        /// out, with the button text unchanged.
        /// </summary>
        private void FBLogin()
        {
            try
            {
                FacebookLoginDialog _loginDialog = new FacebookLoginDialog(_appId, _extendedPermissions);
                _loginDialog.ShowDialog();
                string token = _loginDialog.FacebookOAuthResult.AccessToken;
                Facebook.FacebookClient fb = new Facebook.FacebookClient(token);
                string meString = GraphUrl + "/me?&access_token=" + token;
                dynamic me = JsonExtensions.GetDynamicJsonObject(new Uri(meString));
                _AccessToken = token;

                buttonLogout.Text = "Logout";
                labelUser.Text = "Welcome: " + me.name;
            }
            catch
            {
            }
        }

        private void buttonBrowse_Click(object sender, EventArgs e)
        {
            if (folderBrowserDialog1.ShowDialog() == DialogResult.OK)
            {
                textBoxSaveLocation.Text = folderBrowserDialog1.SelectedPath;
            }
        }

        private void buttonLogout_Click(object sender, EventArgs e)
        {
            // The same button toggles: with no token it logs in, otherwise it forgets the token
            // locally.
            if (_AccessToken.Length == 0)
            {
                FBLogin();
            }
            else
            {
                _AccessToken = "";
                labelUser.Text = "";
                buttonLogout.Text = "Login";
            }
        }

        private void buttonStop_Click(object sender, EventArgs e)
        {
            // Only raises the flag; the worker notices it at its next loop check, and
            // RunWorkerCompleted then reports Stopped.
            stop = true;
        }

        private void buttonActivate_Click(object sender, EventArgs e)
        {
            // Trim makes input of only spaces count as empty, and cancelling the input box also
            // yields an empty string.
            string code = Microsoft.VisualBasic.Interaction.InputBox("Please enter your activation code:", "Activate").Trim();
            if (code.Length == 0)
            {
                MessageBox.Show("Please enter your activation code!");
                return;
            }
            try
            {
                // Exceptions that Activate does not handle itself, such as a failure with no
                // response or a reply that is not JSON, are shown here instead.
                MessageBox.Show(Activate(code));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Activation failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the code to the activation server; only its acceptance sets Activated.
        /// </summary>
        private string Activate(string code)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                try
                {
                    // Posts {"code": ...} as a JSON body and parses the reply as a JSON object.
                    JObject answer = JObject.Parse(wc.UploadString(ActivationUrl, new JObject { ["code"] = code }.ToString()));
                    // A missing, null or false "ok" gives false; only a literal true activates.
                    // Activated is assigned only on this success path, so an HTTP error response
                    // leaves its earlier value.
                    Activated = (bool?)answer["ok"] == true;
                    // The server's message wins; otherwise a default text matches the outcome.
                    return (string)answer["message"] ?? (Activated ? "Thank you, the software is now activated." : "The activation code was refused.");
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    // For HTTP error statuses the body is read and its message shown, falling back
                    // to the exception text.
                    using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        return (string)JObject.Parse(reader.ReadToEnd())["message"] ?? ex.Message;
                    }
                }
            }
        }

        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread. The three kinds run one after another in this fixed
            // order, and an exception from any of them ends the run and reaches RunWorkerCompleted
            // as e.Error.
            if (checkBoxImages.Checked) DownloadAlbums();
            if (checkBoxVideos.Checked) DownloadVideos();
            if (checkBoxStatus.Checked) DownloadStatuses();
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            progressBar1.Style = ProgressBarStyle.Blocks;
            buttonStart.Enabled = true;
            buttonStop.Enabled = false;
            // An error takes precedence over the stop flag when choosing the final text.
            if (e.Error != null) SetStatus("Error: " + e.Error.Message);
            else SetStatus(stop ? "Stopped." : "Finished.");
        }

        private void SetStatus(string status)
        {
            // Called from the worker thread during downloads; Invoke marshals the call to the UI
            // thread and waits for it, and the re-entered call takes the direct path.
            if (labelStatus.InvokeRequired)
            {
                labelStatus.Invoke(new Action<string>(SetStatus), status);
                return;
            }
            labelStatus.Text = status;
        }

        private void buttonStart_Click(object sender, EventArgs e)
        {
            if (!Activated)
            {
                // The message is informational only: execution continues, so an unactivated run
                // proceeds in demo mode.
                MessageBox.Show("Sorry this software has not been activated yet. \n\r\n\rPlease click Try Again and the Activate button to enter your activation code or click Next to run the software in Demo mode. The demo mode will only download 5 Photos and 5 Videos. \n\rPlease let us know if there are any questions - support@backup-tool.example", "Sorry this software has not been activated yet", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            if (_AccessToken.Length > 0)
            {
                if (checkBoxImages.Checked || checkBoxStatus.Checked || checkBoxVideos.Checked)
                {
                    if (textBoxSaveLocation.Text.Length > 0)
                    {

                        // Reset first so a previous Stop does not end the new run at once; the
                        // Stop button is enabled only while the worker runs.
                        stop = false;
                        progressBar1.Style = ProgressBarStyle.Marquee;
                        buttonStart.Enabled = false;
                        buttonStop.Enabled = true;

                        backgroundWorker1.RunWorkerAsync();
                    }
                    else
                    {
                        MessageBox.Show("Please select folder!");
                    }
                }
                else
                {
                    MessageBox.Show("Please select what data to download!");
                }
            }
            else
            {
                MessageBox.Show("Please log in first!");
            }
        }

        private void DownloadStatuses()
        {
            // Asks only for the message field of each status.
            string statusesUrl = GraphUrl + "/me/statuses?fields=message&limit=0&access_token=" + _AccessToken;
            dynamic statuses = JsonExtensions.GetDynamicJsonObject(new Uri(statusesUrl));
            // Kept as text for the progress messages.
            string count = statuses.data.Count.ToString();

            string data = "";

            if (!Directory.Exists(textBoxSaveLocation.Text + "\\"))
            {
                Directory.CreateDirectory(textBoxSaveLocation.Text + "\\");
            }

            #region Parse Status
            for (int i = 0; i < statuses.data.Count; i++)
            {
                // Once stop is set, the remaining iterations do nothing, and whatever was gathered
                // is still written to the file below.
                if (stop == false)
                {
                    // A status whose message or updated_time is missing throws here and is skipped
                    // by the empty catch; the loop goes on.
                    try
                    {
                        // Unactivated runs take only indices 0 to 4. With 12 statuses, the loop
                        // collects five and breaks at i = 5.
                        if (Activated == true || i < 5)
                        {
                        SetStatus("Processing status " + (i + 1).ToString() + " of " + count + ".");

                        string message = statuses.data[i].message.ToString();
                        string date_time = statuses.data[i].updated_time.ToString();
                        // Drops the +0000 offset and turns the T separator into a space, so an
                        // ISO-style timestamp reads as a date and a time.
                        date_time = date_time.Replace("+0000", String.Empty).Replace("T", " ");
                        data = data + date_time + " " + message + Environment.NewLine + "-----------------------------------------------------" + Environment.NewLine;
                        }
                        else
                        {
                            break;
                        }
                    }
                    catch { }
                }
            }
            #endregion

            // Overwrites any earlier Statuses.txt in the chosen folder; it is written even when
            // nothing was collected.
            TextWriter tw = new StreamWriter(textBoxSaveLocation.Text + "\\Statuses.txt");
            tw.WriteLine(data);
            tw.Close();
        }
    }
}
