using System;
using System.Diagnostics;
using System.Threading;

namespace PingView
{
    /// <summary>
    /// Detects another running instance through a named mutex held for the life of the process,
    /// and through the process list where named mutexes are local to a process (Mono).
    /// </summary>
    public static class ProcessChecker
    {
        private static Mutex mutex;

        /// <summary>
        /// True when no other process holds the name. With bRelease the mutex this process holds
        /// is released instead, and the result is true.
        /// </summary>
        public static bool IsOnlyProcess(string sName, bool bRelease)
        {
            if (bRelease)
            {
                if (mutex != null)
                {
                    mutex.Close();
                    mutex = null;
                }
                return true;
            }
            bool bCreated;
            Mutex mtx = new Mutex(true, "Global\\" + sName.Replace(' ', '_'), out bCreated);
            if (bCreated)
                mutex = mtx;
            else
                mtx.Close();
            Process procSelf = Process.GetCurrentProcess();
            foreach (Process proc in Process.GetProcessesByName(procSelf.ProcessName))
                if (proc.Id != procSelf.Id)
                    bCreated = false;
            return bCreated;
        }
    }
}
