/*
 * Parses the XML reply a proxy returns for one request and, for PV server replies, builds a tree
 * of ProxyCollection and ProxyTarget objects from it. The constructor checks the root element,
 * reads its Type, Host and Port attributes and the result attributes of the first Response child,
 * and keeps the parsed document and that Response node for later calls. ParsePVServer must follow
 * on a PVServer reply: it finds the PingCollection element, reads its summary fields, then walks
 * nested Branches elements depth first into targets. A PingViewServer branch parses an embedded
 * second document as its children, and CheckTargetList then counts targets and vital failures
 * across such a tree.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace PVHTTPProxyLib
{
    public class PVHttpParser
    {
        /// <summary>
        /// Element, attribute and type names the reply XML must use; elements and attributes are
        /// matched by these plain names, with no namespace.
        /// </summary>
        public static string NodeNameRoot { get { return "PVHTTPServer"; } }
        public static string NodeNameNested { get { return "Response"; } }
        public static string NodeNameCollection { get { return "PingCollection"; } }
        public static string TypeNamePing { get { return "Ping"; } }
        public static string TypeNameTCPPing { get { return "TCPPing"; } }
        public static string TypeNamePVServer { get { return "PVServer"; } }
        public static string AttrPingType { get { return "Type"; } }
        public static string AttrHost { get { return "Host"; } }
        public static string AttrPort { get { return "Port"; } }
        public static string AttrDateTime { get { return "DateTime"; } }
        public static string AttrRoundTrip { get { return "RoundTrip"; } }
        public static string AttrStatus { get { return "Status"; } }
        public static string AttrIPAddress { get { return "IPAddress"; } }
        public static string AttrErrorMessage { get { return "ErrorMessage"; } }

        /// <summary>
        /// Filled by the constructor; Document and TopNode are reused later by ParsePVServer and
        /// prunePVResponse.
        /// </summary>
        public XDocument Document { get; private set; }
        public XElement TopNode { get; private set; }
        public ERequestType RequestType { get; private set; }
        public string Hostname { get; private set; }
        public int Port { get; private set; }
        public string ErrorMessage { get; private set; }
        /// <summary>
        /// MsRoundTrip and Status read -1 when their attribute on the Response node is missing;
        /// ParsePVServer treats any Status other than 0 as a failed server reply.
        /// </summary>
        public int MsRoundTrip { get; private set; }
        public int Status { get; private set; }
        public string IPAddress { get; private set; }
        public string ExtensionToken { get; private set; }  // if request type is unknown

        /// <summary>
        /// Throws on malformed XML from XDocument.Parse, a root not named PVHTTPServer, a missing
        /// Type attribute, a missing or non-integer Port for TCPPing and PVServer, or a first child
        /// that is not a Response element. Hostname stays null when there is no Host attribute.
        /// </summary>
        public PVHttpParser(string sXml)
        {
            // These defaults only last until the Response attributes are read below, where
            // getIntAttribute also writes -1 for a missing attribute.
            Status = -1;
            MsRoundTrip = -1;
            ErrorMessage = null;
            IPAddress = null;
            ExtensionToken = null;

            XDocument xdoc = XDocument.Parse(sXml);

            XElement xelRoot = xdoc.Root;
            if (xelRoot.Name != NodeNameRoot)
                throw new Exception("PVHttpParser: response XML format invalid (missing root node)");

            XAttribute xatType = xelRoot.Attribute(AttrPingType);
            if (xatType == null)
                throw new Exception("PVHttpParser: response XML format invalid (missing type attribute)");

            string sType = xatType.Value;
            bool bPortInAttr = false;

            // Type is matched without regard to case, so "tcpping" or "TCPPING" both select
            // TCPPing; any other value becomes an Extension request that keeps the raw text in
            // ExtensionToken.
            if (string.Compare(sType, TypeNamePing, true) == 0)
                RequestType = ERequestType.Ping;
            else if (string.Compare(sType, TypeNameTCPPing, true) == 0)
            {
                RequestType = ERequestType.TCPPing;
                bPortInAttr = true;
            }
            else if (string.Compare(sType, TypeNamePVServer, true) == 0)
            {
                RequestType = ERequestType.PVServer;
                bPortInAttr = true;
            }
            else
            {
                RequestType = ERequestType.Extension;
                ExtensionToken = sType;
            }

            Document = xdoc;

            // host is optional on root only for Ping
            XAttribute xatHost = xelRoot.Attribute(AttrHost);
            if (xatHost != null)
                Hostname = xatHost.Value;

            int iTmp;
            // Only TCPPing and PVServer replies must carry a Port attribute; for Ping and
            // extensions Port stays 0.
            if (bPortInAttr)
            {
                if (!getIntAttribute(xelRoot, AttrPort, out iTmp))
                    throw new Exception("PVHttpParser: response XML missing port");

                Port = iTmp;
            }

            // Only the very first child node is taken, so a comment or text node placed before the
            // Response element makes this throw.
            XElement xelTopNested = xelRoot.FirstNode as XElement;
            if (xelTopNested == null)
                throw new Exception("PVHttpParser: response XML missing detail node");

            if (xelTopNested.Name != NodeNameNested)
                throw new Exception("PVHttpParser: response XML response detail node invalid");

            TopNode = xelTopNested;

            // Return values are ignored here: a missing RoundTrip or Status attribute leaves -1.
            getIntAttribute(TopNode, AttrRoundTrip, out iTmp);
            MsRoundTrip = iTmp;

            getIntAttribute(TopNode, AttrStatus, out iTmp);
            Status = iTmp;

            XAttribute xatTmp = TopNode.Attribute(AttrIPAddress);
            if (xatTmp != null)
                IPAddress = xatTmp.Value;

            xatTmp = TopNode.Attribute(AttrErrorMessage);
            if (xatTmp != null)
                ErrorMessage = xatTmp.Value;
        }

        /// <summary>
        /// Returns null rather than throwing when Status is not 0, for example when the Response
        /// node had no Status attribute (-1), so callers must check for null before using the
        /// collection.
        /// </summary>
        public ProxyCollection ParsePVServer()
        {
            if (RequestType != ERequestType.PVServer)
                throw new Exception("PVHttpParser: invalid parse call");

            if (Status != 0)
                return null;    // something is wrong on the server

            // The search starts at the document root, so the PingCollection may sit at any depth
            // under PVHTTPServer, not only directly under Response.
            XElement xelTop = GetPingCollectionRoot(Document);
            if (xelTop == null || xelTop.Name != NodeNameCollection)
                throw new Exception("PVHttpParser: invalid PV server response");

            ProxyCollection pc = GetCollectionInfo(xelTop);

            // Namespace declarations are stripped from the Response node only, after the
            // collection summary has already been read.
            this.prunePVResponse();  // some of the XMLNS entries are a problem

            // now process the top node hierarchy of branches
            ProxyElementList lst = new ProxyElementList();
            // false marks each branch parsed from this document as local; branches taken from an
            // embedded remote document are marked remote instead.
            enumPVChildren(xelTop, false, ref lst);

            // pack into a real collection
            pc.Children = lst;

            return pc;
        }

        /// <summary>
        /// Returns the root itself when it is named PingCollection, otherwise the first descendant
        /// element with that name in document order, or null when there is none; this lets an
        /// embedded document whose root is PingCollection be accepted too.
        /// </summary>
        protected XElement GetPingCollectionRoot(XDocument xdoc)
        {
            XElement xelTop = xdoc.Root;

            if (xelTop.Name == NodeNameCollection)
                return xelTop;

            XElement ret = null;
            foreach (XNode xnod in xelTop.DescendantNodes())
            {
                XElement xel = xnod as XElement;
                if (xel != null && xel.Name == NodeNameCollection)
                {
                    ret = xel;
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Reads the collection summary from child elements; each field has a fallback, so a sparse
        /// PingCollection still yields a collection rather than an error.
        /// </summary>
        private ProxyCollection GetCollectionInfo(XElement xelTop)
        {
            // get the collection level info too
            ProxyCollection pc = new ProxyCollection();
            string sTmp;
            getTextElement(xelTop, "RunningStatus", out sTmp);
            // A missing element gives null, which becomes an empty string; matching after trimming
            // is case-sensitive, so " Up " gives Up but "up" falls to None.
            switch ((sTmp ?? "").Trim())
            {
                case "None": pc.Status = ProxyCollection.EStatus.None; break;
                case "Up": pc.Status = ProxyCollection.EStatus.Up; break;
                case "Down": pc.Status = ProxyCollection.EStatus.Down; break;
                case "Failed": pc.Status = ProxyCollection.EStatus.Failed; break;
                case "Restored": pc.Status = ProxyCollection.EStatus.Restored; break;
                default: pc.Status = ProxyCollection.EStatus.None; break;
            }

            DateTime dtTmp;
            // A missing or unparsable date leaves a value equal to ProxyTarget.dtNever.
            getDateElement(xelTop, "DateTimeThisMajorTransition", out dtTmp);
            pc.ThisMajorTransition = dtTmp;
            getDateElement(xelTop, "DateTimeLastMajorTransition", out dtTmp);
            pc.LastMajorTransition = dtTmp;
            getDateElement(xelTop, "DateTimeLastCycle", out dtTmp);
            pc.TimeLastCycle = dtTmp;

            int iTmp;
            // Cycle is -1 when the element is missing.
            getIntElement(xelTop, "Cycle", out iTmp);
            pc.Cycle = iTmp;

            Guid guidTmp;
            // A missing or unparsable guid gives Guid.Empty.
            getGuidElement(xelTop, "CollectionGuid", out guidTmp);
            pc.CollectionGuid = guidTmp;


            return pc;
        }

        /// <summary>
        /// Removes xmlns declarations from TopNode's own attributes only; elements below the
        /// Response node keep theirs.
        /// </summary>
        private void prunePVResponse()
        {
            // remove the xmlns.. attribs that killed the parser

            // there must be better way to clense the attributes..., this way makes
            //   me think I'm being too stupid with XML features

            List<XAttribute> xatRemove = new List<XAttribute>();
            // Matches are collected first and removed in a second loop, so the attribute sequence
            // is not changed while it is being enumerated.
            foreach (XAttribute xat in TopNode.Attributes())
            {
                if (xat.IsNamespaceDeclaration)
                    xatRemove.Add(xat);
            }

            // just do it as a separate step - safer
            foreach (XAttribute xat in xatRemove)
            {
                xat.Remove();
            }

            return;
        }

        /// <summary>
        /// Returns the number of elements visited and reports in cFailure how many are vital, not
        /// ignored and not successful. Example: two targets, A ignored with three children and B
        /// vital and failed with one successful child, give a count of 2 plus B's 1 = 3 and
        /// cFailure 1, because A's children are never visited.
        /// </summary>
        public int CheckTargetList(ProxyElementList lstElem, out int cFailure)
        {
            // return the number of failures, and the number of targets
            cFailure = 0;
            int cTarget = 0;
            this.enumCheckTargets(lstElem, ref cTarget, ref cFailure);

            return cTarget;
        }

        /// <summary>
        /// Adds the whole level's Count before any filtering, so ignored targets and non-target
        /// elements at a level are counted, but only children of non-ignored ProxyTarget entries
        /// are descended into.
        /// </summary>
        protected void enumCheckTargets(ProxyElementList lstElem, ref int cTarget, ref int cFailure)
        {
            cTarget = cTarget + lstElem.Count;

            foreach (ProxyElement elem in lstElem)
            {
                ProxyTarget targ = elem as ProxyTarget;
                if (targ != null)
                {
                    if (!targ.Ignore)
                    {
                        // A non-vital target never adds a failure, but its children are still
                        // checked below.
                        if (targ.Vital)
                        {
                            if (!targ.Success)
                                cFailure++;
                        }

                        if (targ.Children != null && targ.Children.Count > 0)
                            enumCheckTargets(targ.Children, ref cTarget, ref cFailure);
                    }
                }
            }

            return;
        }

        /// <summary>
        /// Turns each direct child element named Branches into a ProxyTarget, appends it to lstTarg
        /// in document order and recurses into that branch to fill its Children; other child nodes
        /// are skipped.
        /// </summary>
        protected void enumPVChildren(XElement xelParent, bool bIsRemote, ref ProxyElementList lstTarg)
        {
            foreach (XNode xnode in xelParent.Nodes())
            {
                XElement xelTarg = xnode as XElement;
                if (xelTarg != null && xelTarg.Name == "Branches")
                {
                    // create one of our targets to do the rest of the parsing for us
                    ProxyTarget targ = makePVTarget(xelTarg);
                    targ.IsRemote = bIsRemote;
                    lstTarg.Add(targ);

                    ProxyElementList lstChildren = new ProxyElementList();
                    enumPVChildren(xelTarg, bIsRemote, ref lstChildren);

                    // AddRange appends rather than replaces, so for a PingViewServer target the
                    // nested local branches come after the children makePVTarget already took from
                    // the remote collection.
                    targ.Children.AddRange(lstChildren);
                }
            }

            return;
        }

        /// <summary>
        /// Builds one target from the child elements of a Branches element; each field falls back
        /// to the helper default when its element is missing.
        /// </summary>
        protected ProxyTarget makePVTarget(XElement xelBranch)
        {
            // parse my version of the target, matching up with
            //   what the PV server XML portion for targets  (gets recursive confusing)
            ProxyTarget targ = new ProxyTarget();

            string sTmp;
            getTextElement(xelBranch, "Address", out sTmp);
            targ.Address = sTmp;

            getTextElement(xelBranch, "AddressDNS", out sTmp);
            targ.AddressDNS = sTmp;

            getTextElement(xelBranch, "Name", out sTmp);
            targ.Name = sTmp;

            int iTmp;
            getIntElement(xelBranch, "Port", out iTmp);
            // A missing Port reads as -1 and is clamped to 0, as is any negative value; Successes
            // and Attempts are not clamped and stay -1 when missing.
            if (iTmp < 0)
                iTmp = 0;
            targ.Port = iTmp;

            getIntElement(xelBranch, "Successes", out iTmp);
            targ.Successes = iTmp;

            getIntElement(xelBranch, "Attempts", out iTmp);
            targ.Attempts = iTmp;

            getTextElement(xelBranch, "Type", out sTmp);
            targ.TypeName = sTmp;

            bool bTmp;
            // Vital, Ignore, Success and SuccessPrior are false when missing or when the text is
            // not true or false in any letter case.
            getBoolElement(xelBranch, "Vital", out bTmp);
            targ.Vital = bTmp;

            getBoolElement(xelBranch, "Ignore", out bTmp);
            targ.Ignore = bTmp;

            getBoolElement(xelBranch, "Success", out bTmp);
            targ.Success = bTmp;

            getBoolElement(xelBranch, "SuccessPrior", out bTmp);
            targ.SuccessPrior = bTmp;

            DateTime dtTmp;
            getDateElement(xelBranch, "TimeLastSuccessfulPing", out dtTmp);
            targ.LastSuccessfulPing = dtTmp;

            Guid guidTmp;
            getGuidElement(xelBranch, "RemoteGuid", out guidTmp);
            targ.RemoteGuid = guidTmp;

            // Exact, case-sensitive match on the Type text.
            if (targ.TypeName == "PingViewServer")
            {
                // embed the remote into the target as a Children collection
                //  so all following code works the same as if the document 
                //  were created locally (as a PV server instead of PV proxy)

                ProxyCollection pcColl = parseRemoteCollection(xelBranch);
                targ.RemoteCollectionInfo = pcColl;
                // If the embedded collection cannot be parsed, RemoteCollectionInfo is null and
                // Children stays the empty list from the constructor, so no branches are shown. On
                // success the list is moved across and the collection gets a fresh empty list, so
                // the same branches are not held by both objects.
                if (pcColl != null)
                {
                    // just link it up, 
                    targ.Children = pcColl.Children;
                    pcColl.Children = new ProxyElementList();
                }
            }

            return targ;
        }

        /// <summary>
        /// Parses the text of the XmlRemoteCollection child as a separate XML document and builds a
        /// collection from it. Any failure, whether a missing element, bad XML or an exception
        /// while building, returns null.
        /// </summary>
        protected ProxyCollection parseRemoteCollection(XElement xelBranch)
        {
            // parse this baby out of the XmlRemoteCollection response
            string sErr = null;
            ProxyCollection pcRet = null;

            try
            {
                string sCollResponse = null;

                if (!getTextElement(xelBranch, "XmlRemoteCollection", out sCollResponse))
                {
                    // no remote collection not detected by PVServer
                    sErr = "Missing Remote Collection";
                }
                else
                {
                    XDocument xdoc = XDocument.Parse(sCollResponse);

                    XElement xelTop = GetPingCollectionRoot(xdoc);
                    if (xelTop == null)
                        sErr = "Missing PingCollection root node";
                    else
                    {
                        pcRet = GetCollectionInfo(xelTop);

                        // now process the top node hierarchy of branches
                        ProxyElementList lst = new ProxyElementList();
                        // true marks these branches, and each branch nested under them, as remote.
                        enumPVChildren(xelTop, true, ref lst);

                        pcRet.Children = lst;

                    }
                }
            }
            catch (Exception ex)
            {
                sErr = ex.Message;
            }

            if (sErr != null)
                return null;    // couldn't parse - not shown

            return pcRet;
        }

        /// <summary>
        /// Takes the first direct child with the given plain name and returns its Value, which
        /// joins all descendant text; returns false with sOut null when there is none.
        /// </summary>
        protected bool getTextElement(XElement xel, string sFind, out string sOut)
        {
            sOut = null;
            XElement xelFound = null;

            foreach (XElement x in xel.Elements(sFind))
            {
                xelFound = x;
                break;
            }

            if (xelFound == null)
                return false;

            sOut = xelFound.Value;

            return true;
        }

        /// <summary>
        /// Gives -1 and false when the element is missing; present but non-numeric text gives 0 and
        /// false, as int.TryParse writes 0 on failure.
        /// </summary>
        protected bool getIntElement(XElement xel, string sFind, out int iOut)
        {
            iOut = -1;
            string sTmp;
            if (!getTextElement(xel, sFind, out sTmp))
                return false;

            return int.TryParse(sTmp, out iOut);
        }

        /// <summary>
        /// Gives false either way when the element is missing or its text does not parse, so the
        /// return value is the only way to tell them apart.
        /// </summary>
        protected bool getBoolElement(XElement xel, string sFind, out bool bOut)
        {
            bOut = false;
            string sTmp;
            if (!getTextElement(xel, sFind, out sTmp))
                return false;

            return bool.TryParse(sTmp, out bOut);
        }



        /// <summary>
        /// Attribute counterparts of the element helpers, looking the attribute up by its plain
        /// name and using the same defaults.
        /// </summary>
        protected bool getTextAttribute(XElement xel, string sAttr, out string sOut)
        {
            sOut = null;
            XAttribute xatFound = xel.Attribute(sAttr);

            if (xatFound == null)
                return false;

            sOut = xatFound.Value;

            return true;
        }

        protected bool getIntAttribute(XElement xel, string sAttr, out int iOut)
        {
            iOut = -1;
            string sTmp;
            if (!getTextAttribute(xel, sAttr, out sTmp))
                return false;

            return int.TryParse(sTmp, out iOut);
        }

        protected bool getBoolAttribute(XElement xel, string sAttr, out bool bOut)
        {
            bOut = false;
            string sTmp;
            if (!getTextAttribute(xel, sAttr, out sTmp))
                return false;

            return bool.TryParse(sTmp, out bOut);
        }


        /// <summary>
        /// Both a missing element and a failed parse leave a value equal to dtNever, since
        /// DateTime.TryParse writes DateTime.MinValue on failure; parsing uses the current culture.
        /// </summary>
        protected bool getDateElement(XElement xel, string sFind, out DateTime dt)
        {
            bool bRet = false;
            dt = ProxyTarget.dtNever;

            string sTmp;
            if (getTextElement(xel, sFind, out sTmp))
            {
                bRet = DateTime.TryParse(sTmp, out dt);
            }

            return bRet;
        }

        /// <summary>
        /// Guid.TryParse writes Guid.Empty on failure, so missing and malformed text give the same
        /// value.
        /// </summary>
        protected bool getGuidElement(XElement xel, string sFind, out Guid guid)
        {
            bool bRet = false;
            guid = Guid.Empty;

            string sTmp;
            if (getTextElement(xel, sFind, out sTmp))
            {
                bRet = Guid.TryParse(sTmp, out guid);
            }

            return bRet;
        }
    }
}
