using System;
using System.Collections;
using System.Windows.Forms;

namespace PingView
{
    public class FormRescan : Form
    {
        public bool Prune { get; set; }
        public PingCollection.EScanResult GetScanResults(out Hashtable tbl) { throw new NotImplementedException(); }
        public FormRescan(PingCollection pngColl) { }
    }
}
