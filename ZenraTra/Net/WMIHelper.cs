using System;
using System.Management ;				// added reference to ...\WINDOWS\Microsoft.NET\Framework\v1.0.3705\System.Management.dll
using System.Text;
using System.Collections ;

namespace ZenraTra.Net
{
	/// <summary>
	/// WMIHelper exposes a number of utility methods for performing Windows Management (WMI) queries and
	/// retrieving such information as NIC IP configuration data (e.g., IP address and subnet)
	/// </summary>
	public class WMIHelper
	{
		/// <summary>
		/// attributes associate with each installed NIC
		/// </summary>
		public class NICInfo
		{
			public string			sName = null;
			public System.Net.IPAddress ipAddr = ipVoid;
			public System.Net.IPAddress ipGateway = ipVoid ;
			public System.Net.IPAddress ipSubnet = ipVoid;
			public System.Net.IPAddress [] aipDns = null;
			public string 			sWirelessMAC = null;		// wireless-specific attributes
			public string 			sSSID = null ;

			public bool				bDHCPEnabled = false ;		// non-static attributes:
			
			public static System.Net.IPAddress ipVoid = System.Net.IPAddress.Parse ("0.0.0.0");

			public static System.Net.IPAddress GetIP (byte [] abOctets)
			{
				// At least four bytes are needed; only the first four are used, so an IPv6 byte
				// array would give an IPv4 address built from its first four bytes.
				if (abOctets.Length < 4)
					throw new ApplicationException ("invalid IP address conversion request");

				string		sIPAddr = string.Format ("{0}.{1}.{2}.{3}", abOctets [0], abOctets [1], abOctets [2], abOctets [3]);

				return System.Net.IPAddress.Parse (sIPAddr);
			}

			/// <summary>
			///  SubnetRange determines how the specified subnet is carved up into the 
			///  address ranges to which systems and devices will be attached
			/// </summary>
			/// <param name="ipStart">beginning of subnet range</param>
			/// <param name="ipEnd">end of the IP address range</param>
			/// <returns>true if successful, false otherwise (e.g., no subnet value exists)</returns>
			public bool SubnetRange (out System.Net.IPAddress ipStart, out System.Net.IPAddress ipEnd)
			{
				ipStart = ipVoid;
				ipEnd = ipVoid;

				if (object.Equals (ipSubnet, ipVoid))
					return false;

				byte []		abSubnet = ipSubnet.GetAddressBytes();
				byte []		abIPAddr = ipAddr.GetAddressBytes();
				byte []		abStart = new byte [4];

				for (int i = 0; i < abSubnet.Length; i++)
					abStart [i] = (byte) (abSubnet[i] & abIPAddr[i]);

				ipStart =  GetIP (abStart);

				for (int i = 0; i < abStart.Length; i++)
					abStart [i] |= (byte) ~abSubnet [i];

				ipEnd = GetIP (abStart);


				return true;
			}

		}

        /// <summary>
        /// GetNICInfo returns array of NICInfo structs, one struct for each NIC currently operational 
        /// on the computer
        /// </summary>
        /// <param name="sMsgError">final value is either an error message or null</param>
        /// <returns>
        /// returns an array of NICInfo structures, one per network interface card (NIC) on the computer.  the array
        /// is null if an error occurs
        /// </returns>
        public static NICInfo [] GetNICInfo (out string sMsgError)
		{
			// ani stays null if anything throws; the exception text is then returned in sMsgError
			// instead of being rethrown.
			NICInfo []			ani = null;
			sMsgError = null;

			try
			{
				ArrayList			alNicName = GetNICNames();
				ArrayList			alni = new ArrayList();

				foreach (string sNICName in alNicName)
				{
					string			sNic = sNICName;
					NICInfo			ni = new NICInfo();
					string[]			asIpAddr, asSubnet, asGateway, asDns;

					GetIP (sNic, out asIpAddr, out asSubnet, out asGateway, out asDns, out ni.bDHCPEnabled);

					// The WMI Caption can carry a bracketed prefix ending in ']'; only the text
					// after it is kept as the display name, e.g. "[00000007] Intel Adapter"
					// becomes "Intel Adapter". GetIP above has already been called with the
					// untrimmed caption, because the Caption match needs it.
					int				nPos = sNic.IndexOfAny (new char [] {']'}) ;
					if (nPos >= 0)
						sNic = sNic.Substring (nPos + 1).Trim ();
				
					ni.sName = sNic;

					// A card with no IP address is skipped and not added to the result, so the
					// array can hold fewer entries than GetNICNames returned.
					if (asIpAddr == null || asIpAddr.Length == 0)
						continue;

						ni.ipAddr = System.Net.IPAddress.Parse (asIpAddr [0]);

						// A card with an address but no gateway, or with no name servers, is also
						// dropped from the result. The subnet is optional, and when it is missing
						// ipSubnet stays ipVoid.
						if (asGateway == null || asGateway.Length == 0)
							continue;
							ni.ipGateway = System.Net.IPAddress.Parse (asGateway [0]);

						if (asDns == null || asDns.Length == 0)
							continue;
						ni.aipDns = new System.Net.IPAddress [asDns.Length];

						if (asSubnet != null && asSubnet.Length > 0)
							ni.ipSubnet = System.Net.IPAddress.Parse (asSubnet [0]);

						int			nIndex = 0;
						foreach (string sDns in asDns)
							ni.aipDns [nIndex++] = System.Net.IPAddress.Parse (sDns);

						// The trimmed name is passed as the WMI InstanceName here, so the wireless
						// lookups match only when the InstanceName equals the caption text after
						// the ']'.
						ni.sSSID = GetSSIDFromInstance(sNic);

						// retrieve wireless attributes if available (e.g., if no error occurs when retrieving wireless-
						// specific attributes)

						if (ni.sSSID != null)
							ni.sWirelessMAC = GetWirelessMACAddressFromInstance (sNic);

						alni.Add (ni);
					
				} // foreach()

				ani = new NICInfo [alni.Count];
				int			i = 0;
				foreach (NICInfo ni in alni)
					ani[i++] = ni;
			}
			catch (Exception ex)
			{
				sMsgError = ex.Message;
			}


			return ani;
		}

		/// <summary>
		///	SetDHCP directs the designated NIC to use a dynamically configured IP address (DHCP)
		///	and DNS configuration
		///	</summary>
		///	<param name="nicName">name of NIC for wired connection</param>
		public static void SetDHCP(string nicName)
		{
			ManagementClass			oMClass = new ManagementClass("Win32_NetworkAdapterConfiguration");
			ManagementObjectCollection		oMCollection = oMClass.GetInstances();

			foreach (ManagementObject oManagetObject in oMCollection)
			{
				// Only adapters with IPEnabled set are considered, and the caption must equal
				// nicName exactly, including any bracketed prefix.
				if ((bool)oManagetObject["IPEnabled"])
				{
					if (oManagetObject["Caption"].Equals(nicName))
					{
						// Setting DNSServerSearchOrder to null on the parameters makes the DNS
						// settings come from DHCP again. EnableDHCP is invoked first, then this
						// call.
						ManagementBaseObject setDNS = oManagetObject.GetMethodParameters("SetDNSServerSearchOrder");
						setDNS["DNSServerSearchOrder"] = null;

						oManagetObject.InvokeMethod("EnableDHCP", null, null);
						oManagetObject.InvokeMethod("SetDNSServerSearchOrder", setDNS, null);
					}
				}
			}
		}

		/// <summary>
		///	SetIP enables a static IP address configuration, including IP address, subnet,
		///	gateway and DNS, to the existing wired NIC
		///	IP address, subnet, gateway and DNS settings will parameters
		///	<param name=nicName>name of NIC for wired connection</param>
		///	</summary>
		public static void SetIP(string nicName, string IpAddresses, string SubnetMask, string Gateway, string DnsSearchOrder) 
		{
			ManagementClass			oMClass = new ManagementClass("Win32_NetworkAdapterConfiguration");
			ManagementObjectCollection		oMCollection = oMClass.GetInstances();

			foreach (ManagementObject oManagetObject in oMCollection)
			{
				if ((bool)oManagetObject["IPEnabled"])
				{
					if (oManagetObject["Caption"].Equals(nicName))	
					{
						ManagementBaseObject 	setIP = oManagetObject.GetMethodParameters("EnableStatic");
						ManagementBaseObject 	setGateway = oManagetObject.GetMethodParameters("SetGateways");
						ManagementBaseObject 	setDNS = oManagetObject.GetMethodParameters("SetDNSServerSearchOrder");
					
						setGateway["DefaultIPGateway"] = new string[] {Gateway};
						// Each gateway needs a matching metric entry; one gateway gets the single
						// metric 1.
						setGateway["GatewayCostMetric"] = new int[] { 1 };

						// IpAddresses and DnsSearchOrder are comma-separated lists split without
						// trimming, so "a, b" passes " b" with a leading space. Each address gets
						// the one subnet mask given.
						setIP["IPAddress"] = IpAddresses.Split(',');
						setIP["SubnetMask"] = Array.ConvertAll(IpAddresses.Split(','), s => SubnetMask);

						setDNS["DNSServerSearchOrder"] = DnsSearchOrder.Split(',');

						// The result objects of these three calls are not inspected, so a failure
						// reported through a WMI return code raises no error here.
						oManagetObject.InvokeMethod("EnableStatic", setIP, null);
						oManagetObject.InvokeMethod("SetGateways", setGateway, null);
						oManagetObject.InvokeMethod("SetDNSServerSearchOrder", setDNS, null);

						break;		// out of foreach()
					}
				}
			}
		}

		/// <summary>
		///	GetIP returns NIC information including IP address, subnet, gateway, DNS and DHCP setting
		///	<param name=nicName>name of NIC for wired connection</param>
		/// <param name="ipAdresses"></param>
		/// <param name="subnets"></param>
		/// <param name="gateways"></param>
		/// <param name="dnses"></param>
		///	</summary>
		public static void GetIP(string nicName, out string []ipAdresses, out string []subnets, out string []gateways, out string []dnses, out bool bDHCPEnabled)
		{
			ipAdresses = null;
			subnets = null;
			gateways = null;
			dnses = null;
			bDHCPEnabled = false;

			ManagementClass			oMClass = new ManagementClass ("Win32_NetworkAdapterConfiguration");
			ManagementObjectCollection		oMCollection = oMClass.GetInstances();

			foreach (ManagementObject oManagetObject in oMCollection)
			{
				// WMI property names are matched case-insensitively, so "ipEnabled" reads the same
				// property as "IPEnabled".
				if ((bool)oManagetObject["ipEnabled"])
				{
					if (oManagetObject ["Caption"].Equals (nicName))	//Only of NICs description matches with the provided 
					{
						// These WMI properties may be null for an adapter, for example when it has
						// no gateway, so callers must check each array for null.
						ipAdresses = (string [])oManagetObject ["IPAddress"];
						subnets = (string [])oManagetObject ["IPSubnet"];
						gateways = (string [])oManagetObject ["DefaultIPGateway"];
						dnses = (string [])oManagetObject ["DNSServerSearchOrder"];
						bDHCPEnabled = (bool) oManagetObject ["DHCPEnabled"];

						break;		// out of foreach()
					}
				}
			}
		}

		/// <summary>
		/// returns collection of adapter 'Caption' property values for each installed NIC
		/// </summary>
		/// <returns>ArrayList of NIC 'Caption names</returns>
		public static ArrayList GetNICNames ()
		{
			ArrayList		nicArray = new ArrayList() ;
			ManagementClass oMClass = new ManagementClass ("Win32_NetworkAdapterConfiguration");
			ManagementObjectCollection		oMCollection = oMClass.GetInstances();

			foreach (ManagementObject oManagetObject in oMCollection)
			{
				if ((bool)oManagetObject ["ipEnabled"])
				{
					// The raw Caption is stored, prefix included, because GetIP and SetIP match on
					// the full Caption.
					nicArray.Add(oManagetObject ["Caption"]);
				}
			}

            return nicArray;
        }

		/// <summary>
		/// retrieve MAC address of access point that we're talking to, via WMI
		/// </summary>
		/// <param name="sInstance">NIC instance for which to retrieve MAC address</param>
		/// <returns>string containing MAC address or null if not found</returns>
		public static string GetWirelessMACAddressFromInstance(string sInstance)
		{
			string sMsgError = null;
			string sMACAddress = null;

			//	NOTE:  MSNdis_* classes are Windows XP- and Windows 2000 SP3-specific.  Requires 
			//	specification of "root\WMI" (instead of, say "root\CIMV2") as ManagementScope 
			//	to ManageClass constructor.

			try
			{
				// MSNdis_80211 classes live in the root\WMI namespace, not root\CIMV2, so the
				// scope has to be given explicitly.
				ManagementClass oMClass = new ManagementClass("root\\WMI", 
					"MSNdis_80211_BaseServiceSetIdentifier", null);
				ManagementObjectCollection oMCollection = oMClass.GetInstances();

				foreach (ManagementObject oManageObject in oMCollection)
				{
					string	sInstanceName = (string) oManageObject ["InstanceName"] ;
					bool	bActive = (bool) oManageObject ["Active"] ;

					// Only an instance that both matches the name and is flagged Active is used;
					// the first such instance wins.
					if (sInstanceName != sInstance || bActive == false)
						continue;

					byte[]	abMACAddr = (byte[])oManageObject ["Ndis80211MacAddress"];
					StringBuilder sbFmt = new StringBuilder();

					for (int i = 0; i < abMACAddr.Length; i++)
					{
						if (i > 0)
							sbFmt.Append ('-');
						// Bytes are written as lowercase hex pairs joined by '-', e.g.
						// {0x00,0x1A,0x2B} becomes "00-1a-2b".
						sbFmt.AppendFormat ("{0:x2}", abMACAddr[i]);
					}

					sMACAddress = sbFmt.ToString();
					break;
				}
			}
			catch (Exception ex)
			{
				sMsgError = ex.Message;
			}

			// Any failure, including a missing class on systems without it, gives null rather than
			// an exception. GetNICInfo treats a null SSID as meaning the card is not wireless.
			return (sMsgError == null) ? sMACAddress : null ;
		}

		/// <summary>
		/// retrieve data from MSNdis_80211_ServiceSetIdentifier class for specified wireless instance
		/// </summary>
		/// <param name="sInstance">instance for which to retrieve data</param>
		public static string GetSSIDFromInstance(string sInstance)
		{
			string		sMsgError = null;
			string		sSSID = null ;

			try
			{
				ManagementClass oMClass = new ManagementClass("root\\WMI", 
					"MSNdis_80211_ServiceSetIdentifier", null);
				ManagementObjectCollection oMCollection = oMClass.GetInstances();

				foreach (ManagementObject oManageObject in oMCollection)
				{
					string		sInstanceName = (string) oManageObject ["InstanceName"] ;
					bool		bActive = (bool) oManageObject ["Active"] ;

					if (sInstanceName != sInstance || bActive == false)	// want both 'Active' and matching instance
						continue;

					// RFC 1638 encoding, lists first octet to contain the length of the encoded string, not
					// sequentially encoded characters and trailing null ('\0')

					byte []	abSSID = (byte[]) oManageObject ["Ndis80211SsId"] ;

					// copy value to StringBuilder while stripping off RFC 1638 header and non-printable
					// chars (e.g., 0)

					StringBuilder 	sbld = new StringBuilder();
					// The first four bytes of Ndis80211SsId are a header, not characters, so
					// reading starts at index 4. The name then ends at the first zero byte or at
					// the end of the array. Each byte maps directly to a char, so a multibyte name
					// is not decoded.
					for (int i = 4; i < abSSID.Length; i++)
					{
						if (abSSID [i] == 0)				// divine termination?
							break;							// yep.  terminate.
						sbld.Append ((char) abSSID [i]);
					}

					sSSID = sbld.ToString();
					break;
				}
			}
			catch (Exception ex)
			{
				sMsgError = ex.Message;
			}

			// A null result here means there is no active matching wireless instance, or the query
			// failed.
			return (sMsgError == null) ? sSSID : null ;
		}

		#region debugging routines

		protected static void GetSSID(ref StringBuilder sbld)
		{
			try
			{
				ManagementClass oMClass = new ManagementClass("root\\WMI", 
					"MSNdis_80211_ServiceSetIdentifier", null);
				ManagementObjectCollection oMCollection = oMClass.GetInstances();

				foreach (ManagementObject oManageObject in oMCollection)
				{
					GetProperties (oManageObject,"", ref sbld);
				}
			}
			catch (Exception)
			{
			}
		}

		private static void GetValueString(System.Management.CimType ctype, object oValue, string sPrefix,
			 ref System.Text.StringBuilder sbld)
		{
			bool	bNewLine = true;
			string	sValue = "<null>";

			if (oValue == null)
				sbld.Append (sValue);
			else
			{
				sValue = "???";
				try
				{
					if (oValue is System.Array)
					{
						bNewLine = false;
						sbld.Append ("[");

						int		i = 0;
						StringBuilder	sbldQuote = new System.Text.StringBuilder();
						foreach (object o in (System.Array)oValue)
						{
							if (i++ > 0)
								sbld.Append (",");
							// Each array element is formatted recursively with the array's CIM
							// type, because the element itself is not an array.
							GetValueString(ctype, o, sPrefix, ref sbld);

							switch (ctype)
							{
								case System.Management.CimType.UInt8:			// normally an encoded character ('A')
									// Bytes under 32 show as '.' in the character view; a byte can
									// never exceed 255, so only the first test can take effect.
									char c = (((byte)o < 32) || ((byte) o > 255)) ? '.' : (char) (byte) o ;
									sbldQuote.Append (c);
									break;

							} // switch()
						} // foreach()

						sbld.Append ("]");
						if (sbldQuote.Length > 0)
							sbld.AppendFormat ("  '{0}'", sbldQuote.ToString());
					} // if (array)
					else
					{
						switch (ctype)
						{
							case System.Management.CimType.Boolean:
								sValue = ((bool)oValue) == true ? "True" : "False";
								break;
							case System.Management.CimType.String:
								sValue = (string)oValue;
								break;
							case System.Management.CimType.DateTime:
								sValue = oValue.ToString();
								break;
							case System.Management.CimType.SInt16:
							case System.Management.CimType.SInt32:
							case System.Management.CimType.SInt8:
							case System.Management.CimType.UInt8:
							case System.Management.CimType.UInt16:
							case System.Management.CimType.UInt32:
							case System.Management.CimType.SInt64:
							case System.Management.CimType.UInt64:
								long nValue = -1 ;
								string sValueOverride = null;

								switch (ctype)					// int types
								{
									case System.Management.CimType.UInt8:
										nValue = (long)(byte)oValue;
										break;
									case System.Management.CimType.UInt32:
										nValue = (long)(uint)oValue;
										break;
									case System.Management.CimType.SInt16:
										nValue = (long)(Int16)oValue;
										break;
									case System.Management.CimType.SInt32:
										nValue = (long)(Int32)oValue;
										break;
									case System.Management.CimType.SInt8:
										nValue = (long)(SByte)oValue;
										break;
									case System.Management.CimType.SInt64:
										nValue = (long)(Int64)oValue;
										break;
									case System.Management.CimType.UInt16:
										nValue = (long)(UInt16)oValue;
										break;
									// UInt64 is printed as a string so values above long.MaxValue
									// do not overflow the long conversion.
									case System.Management.CimType.UInt64:
										sValueOverride = ((ulong) oValue).ToString();
										break;
								} // inner switch() - integer types

								sValue = (sValueOverride == null)? nValue.ToString() : sValueOverride ;
								break;
							case System.Management.CimType.Real32:					// real types
							case System.Management.CimType.Real64:
								sValue = Convert.ToDouble(oValue).ToString ();
								break;
							// An embedded object is written as its own indented property list on
							// new lines, so the value text is not appended after it.
							case System.Management.CimType.Object:					// ManagementBaseObject
								bNewLine = false;
								System.Management.ManagementBaseObject mbo = oValue as System.Management.ManagementBaseObject;
								sbld.Append (sNewLine);
								GetBaseProperties(mbo, sPrefix + "\t", ref sbld);
								break;
							default:
								System.Diagnostics.Debug.Assert(false, "missing CIM value type case label");
								sValue = "???TYPE???";
								break;
						} // switch()
					} // if (not an array)
				} // try
				catch (Exception)
				{
					sValue = "???fail???";
				} // catch()

				if (bNewLine)
					sbld.Append (sValue);
			} // else (non-null)
		}


		private static void PropertyDisplay(ManagementBaseObject mo, string sPrefix, 
			ref System.Text.StringBuilder sbld)
		{
			foreach (System.Management.PropertyData mdSys in mo.SystemProperties)
			{
				string	sName = mdSys.Name;			// Name of the property 
				string	sOrigin = mdSys.Origin;		// Class that this property is defined in 
				object	oValue = mdSys.Value;		// Value of the specific property 
				System.Management.CimType	eType = mdSys.Type;

				// {0} appears twice, so the prefix is written both before and after the "(System
				// Property)" label.
				sbld.AppendFormat ("{0}(System Property) {0} '{1}' ({2}, {3}) = ", 
					sPrefix, sName, sOrigin, eType.ToString());		// title name, origin, type

				GetValueString (eType, oValue, sPrefix, ref sbld);

				sbld.Append (sNewLine);
			}

			foreach (System.Management.PropertyData mdProp in mo.Properties)
			{
				string	sName = mdProp.Name;			// Name of the property 
				string	sOrigin = mdProp.Origin;		// Class that this property is defined in 
				object	oValue = mdProp.Value;			// Value of the specific property 
				System.Management.CimType	eType = mdProp.Type;

				sbld.AppendFormat ("{0}(Property) {0} '{1}' ({2}, {3}) = ", 
					sPrefix, sName, sOrigin, eType.ToString());

				GetValueString (eType, oValue, sPrefix, ref sbld);
				sbld.Append (sNewLine);
			}
		}

		/// <summary>
		/// GetBaseProperties provides support for enumerating properties enclosed within
		/// in ManagementBaseObject, which is provided as the objection for properties that are enclosed 
		/// within the primary properties
		/// </summary>
		/// <param name="mbo"></param>
		/// <param name="sPrefix">indentation string to prepend to every display row (<i>Tab</i>s are nice)</param>
		protected static void GetBaseProperties(ManagementBaseObject mbo, string sPrefix, 
			ref System.Text.StringBuilder sbld)
		{
			if (sPrefix == null)
				sPrefix = "";

            PropertyDisplay(mbo, sPrefix, ref sbld);
		}

		/// <summary>
		/// GetProperties enumerates the properties in the specified object
		/// </summary>
		/// <param name="mo">ManagementObject instance from which to read the property collection</param>
		/// <param name="sPrefix">indentation string to prepend to every display row (<i>Tab</i>s are nice)</param>
		protected static void GetProperties(ManagementObject mo, string sPrefix, ref System.Text.StringBuilder sbld)
		{
			string	sDescrip = mo.Path.ToString();
			sbld.AppendFormat ("{0}Next object is '{1}'{0}", sNewLine, sDescrip);

			if (sPrefix == null)
				sPrefix = "";

			PropertyDisplay (mo, sPrefix, ref sbld);
		}

		/// <summary>
		///  GetClassProperties transforms <code>sClass</code> name into a ManagementClass instance, 
		///  which is then queried for all instances
		/// </summary>
		/// <param name="sScope">WMI scope in which to look</param>
		/// <param name="sClass">name of class to identify</param>
		protected static void GetClassProperties(string sScope, string sClass, ref StringBuilder sbld)
		{
			try
			{
				ManagementClass oMClass = new ManagementClass(sScope, sClass, null);
				ManagementObjectCollection oMCollection = oMClass.GetInstances();

				foreach (ManagementObject oManageObject in oMCollection)
				{
					GetProperties (oManageObject,"", ref sbld);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		///  ExecuteQuery enables development of WQL queries by incrementally specifying query: scope and query string, execute,
		///  and iteration.
		/// </summary>
		/// <param name="sScope">WMI scope to be queried (e.g., \\root\\CIMV2 or root\\WMI)</param>
		/// <param name="sQuery">query string</param>
		private static void ExecuteQuery(string sScope, string sQuery, ref StringBuilder sbld)
		{
			string sMsgError = null ;

			ManagementScope oScope = new ManagementScope(sScope);
			ManagementObjectSearcher oQuery = new ManagementObjectSearcher(sScope, sQuery);

			sbld.AppendFormat ("{0}{0}Begin query: '{1}':  '{2}'{0}", sNewLine, sScope, sQuery);

			try
			{
				foreach (ManagementObject mo in oQuery.Get())
				{
					GetProperties (mo, "", ref sbld);
				}
			} // try
			catch (Exception ex)
			{
				sMsgError = ex.Message;
			} // catch()
			finally
			{
				oQuery.Dispose();
			}

			if (sMsgError != null)
				sbld.AppendFormat ("{0}Query failed: {1}", sNewLine, sMsgError);
			sbld.AppendFormat ("{0}End query{0}", sNewLine);
		}

		/// <summary>
		/// HandleChild recursively enumerates each unique namespace and provider
		/// </summary>
		/// <param name="sScope">WMA scope to be queried (e.g., \\root\\CIMV2 or root\\WMI)</param>
		/// <param name="sPath">path to query (e.g., __Provider or __NAMESPACE)</param>
		/// <param name="cDepth">recursion depth (used for indentation)</param>
		protected static void HandleChild(string sScope, string sPath, int cDepth, ref StringBuilder sbld)
		{
			ManagementScope mgtScope = new ManagementScope(sScope);
			ManagementPath mgtPath = new ManagementPath(sPath);

			ManagementClass mgtClass = new ManagementClass(mgtScope, mgtPath, null);

			try
			{
				foreach (ManagementObject mo in mgtClass.GetInstances())
				{
					string sName = Convert.ToString(mo.Properties["Name"].Value);
					// The child scope is the parent scope followed by a backslash and the child
					// name, e.g. \\.\Root plus "CIMV2" gives \\.\Root\CIMV2.
					string sChildScope = string.Format("{0}\\{1}", sScope, sName);

					GetProperties (mo, "\t", ref sbld);

					// Each namespace found is searched both for providers and for further child
					// namespaces, one level deeper; a failing scope only ends its own branch.
					HandleChild(sChildScope, sProviderGlobal, cDepth+1, ref sbld);
					HandleChild(sChildScope, sPath, cDepth+1, ref sbld);

					mo.Dispose();
				} // foreach()
			} // try
			catch (Exception)
			{
			} // catch()
			finally
			{
				mgtClass.Dispose();
			} // finally
		}


		/// <summary>
		/// EnumerateWorker enumerates all namespaces and presents additional
		/// properties (provider data) for each
		/// </summary>
		/// <param name="sTarget">target namespace for enumeration</param>
		public static void EnumerateWorker(string sScope, string sTarget, ref StringBuilder sbld)
		{
			HandleChild(sScope, sTarget, 0, ref sbld);
		}

		/// <summary>
		/// EnumerateNamespaces traverses the namespace tree beginning at the root
		/// and enumerates each namespace
		/// </summary>
		public static void EnumerateNamespaces(ref StringBuilder sbld)
		{
			EnumerateWorker(sScopeRoot, sNamespaceGlobal, ref sbld);
		}

		/// <summary>
		/// EnumerateProviders traverses the namespace tree beginning at the root
		/// and enumerates each provider in the tree.
		/// </summary>
		public static void EnumerateProviders(ref StringBuilder sbld)
		{
			EnumerateWorker(sScopeRoot, sProviderGlobal, ref sbld);
		}


		/// <summary>
		/// Enumerate is a convenience method for obtaining all relevant enumeration strings
		/// </summary>
		/// <param name="bEnumNamespaces"></param>
		/// <returns></returns>
		public static StringBuilder Enumerate(bool bEnumNamespaces)
		{
			StringBuilder sbld = new StringBuilder();

			if (bEnumNamespaces)
			{
				EnumerateNamespaces(ref sbld);
			}

			// Every query catches its own errors, so one failing class does not stop the rest of
			// the dump.
			ExecuteQuery(@"root\cimv2", "select * from Win32_PnPEntity", ref sbld);
			ExecuteQuery(@"root\cimv2", "select * from Win32_DiskDrive", ref sbld);
			ExecuteQuery(@"root\cimv2", "select * from Win32_LogicalDisk", ref sbld);

			// MSNdis_80211_* WMI classes appear in Windows XP and Windows 2000 SP3, only
			ExecuteQuery(@"root\WMI", "select * from MSNdis_80211_BaseServiceSetIdentifier", ref sbld);
			ExecuteQuery(@"root\WMI", "select * from MSNdis", ref sbld);

			// NetworkAdapter
			ExecuteQuery(@"root\cimv2", "select * from Win32_NetworkAdapterConfiguration", ref sbld);
			// This InstanceName query only returns data on a machine whose adapter has exactly
			// this name.
			string sInstanceName = "Wireless-G Notebook Adapter with SpeedBooster";
			string sQuery = string.Format("select * from MSNdis_80211_BaseServiceSetIdentifier WHERE InstanceName=\"{0}\"", 
				sInstanceName);
			ExecuteQuery (@"root\WMI", sQuery, ref sbld);

			// MSNdis_80211_ServiceSetIdentifier - origin bad WMI schema?
			GetSSID (ref sbld);

			return sbld;
		}


		/// <summary>
		/// Enumerate is a convenience method for storing enumeration strings to storage file
		/// </summary>
		/// <param name="bEnumNamespaces">if true, enumerates namespaces</param>
		/// <param name="sfnOut">output will be generated there</param>
		public static void Enumerate(bool bEnumNamespaces, string sfnOut)
		{
			// The writer opens before the dump runs, so the file is created or truncated even if
			// enumeration takes a long time. Close runs only when Write succeeds.
			System.IO.StreamWriter  sw = new System.IO.StreamWriter(sfnOut);
			StringBuilder		sbld = Enumerate (bEnumNamespaces);

			sw.Write (sbld.ToString());

			sw.Close();
		}

		private static string sNamespaceGlobal = @"__NAMESPACE";
		private static string sProviderGlobal = @"__Provider";
		/// <summary>
		/// \\.\Root refers to the root namespace on the local machine.
		/// </summary>
		private static string sScopeRoot = @"\\.\Root";
		private static string sNewLine = System.Environment.NewLine;

		#endregion
	}
}
