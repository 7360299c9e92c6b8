using System;
using PVHTTPProxyLib;
using ZenraTra.Config;

namespace PingView
{
    /// <summary>
    /// Collection of proxy server GUIDs and proxy servers
    /// </summary>
    public class DictionaryProxies : SerializableDictionary<Guid, ProxyServer>
	{
        
	}
}
