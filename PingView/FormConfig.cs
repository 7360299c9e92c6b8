/*
 * Builds a modal dialog that picks one of three storage kinds with radio buttons and edits a
 * connection string, a web address and a binding name. The Type property maps the checked radio
 * button to FormPingView.ERepositoryType and back. Every change of that choice runs
 * rb_CheckedChanged, which enables only the fields that belong to the checked kind. The string
 * properties trim what they read and store an empty field for null, so a null written in comes
 * back as null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PingView
{
    /// <summary>
    /// Configure Collection Storage: where the collection server keeps pushed collections (in
    /// memory, in the SQL database or in the web repository service) and how to reach it.
    /// Empty fields read back as null.
    /// </summary>
    public class FormConfig : Form
    {
        #region Private Members

        /// <summary>
        /// The three radio buttons share the form as parent, so checking one unchecks the other
        /// two.
        /// </summary>
        private RadioButton rbMemory;
        private RadioButton rbSql;
        private RadioButton rbWeb;
        private TextBox tbxSql;
        private TextBox tbxWeb;
        private ComboBox cbxBinding;

        #endregion

        #region Constructor

        public FormConfig()
        {
            // Radios sit at x 12 and text boxes at x 28, so each field is indented under its
            // option; the second argument is the top edge in pixels.
            rbMemory = MakeRadio("&Memory (lost when PingView exits)", 12);
            rbSql = MakeRadio("&SQL database, connection string:", 40);
            tbxSql = MakeTextBox("tbxSql", 64);
            rbWeb = MakeRadio("&Web repository service, address:", 96);
            tbxWeb = MakeTextBox("tbxWeb", 120);

            Label lblBinding = new Label();
            lblBinding.Text = "&Binding:";
            lblBinding.Location = new Point(28, 151);
            lblBinding.AutoSize = true;
            cbxBinding = new ComboBox();
            cbxBinding.Name = "cbxBinding";
            // The combo box keeps its default editable style, so WebBinding can hold any typed
            // text, not only these two items.
            cbxBinding.Items.AddRange(new object[] { "basicHttpBinding", "netTcpBinding" });
            cbxBinding.Location = new Point(92, 148);
            cbxBinding.Width = 180;

            Button btnOK = new Button();
            btnOK.Text = "OK";
            // A button's DialogResult closes the modal dialog with that result; AcceptButton and
            // CancelButton below also map Enter and Esc to these buttons.
            btnOK.DialogResult = DialogResult.OK;
            btnOK.Location = new Point(352, 188);
            Button btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new Point(436, 188);

            // The handlers are attached before Type is set at the end of the constructor, so the
            // initial Memory choice already disables all three fields.
            rbMemory.CheckedChanged += rb_CheckedChanged;
            rbSql.CheckedChanged += rb_CheckedChanged;
            rbWeb.CheckedChanged += rb_CheckedChanged;

            Controls.AddRange(new Control[] { rbMemory, rbSql, tbxSql, rbWeb, tbxWeb, lblBinding, cbxBinding, btnOK, btnCancel });
            Text = "Configure Collection Storage";
            ClientSize = new Size(524, 224);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            Type = FormPingView.ERepositoryType.Memory;
        }

        #endregion

        #region Properties

        public FormPingView.ERepositoryType Type
        {
            get
            {
                // SQL is tested before Web, and Memory is the fallback when no radio is checked,
                // for example after setting a value outside the three.
                if (rbSql.Checked)
                    return FormPingView.ERepositoryType.SQL;
                if (rbWeb.Checked)
                    return FormPingView.ERepositoryType.Web;
                return FormPingView.ERepositoryType.Memory;
            }
            set
            {
                // All three radios are written, so a value that matches none of them leaves none
                // checked.
                rbMemory.Checked = value == FormPingView.ERepositoryType.Memory;
                rbSql.Checked = value == FormPingView.ERepositoryType.SQL;
                rbWeb.Checked = value == FormPingView.ERepositoryType.Web;
                // CheckedChanged fires only when a Checked value actually changes, so this direct
                // call keeps the enabled fields right even when Type is set to the choice already
                // shown.
                rb_CheckedChanged(this, EventArgs.Empty);
            }
        }

        public string SqlConnection
        {
            // The getters ignore Type, so text left in a disabled field is still returned.
            get { return NullIfEmpty(tbxSql.Text); }
            set { tbxSql.Text = value ?? ""; }
        }

        public string WebConnection
        {
            get { return NullIfEmpty(tbxWeb.Text); }
            set { tbxWeb.Text = value ?? ""; }
        }

        public string WebBinding
        {
            get { return NullIfEmpty(cbxBinding.Text); }
            set { cbxBinding.Text = value ?? ""; }
        }

        #endregion

        #region Utilities

        private void rb_CheckedChanged(object sender, EventArgs e)
        {
            tbxSql.Enabled = rbSql.Checked;
            // Memory disables all three fields, and the binding is enabled together with the web
            // address.
            tbxWeb.Enabled = cbxBinding.Enabled = rbWeb.Checked;
        }

        private RadioButton MakeRadio(string sText, int iTop)
        {
            RadioButton rb = new RadioButton();
            rb.Text = sText;
            rb.Location = new Point(12, iTop);
            rb.AutoSize = true;
            return rb;
        }

        private TextBox MakeTextBox(string sName, int iTop)
        {
            TextBox tbx = new TextBox();
            tbx.Name = sName;
            tbx.Location = new Point(28, iTop);
            // Width 484 from x 28 ends 12 pixels short of the 524-pixel client width, matching the
            // radios' left margin.
            tbx.Width = 484;
            return tbx;
        }

        private static string NullIfEmpty(string s)
        {
            // Whitespace-only input gives null, and anything else is returned trimmed: "  server1
            // " reads back as "server1".
            return string.IsNullOrEmpty(s.Trim()) ? null : s.Trim();
        }

        #endregion
    }
}
