/*
 * Builds a small fixed-size dialog in code: a bold title, the version string from
 * PingCollection.GetAssemblyVersion, a one-line description and an OK button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PingView
{
    /// <summary>
    /// Help > About PingView: the program's name and version.
    /// </summary>
    public class FormAbout : Form
    {
        public FormAbout()
        {
            Label lblName = new Label();
            lblName.Text = "PingView";
            lblName.Font = new Font(Font.FontFamily, 14, FontStyle.Bold);
            // Labels sit at fixed pixel positions with AutoSize, so longer text widens a label but
            // does not move the others.
            lblName.Location = new Point(16, 16);
            lblName.AutoSize = true;

            Label lblVersion = new Label();
            lblVersion.Text = "Version " + PingCollection.GetAssemblyVersion();
            lblVersion.Location = new Point(16, 52);
            lblVersion.AutoSize = true;

            Label lblWhat = new Label();
            lblWhat.Text = "A network monitor for hosts, ports and remote PingView servers.";
            lblWhat.Location = new Point(16, 76);
            lblWhat.AutoSize = true;

            Button btnOK = new Button();
            btnOK.Text = "OK";
            btnOK.DialogResult = DialogResult.OK;
            btnOK.Location = new Point(316, 112);

            Controls.Add(lblName);
            Controls.Add(lblVersion);
            Controls.Add(lblWhat);
            Controls.Add(btnOK);
            Text = "About PingView";
            ClientSize = new Size(400, 148);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            // Because OK has a DialogResult, it closes a modal ShowDialog without a click handler.
            // Being both AcceptButton and CancelButton, it also answers Enter and Esc.
            AcceptButton = btnOK;
            CancelButton = btnOK;
        }
    }
}
