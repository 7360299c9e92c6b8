using System;
using System.Collections;
using System.Windows.Forms;

namespace PingView
{
    public class FormConfig : Form
    {
        public FormPingView.ERepositoryType Type { get; set; }
        public string SqlConnection { get; set; }
        public string WebBinding { get; set; }
        public string WebConnection { get; set; }
        public FormConfig() { }
    }
}
