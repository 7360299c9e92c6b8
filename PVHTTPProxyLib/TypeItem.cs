/*
 * Pairs a request type with an extension token, giving display text and the type value sent in
 * proxy URLs.
 */
using System;

namespace PVHTTPProxyLib
{
    /// <summary>
    /// Unknown is the default a ProxiedRequest starts with, and MakeUrl throws for it.
    /// </summary>
    public enum ERequestType { Unknown, Ping, TCPPing, PVServer, Extension }

    public class TypeItem   // for request type combo box
    {
        // for combo box, contains an enum type, and a string for readability

        public ERequestType Type { get; private set; }
        public string Token { get; private set; }  // for ERequestType.Extension
        public TypeItem(ERequestType typ) 
        {
            this.Type = typ;
            this.Token = null;
        }
        /// <summary>
        /// Any token makes the item an Extension, whatever type the request had.
        /// </summary>
        public TypeItem(string sExtensionToken) 
        { 
            this.Type = ERequestType.Extension;
            this.Token = sExtensionToken;
        }
        /// <summary>
        /// Display text; extensions show as Extension: followed by the token.
        /// </summary>
        public override string ToString()
        {
            string sRet = "<Unknown>";

            switch (Type)
            {
                case ERequestType.Ping: sRet = "Ping"; break;
                case ERequestType.PVServer: sRet = "PV Server"; break;
                case ERequestType.TCPPing: sRet = "TCP Ping"; break;
                case ERequestType.Extension: sRet = string.Format("Extension:{0}", Token); break;
            }

            return sRet;
        }

        /// <summary>
        /// Value for the type query parameter; an extension sends its token unchanged, and Unknown
        /// falls back to unk.
        /// </summary>
        public string QueryTerm()
        {
            string sRet = "unk";

            switch (Type)
            {
                case ERequestType.Ping: sRet = "ping"; break;
                case ERequestType.PVServer: sRet = "pvserver"; break;
                case ERequestType.TCPPing: sRet = "tcpping"; break;
                case ERequestType.Extension: sRet = Token; break;
            }

            return sRet;
        }
    }

}
