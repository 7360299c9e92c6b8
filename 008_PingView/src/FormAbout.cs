using System;
using System.Collections;
using System.Windows.Forms;

namespace PingView
{
    public class FormAbout : Form
    {
        public FormAbout() { }
    }
}
