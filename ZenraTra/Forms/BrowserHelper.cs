using System;
using System.Linq;
using System.Diagnostics;
using System.Windows.Forms;
using ZenraTra.General;

namespace ZenraTra.Forms
{
    public static class BrowserHelper
    {
        /// <summary>
        /// Returns the index that splits the executable from its arguments, or -1. For
        /// "\"C:\b\f.exe\" -url x" it is 12, just past the closing quote; for "f.exe x" it is 5.
        /// </summary>
        public static int ScanForStringBreak(string s)
        {
            // What you want here is to look for the first NON-quoted string--if
            // there is one--and split the string at that point. Else if there are
            // no quotes, simply split at the first blank. This comes to bear because of
            // the way the browsers encode commands and their respective arguments; the
            // browser executable is surrounded by quotes, they use their portion of the %1
            // from the URL, and they have command-line arguments available. The method
            // we process must result in:
            // 
            // index 0          =>  a full pathname to the executable
            // index 1          =>  a browser string %1 with all requisite quotes
            //                      in between and the full path to the HTML source URL
            //                      requested in the middle
            int ichRet = -1;
            bool bInQuote = false;
            for (int i = 0; ichRet < 0 && i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '"':
                        if (bInQuote)
                        {
                            // Only the first quoted range counts; the split falls right after its
                            // closing quote.
                            ichRet = i + 1;        // Range of quotes..split & were outta' here!
                        }
                        else
                        {
                            bInQuote = true;       // Start a range of quotes.
                        }
                        break;
                    case ' ':
                        if (!bInQuote)
                        {
                            ichRet = i;            // We're not in a quoted string, so this means the executable is done.
                        }
                        break;
                }
            }
            return ichRet;
        }

        /// <summary>
        /// A method with prejudice - form a URL given a Windows file name in such a way that the browser
        /// will simply take the URL and ASSUME the right thing (<b>enough</b>). Our outstanding utilization
        /// has us throwing a Url from this system at the online help and having the browser do the right
        /// thing in all cases. Note that as of this stage there's no self-denigration or throwing of
        /// exceptions. Practically speaking if you're already halfway there, it's going to get off 'er duff
        /// and helm the helps properly for you.
        /// </summary>
        /// <param name="sfnIn"></param>
        /// <returns></returns>
        public static string UrlFromFileName(string sfnIn)
        {
            return string.Format("file:///{0}", sfnIn.Replace('\\', '/'));
        }

        public enum EBrowser
        {
            Default,        // The default web browser
            IE,             // Microsoft's browser...
            Firefox,        // Mozilla Firefox
        }

        /// <summary>
        /// Browse to designated file using an assuredly registered instance of .htm* handling.
        /// </summary>
        /// <param name="eb"></param>
        /// <param name="sPathFile">File to be browsed.</param>
        /// <returns></returns>
        public static bool BrowseFile(EBrowser eb, string sPathFile)
        {
            return BrowseUrl(eb, UrlFromFileName(sPathFile));
        }

        /// <summary>
        /// Issue a browser start against the given Url, using the given browser.
        /// </summary>
        /// <param name="eb"></param>
        /// <param name="sUrl"></param>
        /// <returns></returns>
        public static bool BrowseUrl(EBrowser eb, string sUrl)
        {
            // Query the appropriate registry key...

            string sOpenCommand = GetBrowserCommand(eb);
            if (sOpenCommand == null)
            {

                // Reached for Default, or when no command was found; the URL goes straight to
                // Process.Start and true is returned.
                Process.Start(sUrl);        // Last resort, who knows what the default browser might honk about...
            }
            else
            {
                // Double quotes in the URL become %22, so they cannot end a quoted %1 or shift the
                // split. Every %1 is replaced.
                string sStart = sOpenCommand.Replace("%1", sUrl.Replace("\"", "%22"));
                int ich = BrowserHelper.ScanForStringBreak(sStart);
                if (ich < 0)
                {
                    // False only when the command cannot be split; a failing Process.Start throws
                    // instead.
                    return false;
                }
                // ich + 1 skips the single separating character.
                string sCmdLine = sStart.Substring(ich + 1);
                sStart = sStart.Substring(0, ich);
                Process.Start(sStart, sCmdLine);
            }
            return true;
        }

        /// <summary>
        /// Reach into the Registry and select a command for starting a browser--Firefox if possible,
        /// else IE if possible, else nothing (in which case the code in BrowseUrl() will simply
        /// just default to .NET's advanced invocation API . Here's considerable debate on how to
        /// handle the selection of the browser--the upshot is that we can't just assume you're going
        /// to have (or desire to have) Firefox installed.
        /// </summary>
        /// <param name="eb"></param>
        /// <returns></returns>
        public static string GetBrowserCommand(EBrowser eb)
        {
            string sOpenCommand = null;
            switch (eb)
            {
                case EBrowser.Firefox:
                    sOpenCommand = RegHandler.GetShellOpenCommand("FirefoxHTML");
                    break;
                case EBrowser.IE:
                    sOpenCommand = RegHandler.GetShellOpenCommandApplication("iexplore.exe");
                    break;
                // Default and any unknown value yield null.
                case EBrowser.Default:
                default:
                    break;
            }
            return sOpenCommand;
        }
    }
}
