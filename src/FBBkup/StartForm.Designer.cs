namespace FBBkup
{
    partial class StartForm
    {
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.checkBoxImages = new System.Windows.Forms.CheckBox();
            this.checkBoxVideos = new System.Windows.Forms.CheckBox();
            this.checkBoxStatus = new System.Windows.Forms.CheckBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.label1 = new System.Windows.Forms.Label();
            this.textBoxSaveLocation = new System.Windows.Forms.TextBox();
            this.buttonBrowse = new System.Windows.Forms.Button();
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            this.buttonStart = new System.Windows.Forms.Button();
            this.buttonStop = new System.Windows.Forms.Button();
            this.buttonLogout = new System.Windows.Forms.Button();
            this.buttonActivate = new System.Windows.Forms.Button();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.labelStatus = new System.Windows.Forms.Label();
            this.labelUser = new System.Windows.Forms.Label();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.checkBoxImages);
            this.groupBox1.Controls.Add(this.checkBoxVideos);
            this.groupBox1.Controls.Add(this.checkBoxStatus);
            this.groupBox1.Location = new System.Drawing.Point(12, 41);
            this.groupBox1.Size = new System.Drawing.Size(360, 50);
            this.groupBox1.Text = "Download";
            // 
            // checkBoxImages
            // 
            this.checkBoxImages.Location = new System.Drawing.Point(12, 20);
            this.checkBoxImages.Size = new System.Drawing.Size(100, 20);
            this.checkBoxImages.Text = "Images";
            // 
            // checkBoxVideos
            // 
            this.checkBoxVideos.Location = new System.Drawing.Point(130, 20);
            this.checkBoxVideos.Size = new System.Drawing.Size(100, 20);
            this.checkBoxVideos.Text = "Videos";
            // 
            // checkBoxStatus
            // 
            this.checkBoxStatus.Location = new System.Drawing.Point(248, 20);
            this.checkBoxStatus.Size = new System.Drawing.Size(100, 20);
            this.checkBoxStatus.Text = "Statuses";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.label1);
            this.groupBox2.Controls.Add(this.textBoxSaveLocation);
            this.groupBox2.Controls.Add(this.buttonBrowse);
            this.groupBox2.Location = new System.Drawing.Point(12, 97);
            this.groupBox2.Size = new System.Drawing.Size(360, 50);
            this.groupBox2.Text = "Save location";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(6, 22);
            this.label1.Size = new System.Drawing.Size(50, 20);
            this.label1.Text = "Folder:";
            // 
            // textBoxSaveLocation
            // 
            this.textBoxSaveLocation.Location = new System.Drawing.Point(58, 19);
            this.textBoxSaveLocation.Size = new System.Drawing.Size(210, 20);
            // 
            // buttonBrowse
            // 
            this.buttonBrowse.Location = new System.Drawing.Point(274, 17);
            this.buttonBrowse.Size = new System.Drawing.Size(75, 23);
            this.buttonBrowse.Text = "Browse...";
            this.buttonBrowse.Click += new System.EventHandler(this.buttonBrowse_Click);
            // 
            // buttonStart
            // 
            this.buttonStart.Location = new System.Drawing.Point(12, 153);
            this.buttonStart.Size = new System.Drawing.Size(75, 23);
            this.buttonStart.Text = "Start";
            this.buttonStart.Click += new System.EventHandler(this.buttonStart_Click);
            // 
            // buttonStop
            // 
            this.buttonStop.Enabled = false;
            this.buttonStop.Location = new System.Drawing.Point(93, 153);
            this.buttonStop.Size = new System.Drawing.Size(75, 23);
            this.buttonStop.Text = "Stop";
            this.buttonStop.Click += new System.EventHandler(this.buttonStop_Click);
            // 
            // buttonLogout
            // 
            this.buttonLogout.Location = new System.Drawing.Point(297, 12);
            this.buttonLogout.Size = new System.Drawing.Size(75, 23);
            this.buttonLogout.Text = "Login";
            this.buttonLogout.Click += new System.EventHandler(this.buttonLogout_Click);
            // 
            // buttonActivate
            // 
            this.buttonActivate.Location = new System.Drawing.Point(297, 153);
            this.buttonActivate.Size = new System.Drawing.Size(75, 23);
            this.buttonActivate.Text = "Activate";
            this.buttonActivate.Click += new System.EventHandler(this.buttonActivate_Click);
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(12, 182);
            this.progressBar1.Size = new System.Drawing.Size(360, 20);
            // 
            // labelStatus
            // 
            this.labelStatus.Location = new System.Drawing.Point(12, 208);
            this.labelStatus.Size = new System.Drawing.Size(360, 30);
            this.labelStatus.Text = "Ready";
            // 
            // labelUser
            // 
            this.labelUser.Location = new System.Drawing.Point(12, 17);
            this.labelUser.Size = new System.Drawing.Size(279, 20);
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
            // 
            // StartForm
            // 
            this.ClientSize = new System.Drawing.Size(384, 246);
            this.Controls.Add(this.labelUser);
            this.Controls.Add(this.buttonLogout);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.buttonStart);
            this.Controls.Add(this.buttonStop);
            this.Controls.Add(this.buttonActivate);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.labelStatus);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Text = "Facebook Backup";
            this.Load += new System.EventHandler(this.StartForm_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
