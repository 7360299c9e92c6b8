using System;
using System.Text;

namespace PingView
{
    /// <summary>
    /// Builds rich text for a RichTextBox. Mark opens a group and Unmark closes it, so Bold and
    /// Color set between them end at the Unmark. Append escapes its text; AppendFormat takes a
    /// format that may hold RTF control words and escapes only its arguments.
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
            sbld.Append(Escape(s));
        }

        public void AppendFormat(string sFormat, params object[] args)
        {
            object[] asEscaped = new object[args.Length];
            for (int i = 0; i < args.Length; i++)
                asEscaped[i] = Escape(args[i] == null ? null : args[i].ToString());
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
            return "{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0 Microsoft Sans Serif;}}"
                + "{\\colortbl ;\\red0\\green0\\blue0;\\red255\\green0\\blue0;\\red0\\green100\\blue0;}"
                + "\\f0\\fs17 " + sbld.ToString() + "}";
        }

        /// <summary>
        /// Backslashes and braces are escaped, and characters outside ASCII are written as
        /// Unicode escapes.
        /// </summary>
        private static string Escape(string s)
        {
            if (s == null)
                return string.Empty;
            StringBuilder sbldEscaped = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                if (ch == '\\' || ch == '{' || ch == '}')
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
