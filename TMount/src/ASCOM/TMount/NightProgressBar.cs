using System;
using System.Windows.Forms;
using System.Drawing;

namespace ASCOM.TMount
{
    /// <summary>
    /// Progress bar that paints its own track, border and bar in theme colours.
    /// </summary>
    public class NightProgressBar : ProgressBar
    {
        public NightProgressBar()
        {
            SetStyle(ControlStyles.UserPaint |
                    ControlStyles.ResizeRedraw |
                    ControlStyles.AllPaintingInWmPaint |
                    ControlStyles.OptimizedDoubleBuffer,
                    true);
            DoubleBuffered = true;
        }

        /// <summary>
        /// UserPaint stops the system from repainting on a new value, so the setter invalidates.
        /// </summary>
        public new int Value
        {
            get { return base.Value; }
            set
            {
                base.Value = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            bool isNight = ThemeManager.CurrentTheme == ThemeMode.Night;

            Color trackColor = isNight ? ThemeColors.NightInputBack : ThemeColors.DayInputBack;
            Color borderColor = isNight ? ThemeColors.NightBorder : ThemeColors.DayBorder;
            Color barColor = isNight ? ThemeColors.NightCheckMark : ThemeColors.DayCheckMark;

            Rectangle rect = ClientRectangle;
            using (SolidBrush brush = new SolidBrush(trackColor))
            {
                g.FillRectangle(brush, rect);
            }

            // The bar fills the inside of the border in proportion to Value between Minimum and
            // Maximum.
            int range = Maximum - Minimum;
            if (range > 0 && base.Value > Minimum)
            {
                int width = (int)((long)(rect.Width - 2) * (base.Value - Minimum) / range);
                using (SolidBrush brush = new SolidBrush(barColor))
                {
                    g.FillRectangle(brush, rect.X + 1, rect.Y + 1, width, rect.Height - 2);
                }
            }

            using (Pen pen = new Pen(borderColor))
            {
                g.DrawRectangle(pen, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
            }
        }
    }
}
