/*
 * Draws a small live throughput chart from a rolling window of the last 20 non-negative samples,
 * rendered as a filled line graph with the newest value and the window's peak printed above it.
 * AddSample and Reset change the window and call Invalidate, and OnPaint rescales every point
 * against the current peak on each redraw. From construction on, the window always holds exactly
 * 20 values, starting as zeros, so the line spans the full width from the first paint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace DalvoNex
{
    internal sealed class SpeedChart : Control
    {
        private const int SampleCount = 20;
        private readonly List<double> samples = new List<double>();
        private readonly Font smallFont;

        public SpeedChart()
        {
            DoubleBuffered = true;
            smallFont = new Font("Microsoft YaHei UI", 8F, FontStyle.Bold);
            for (int i = 0; i < SampleCount; i++) samples.Add(0);
        }

        public void AddSample(double value)
        {
            while (samples.Count >= SampleCount) samples.RemoveAt(0);
            // Negative values are stored as 0, so they never pull the line below the baseline.
            samples.Add(Math.Max(0, value));
            Invalidate();
        }

        public void Reset()
        {
            samples.Clear();
            for (int i = 0; i < SampleCount; i++) samples.Add(0);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(15, 22, 30)))
            {
                e.Graphics.FillRectangle(bg, ClientRectangle);
            }
            // The plot area is inset 14 px on each side and 12 px top and bottom, but is never
            // smaller than 20 px in either direction, so a tiny control still gets a positive
            // step.
            Rectangle r = new Rectangle(14, 12, Math.Max(SampleCount, Width - 28), Math.Max(SampleCount, Height - 24));
            // The peak is at least 1, which keeps the ratios below finite when every sample is 0;
            // it also means the peak label never shows less than 1.
            double max = samples.Count == 0 ? 1 : Math.Max(1, samples.Max());
            double latest = samples.Count == 0 ? 0 : samples[samples.Count - 1];
            TextRenderer.DrawText(e.Graphics, "网络 " + MelbeToService.FormatSpeed(latest), smallFont, new Point(r.Left, r.Top), Color.FromArgb(238, 243, 249));
            TextRenderer.DrawText(e.Graphics, "峰值 " + MelbeToService.FormatSpeed(max), smallFont, new Point(r.Right - 150, r.Top), Color.FromArgb(238, 243, 249));

            // The first 26 px of the plot area are reserved for the two labels.
            int top = r.Top + 26;
            int bottom = r.Bottom - 8;
            int height = Math.Max(10, bottom - top);
            // With 20 samples the points are width/19 apart, for example 19 px in a 361 px wide
            // area. The first point sits on the left edge and the last on the right.
            float step = samples.Count <= 1 ? r.Width : (float)r.Width / (samples.Count - 1);
            List<PointF> pts = new List<PointF>();

            using (Pen grid = new Pen(Color.FromArgb(38, 49, 61), 1))
            using (Pen axis = new Pen(Color.FromArgb(63, 75, 89), 1.4F))
            using (Pen linePen = new Pen(Color.FromArgb(92, 225, 118), 2.5F))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(34, 92, 225, 118)))
            using (SolidBrush pointBrush = new SolidBrush(Color.FromArgb(226, 248, 232)))
            {
                for (int i = 0; i < 4; i++)
                {
                    // Draws four lines at 0, 1/3, 2/3 and the full height. The last one lands on
                    // the baseline unless height was raised to its minimum of 10.
                    float y = top + (height / 3.0F) * i;
                    e.Graphics.DrawLine(grid, r.Left, y, r.Right, y);
                }
                e.Graphics.DrawLine(axis, r.Left, bottom, r.Right, bottom);
                for (int i = 0; i < samples.Count; i++)
                {
                    // Each point's height is its share of the peak. With a peak of 500, a sample
                    // of 250 gives ratio 0.5 and is drawn halfway between bottom and bottom minus
                    // height.
                    double ratio = samples[i] <= 0 ? 0 : samples[i] / max;
                    float x = r.Left + i * step;
                    float y = bottom - (float)(ratio * height);
                    pts.Add(new PointF(x, y));
                }
                if (pts.Count > 1)
                {
                    // The fill polygon drops from the first point to the baseline, follows the
                    // line, and returns to the baseline under the last point, shading the area
                    // below the curve.
                    List<PointF> area = new List<PointF>();
                    area.Add(new PointF(pts[0].X, bottom));
                    area.AddRange(pts);
                    area.Add(new PointF(pts[pts.Count - 1].X, bottom));
                    e.Graphics.FillPolygon(fill, area.ToArray());
                    e.Graphics.DrawLines(linePen, pts.ToArray());
                    // A 6 px dot centred on the last point marks the newest sample.
                    PointF last = pts[pts.Count - 1];
                    e.Graphics.FillEllipse(pointBrush, last.X - 3, last.Y - 3, 6, 6);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The chart creates this font in its constructor, so it disposes the font itself.
                smallFont.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
