namespace PingView {
partial class FormUIMessage {
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing) {
        if (disposing && (components != null)) {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent() {
        this.components = new System.ComponentModel.Container();
        this.butnOK = new System.Windows.Forms.Button();
        this.ckbxUI = new System.Windows.Forms.CheckBox();
        this.tbxMsg = new System.Windows.Forms.TextBox();
        this.timer1 = new System.Windows.Forms.Timer(this.components);
        this.lblExtra = new System.Windows.Forms.Label();
        this.SuspendLayout();
        // 
        // butnOK
        // 
        this.butnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
        this.butnOK.Location = new System.Drawing.Point(237, 219);
        this.butnOK.Name = "butnOK";
        this.butnOK.Size = new System.Drawing.Size(75, 23);
        this.butnOK.TabIndex = 0;
        this.butnOK.Text = "OK";
        this.butnOK.UseVisualStyleBackColor = true;
        // 
        // ckbxUI
        // 
        this.ckbxUI.AutoSize = true;
        this.ckbxUI.Location = new System.Drawing.Point(12, 219);
        this.ckbxUI.Name = "ckbxUI";
        this.ckbxUI.Size = new System.Drawing.Size(205, 17);
        this.ckbxUI.TabIndex = 2;
        this.ckbxUI.Text = "Don't show this message in the future.";
        this.ckbxUI.UseVisualStyleBackColor = true;
        // 
        // tbxMsg
        // 
        this.tbxMsg.BackColor = System.Drawing.Color.Bisque;
        this.tbxMsg.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.tbxMsg.Location = new System.Drawing.Point(12, 12);
        this.tbxMsg.Multiline = true;
        this.tbxMsg.Name = "tbxMsg";
        this.tbxMsg.ReadOnly = true;
        this.tbxMsg.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
        this.tbxMsg.Size = new System.Drawing.Size(540, 201);
        this.tbxMsg.TabIndex = 3;
        this.tbxMsg.MouseLeave += new System.EventHandler(this.tbxMsg_MouseLeave);
        this.tbxMsg.MouseEnter += new System.EventHandler(this.tbxMsg_MouseEnter);
        // 
        // timer1
        // 
        this.timer1.Interval = 200;
        this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
        // 
        // lblExtra
        // 
        this.lblExtra.AutoSize = true;
        this.lblExtra.Location = new System.Drawing.Point(338, 224);
        this.lblExtra.Name = "lblExtra";
        this.lblExtra.Size = new System.Drawing.Size(0, 13);
        this.lblExtra.TabIndex = 4;
        // 
        // FormUIMessage
        // 
        this.AcceptButton = this.butnOK;
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(564, 252);
        this.ControlBox = false;
        this.Controls.Add(this.lblExtra);
        this.Controls.Add(this.tbxMsg);
        this.Controls.Add(this.ckbxUI);
        this.Controls.Add(this.butnOK);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.Name = "FormUIMessage";
        this.Text = "Information or Warning";
        this.Load += new System.EventHandler(this.FormUIMessage_Load);
        this.MouseEnter += new System.EventHandler(this.FormUIMessage_MouseEnter);
        this.MouseLeave += new System.EventHandler(this.FormUIMessage_MouseLeave);
        this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormUIMessage_FormClosing);
        this.MouseHover += new System.EventHandler(this.FormUIMessage_MouseHover);
        this.ResumeLayout(false);
        this.PerformLayout();

    }

    #endregion

    private System.Windows.Forms.Button butnOK;
    private System.Windows.Forms.CheckBox ckbxUI;
    private System.Windows.Forms.TextBox tbxMsg;
    private System.Windows.Forms.Timer timer1;
    private System.Windows.Forms.Label lblExtra;
}
}
