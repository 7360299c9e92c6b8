using System;
using System.Collections;
using System.Windows.Forms;

namespace PingView
{
    public class FormStopWait : Form
    {
        public FormStopWait(System.Threading.Semaphore s4Coll, PingCollection pngColl) { }
    }
}
