using System;
using System.Text;
using System.Text.RegularExpressions;

namespace PingView
{
    /// <summary>
    /// Builds rich text for a RichTextBox. Mark opens a group and Unmark closes it, so Bold and
    /// Color set between them end at the Unmark. Append and the format of AppendFormat may hold RTF
    /// control words such as \tab, so only their braces are escaped; the arguments of
    /// AppendFormat are escaped in full.
    /// </summary>
    public class RTFBuilder
    {
        /// <summary>
        /// Each value is the colour's index in the colour table.
        /// </summary>
        public enum EColor
        {
            Black = 1,
            Red = 2,
            DarkGreen = 3
        }

        private readonly StringBuilder sbld = new StringBuilder();

        public void Append(string s)
        {
            sbld.Append(Escape(s, false));
        }

        public void AppendFormat(string sFormat, params object[] args)
        {
            object[] asEscaped = new object[args.Length];
            for (int i = 0; i < args.Length; i++)
                asEscaped[i] = Escape(args[i] == null ? null : args[i].ToString(), true);
            sbld.AppendFormat(sFormat, asEscaped);
        }

        public void Bold()
        {
            sbld.Append("\\b ");
        }

        public void Color(EColor eColor)
        {
            sbld.AppendFormat("\\cf{0} ", (int)eColor);
        }

        public void Mark()
        {
            sbld.Append("{");
        }

        public void Unmark()
        {
            sbld.Append("}");
        }

        public void NewLine()
        {
            sbld.Append("\\par\r\n");
        }

        public void Tab()
        {
            sbld.Append("\\tab ");
        }

        public override string ToString()
        {
            string sBody = sbld.ToString();
            // Mono's RichTextBox misplaces the runs that follow a tab on a line of mixed fonts,
            // drawing them over each other, so tabs become spaces there.
            if (Type.GetType("Mono.Runtime") != null)
                sBody = Regex.Replace(sBody, @"(?<!\\)\\tab\b ?", "    ");
            return "{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0 Microsoft Sans Serif;}}"
                + "{\\colortbl ;\\red0\\green0\\blue0;\\red255\\green0\\blue0;\\red0\\green100\\blue0;}"
                + "\\f0\\fs17 " + sBody + "}";
        }

        /// <summary>
        /// Braces, and with bBackslash backslashes, are escaped; characters outside ASCII are
        /// written as Unicode escapes.
        /// </summary>
        private static string Escape(string s, bool bBackslash)
        {
            if (s == null)
                return string.Empty;
            StringBuilder sbldEscaped = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                if ((bBackslash && ch == '\\') || ch == '{' || ch == '}')
                    sbldEscaped.Append('\\').Append(ch);
                else if (ch > 127)
                    sbldEscaped.AppendFormat("\\u{0}?", (int)(short)ch);
                else
                    sbldEscaped.Append(ch);
            }
            return sbldEscaped.ToString();
        }
    }
}
