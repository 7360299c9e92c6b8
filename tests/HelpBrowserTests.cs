/*
 * Checks that the browser helpers launch through the shell open command stored in the registry,
 * and that the About form shows the assembly version. The browser test points two registry class
 * keys at a stub program and names a log file in an environment variable. It then calls BrowseUrl
 * and BrowseFile and polls that log until both launch lines are there. In finally it writes back
 * the earlier commands, or deletes keys that had none.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using PingView;
using ZenraTra.Forms;
using Xunit;

namespace PingView.Tests
{
    public class HelpBrowserTests
    {
        /// <summary>
        /// Registry class keys whose shell\open\command default value names the program to start;
        /// both are overwritten during the test.
        /// </summary>
        static readonly string[] asBrowserKeys = { "FirefoxHTML", @"Applications\iexplore.exe" };

        /// <summary>
        /// Registers stubs/Browser/browser as the README step does, browses the way Target > Browse...
        /// and Help > View Help Pages... do, and puts the registry back as it was.
        /// </summary>
        [Fact]
        public void BrowseUrlReachesRegisteredBrowser()
        {
            // Walks up from the test output directory until a stubs/Browser/browser file is found,
            // so the test finds the stub from any build output depth.
            string sDir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(sDir, "stubs", "Browser", "browser")))
                sDir = Path.GetDirectoryName(sDir.TrimEnd(Path.DirectorySeparatorChar));
            // The quoted %1 after the stub path is where the shell puts the URL or file being
            // opened, kept in quotes so one with spaces stays one argument.
            string sCmd = Path.Combine(sDir, "stubs", "Browser", "browser") + " \"%1\"";
            // A fresh GUID in the log name keeps runs from reading each other's lines, and the
            // stub learns the path from PINGVIEW_BROWSER_LOG.
            string sfnLog = Path.Combine(Path.GetTempPath(), "pvbrowser-" + Guid.NewGuid().ToString("N") + ".log");
            Environment.SetEnvironmentVariable("PINGVIEW_BROWSER_LOG", sfnLog);

            // The current commands are captured before anything is written; finally treats a null
            // entry as no earlier key and deletes that key tree instead of restoring it.
            string[] asOld = asBrowserKeys.Select(s => RegHandler.GetShellOpenCommand(s)).ToArray();
            try
            {
                foreach (string s in asBrowserKeys)
                {
                    using (RegistryKey rk = Registry.ClassesRoot.CreateSubKey(s + @"\shell\open\command"))
                        rk.SetValue(null, sCmd);
                }

                string sUrl = PingTarget.WebURL("127.0.0.1", 8080);
                string sfnHelp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Help", "default.htm");
                Assert.True(BrowserHelper.BrowseUrl(BrowserHelper.EBrowser.Firefox, sUrl));
                Assert.True(BrowserHelper.BrowseFile(BrowserHelper.EBrowser.IE, sfnHelp));

                string[] asLines = new string[0];
                // Polls up to 100 times at 100 ms, about 10 seconds, because the stubs run as
                // separate processes and write to the log some time after the launch calls return.
                for (int i = 0; i < 100 && asLines.Length < 2; i++)
                {
                    Thread.Sleep(100);
                    if (File.Exists(sfnLog))
                        asLines = File.ReadAllLines(sfnLog);
                }
                // The two browser processes run side by side, so their lines come in either order.
                Assert.Equal(new[] { sUrl, BrowserHelper.UrlFromFileName(sfnHelp) }.OrderBy(s => s), asLines.OrderBy(s => s));
                Assert.True(File.Exists(sfnHelp));
            }
            finally
            {
                for (int i = 0; i < asBrowserKeys.Length; i++)
                {
                    if (asOld[i] == null)
                        Registry.ClassesRoot.DeleteSubKeyTree(asBrowserKeys[i], false);
                    else
                        using (RegistryKey rk = Registry.ClassesRoot.CreateSubKey(asBrowserKeys[i] + @"\shell\open\command"))
                            rk.SetValue(null, asOld[i]);
                }
                File.Delete(sfnLog);
            }
        }

        [Fact]
        public void AboutShowsAssemblyVersion()
        {
            // The version comes from the assembly that holds PingCollection; the About form is
            // only constructed, never shown, and some Label on it must already contain that text.
            string sVersion = typeof(PingCollection).Assembly.GetName().Version.ToString();
            using (FormAbout frm = new FormAbout())
            {
                Assert.Contains(frm.Controls.OfType<Label>(), lbl => lbl.Text.Contains(sVersion));
            }
        }
    }
}
