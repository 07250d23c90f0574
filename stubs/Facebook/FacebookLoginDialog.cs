// Stand-in for Facebook's sign-in dialog, which is not rebuilt and which Mono cannot show:
// a plain dialog that takes the access token. Cancel leaves FacebookOAuthResult null.
using System.Windows.Forms;
using Facebook;

namespace SoltaRix.CalvaVio
{
    public class FacebookLoginDialog : Form
    {
        private readonly TextBox textBoxToken = new TextBox { Left = 12, Top = 32, Width = 360 };

        public FacebookLoginDialog(string appId, string[] extendedPermissions)
        {
            Text = "Facebook login";
            ClientSize = new System.Drawing.Size(384, 100);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Button ok = new Button { Text = "OK", Left = 216, Top = 64, DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "Cancel", Left = 297, Top = 64, DialogResult = DialogResult.Cancel };
            ok.Click += (s, e) => FacebookOAuthResult = new FacebookOAuthResult(textBoxToken.Text.Trim());
            Controls.Add(new Label { Text = "Access token:", Left = 12, Top = 12, AutoSize = true });
            Controls.Add(textBoxToken);
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public FacebookOAuthResult FacebookOAuthResult { get; private set; }
    }
}
