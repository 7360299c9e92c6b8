/*
 * Holds the user's persisted settings as plain auto-properties: window geometry, UI options,
 * automatic behaviours, file names, repository choice and browser. XMLConfig's generic Load fills
 * them from the saved document, and the static Load here falls back to a fresh instance.
 */
using System;
using ZenraTra.Config;
using ZenraTra.Forms;

namespace PingView
{
    /// <summary>
    /// The application settings document, saved as XML in the user's settings folder.
    /// </summary>
    public class Configurator : XMLConfig
    {
        public bool HasUserAcceptedEULA { get; set; }
        public int TreeWidth { get; set; }
        public int FormWidth { get; set; }
        public int FormHeight { get; set; }
        public int LocationX { get; set; }
        public int LocationY { get; set; }
        public FormPingView.EUIOptions UIOptions { get; set; }
        public bool Autosave { get; set; }
        public bool Autoload { get; set; }
        public bool Autostart { get; set; }
        public bool Autoscan { get; set; }
        public bool Autolog { get; set; }
        public bool Logging { get; set; }
        public bool WizardRunOnce { get; set; }
        public bool AutostartListener { get; set; }
        public bool LogAllFailures { get; set; }
        public bool Testing { get; set; }
        public bool StartMinimized { get; set; }
        /// <summary>
        /// Initializers give the defaults that a new Configurator starts with; properties without
        /// one start at their type's default of false, 0, null or the enum's zero value.
        /// </summary>
        public bool MinimizeToIcon { get; set; } = true;
        public bool AllowDragDrop { get; set; } = true;
        public bool MonitorRemote { get; set; }
        public string ListenerLogFileName { get; set; }
        public string CollectionFileName { get; set; }
        public string LogFileName { get; set; }
        public FormPingView.ERepositoryType RepositoryType { get; set; }
        public string RepositorySqlConnection { get; set; }
        public string RepositoryWebConnection { get; set; }
        public string RepositoryWebBinding { get; set; }
        public BrowserHelper.EBrowser Browser { get; set; } = BrowserHelper.EBrowser.IE;

        /// <summary>
        /// The saved settings, or new defaults where none are saved or they cannot be read.
        /// </summary>
        public static Configurator Load()
        {
            Configurator cnf;
            string sError;
            // sError is read nowhere. A false result replaces whatever cnf holds with a new
            // instance, so on failure callers get the initializer defaults rather than partial
            // output.
            if (!Load<Configurator>(out cnf, out sError))
                cnf = new Configurator();
            return cnf;
        }
    }
}
