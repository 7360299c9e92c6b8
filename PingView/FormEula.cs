/*
 * Shows a fixed, read-only licence text in a modal dialog whose OK and Cancel buttons, also
 * reached with Enter and Esc, close it with DialogResult.OK or DialogResult.Cancel; acting on the
 * answer is left to whoever shows the dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PingView
{
    /// <summary>
    /// The licence agreement: OK accepts it, Cancel declines it.
    /// </summary>
    public class FormEula : Form
    {
        public FormEula()
        {
            TextBox tbxText = new TextBox();
            tbxText.Multiline = true;
            tbxText.ReadOnly = true;
            tbxText.ScrollBars = ScrollBars.Vertical;
            tbxText.Dock = DockStyle.Fill;
            tbxText.Text = "PingView End User License Agreement\r\n\r\n"
                + "PingView is provided \"as is\", without warranty of any kind. "
                + "You use it at your own risk, and only on networks you are allowed to monitor.\r\n\r\n"
                + "Click OK to accept this agreement, or Cancel to decline it and close PingView.";

            Button btnOK = new Button();
            btnOK.Text = "OK";
            btnOK.DialogResult = DialogResult.OK;
            btnOK.Location = new Point(232, 8);
            Button btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new Point(316, 8);

            Panel pnlButtons = new Panel();
            pnlButtons.Dock = DockStyle.Bottom;
            pnlButtons.Height = 40;
            pnlButtons.Controls.Add(btnOK);
            pnlButtons.Controls.Add(btnCancel);

            // The text box is added before the panel because WinForms docks the last control in
            // the collection first: the panel takes its 40-pixel strip at the bottom, and the Fill
            // text box gets the rest instead of covering the buttons.
            Controls.Add(tbxText);
            Controls.Add(pnlButtons);
            Text = "PingView License Agreement";
            ClientSize = new Size(400, 260);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }
    }
}
