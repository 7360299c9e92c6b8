/*
 * Sends PingView collection requests to a remote server over TCP, opening a fresh ActiveClient
 * connection for each public request. Each request writes the compatible version, a one-byte
 * command, the password hash and any request fields, flushes, then reads an integer status code
 * and any reply data. It then writes the end marker and flushes before the connection is disposed.
 * Errors from the connect step, a non-None status or any thrown exception are folded into one
 * error string, and that string decides the bool or null result. After every request, success or
 * failure, RequestNotifyEvent handlers receive the command, the recorded server address and the
 * outcome.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using ZenraTra.Encryption;

namespace PingView
{
    public class CollectionClient : TcpBase
    {
        protected string sAddress;
        protected int iRemotePort= PVHelperDefaults.RemotePortDefault;
        protected IPAddress ipaRemote = TcpBase.ipVoid;
        protected string sPassword;

        /// <summary>
        /// Handlers get bResult true exactly when sResult is null; on failure sResult holds the
        /// composed error text.
        /// </summary>
        public delegate void RequestNotify(object sender, EServerCommand escmd, IPAddress ipaClient, bool bResult, string sResult);

        public event RequestNotify RequestNotifyEvent;

        /// <summary>
        /// Only stores the settings; no connection is made until a request method runs, and each
        /// request connects anew.
        /// </summary>
        public CollectionClient(string sAddress, string sPassword, int iRemotePort)
        {
            this.iRemotePort = iRemotePort;
            this.sAddress = sAddress;
            this.sPassword = sPassword;
        }

        public IPAddress ServerAddress { get { return (ipaRemote); } }

        /// <summary>
        /// On failure returns null with the error text in sErr; on success builds a
        /// StoredCollection, which compresses the received XML again.
        /// </summary>
        public StoredCollection RequestStoredCollection(Guid guid, out string sErr)
        {
            sErr = null;
            DateTime dtStamp;
            IPAddress ipaddr;
            string sXmlOrMsg;
            if (!RequestCollection(guid, out dtStamp, out ipaddr, out sXmlOrMsg))
            {
                sErr = sXmlOrMsg;
                return (null);
            }
            return( new StoredCollection(guid, dtStamp, ipaddr, sXmlOrMsg));
        }

        /// <summary>
        /// Returns true with the stamp, address and XML from the server; on false, sXmlOrMsg holds
        /// the error text instead, and dtStamp and ipaddr keep the void values set below.
        /// </summary>
        public bool RequestCollection(Guid guid, out DateTime dtStamp, out IPAddress ipaddr, out string sXmlOrMsg)
        {
            string sErrorMsg = null; 
            sXmlOrMsg = null; 
            dtStamp = StoredCollection.DateVoid;
            ipaddr = TcpBase.IpVoid;


            using (ActiveClient ac = new ActiveClient())
            {
                try
                {
                    // The message is set only around Connect, so if Connect throws, the catch puts
                    // it in front of the exception text; once connected it is cleared, so later
                    // exceptions are reported bare.
                    sErrorMsg = "Unable to connect to PingView server";
                    ac.Connect(sAddress, iRemotePort);
                    sErrorMsg = null;
                    // record where the request came from
                    IPEndPoint ipe = ac.Client.Client.RemoteEndPoint as IPEndPoint;
                    // The as cast yields null for a non-IP endpoint, in which case ipaRemote keeps
                    // its previous value.
                    if (ipe != null)
                        ipaRemote = ipe.Address;

                    // Request fields go out in a fixed order: version int, command byte, password
                    // hash string, then the collection guid encrypted with the password.
                    ac.WriteCompatibleVersion();
                    ac.WriteServerCommand(EServerCommand.FetchCollection);
                    string sHash = PasswordHash(sPassword);
                    ac.WriteString(sHash);
                    ac.WriteEncryptedLengthAndData(guid.ToByteArray(), sPassword);
                    ac.Flush();
                    // The server answers with an int status; only ECollSrvError.None is followed
                    // by the stamp, address and compressed encrypted XML, read in that order.
                    CollectionServer.ECollSrvError ecserr = (CollectionServer.ECollSrvError)ac.ReadInt();
                    if (ecserr == CollectionServer.ECollSrvError.None)
                    {
                        dtStamp = ac.ReadDateTime();
                        ipaddr = ac.ReadIPAddress();
                        sXmlOrMsg = ac.ReadCompressedEncryptedString(sPassword);
                        sErrorMsg = null;
                    }
                    else
                        sErrorMsg = string.Format("Remote collection request failed: {0}", ecserr.ToString());

                    // The reset, end marker and flush run after both a good and a bad status; an
                    // exception here after a good read still turns the call into a failure.
                    ac.Reset();
                    ac.WriteEOF();
                    ac.Flush();
                }
                catch (Exception ex)
                {
                    // Example: if Connect throws, the text becomes "Unable to connect to PingView
                    // server, <exception message> (<exception type>)"; after connecting, only the
                    // exception message and type appear.
                    if (sErrorMsg == null)
                        sErrorMsg = string.Format("{0} ({1})", ex.Message, ex.GetType().ToString());
                    else
                        sErrorMsg = string.Format("{0}, {1} ({2})", sErrorMsg, ex.Message, ex.GetType().ToString());
                }
            }

            // Runs after the using block has disposed the connection; an exception thrown by a
            // handler propagates out of this method.
            RaiseRequestNotifyEvent(EServerCommand.FetchCollection, ipaRemote, sErrorMsg == null, sErrorMsg);

            // On failure the out string carries the message instead of XML, so callers must check
            // the return value before treating it as XML.
            if (sErrorMsg != null)
            {
                sXmlOrMsg = sErrorMsg;
                return (false);
            }
            else
            {
                return (true);
            }
        }

        public bool StoreCollection(StoredCollection strc, out string sErrorMsg)
        {
            // Reads strc.Collection, which decompresses the stored bytes to a string before it is
            // sent.
            return (StoreCollection(strc.Guid, strc.DateStamp, strc.Address, strc.Collection, out sErrorMsg));
        }

        public bool StoreCollection(Guid guidCollection, string sXml, out string sErrorMsg)
        {
            return (StoreCollection(guidCollection, DateTime.Now, TcpBase.IpVoid, sXml, out sErrorMsg));
        }

        public bool StoreCollection(Guid guidCollection, DateTime dtStamp, IPAddress ipaddr, string sXml, out string sErrorMsg)
        {
            sErrorMsg = null;
            using (ActiveClient ac = new ActiveClient())
            {
                try
                {
                    sErrorMsg = "Unable to connect to PingView server";
                    ac.Connect(sAddress, iRemotePort);
                    sErrorMsg = null;
                    // record where the request came from
                    IPEndPoint ipe = ac.Client.Client.RemoteEndPoint as IPEndPoint;
                    if (ipe != null)
                        ipaRemote = ipe.Address;

                    // After the same version, command, hash and encrypted guid prefix as a fetch
                    // come the stamp, the address and the XML compressed and encrypted with the
                    // password.
                    ac.WriteCompatibleVersion();
                    ac.WriteServerCommand(EServerCommand.StoreCollection);
                    string sHash = PasswordHash(sPassword);
                    ac.WriteString(sHash);
                    ac.WriteEncryptedLengthAndData(guidCollection.ToByteArray(), sPassword);
                    ac.WriteDateTime(dtStamp);
                    ac.WriteIPAddress(ipaddr);
                    ac.WriteCompressedEncryptedString(sXml, sPassword);
                    ac.Flush();
                    CollectionServer.ECollSrvError ecserr = (CollectionServer.ECollSrvError)ac.ReadInt();
                    // Any status other than None becomes the error; a store reads no further reply
                    // data.
                    sErrorMsg = ecserr == CollectionServer.ECollSrvError.None ? null : string.Format("remote collection server returned error: {0}", ecserr.ToString());
                    ac.Reset();
                    ac.WriteEOF();
                    ac.Flush();
                }
                catch (Exception ex)
                {
                    if (sErrorMsg == null)
                        sErrorMsg = string.Format("{0} ({1})", ex.Message, ex.GetType().ToString());
                    else
                        sErrorMsg = string.Format("{0}, {1} ({2})", sErrorMsg, ex.Message, ex.GetType().ToString());
                }
            }
            RaiseRequestNotifyEvent(EServerCommand.StoreCollection, ipaRemote, sErrorMsg == null, sErrorMsg);

            return (sErrorMsg == null);
        }

        /// <summary>
        /// Sends only the hash and the encrypted guid, and reads just the status.
        /// </summary>
        public bool ClearCollection(Guid guidCollection, out string sErrorMsg)
        {
            sErrorMsg = null;
            using (ActiveClient ac = new ActiveClient())
            {
                try
                {
                    sErrorMsg = "Unable to connect to PingView server";
                    ac.Connect(sAddress, iRemotePort);
                    sErrorMsg = null;
                    ac.WriteCompatibleVersion();
                    ac.WriteServerCommand(EServerCommand.ClearCollection);
                    string sHash = PasswordHash(sPassword);
                    ac.WriteString(sHash);
                    ac.WriteEncryptedLengthAndData(guidCollection.ToByteArray(), sPassword);
                    ac.Flush();
                    CollectionServer.ECollSrvError ecserr = (CollectionServer.ECollSrvError)ac.ReadInt();
                    sErrorMsg = ecserr == CollectionServer.ECollSrvError.None ? null : string.Format("remote collection server returned error: {0}", ecserr.ToString());
                    ac.Reset();
                    ac.WriteEOF();
                    ac.Flush();
                }
                catch (Exception ex)
                {
                    if (sErrorMsg == null)
                        sErrorMsg = string.Format("{0} ({1})", ex.Message, ex.GetType().ToString());
                    else
                        sErrorMsg = string.Format("{0}, {1} ({2})", sErrorMsg, ex.Message, ex.GetType().ToString());
                }
            }
            RaiseRequestNotifyEvent(EServerCommand.ClearCollection, ipaRemote, sErrorMsg == null, sErrorMsg);

            return (sErrorMsg == null);
        }

        /// <summary>
        /// Sends only the password hash, with no guid, and reads just the status.
        /// </summary>
        public bool Prune(out string sErrorMsg)
        {
            sErrorMsg = null;
            using (ActiveClient ac = new ActiveClient())
            {
                try
                {
                    sErrorMsg = "Unable to connect to PingView server";
                    ac.Connect(sAddress, iRemotePort);
                    sErrorMsg = null;
                    ac.WriteCompatibleVersion();
                    ac.WriteServerCommand(EServerCommand.Prune);
                    string sHash = PasswordHash(sPassword);
                    ac.WriteString(sHash);
                    ac.Flush();
                    CollectionServer.ECollSrvError ecserr = (CollectionServer.ECollSrvError)ac.ReadInt();
                    sErrorMsg = ecserr == CollectionServer.ECollSrvError.None ? null : string.Format("remote collection server returned error: {0}", ecserr.ToString());
                    ac.Reset();
                    ac.WriteEOF();
                    ac.Flush();
                }
                catch (Exception ex)
                {
                    if (sErrorMsg == null)
                        sErrorMsg = string.Format("{0} ({1})", ex.Message, ex.GetType().ToString());
                    else
                        sErrorMsg = string.Format("{0}, {1} ({2})", sErrorMsg, ex.Message, ex.GetType().ToString());
                }
            }
            RaiseRequestNotifyEvent(EServerCommand.Prune, ipaRemote, sErrorMsg == null, sErrorMsg);

            return (sErrorMsg == null);
        }

        /// <summary>
        /// Returns the server's guid list, an empty list when the server sends an empty string, or
        /// null with sErrorMsg set on any failure.
        /// </summary>
        public List<Guid>AllGuids(out string sErrorMsg)
        {
            sErrorMsg = null;
            List<Guid> lstGuids = null;
            using (ActiveClient ac = new ActiveClient())
            {
                try
                {
                    sErrorMsg = "Unable to connect to PingView server";
                    ac.Connect(sAddress, iRemotePort);
                    sErrorMsg = null;
                    ac.WriteCompatibleVersion();
                    ac.WriteServerCommand(EServerCommand.AllGuids);
                    string sHash = PasswordHash(sPassword);
                    ac.WriteString(sHash);
                    ac.Flush();
                    CollectionServer.ECollSrvError ecserr = (CollectionServer.ECollSrvError)ac.ReadInt();
                    sErrorMsg = ecserr == CollectionServer.ECollSrvError.None ? null : string.Format("remote collection server returned error: {0}", ecserr.ToString());
                    lstGuids = new List<Guid>();
                    if (ecserr == CollectionServer.ECollSrvError.None)
                    {
                        string sGuids = ac.ReadCompressedEncryptedString(sPassword);
                        // The server sends one comma-separated string; for example "g1,g2" yields
                        // two guids, while a null or empty string yields an empty list.
                        if (!string.IsNullOrEmpty(sGuids))
                        {
                            string[] asguids = sGuids.Split(',');

                            foreach( string sGuid in asguids )
                            {
                                // Guid.Parse throws FormatException on a malformed entry, which
                                // the catch turns into an error and a null list.
                                lstGuids.Add(Guid.Parse(sGuid));
                            }
                        }
                    }
                    ac.Reset();
                    ac.WriteEOF();
                    ac.Flush();
                }
                catch (Exception ex)
                {
                    lstGuids = null;
                    if (sErrorMsg == null)
                        sErrorMsg = string.Format("{0} ({1})", ex.Message, ex.GetType().ToString());
                    else
                        sErrorMsg = string.Format("{0}, {1} ({2})", sErrorMsg, ex.Message, ex.GetType().ToString());

                }
            }
            RaiseRequestNotifyEvent(EServerCommand.AllGuids, ipaRemote, sErrorMsg == null, sErrorMsg);

            // Null on any error, including a non-None status, even though an empty list was
            // created before the status check.
            return ((sErrorMsg==null)? lstGuids: null);
        }

        /// <summary>
        /// Calls each subscribed handler in turn from the invocation list; an exception from one
        /// handler skips the remaining handlers and reaches the caller of the request method.
        /// </summary>
        private void RaiseRequestNotifyEvent(EServerCommand escmd, IPAddress ipaClient, bool bResult, string sResult)
        {
            // With no subscribers the event field is null, and calling GetInvocationList on it
            // would throw.
            if (RequestNotifyEvent == null)
                return;
            foreach (RequestNotify d in RequestNotifyEvent.GetInvocationList())
            {
                d(this, escmd, ipaClient, bResult, sResult);
            }
        }
    }
}
