using System;

using System.Windows.Forms;

using ZenraTra.General;

namespace ZenraTra.Forms
{
    /// <summary>
    /// Instances a type TForm (a Form).  Performs some useful default initializations for Windows Forms applications.
    /// So, use this as you would the Main() of a Windows Forms App:
    /// 
    /// FormsAppInstance&lt;Form1&gt; fAppInstance = new FormsAppInstance&lt;Form1&gt;(); 
    /// return fAppInstance.Run(APPLICATIONNAME, args); 
    /// 
    /// </summary>
    /// <typeparam name="TForm">A new(), Windows Form typed object.</typeparam>
    public class FormsAppInstance<TForm> where TForm: Form, new()
    {
        TForm _mainForm = default(TForm);       //!< Instance of TForm.
        string sAppName = "Forms Application";  //!< The concrete application's name.
        int iReturnCode;                        //!< The Main handoff's return code.
        string[] asArgs;                        //!< The command line arguments.

        /// <summary>
        /// The Windows Form instance of the application.
        /// </summary>
        public TForm MainForm { get { return _mainForm; } }

        /// <summary>
        /// Provided earlier, in <see cref="Run(string, string[])"/>.
        /// </summary>
        public string ApplicationName { get { return sAppName; } }

        /// <summary>
        /// Return code of the application.
        /// </summary>
        public int ReturnCode { get { return iReturnCode; } set { iReturnCode = value;  } }

        /// <summary>
        /// The application's command line arguments.
        /// </summary>
        public string[] Arguments { get { return asArgs; } }

        /// <summary>
        /// Enables visual styles and the default text rendering for the application.
        /// </summary>
        protected virtual void EnableApplicationStyles()
        {
            // Visual styles must be enabled before the first window is created, which is why Run
            // calls this before constructing TForm.
            Application.EnableVisualStyles();
            // SetCompatibleTextRenderingDefault throws once any window exists, so this call also
            // has to come first.
            Application.SetCompatibleTextRenderingDefault(false);
        }

        /// <summary>
        /// Exceptions that occur while in Application.Run() are not thrown, lost or thrown in a separate thread.
        /// Therefore, we must intercept them to see them.
        /// </summary>
        protected virtual void SetExceptionHandling()
        {
            // The handler is attached on every call to Run, so a second Run on the same process
            // would show each error twice.
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
            // CatchException sends UI thread errors to ThreadException instead of ending the
            // process; it must be set before any control is created.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

        }

        /// <summary>
        /// Hook to parse the command line arguments; does nothing by default.
        /// </summary>
        protected virtual void ParseCommandLine() {} 

        /// <summary>
        /// Initializes the Forms Framework, instances the main application body, and runs the application.  When done,
        /// disposes of the Form for the application.
        /// </summary>
        /// <param name="sApplicationName">The application's name.</param>
        /// <param name="args">The user supplied command line arguments.</param>
        /// <returns>Set's the value of <see cref="ReturnCode"/>.</returns>
        public virtual int Run(string sApplicationName, string[] args)
        {
            asArgs = args;

            sAppName = sApplicationName;
            EnableApplicationStyles();
            SetExceptionHandling();

            try
            {
                // A constructor exception lands in the catch below, and _mainForm then stays null,
                // which the finally block allows for.
                _mainForm = new TForm();
                // Runs after the form exists, so an override can apply arguments to MainForm.
                ParseCommandLine();
                Application.Run(_mainForm);
            }
            catch (System.Exception ex)
            {
                ShowException(ex);
            }
            finally
            {
                // Disposal happens even when Run or the constructor failed, and clearing the field
                // makes MainForm null afterwards.
                if (_mainForm != null)
                    _mainForm.Dispose();
                _mainForm = null;
            }

            // An error does not change the code; it stays 0 unless a derived class or the form set
            // ReturnCode.
            return ReturnCode;
        }

        /// <summary>
        /// Shows exceptions that occur in the Windows Forms thread.
        /// </summary>
        /// <param name="sender">Concrete class that threw the exception.</param>
        /// <param name="e">Exception that threw the exception.</param>
        protected virtual void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            ShowException(e.Exception);
            // Any UI thread exception is treated as fatal: after the message the application
            // closes and Run returns.
            Application.Exit();
        }

        /// <summary>
        /// Shows the exception as an alert box.
        /// </summary>
        /// <param name="ex">Exception thrown.</param>
        protected virtual void ShowException(System.Exception ex)
        {
            // Source and StackTrace can be null, which Format renders as empty text.
            string sMessages = String.Format( "Exception '{0}' occurred: {1} (source '{2}')\r\n{3}",                
                                                ex.GetType().Name,
                                                FormatableException.ExtractMessages(ex),
                                                ex.Source,
                                                ex.StackTrace);
            string sCaption = string.Format("{0} Fatal Error", ApplicationName);
            System.Windows.Forms.MessageBox.Show(sMessages, sCaption);

        }
    }
}
