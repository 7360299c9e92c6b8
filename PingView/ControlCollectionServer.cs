/*
 * Wraps CollectionServer so its command notifications reach a Windows Forms control's thread. The
 * constructor subscribes to the base CommandNotifyEvent, and each notification is re-posted to the
 * subscribers of ControlCommandNotifyEvent through BeginInvoke, which queues it and returns
 * without waiting.
 */
using System;
using System.Net;
using System.Windows.Forms;

namespace PingView
{
    /// <summary>
    /// Relays the base server's command results to the UI thread by posting each handler through
    /// the supplied control, so handlers may touch controls directly.
    /// </summary>
    public class ControlCollectionServer : CollectionServer
    {
        #region Private Members

        private Control ctrlNotify;

        #endregion

        #region Public Delegates

        public delegate void ControlCommandNotify(object sender, TcpBase.EServerCommand escmd, IPAddress ipaClient, bool bResult, string sResult);

        #endregion

        #region Public Events

        public event ControlCommandNotify ControlCommandNotifyEvent;

        #endregion

        #region Constructor, Destructor

        public ControlCollectionServer(CollectionStore store, string sPassword, int iPort, Control ctrlNotify) : base(store, sPassword, iPort)
        {
            this.ctrlNotify = ctrlNotify;
            base.CommandNotifyEvent += _CommandNotifyEvent;
        }

        public ControlCollectionServer(string sPassword, int iPort, Control ctrlNotify) : this(null, sPassword, iPort, ctrlNotify)
        {
        }

        #endregion

        #region Private Methods

        private void _CommandNotifyEvent(object sender, TcpBase.EServerCommand escmd, IPAddress ipaClient, bool bResult, string sResult)
        {
            // With no subscribers or no control there is nowhere to post, so the notification is
            // dropped.
            if (ControlCommandNotifyEvent == null || ctrlNotify == null)
                return;
            // Each handler is posted as its own message, so one that throws on the UI thread does
            // not keep the others from running. Sender becomes this server. BeginInvoke needs the
            // control's window handle to exist.
            foreach (Delegate tdelegate in ControlCommandNotifyEvent.GetInvocationList())
                ctrlNotify.BeginInvoke((ControlCommandNotify)tdelegate, this, escmd, ipaClient, bResult, sResult);
        }

        #endregion
    }
}
