using System;
using System.Net;
using System.Windows.Forms;

namespace PingView
{
    public class ControlCollectionServer : CollectionServer
    {
        public delegate void ControlCommandNotify(object sender, TcpBase.EServerCommand escmd, IPAddress ipaClient, bool bResult, string sResult);
        public event ControlCommandNotify ControlCommandNotifyEvent;

        public ControlCollectionServer(CollectionStore store, string sPassword, int iPort, Control ctrlNotify) : base(store, sPassword, iPort) { }
        public ControlCollectionServer(string sPassword, int iPort, Control ctrlNotify) : base(sPassword, iPort) { }
    }
}
