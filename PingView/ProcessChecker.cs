using System;
using System.IO;

namespace PingView
{
    /// <summary>
    /// Detects another running instance through a lock on a file in the temporary folder, held
    /// for the life of the process; the system drops the lock when the process ends.
    /// </summary>
    public static class ProcessChecker
    {
        private static FileStream fsLock;

        /// <summary>
        /// True when no other process holds the name. With bRelease the lock this process holds
        /// is released instead, and the result is true.
        /// </summary>
        public static bool IsOnlyProcess(string sName, bool bRelease)
        {
            if (bRelease || fsLock != null)
            {
                if (bRelease && fsLock != null)
                {
                    fsLock.Close();
                    fsLock = null;
                }
                return true;
            }
            FileStream fs = new FileStream(Path.Combine(Path.GetTempPath(), sName + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            try
            {
                fs.Lock(0, 1);
                fsLock = fs;
                return true;
            }
            catch (IOException)
            {
                fs.Close();
                return false;
            }
        }
    }
}
