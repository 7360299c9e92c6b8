using System;
using System.Net;
using System.Windows.Forms;

namespace IPAddressControlLib
{
    public class IPAddressControl : UserControl
    {
        public IPAddress Address { get; set; }
        public bool AllowInternalTab { get; set; }
        public bool AutoHeight { get; set; }
        public new BorderStyle BorderStyle { get; set; }
        public bool ReadOnly { get; set; }
    }
}
