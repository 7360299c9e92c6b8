using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace PingView
{
    /// <summary>
    /// Shows the log file PingView is writing, and follows what is appended while it is open.
    /// The writer holds the file open for writing, so it is read with FileShare.ReadWrite.
    /// </summary>
    public class FormViewLog : Form
    {
        #region Fields

        private string sfnLog;
        private long cbRead;
        private TextBox tbxLog;
        private Timer timer1;
        private System.ComponentModel.IContainer components;

        #endregion

        #region Construct

        public FormViewLog(string sfnLog)
        {
            this.sfnLog = sfnLog;

            components = new System.ComponentModel.Container();
            timer1 = new Timer(components);
            timer1.Interval = 1000;
            timer1.Tick += new EventHandler(timer1_Tick);

            tbxLog = new TextBox();
            tbxLog.Multiline = true;
            tbxLog.ReadOnly = true;
            tbxLog.ScrollBars = ScrollBars.Both;
            tbxLog.WordWrap = false;
            tbxLog.Dock = DockStyle.Fill;
            tbxLog.Font = new Font(FontFamily.GenericMonospace, 9);
            tbxLog.BackColor = SystemColors.Window;

            Controls.Add(tbxLog);
            ClientSize = new Size(640, 400);
            Text = string.Format("Log File - {0}", sfnLog);

            ReadNew();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        /// <summary>
        /// Appends what was written since the last read; a file that shrank is read afresh.
        /// </summary>
        private void ReadNew()
        {
            using (FileStream fs = new FileStream(sfnLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (fs.Length < cbRead)
                {
                    cbRead = 0;
                    tbxLog.Clear();
                }
                if (fs.Length == cbRead)
                    return;

                fs.Seek(cbRead, SeekOrigin.Begin);
                byte[] ab = new byte[fs.Length - cbRead];
                int cb = fs.Read(ab, 0, ab.Length);
                cbRead += cb;

                // Lines are written with "\n"; the text box needs "\r\n".
                tbxLog.AppendText(Encoding.UTF8.GetString(ab, 0, cb).Replace("\r\n", "\n").Replace("\n", "\r\n"));
            }
        }

        #region Events

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            timer1.Enabled = true;
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            try
            {
                ReadNew();
            }
            catch (IOException)
            {
                // The file may be gone or locked for a moment; the next tick tries again.
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            timer1.Enabled = false;
            base.OnFormClosing(e);
        }

        #endregion
    }
}
