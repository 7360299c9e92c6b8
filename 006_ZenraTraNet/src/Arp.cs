using System;

namespace ZenraTra.Net
{
    public class Arp
    {
        public class ArpException : Exception
        {
            public uint Win32ErrorCode { get; set; }
        }

        public static string Send(string sAddress) { throw new NotImplementedException(); }
    }
}
