using System;
using System.Collections;
using System.Windows.Forms;

namespace PingView
{
    public class FormPowerLaw : Form
    {
        public PingCollection Collection { get; set; }
        public FormPowerLaw(PingCollection pngColl) { }
    }
}
