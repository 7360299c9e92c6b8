// Stand-in for the third-party IPAddressControlLib.IPAddressControl (an IPv4 entry box), which no
// package registry serves. Four octet boxes with dots between them; only the members the target
// editor uses.
using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace IPAddressControlLib
{
    public class IPAddressControl : UserControl
    {
        private TextBox[] atbxOctet = new TextBox[4];
        private bool bAllowInternalTab;
        private bool bAutoHeight;
        private bool bReadOnly;
        private BorderStyle bstyle = BorderStyle.Fixed3D;

        public IPAddressControl()
        {
            for (int i = 0; i < atbxOctet.Length; i++)
            {
                TextBox tbx = new TextBox();
                tbx.BorderStyle = BorderStyle.None;
                tbx.MaxLength = 3;
                tbx.TextAlign = HorizontalAlignment.Center;
                tbx.TabStop = (i == 0);
                tbx.KeyPress += new KeyPressEventHandler(tbxOctet_KeyPress);
                tbx.TextChanged += new EventHandler(tbxOctet_TextChanged);
                atbxOctet[i] = tbx;
                Controls.Add(tbx);
            }
            base.BorderStyle = bstyle;
            LayoutOctets();
        }

        /// <summary>
        /// Null while any octet is empty or out of range.
        /// </summary>
        public IPAddress Address
        {
            get
            {
                IPAddress ipa;
                foreach (TextBox tbx in atbxOctet)
                {
                    int i;
                    if (!int.TryParse(tbx.Text, out i) || i > 255)
                        return null;
                }
                return IPAddress.TryParse(Text, out ipa) ? ipa : null;
            }
            set { Text = (value == null) ? null : value.ToString(); }
        }

        /// <summary>
        /// When true, Tab moves from octet to octet before leaving the control.
        /// </summary>
        public bool AllowInternalTab
        {
            get { return bAllowInternalTab; }
            set
            {
                bAllowInternalTab = value;
                for (int i = 1; i < atbxOctet.Length; i++)
                    atbxOctet[i].TabStop = value;
            }
        }

        /// <summary>
        /// When true, the height follows the font.
        /// </summary>
        public bool AutoHeight
        {
            get { return bAutoHeight; }
            set { bAutoHeight = value; LayoutOctets(); }
        }

        public new BorderStyle BorderStyle
        {
            get { return bstyle; }
            set { bstyle = value; base.BorderStyle = value; LayoutOctets(); }
        }

        public bool ReadOnly
        {
            get { return bReadOnly; }
            set
            {
                bReadOnly = value;
                foreach (TextBox tbx in atbxOctet)
                {
                    tbx.ReadOnly = value;
                    tbx.BackColor = BackColor;
                }
            }
        }

        public override string Text
        {
            get { return string.Join(".", Array.ConvertAll(atbxOctet, tbx => tbx.Text)); }
            set
            {
                string[] as4 = (value ?? "").Split('.');
                for (int i = 0; i < atbxOctet.Length; i++)
                    atbxOctet[i].Text = (i < as4.Length && as4.Length <= 4) ? as4[i].Trim() : "";
            }
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            foreach (TextBox tbx in atbxOctet)
                tbx.BackColor = BackColor;
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            LayoutOctets();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Brush br = new SolidBrush(ForeColor))
            {
                for (int i = 1; i < atbxOctet.Length; i++)
                    e.Graphics.DrawString(".", Font, br, atbxOctet[i].Left - DotWidth - 2, atbxOctet[i].Top);
            }
        }

        private int DotWidth { get { return 3; } }

        private void LayoutOctets()
        {
            if (atbxOctet[atbxOctet.Length - 1] == null)
                return;
            if (bAutoHeight)
            {
                int cyWant = Font.Height + 4 + (Height - ClientSize.Height);
                if (Height != cyWant)
                    Height = cyWant;
            }
            int cxOctet = Math.Max(8, (ClientSize.Width - DotWidth * 3) / 4);
            for (int i = 0; i < atbxOctet.Length; i++)
            {
                atbxOctet[i].SetBounds(i * (cxOctet + DotWidth), Math.Max(0, (ClientSize.Height - atbxOctet[i].Height) / 2), cxOctet, atbxOctet[i].Height);
            }
            Invalidate();
        }

        private void tbxOctet_KeyPress(object sender, KeyPressEventArgs e)
        {
            TextBox tbx = (TextBox)sender;
            int i = Array.IndexOf(atbxOctet, tbx);
            if (e.KeyChar == '.')
            {
                // A dot moves on to the next octet.
                e.Handled = true;
                if (i < atbxOctet.Length - 1 && tbx.Text.Length > 0)
                    atbxOctet[i + 1].Focus();
            }
            else if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
            {
                e.Handled = true;
            }
        }

        private void tbxOctet_TextChanged(object sender, EventArgs e)
        {
            TextBox tbx = (TextBox)sender;
            int i = Array.IndexOf(atbxOctet, tbx);
            // A full octet moves on to the next, as typing an address expects.
            if (tbx.Focused && tbx.Text.Length == 3 && i < atbxOctet.Length - 1)
                atbxOctet[i + 1].Focus();
            OnTextChanged(EventArgs.Empty);
        }
    }
}
