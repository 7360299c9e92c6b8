using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenraTra.General
{
    /// <summary>
    /// Assortment of math and system0level trigonometric utilities
    /// </summary>
    public static class TrigUtilities
    {
        /// <summary>
        /// Convert from Degrees To Radidans
        /// </summary>
        /// <param name="ddeg">The Degree</param>
        /// <returns>The Radian</returns>
        public static double RadiansFromDegrees(double ddeg)
        {
            // Multiplies before dividing, so 180 degrees gives pi and 90 gives pi/2. The 180.0F
            // literal widens to double with no loss, so the result is full double precision.
            return (ddeg * System.Math.PI) / 180.0F;
        }

        /// <summary>
        /// Convert from Radians To Degrees
        /// </summary>
        /// <param name="drad">The Radian</param>
        /// <returns>The Degree</returns>
        public static double DegreesFromRadians(double drad)
        {
            // Inverse of RadiansFromDegrees: pi gives 180 and pi/2 gives 90.
            return drad * 180.0F / System.Math.PI;
        }

        /// <summary>
        /// angle reducer 
        /// </summary>
        /// <param name="cDegrees">Degrees</param>
        /// <returns>Degrees reduced to values between -360 and 360</returns>
        public static double ReduceDegrees(double cDegrees)
        {
            while (cDegrees >= 360.0) cDegrees -= 360.0;
            while (cDegrees <= -360.0) cDegrees += 360.0;
            // Each loop moves the value by whole turns only, so the sign of the input is kept. 725
            // becomes 5, -725 becomes -5, and exactly 360 or -360 becomes 0.
            return cDegrees; // could be negative
        }

        /// <summary>
        /// Computes the slope of a line with the x-axis
        /// </summary>
        /// <param name="pta">Point A on Line(A)</param>
        /// <param name="ptb">Point B on Line(AB)</param>
        /// <returns>slope of line in radians</returns>
        public static double SlopeInRadiansCartesian(Point pta, Point ptb)
        {
            // Both deltas are taken in double, so the subtraction cannot overflow int for points
            // far apart.
            double dy = (double)ptb.Y - pta.Y;
            double dx = (double)ptb.X - pta.X;
            double cdy = System.Math.Abs(dy);
            double cdx = System.Math.Abs(dx);
            double drad;

            // compute the angle from the absolute deltas, then place it in its quadrant
            drad = System.Math.Atan(cdy / cdx);
            // Coincident points are treated as vertical, pi/2. That keeps the throw below from
            // firing on equal points.
            if (double.IsNaN(drad)) drad = System.Math.PI * 0.5F;

            // Quadrant tests use the signed deltas while drad came from absolute ones. dy = 0 with
            // dx < 0 falls here and gives pi, and dx = 0 with dy < 0 gives 3pi/2. The result
            // always lies in [0, 2pi).
            if (dy >= 0.0F && dx < 0.0F)     // upper left 2nd quadrant
                drad = System.Math.PI - drad;
            else if (dy < 0.0F && dx < 0.0F) // lower left 3rd quadrant
                drad = System.Math.PI + drad;
            else if (dy < 0.0F)              // lower right 4th quadrant
                drad = (2.0 * System.Math.PI) - drad;

            // NaN should no longer be reachable after the pi/2 substitution, so this throw marks
            // an unexpected state.
            if (double.IsNaN(drad))
                throw new ApplicationException("TrigHelpers: invalid slope computed");

            return drad;
        }

        /// <summary>
        /// Computes the slope of a line with the x-axis
        /// </summary>
        /// <param name="pta">Point A on Line(A)</param>
        /// <param name="ptb">Point B on Line(AB)</param>
        /// <returns>slope of line in radians</returns>
        public static double SlopeInRadiansGDI(Point pta, Point ptb)
        {
            // compute radian slope from Cartesian 
            return SlopeInRadiansCartesian(ConvertPoint(pta), ConvertPoint(ptb));
        }
        /// <summary>
        /// predicate defines point within a rectangle
        ///   since Rectangle.Contains does not define border pixels correctly
        /// </summary>
        /// <param name="pt">point to test</param>
        /// <param name="r">rectangle under test</param>
        /// <returns>true if inside the rectangle</returns>
        public static bool PointInRect(Point pt, Rectangle r)
        {
            // Uses <= on the far edges, so a point at X + Width or Y + Height counts as inside.
            // Rectangle.Contains excludes those edges.
            return ((pt.X >= r.X) && (pt.X <= r.X + r.Width) && (pt.Y >= r.Y) && (pt.Y <= r.Y + r.Height));
        }

        /// <summary>
        /// the Rectangle in the coding system of the given control according to its parent
        /// </summary>
        /// <param name="ctl">Control context</param>
        /// <returns>Rectangle in GDI space</returns>
        public static Rectangle ContainerRectangle(Control ctl)
        {
            // Location is relative to the parent's client area, so this rectangle is in the
            // parent's coordinates, not the control's own.
            return new Rectangle(ctl.Location, ctl.Size);
        }

        /// <summary>
        /// Return the union of the rectangles provided if they intersect.
        /// If they don't this will get you the minimum rectangle union containing both, blocky right?
        /// This isn't really the union, which is the area of each being summed once by cover anamoly in overlaps.
        /// </summary>
        /// <param name="ra"></param>
        /// <param name="rb"></param>
        /// <returns>the minimum rectangle enclosing both ra and rb</returns>
        public static Rectangle Union(Rectangle ra, Rectangle rb)
        {
            // Computes the bounding box of both rectangles. Example: (0,0,10,10) and (20,5,5,5)
            // give (0,0,25,10), even though they do not touch.
            Point ptOrigin;
            int cxA, cyA, cxB, cyB;
            Size sz;

            ptOrigin = new Point(Math.Min(ra.Location.X, rb.Location.X), Math.Min(ra.Location.Y, rb.Location.Y));
            // Each extent is a far edge measured from the shared origin. The wider one becomes the
            // size.
            cxA = ra.Width + ra.Location.X - ptOrigin.X;
            cxB = rb.Width + rb.Location.X - ptOrigin.X;
            cyA = ra.Height + ra.Location.Y - ptOrigin.Y;
            cyB = rb.Height + rb.Location.Y - ptOrigin.Y;
            sz = new Size(Math.Max(cxA, cxB), Math.Max(cyA, cyB));
            return new Rectangle(ptOrigin, sz);
        }

        /// <summary>
        /// Determine if this form object is entirely within its container
        /// </summary>
        /// <param name="ctl">Windows form object to be evaluated</param>
        /// <returns>true if contained within parent container</returns>
        public static bool IsEntirelyVisible(Control ctl)
        {
            Rectangle rcTest, rcPrnt, rcUnion;

            // nest rectangles
            rcTest = TrigUtilities.ContainerRectangle(ctl);
            // The parent's own rectangle starts at 0,0 because child locations are relative to it.
            // A control with no parent makes ctl.Parent null and throws here.
            rcPrnt = new Rectangle(new Point(0, 0), ctl.Parent.Size);
            // intersect (union) and compare
            rcUnion = Union(rcPrnt, rcTest);
            // The child is fully inside only when the bounding box grows no larger than the
            // parent. Touching the right or bottom edge still counts as inside.
            return ((rcUnion.Location == rcPrnt.Location) && (rcUnion.Size == rcPrnt.Size));
        }

        /// <summary>
        /// Translate a point from child coordinate "GDI" to parent coordinate "GDI"
        ///  the mouse only knows about the child it is over and you need to translate
        ///  when something is reparented
        /// </summary>
        /// <param name="ctl">The child</param>
        /// <param name="pt">The point you want to translate</param>
        /// <returns>The point in the parent coordinate system</returns>
        public static Point SelfPointToParent(Control ctl, Point pt)
        {
            // Point is a struct, so pt is a copy and the caller's value stays unchanged.
            pt.Y += ctl.Top;
            pt.X += ctl.Left;
            return pt;
        }

        /// <summary>
        /// See. SelfPointToParent.
        /// </summary>
        public static Point ParentPointToSelf(Control ctl, Point pt)
        {
            pt.Y -= ctl.Top;
            pt.X -= ctl.Left;
            return pt;
        }


        /// <summary>
        /// Return the length of a "vector"
        /// </summary>
        /// <param name="ptStart">line start</param>
        /// <param name="ptEnd">line end</param>
        /// <returns></returns>
        public static double LineLength(Point ptStart, Point ptEnd)
        {
            // Casting one operand to double makes each subtraction happen in double. Example:
            // (0,0) to (3,4) gives 5.
            double cdx =  Math.Abs(ptStart.X - (double)ptEnd.X);
            double cdy = Math.Abs(ptStart.Y - (double)ptEnd.Y);
            return Math.Sqrt(cdy * cdy + cdx * cdx);
        }


        /// <summary>
        /// Convert a PointF to a Point
        /// </summary>
        /// <param name="ptf">point to convert</param>
        /// <returns>the new point</returns>
        public static Point Convert(PointF ptf)
        {
            // The int cast truncates toward zero rather than rounding, so 2.7 becomes 2 and -2.7
            // becomes -2.
            return new Point((int)ptf.X, (int)ptf.Y);
        }

        /// <summary>
        /// Return a point in "Self Cartesian" from "Self GDI"
        /// </summary>
        /// <param name="ctl"></param>
        /// <param name="pt">point in GDI coordinates</param>
        /// <returns>pt, the point in Self Cartesian</returns>
        public static Point CartesianFromSelfGDI(Control ctl, Point pt)
        {
            // Flips Y about the vertical midpoint while X keeps its top-left origin. Example:
            // height 100 and Y 10 give 40.
            return new Point(pt.X, ctl.Height / 2 - pt.Y);
        }

        /// <summary>
        /// Return a point in "Self GDI" from "Self Cartesian"
        /// </summary>
        /// <param name="ctl"></param>
        /// <param name="pt">point in Cartesian coordinate system with origin at top left</param>
        /// <returns>pt, the point in GDI coordinates</returns>
        public static Point SelfGDIFromCartesian(Control ctl, Point pt)
        {
            // Uses the same formula as CartesianFromSelfGDI. Because h/2 - (h/2 - y) = y, applying
            // one after the other returns the original point.
            return new Point(pt.X, ctl.Height / 2 - pt.Y);
        }

        /// <summary>
        /// Return a point in "Centered Cartesian" from "Self GDI"
        /// </summary>
        /// <param name="ctl"></param>
        /// <param name="pt">a point in GDI coordinates</param>
        /// <returns>pt, a point in cartesian coordinates</returns>
        public static Point CenteredCartesianFromSelfGDI(Control ctl, Point pt)
        {
            // Origin moves to the control's center with Y pointing up. Example: 200x100 and
            // (150,10) give (50,40).
            return new Point(pt.X - ctl.Width / 2, ctl.Height / 2 - pt.Y);
        }

        /// <summary>
        /// Return a point in "Self GDI" from "Centered Cartesian"
        /// </summary>
        /// <param name="ctl"></param>
        /// <param name="pt">point in cartesian coordinates</param>
        /// <returns>pt, the point in GDI coordinates</returns>
        public static Point SelfGDIFromCenteredCartesian(Control ctl, Point pt)
        {
            // Inverse of CenteredCartesianFromSelfGDI. Example: 200x100 and (50,40) give (150,10).
            // Odd sizes lose a half pixel to integer division.
            return new Point(ctl.Width / 2 + pt.X, ctl.Height / 2 - pt.Y);
        }

        /// <summary>
        /// Utility to calcualte a control's centroid given its container relative location
        /// </summary>
        /// <param name="ctl"></param>
        /// <returns></returns>
        public static Point ContainerCentriod(Control ctl)
        {
            // Adds Left and Top, so the result is in the parent's coordinates.
            return new Point(ctl.Width / 2 + ctl.Left, ctl.Height / 2 + ctl.Top);
        }

        /// <summary>
        /// Utility to calculate a control's centriod 
        /// </summary>
        /// <param name="ctl"></param>
        /// <returns></returns>
        public static Point SelfCentriod(Control ctl)
        {
            return new Point(ctl.Width / 2, ctl.Height / 2);
        }

        /// <summary>
        /// Convert a point to Cartesian coordinate system with origin at bottom left 
        ///  from GDI with top left origin or vice versa
        /// </summary>
        /// <param name="pt"></param>
        /// <returns></returns>
        public static Point ConvertPoint(Point pt)
        {
            // Negating Y is its own inverse, so this converts in either direction. It does not
            // shift by any height.
            return new Point(pt.X, -pt.Y);
        }

        /// <summary>
        /// Deflates the provided rectangle by the factor
        /// such as a border region deflation
        /// </summary>
        /// <param name="r">The rectangle to deflate</param>
        /// <param name="cFactor">The deflation factor</param>
        public static Rectangle DeflateRect(Rectangle r, int cFactor)
        {
            // cFactor of zero throws DivideByZeroException. Example: width 100 and factor 10
            // remove 10 pixels, 5 from each side.
            int iDefWidth = r.Width / cFactor;
            int iDefHeight = r.Height / cFactor;

            // Half the removed amount shifts the origin, so the rectangle shrinks about its
            // center. Odd removals lose a pixel on the right and bottom.
            return new Rectangle(
                new Point(r.X + iDefWidth / 2, r.Y + iDefHeight / 2),
                new Size(r.Width - iDefWidth, r.Height - iDefHeight));
        }

        /// <summary>
        /// Reduces an angle to [0, pi/2] and reports which axis signs to apply. Example: 5pi/4
        /// gives pi/4 with both multipliers set to -1.
        /// </summary>
        public static double ShiftIntoFirstQuadrant(double drad,
            out int iMpyX, out int iMpyY)
        {
            iMpyX = iMpyY = 1;

            // shift into 0 thru 2 pi radians of rotation
            while (drad >= Math.PI * 2.0) drad -= Math.PI * 2.0;
            while (drad < 0.0) drad += Math.PI * 2.0;
            // shift into first quadrant but remember multipliers which change
            //  shift across the origin about the axes so we can preserve the direction of
            //  the delta calculation
            if (drad >= Math.PI * 0.5 && drad < Math.PI)
            {
                // Second quadrant mirrors across the Y axis, so only X changes sign.
                drad = Math.PI - drad;
                iMpyX = -1;
            }
            else if (drad >= Math.PI && drad < Math.PI * 1.5)
            {
                drad -= Math.PI;
                iMpyX = -1;
                iMpyY = -1;
            }
            else if (drad >= Math.PI * 1.5)
            {
                // Fourth quadrant mirrors across the X axis, so only Y changes sign.
                drad = Math.PI * 2.0 - drad;
                iMpyY = -1;
            }

            return drad;
        }
    }
}
