/*
 * Forwards request notifications from the base collection client to handlers of
 * ControlRequestNotifyEvent, posting each call to the thread that owns the supplied control. The
 * constructor hooks the base event, _RequestNotifyEvent filters on the control, and
 * RaiseControlRequestNotifyEvent queues one BeginInvoke per subscribed handler.
 */
using System;
using System.Net;
using System.Windows.Forms;

namespace PingView
{
    public class ControlCollectionClient : CollectionClient
    {
        #region Private Members

        /// <summary>
        /// May be null; then no notification is forwarded to subscribers.
        /// </summary>
        private Control ctrlNotify;

        #endregion

        #region Public Delegates

        public delegate void ControlRequestNotify(object sender, TcpBase.EServerCommand escmd, IPAddress ipaClient, bool bResult, string sResult);

        #endregion

        #region Public Events

        public event ControlRequestNotify ControlRequestNotifyEvent;

        #endregion

        #region Constructor, Destructor

        public ControlCollectionClient(string sAddress, string sPassword, int iRemotePort, Control ctrlNotify) : base(sAddress, sPassword, iRemotePort)
        {
            this.ctrlNotify = ctrlNotify;
            // Without this subscription ControlRequestNotifyEvent would never be raised.
            base.RequestNotifyEvent += _RequestNotifyEvent;
        }

        #endregion

        #region Private Methods

        private void _RequestNotifyEvent(object sender, TcpBase.EServerCommand escmd, IPAddress ipaClient, bool bResult, string sResult)
        {
            if (ctrlNotify == null)
                return; // There's nothing to marshal back to
            RaiseControlRequestNotifyEvent(escmd, ipaClient, bResult, sResult);
        }

        private void RaiseControlRequestNotifyEvent(TcpBase.EServerCommand escmd, IPAddress ipaClient, bool bResult,
                                                           string sResult)
        {
            // Read once, so a handler removed on the UI thread meanwhile cannot leave it null.
            ControlRequestNotify evt = ControlRequestNotifyEvent;
            if (evt == null || ctrlNotify == null)
                return;
            // Each handler is posted as its own BeginInvoke call, with this wrapper passed as
            // sender.
            foreach (Delegate tdelegate in evt.GetInvocationList())
            {
                // BeginInvoke returns without waiting, so the notifying thread is not blocked
                // while the control's thread runs the handlers.
                ctrlNotify.BeginInvoke((ControlRequestNotify) tdelegate, this, escmd, ipaClient, bResult, sResult);
            }
        }

        #endregion
    }
}
