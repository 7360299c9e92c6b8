using System;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Drawing;

namespace ZenraTra.Forms
{
    public static class DisplayHelpers
    {
        /// <summary>
        /// Returns the width of the given string in the given font in the 
        /// control represented by the given Graphics instance.
        /// </summary>
        /// <param name="graphics"></param>
        /// <param name="font"></param>
        /// <param name="text"></param>
        /// <returns></returns>
        public static int MeasureDisplayStringWidth(Graphics graphics, Font font, string text)
        {
            SizeF size = graphics.MeasureString(text, font);
            // The fractional part is cut off, so 120.8 becomes 120.
            return (int)size.Width;
        }

        /// <summary>
        /// A bit of trial-and-error magic to force truncation of a path string within
        /// the proscribed window size. Not the best mathematical solution, so you're
        /// totally free to rework this one as you wish. <b>Use this interface instead 
        /// if you do not have a TextBox to act as a temporary holdings area while you
        /// do the measuring.</b>
        /// </summary>
        /// <param name="g">Graphics context of owning container.</param>
        /// <param name="font">Font on which to base the display</param>
        /// <param name="iWidth">Proscribed width for the text (usually this means the
        /// dimensions of the owning control).</param>
        /// <param name="sTextStart">Text to attempt to fit in the proscribed space.</param>
        /// <returns></returns>
        public static string TruncatePathText(Graphics g, Font font, int iWidth, string sTextStart, int cchTrialSize = 2)
        {
            string s = sTextStart;
            // Null, empty or separator-free text comes back unchanged, even when it is too wide.
            if (string.IsNullOrEmpty(s) || !s.Contains(Path.DirectorySeparatorChar))
            {
                return s;
            }
            string sLast = null;
            // Each pass asks for cchTrialSize fewer characters than the current result, always cut
            // from the full sTextStart. For example, a 40-character result and trial size 2
            // requests 38.
            while (MeasureDisplayStringWidth(g, font, s) > iWidth)
            {
                s = ZenraTra.General.TextHelpers.TruncatePath(sTextStart, s.Length - cchTrialSize);

                // We can get stuck where the lengths are the same, so bail out
                // if that happens.
                if (s == sLast)
                {
                    break;
                }
                else
                {
                    sLast = s;
                }
            }
            return s;
        }

        /// <summary>
        /// Given a Control and a string, return the string truncated such that it fits
        /// into the rectangle defined by the control pretty nicely..
        /// </summary>
        /// <param name="ctl"></param>
        /// <param name="sText"></param>
        /// <returns></returns>
        public static string TruncatePathText(Control ctl, string sText)
        {
            // The Graphics is disposed by using; the whole control width is the target.
            using (Graphics g = ctl.CreateGraphics())
            {
                return TruncatePathText(g, ctl.Font, ctl.Width, sText);
            }
        }

        /// <summary>
        /// Given a ToolStripItem and a string, return the string truncated such that it fits
        /// into the rectangle defined by the item pretty nicely..
        /// </summary>
        /// <param name="tsi"></param>
        /// <param name="sText"></param>
        /// <returns></returns>
        public static string TruncatePathText(ToolStripItem tsi, string sText)
        {
            // The item has to be placed on a ToolStrip, whose Graphics is used for measuring.
            using (Graphics g = tsi.GetCurrentParent().CreateGraphics())
            {
                return TruncatePathText(g, tsi.Font, tsi.Width, sText);
            }
        }

    }
}
