using System;
using System.Collections;
using System.Windows.Forms;

namespace PingView
{
    public class FormProxies : Form
    {
        public FormProxies(PingCollection pngColl, bool bRunning) { }
    }
}
