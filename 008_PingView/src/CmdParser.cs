using System;
using System.Collections.Generic;

namespace PingView
{
    /// <summary>
    /// Splits a command line into options (a '/' or '-' followed by one letter) and arguments.
    /// Options are matched without regard to case.
    /// </summary>
    public class CmdParser
    {
        private readonly List<char> lstOptions = new List<char>();
        private readonly List<string> lstArguments = new List<string>();

        public int ArgumentCount
        {
            get { return lstArguments.Count; }
        }

        /// <summary>
        /// Fails on an option that sOptions does not list, or on more than cArgumentsMax
        /// arguments.
        /// </summary>
        public bool Parse(string[] asArgs, string sOptions, int cArgumentsMax)
        {
            lstOptions.Clear();
            lstArguments.Clear();
            foreach (string sArg in asArgs)
            {
                // A '/' word holding a second '/' is an absolute path, not options.
                if (sArg.Length > 1 && (sArg[0] == '-' || (sArg[0] == '/' && sArg.IndexOf('/', 1) < 0)))
                {
                    foreach (char ch in sArg.Substring(1))
                    {
                        char chOption = char.ToLowerInvariant(ch);
                        if (sOptions.ToLowerInvariant().IndexOf(chOption) < 0)
                            return false;
                        lstOptions.Add(chOption);
                    }
                }
                else
                    lstArguments.Add(sArg);
            }
            return lstArguments.Count <= cArgumentsMax;
        }

        public bool OptionPresent(char chOption)
        {
            return lstOptions.Contains(char.ToLowerInvariant(chOption));
        }

        public string ArgumentString(int index)
        {
            return lstArguments[index];
        }
    }
}
