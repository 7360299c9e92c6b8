using System;
using System.Text;
using System.IO;
using System.Windows.Forms;

namespace ZenraTra.Forms
{
    /// <summary>
    /// File System Watcher class; adds GUI control invocation and extra properties
    /// for setting the filter names and such.
    /// </summary>
    public class FSWatcher : IDisposable
    {
        /// <summary>
        /// Handlers get the same args that FileSystemWatcher raised, for Changed, Created, Deleted
        /// and Renamed alike; a rename arrives as RenamedEventArgs.
        /// </summary>
        public delegate void ChangeNotifyEvent(object sender, FileSystemEventArgs e);
        public event ChangeNotifyEvent ChangeNotify;
        protected const NotifyFilters ntfyFiltsDefault = 
            NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
        protected const string sFileNameMaskDefault = "*.*";

        /// <summary>
        /// When set, every handler is queued on this control's thread with BeginInvoke; when null,
        /// handlers run synchronously on the watcher's own thread.
        /// </summary>
        protected Control ctrlInvoke = null;
        protected FileSystemWatcher fsw = null;
        protected string sPath;
        protected bool bIncludeSubdirectories = true;
        protected string sFileNameMask = sFileNameMaskDefault;
        protected NotifyFilters ntfyFilts = ntfyFiltsDefault;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sPath">This is the path to the directory to watch.</param>
        public FSWatcher(string sPath) : this(null, sPath) { }


        /// <summary>
        /// Extra constructor with a Control object for showing stuff.
        /// </summary>
        /// <param name="ctrlInvoke">Control for BeginInvoke-ing the event.</param>
        public FSWatcher(Control ctrlInvoke, string sPath) :
            this(ctrlInvoke, sPath, sFileNameMaskDefault, true, ntfyFiltsDefault) { }

        /// <summary>
        /// Constructor with all the available bells & whistles.
        /// </summary>
        /// <param name="ctrlInvoke"></param>
        /// <param name="sFilterNames"></param>
        /// <param name="bIncludeSubdirectories"></param>
        /// <param name="ntfyflt"></param>
        public FSWatcher(Control ctrlInvoke, string sPath, string sFilterNames, bool bIncludeSubdirectories, NotifyFilters ntfyflt)
        {
            this.ctrlInvoke = ctrlInvoke;
            this.bIncludeSubdirectories = bIncludeSubdirectories;
            ntfyFilts = ntfyflt;

            if (sFilterNames != null)
            {
                sFileNameMask = sFilterNames;
            }

            this.sPath = sPath;

            // The new watcher is never enabled here, so no events arrive until Enabled is set to
            // true.
            RecreateNotifier();
        }

        public NotifyFilters FilterMask
        {
            get { return ntfyFilts; }
            set
            {
                ntfyFilts = value;

                fsw.NotifyFilter = ntfyFilts;

                // RecreateNotifier replaces the watcher with a disabled one, so Enabled has to be
                // set again after this setter.
                RecreateNotifier();
            }
        }

        public string FileMask
        {
            get { return sFileNameMask; }
            set
            {
                sFileNameMask = value;

                // Replacing the watcher leaves events off, so Enabled has to be set again after a
                // change of mask.
                RecreateNotifier();
            }
        }

        private void RecreateNotifier()
        {
            // The old watcher is unhooked and disposed first, so it cannot go on raising events
            // alongside the new one.
            Reset();        // reset processing.

            // The one instance where we do go ahead & mess with the file system
            // watcher.

            fsw = new FileSystemWatcher(sPath, sFileNameMask);
            fsw.Filter = sFileNameMask;
            fsw.IncludeSubdirectories = bIncludeSubdirectories;
            fsw.NotifyFilter = ntfyFilts;

            WireEvents();
        }

        private void RaiseChangeNotify(FileSystemEventArgs efsw)
        {
            // Each subscriber is dispatched on its own, so with a control every handler gets a
            // separate BeginInvoke. BeginInvoke returns at once and needs the control's handle to
            // exist. With no subscriber the change is dropped.
            ChangeNotifyEvent cne = ChangeNotify;
            if (cne == null)
            {
                return;     // nobody to tell
            }
            foreach (ChangeNotifyEvent c in cne.GetInvocationList())
            {
                if (ctrlInvoke != null)
                {
                    ctrlInvoke.BeginInvoke(c, new object[] { this, efsw });
                }
                else
                {
                    c(this, efsw);
                }
            }
        }

        public bool Enabled
        {
            // After Dispose the watcher is null, so this reads false.
            get { return fsw == null ? false : fsw.EnableRaisingEvents; }
            set
            {
                if (Enabled != value)
                {
                    // Turning off also clears NotifyFilter, and turning on restores the stored
                    // ntfyFilts.
                    fsw.NotifyFilter = value ? ntfyFilts : 0;
                    fsw.EnableRaisingEvents = value;
                }
            }
        }

        /// <summary>
        /// Example: "File system event 'Created': "C:\data\a.txt"".
        /// </summary>
        public static string Explain(FileSystemEventArgs fsea)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("File system event '{0}': \"{1}\"", fsea.ChangeType.ToString(), fsea.FullPath);
            return sb.ToString();
        }

        #region wiring
        private void WireEvents()
        {
            // Removing first keeps a repeated WireEvents from attaching every handler twice.
            // Delegates compare by target and method, so the new instances match the ones added
            // before.
            UnwireEvents();
            fsw.Changed += new FileSystemEventHandler(OnChanged);
            fsw.Created += new FileSystemEventHandler(OnCreated);
            fsw.Deleted += new FileSystemEventHandler(OnDeleted);
            fsw.Renamed += new RenamedEventHandler(OnRenamed);
        }
        private void UnwireEvents()
        {
            fsw.Changed -= new FileSystemEventHandler(OnChanged);
            fsw.Created -= new FileSystemEventHandler(OnCreated);
            fsw.Deleted -= new FileSystemEventHandler(OnDeleted);
            fsw.Renamed -= new RenamedEventHandler(OnRenamed);
        }
        private void OnChanged(object source, FileSystemEventArgs e)
        {
            RaiseChangeNotify(e);
        }
        private void OnRenamed(object source, RenamedEventArgs e)
        {
            RaiseChangeNotify(e);
        }
        private void OnDeleted(object source, FileSystemEventArgs e)
        {
            RaiseChangeNotify(e);
        }
        private void OnCreated(object source, FileSystemEventArgs e)
        {
            RaiseChangeNotify(e);
        }
        #endregion

        protected void Reset()
        {
            // Because of this check Reset and Dispose can both run more than once.
            if (fsw == null)
            {
                return;     // nothing to do
            }

            UnwireEvents();
            fsw.Dispose();
            fsw = null;
        }

        #region IDisposable Members

        public void Dispose()
        {
            Reset();
        }

        #endregion
    }
}
