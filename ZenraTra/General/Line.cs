using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using ZenraTra.General;

namespace ZenraTra.General
{
    /// <summary>
    /// This is a structure meant to completely describe a Line.
    /// This line class otherwise acts like any other C# data structure -- there is
    /// no figuring in this class except in the obvious places (i.e. construction/accessors).
    /// Obviously the constructor may normalize internal values into canonical 
    /// form (actually it always does since it's just a copy). 
    /// March 2010, converted to C#.
    /// </summary>
    public struct Line
    {
        Point ptStart;        // Global Coordinates, where the user wants it.
        Point ptEnd;

        /// <summary>
        /// Value type: every assignment copies it, and a changed copy leaves the original as it
        /// was.
        /// </summary>
        public Line(Point ptStart, Point ptEnd)
        {
            this.ptStart = ptStart;
            this.ptEnd = ptEnd;
        }

        public Line(int ixStart, int iyStart, int ixEnd, int iyEnd)
        {
            ptStart = new Point(ixStart, iyStart);
            ptEnd = new Point(ixEnd, iyEnd);
        }

        /// <summary>
        /// XLength and YLength change sign in the result.
        /// </summary>
        public Line Reverse()
        {
            return new Line(this.ptEnd, this.ptStart);
        }

        /// <summary>
        /// The Copy Constructor.
        /// </summary>
        /// <param name="ln"></param>
        public Line(Line ln)
        {
            ptStart = ln.ptStart;
            ptEnd = ln.ptEnd;
        }


        public Point Start { get { return ptStart; } set { ptStart = value; } }
        public Point End { get { return ptEnd; } set { ptEnd = value; } }

        public double Length { get { return TrigUtilities.LineLength(ptStart, ptEnd); } }

        /// <summary>
        /// Signed: negative when the end lies left of or above the start.
        /// </summary>
        public int XLength { get { return ptEnd.X - ptStart.X; } }
        public int YLength { get { return ptEnd.Y - ptStart.Y; } }

        /// <summary>
        /// Integer division truncates toward zero. For start (0,0) and end (5,-3) the center is
        /// (2,-1).
        /// </summary>
        public Point Center { get { return new Point(XLength / 2 + ptStart.X, YLength / 2 + ptStart.Y); } }

        public double Slope(bool bCartesian)
        {
            return bCartesian ? TrigUtilities.SlopeInRadiansCartesian(ptStart, ptEnd) :
            TrigUtilities.SlopeInRadiansGDI(ptStart, ptEnd);
        }

        public Line FromContainer(Control ctl)
        {
            return new Line(
                TrigUtilities.ParentPointToSelf(ctl, this.ptStart),
                TrigUtilities.ParentPointToSelf(ctl, this.ptEnd));
        }

        public Line ToContainer(Control ctl)
        {
            return new Line(
                TrigUtilities.SelfPointToParent(ctl, ptStart),
                TrigUtilities.SelfPointToParent(ctl, ptEnd));
        }

        public override string ToString()
        {
            return string.Format("{0}-->{1}", ptStart, ptEnd);
        }

        /// <summary>
        /// Top-left is the smaller coordinate of each axis and the size is the absolute lengths.
        /// For (10,5)-(4,9) that is (4,5) with size 6x4. A vertical or horizontal line gives zero
        /// width or height.
        /// </summary>
        public Rectangle Bounds()
        {
            return new Rectangle(
                new Point(Math.Min(this.Start.X, this.End.X), Math.Min(this.Start.Y, this.End.Y)),
                new Size(Math.Abs(XLength), Math.Abs(YLength)));
        }

    }

}
