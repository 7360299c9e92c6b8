using System;
using System.Collections;
using System.Windows.Forms;

namespace PingView
{
    public class FormGraph : Form
    {
        public void AddTarget(PingTarget pt) { throw new NotImplementedException(); }
        public FormGraph(FormPingView frmOwner) { }
    }
}
