using System;
using System.Collections;
using System.Windows.Forms;

namespace PingView
{
    public class FormViewLog : Form
    {
        public FormViewLog(string sfnLog) { }
    }
}
