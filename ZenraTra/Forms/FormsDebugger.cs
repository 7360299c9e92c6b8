using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Collections;

namespace ZenraTra.Forms
{
    /// <summary>
    /// FormsDebugger is a class to help tame (somewhat) the incredibly rich interface for 
    /// doing debug output in a Windows Forms client application. This class uses the best
    /// available mechanism for showing debug output in any given circumstance. Here are the
    /// views you might have at software under development:
    /// 
    /// -- Locally under Visual Studio. You have the Debug build, and you can also have the Release
    ///    build, by changing Build Configuration. Your options for vieweing debug output at this
    ///    point are quite copious, and we will not even list them here.
    ///    
    /// -- Locally on your test machine. Your normal mode of operation would be the Debug build
    ///    running locally. 
    /// </summary>
    public class FormsDebugger : IDisposable
    {
        /// <summary>
        /// Together with the defaults below, IfTrace plus bTrace true means output is on from
        /// construction.
        /// </summary>
#if DEBUG
        protected bool bDebug = true;                       // TRUE if Debug build
#else
        protected bool bDebug = false;                      // TRUE if Debug build
#endif
        protected FileStream fsDebug = null;                // Debug output writers
        protected StreamWriter swDebug = null;
        protected bool bDebugDesignModeKnown = false;
        protected string sfnPrefix;
        protected string sfnDebug;                          // The name of the debug out file being used.
        protected int iMsg = 0;

        /// <summary>
        /// The various options for when this object produces output.
        /// </summary>
        public enum EActive
        {
            Never,              // Never output
            IfDebug,            // IF (IsDebugBuild) THEN output...
            IfTrace,            // IF (Trace.Active) THEN output...
            IfEither,           // IF (IsDebugBuild || IsTrace.Active) THEN output...
            IfBoth,             // IF (bDebug && IsTrace.Active) THEN output...
            Always              // Always output
        };

        protected bool bTrace = true;
        protected EActive eActive = EActive.IfTrace;
        /// <summary>
        /// Per-control message counts, keyed by control reference.
        /// </summary>
        protected Hashtable hshCtl = new Hashtable();

        public FormsDebugger(string sfnPrefix)
        {
            if (sfnPrefix == null)
            {
                // A null prefix becomes "DbgOut". The prefix starts both the file names and every
                // message.
                sfnPrefix = "DbgOut";
            }
            this.sfnPrefix = sfnPrefix;
        }

        /// <summary>
        /// Returns the name of the user's temporary path (i.e. /temp). This is recommended over having
        /// an output file in the current directory since that could be a read-only environment.
        /// </summary>
        /// <returns></returns>
        public static string GetTempPath()
        {
            string sPath = Path.GetTempPath();
            // If the framework gives an empty path, fall back to the tmp and then the temp
            // variables. The result is null or empty when all three are empty.
            if (sPath == null || sPath.Length == 0)
            {
                sPath = Environment.GetEnvironmentVariable("tmp");
            }
            if (sPath == null || sPath.Length == 0)
            {
                sPath = Environment.GetEnvironmentVariable("temp");
            }
            return sPath;
        }

        /// <summary>
        /// Return an unused debug file name to require for writing debug output in a given directory.
        /// </summary>
        /// <param name="sPath"></param>
        /// <returns></returns>
        private string GetDebugFileName(string sPath, string sExt)
        {
            if (sPath == null)
            {
                sPath = GetTempPath();
            }
            if (sExt == null)
            {
                sExt = "txt";       // just keep it pedestrian
            }

            // Names run from prefix_dbgout_000.txt to prefix_dbgout_099.txt. For prefix "DbgOut"
            // and i = 7 that is "DbgOut_dbgout_007.txt" in the given folder.
            const int KMaxDebugFiles = 100;       // Let's «NOT» have 1000s of debug files around...

            for (int i = 0; i < KMaxDebugFiles; i++)
            {
                string sfn = string.Format("{0}_dbgout_{1:000}.{2}", this.sfnPrefix, i, sExt);
                sfn = System.IO.Path.Combine(sPath, sfn);
                if (!File.Exists(sfn))
                {
                    return sfn;
                }
            }
            // Every one of the 100 names already exists.
            return null;    // Nope...
        }

        private string GetDebugFileName()
        {
            return GetDebugFileName(null, null);         // to temp path, with extension ".txt"
        }

        /// <summary>
        /// Get the debug file name.
        /// </summary>
        public string DebugFileName{ get { return sfnDebug; } }

        /// <summary>
        /// Sets whether this object is <b>er, um...</b>active, ie, whether or not to
        /// put forth its vigorous promulgation of useful debug information. The best use of this method
        /// is to turn output on or off for a controlled area of source code.
        /// </summary>
        /// <param name="eAct"></param>
        public void SetActive(EActive eAct)
        {
            eActive = eAct;
        }


        /// <summary>
        /// Return bool flag represents whether this object is currently in active mode.
        /// </summary>
        public bool IsActive
        {
            get
            {
                bool bAct = false;
                switch (eActive)
                {
                    case EActive.Always:
                        bAct = true;
                        break;
                    case EActive.IfBoth:
                        bAct = bDebug && bTrace;
                        break;
                    case EActive.IfDebug:
                        bAct = bDebug;
                        break;
                    case EActive.IfEither:
                        bAct = bDebug || bTrace;
                        break;
                    case EActive.IfTrace:
                        bAct = bTrace;
                        break;
                    case EActive.Never:
                        bAct = false;
                        break;
                }
                return bAct;
            }
        }

        /// <summary>
        /// Returns the count of messages emitted from this <c>FormsDebugger</c> object.
        /// </summary>
        public int MessageCount
        {
            get { return iMsg; }
        }

        /// <summary>
        /// Only the per-control counts start over at 0; MessageCount is left as it is.
        /// </summary>
        public void ResetCounts()
        {
            hshCtl = new Hashtable();
        }

        /// <summary>
        /// Returns the message count kept for the given control, optionally incrementing it.
        /// </summary>
        /// <param name="ctl"></param>
        /// <param name="bIncrement"></param>
        /// <returns></returns>
        private int ControlMessageCount(Control ctl, bool bIncrement)
        {
            // Returns the count from before the increment, so a control's first message shows [0].
            if (!hshCtl.ContainsKey(ctl))
            {
                hshCtl[ctl] = 0;       // bootstrap
            }
            int iMsgControl = (int)hshCtl[ctl];
            if (bIncrement)
            {
                hshCtl[ctl] = iMsgControl + 1;
            }
            return iMsgControl;
        }



        /// <summary>
        /// Issue a display of debug information. 
        /// </summary>
        /// <param name="sFmt"></param>
        /// <param name="oparms"></param>
        public void DebugDisplay(Control ctl, string sFmt, params object[] oparms)
        {
            // Checked before any counting, so an inactive debugger leaves the per-control counts
            // as they are.
            if (!IsActive)
            {
                return;
            }

            StringBuilder sb = new StringBuilder();
            // ctl must not be null.
            sb.AppendFormat("{0} debug: {1}, {2} [{3}]: ", sfnPrefix, ctl.GetType().Name, ctl.Name,
                ControlMessageCount(ctl, true));
            // sFmt follows string.Format rules, so literal braces must be doubled or a
            // FormatException is thrown.
            sb.AppendFormat(sFmt, oparms);

            if (!bDebugDesignModeKnown)
            {
                try
                {
                    // Set before the attempt, so the file-or-trace choice is made only once, by
                    // the first control shown. A failure is not tried again.
                    bDebugDesignModeKnown = true;
                    // A file is opened only when that first control is sited in design mode; in
                    // every other case the output goes to Trace.
                    if (ctl.Site != null && ctl.Site.DesignMode)
                    {
                        this.sfnDebug = GetDebugFileName();
                        fsDebug = new FileStream(sfnDebug, FileMode.Append, FileAccess.Write);
                        swDebug = new StreamWriter(fsDebug);
                        // FileMode.Append adds to the file if it appeared after the name was
                        // picked.
                        swDebug.WriteLine(string.Format("[{0}] ******************   DEBUG OUTPUT BEGUN  ******************", DateTime.Now));
                    }
                }
                catch
                {
                    // nothing to do, as yet, at least....
                }
            }

            if (swDebug != null)
            {
                swDebug.Write(string.Format("[{0}]", DateTime.Now));
                swDebug.WriteLine(sb.ToString());
                // Flushed after each line so the file holds every message even if Dispose never
                // runs.
                swDebug.Flush();
                fsDebug.Flush();
            }
            else
            {
                Trace.WriteLine(sb.ToString());
            }

        }

        #region IDisposable Members

        /// <summary>
        /// Explicit implementation, so callers need a cast to IDisposable or a using block. Once it
        /// has run, swDebug is null and the choice flag stays set, so later messages go to Trace.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (swDebug != null)
            {
                swDebug.WriteLine(string.Format("[{0}] ******************  DEBUG OUTPUT ENDED ******************", DateTime.Now));
                swDebug.Flush();
                fsDebug.Flush();

                // Closing the writer also closes fsDebug; the Dispose calls that follow do nothing
                // more.
                swDebug.Close();
                swDebug.Dispose();
                fsDebug.Dispose();

                swDebug = null;
                fsDebug = null;
            }
        }

        #endregion
    }
}
