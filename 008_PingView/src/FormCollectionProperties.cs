using System;
using System.Collections;
using System.Windows.Forms;

namespace PingView
{
    public class FormCollectionProperties : Form
    {
        public FormCollectionProperties(PingCollection pngColl, bool bReadOnly) { }
    }
}
