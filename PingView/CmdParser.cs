using System;
using System.Collections.Generic;

namespace PingView
{
    /// <summary>
    /// Splits a command line into options ('/' or '-' followed by option letters) and arguments.
    /// Options are matched without regard to case. A word holding a second '/' is a path such as
    /// /tmp/collection.xml, so it is an argument.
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
                if (sArg.Length > 1 && (sArg[0] == '/' || sArg[0] == '-') && sArg.IndexOf('/', 1) < 0)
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
