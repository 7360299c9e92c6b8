using System;
using System.Windows.Forms;

namespace PingView
{
    /// <summary>
    /// A testing window, reachable only while FormPingView.IsTesting is set. It keeps the
    /// collection it is given; the main window hands it each new collection.
    /// </summary>
    public class FormPowerLaw : Form
    {
        private PingCollection pngColl;

        public FormPowerLaw(PingCollection pngColl)
        {
            this.pngColl = pngColl;
            Text = "Power Law";
        }

        public PingCollection Collection
        {
            get { return pngColl; }
            set { pngColl = value; }
        }
    }
}
