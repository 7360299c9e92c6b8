/*
 * Plots round-trip times for a list of targets on one shared scale. The time axis runs from the
 * earliest to the latest note over all targets, and the vertical axis from 0 to the largest
 * successful round trip, at least 10 ms. AddTarget appends a target once and repaints, and a timer
 * started on load invalidates the form each second. Every paint takes a fresh copy of each
 * target's notes under that target's lock before drawing. Closing and disposing both go through
 * ReportClosing, which calls back to the owner once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PingView
{
    /// <summary>
    /// Draws the recent round-trip times of its targets from their ping notes, redrawn every
    /// second so it follows new results while open. On closing it reports to its owner, which
    /// disposes it later (FormPingView.NotifyGraphClosing).
    /// </summary>
    public class FormGraph : Form
    {
        #region Fields

        /// <summary>
        /// Target i is drawn in aclrLine[i % 5], so a sixth target reuses blue.
        /// </summary>
        private static readonly Color[] aclrLine = new Color[] { Color.Blue, Color.DarkGreen, Color.DarkOrange, Color.Purple, Color.Teal };

        private FormPingView frmOwner;
        /// <summary>
        /// The list order fixes each target's colour and its legend position.
        /// </summary>
        private List<PingTarget> lstTargets = new List<PingTarget>();
        /// <summary>
        /// Set by the first ReportClosing call, so the owner is told once whether the graph closes,
        /// is disposed, or both.
        /// </summary>
        private bool bReported;
        private Timer timer1;
        private System.ComponentModel.IContainer components;

        #endregion

        #region Construct

        public FormGraph(FormPingView frmOwner)
        {
            this.frmOwner = frmOwner;

            // The timer is created in components, so Dispose frees it along with the form.
            components = new System.ComponentModel.Container();
            timer1 = new Timer(components);
            timer1.Interval = 1000;
            timer1.Tick += new EventHandler(timer1_Tick);

            ClientSize = new Size(560, 300);
            MinimumSize = new Size(240, 160);
            BackColor = Color.White;
            DoubleBuffered = true;
            // ResizeRedraw is needed because every coordinate depends on ClientSize; double
            // buffering avoids flicker on the one-second repaint.
            ResizeRedraw = true;
            StartPosition = FormStartPosition.WindowsDefaultLocation;
            Text = "Responses";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only an explicit dispose reports; finalization does not call back into the
                // owner.
                ReportClosing();
                if (components != null)
                    components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        public void AddTarget(PingTarget pt)
        {
            if (pt != null && !lstTargets.Contains(pt))
            {
                lstTargets.Add(pt);
                // Repaints at once rather than waiting for the next tick.
                Invalidate();
            }
        }

        #region Drawing

        /// <summary>
        /// A copy of the target's notes, taken under the lock the pinger holds while adding one.
        /// </summary>
        private static PingNote[] CopyNotes(PingTarget pt)
        {
            lock (pt)
            {
                // Because painting works on the copy, the lock is held only while the notes are
                // copied, not during drawing.
                return pt.Notes.ToArray();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            // The margins are 48 px on the left for the ms labels, 24 at the top for the legend,
            // 16 on the right and 28 at the bottom for the times, with each side at least 10 px. A
            // 560 x 300 client area gives a 496 x 248 plot at (48, 24).
            Rectangle rcPlot = new Rectangle(48, 24, Math.Max(10, ClientSize.Width - 64), Math.Max(10, ClientSize.Height - 52));

            List<PingNote[]> lstNotes = new List<PingNote[]>();
            // Both bounds start reversed so the first note sets both; if no target has any note,
            // they stay reversed and the plot is treated as empty.
            DateTime dtFirst = DateTime.MaxValue, dtLast = DateTime.MinValue;
            // Starting at 10 keeps the scale at least 10 ms and keeps the divisor used for y
            // non-zero.
            int cmsMax = 10;
            foreach (PingTarget pt in lstTargets)
            {
                PingNote[] anote = CopyNotes(pt);
                lstNotes.Add(anote);
                foreach (PingNote note in anote)
                {
                    if (note.dtEvent < dtFirst) dtFirst = note.dtEvent;
                    if (note.dtEvent > dtLast) dtLast = note.dtEvent;
                    if (note.bSuccess && note.cmsRoundTrip > cmsMax) cmsMax = note.cmsRoundTrip;
                }
            }

            g.DrawRectangle(Pens.Gray, rcPlot);
            g.DrawString(string.Format("{0} ms", cmsMax), Font, Brushes.Black, 2, rcPlot.Top - 6);
            g.DrawString("0 ms", Font, Brushes.Black, 2, rcPlot.Bottom - 8);

            // Failed notes also widen the time range, so this message appears only when there are
            // no notes at all.
            if (dtFirst > dtLast)
            {
                g.DrawString("No responses yet.", Font, Brushes.Gray, rcPlot.Left + 8, rcPlot.Top + 8);
            }
            else
            {
                g.DrawString(dtFirst.ToLongTimeString(), Font, Brushes.Black, rcPlot.Left, rcPlot.Bottom + 4);
                string sLast = dtLast.ToLongTimeString();
                g.DrawString(sLast, Font, Brushes.Black, rcPlot.Right - g.MeasureString(sLast, Font).Width, rcPlot.Bottom + 4);
            }

            // The span is at least one second, so a single note, or several notes with the same
            // time, never cause a division by zero.
            double dSpan = Math.Max(1.0, (dtLast - dtFirst).TotalSeconds);
            float xLegend = rcPlot.Left;
            for (int i = 0; i < lstTargets.Count; i++)
            {
                Color clr = aclrLine[i % aclrLine.Length];
                using (Pen pen = new Pen(clr, 2))
                using (Brush br = new SolidBrush(clr))
                {
                    // Successes are joined by a line; a failure breaks it and is marked in red
                    // at the bottom.
                    PointF? ptfPrev = null;
                    foreach (PingNote note in lstNotes[i])
                    {
                        // With a 30 s span and a 496-px plot, a note 15 s after dtFirst lands at x
                        // = 48 + 15 / 30 × 496 = 296.
                        float x = rcPlot.Left + (float)((note.dtEvent - dtFirst).TotalSeconds / dSpan * rcPlot.Width);
                        if (!note.bSuccess)
                        {
                            g.FillRectangle(Brushes.Red, x - 2, rcPlot.Bottom - 5, 4, 4);
                            ptfPrev = null;
                            continue;
                        }
                        // With cmsMax 200 and a 248-px plot whose bottom is at y 272, a 50 ms
                        // reply sits at y = 272 − 50 / 200 × 248 = 210, and the largest reply
                        // touches the top edge.
                        float y = rcPlot.Bottom - (float)note.cmsRoundTrip / cmsMax * rcPlot.Height;
                        PointF ptf = new PointF(x, y);
                        if (ptfPrev.HasValue)
                            g.DrawLine(pen, ptfPrev.Value, ptf);
                        g.FillEllipse(br, x - 2, y - 2, 4, 4);
                        ptfPrev = ptf;
                    }

                    string sName = lstTargets[i].Name;
                    // Legend names run along the top row in each target's colour, spaced 16 px
                    // apart.
                    g.DrawString(sName, Font, br, xLegend, 4);
                    xLegend += g.MeasureString(sName, Font).Width + 16;
                }
            }
        }

        #endregion

        #region Events

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Ticks start only once the form has loaded.
            timer1.Enabled = true;
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            Invalidate();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The timer is stopped before the base call, so no later tick invalidates a closed
            // form.
            timer1.Enabled = false;
            base.OnFormClosed(e);
            ReportClosing();
        }

        /// <summary>
        /// The owner's exit loop waits until every graph has reported, so a graph that is
        /// disposed without closing reports too.
        /// </summary>
        private void ReportClosing()
        {
            // A graph created without an owner never reports.
            if (bReported || frmOwner == null)
                return;
            bReported = true;
            frmOwner.NotifyGraphClosing(this);
        }

        #endregion
    }
}
