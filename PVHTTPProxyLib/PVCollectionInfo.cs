using System;
using System.IO.Compression;
using System.Web;

namespace PVHTTPProxyLib
{
    public class PVCollectionInfo
    {
        public enum EStatus { None, Up, Down, Failed, Restored };

        public EStatus Status { get; set; }
        public DateTime LastMajorTransition { get; set; }    // set to time of last transition
        public DateTime ThisMajorTransition { get; set; }    // set to time of this transition
        public DateTime TimeLastCycle { get; set; }

        /// <summary>
        /// Nothing here bounds or advances Cycle; it starts at zero.
        /// </summary>
        public int Cycle { get; set; }

        public PVCollectionInfo()
        {
            // Status starts as None, so a collection never yet checked reads as neither Up nor
            // Down.
            Status = EStatus.None;
        }
    }  // end class PVCollectionInfo
}
