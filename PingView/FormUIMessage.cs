/*
 * Shows a fixed-size message dialog built from a UIDetails record, with an optional checkbox whose
 * checked state goes in and out through UICheckMark. When given a positive millisecond count, a
 * 200 ms timer closes the dialog with an OK result once that time has passed since load. While the
 * mouse is over the form or the message box, it shows a waiting notice instead of closing. The
 * form and text box enter and leave handlers share one flag that the timer reads.
 */
#region using...

using System;
using System.Windows.Forms;

using ZenraTra;
using PVHelpers;
using IPAddressControlLib;

#endregion

namespace PingView {
public partial class FormUIMessage : Form {
    public class UIDetails {
        public UIDetails() {
        }
        public string sDialogCaption;
        public string sMessage;
        public bool bShowCheckbox;
        public string sCheckboxMessage;
    }

    public FormUIMessage(UIDetails uidet) : this(uidet, -1) {
    }
    int cMsAutoClose = -1;
    DateTime dtLoad = DateTime.Now;

    public FormUIMessage(UIDetails uidet, int cMsAutoClose) {
        if (uidet == null)
            throw new NullReferenceException("FormUIMessage ctor requires UIDetails object");
        this.cMsAutoClose = cMsAutoClose;
        this.uidet = uidet;
        InitializeComponent();

        // The timer is only switched on here, so setting MsAutoClose after construction does not
        // start a countdown.
        timer1.Enabled = (cMsAutoClose > 0);

        lblExtra.Text = null;

    }
    public int MsAutoClose { 
        set { cMsAutoClose = value; }
        get { return cMsAutoClose;  }
    }
    public bool UICheckMark { set { bUIChecked = value; } 
        get { return bUIChecked; } }

    UIDetails uidet;
    bool bUIChecked;
    bool bMouseOverForm = false;

    void HandleLoad() {
        dtLoad = DateTime.Now;
        if (uidet.sDialogCaption != null)
            this.Text = uidet.sDialogCaption;

        tbxMsg.Text = uidet.sMessage;

        if ((ckbxUI.Visible = uidet.bShowCheckbox) && uidet.sCheckboxMessage != null)
            ckbxUI.Text = uidet.sCheckboxMessage;
        ckbxUI.Checked = bUIChecked;
    }

    private void FormUIMessage_Load(object sender, EventArgs e) {
        HandleLoad();
    }

    private void FormUIMessage_FormClosing(object sender, FormClosingEventArgs e) {
        // The checkbox is loaded from bUIChecked in HandleLoad and copied back here, so callers
        // read UICheckMark after the dialog closes.
        bUIChecked = ckbxUI.Checked;
    }

    private void timer1_Tick(object sender, EventArgs e) {
        if (MsAutoClose > 0) {
            // Elapsed time keeps counting from dtLoad while the mouse is over the form, so a
            // passed deadline closes the dialog on the first tick after the mouse leaves.
            if (bMouseOverForm) {
                lblExtra.Text = "Waiting for mouse to leave window...";
                lblExtra.Refresh();
            }
            else {
                TimeSpan tsElapsed = DateTime.Now - dtLoad;
                if (tsElapsed.TotalMilliseconds > MsAutoClose) {
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else {
                    // Integer division truncates, e.g. 5000 ms limit with 1200 ms elapsed gives
                    // 3800 / 1000 = 3 seconds.
                    int cSecRemain = (MsAutoClose - (int) tsElapsed.TotalMilliseconds) / 1000;
                    lblExtra.Text = string.Format("Closing in {0} seconds...", cSecRemain);
                    lblExtra.Refresh();
                }
            }
        }

    }

    private void FormUIMessage_MouseHover(object sender, EventArgs e) {
        bMouseOverForm = true;
    }

    private void FormUIMessage_MouseEnter(object sender, EventArgs e) {
        bMouseOverForm = true;
    }

    private void FormUIMessage_MouseLeave(object sender, EventArgs e) {
        bMouseOverForm = false;
    }



    private void tbxMsg_MouseEnter(object sender, EventArgs e) {
        bMouseOverForm = true;
    }

    private void tbxMsg_MouseLeave(object sender, EventArgs e) {
        bMouseOverForm = false;
    }
}
}
