using System;
using System.Net;
using System.Windows.Forms;

namespace ZenraTra.Net
{
    public class TrapListener
    {
        public class TrapLine
        {
            public IPAddress Host { get; set; }
            public string Line { get; set; }
            public DateTime TimeStamp { get; set; }
            public string ToLongString() { throw new NotImplementedException(); }
        }

        public delegate void TrapNotify(object sender, TrapLine tl);
        public event TrapNotify TrapNotifyEvent;
        public Control ControlNotify { get; set; }
        public void Listen() { throw new NotImplementedException(); }
        public void Stop() { throw new NotImplementedException(); }
        public bool Success(out int iError, out string sError) { throw new NotImplementedException(); }
    }
}
