using System;
using System.Collections;
using System.Windows.Forms;

namespace PingView
{
    public class FormWizard : Form
    {
        public PingCollection Collection { get; set; }
        public FormWizard() { }
    }
}
