/*
 * Shows a borderless text box whose background, one-pixel border and text are painted by hand in
 * day, night or disabled colors. The colors are read from ThemeManager and ThemeColors at paint
 * time and never cached. UpdateThemeColors and the change overrides therefore only invalidate, and
 * the next OnPaint applies the current theme, Enabled state and Text.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace ASCOM.TMount
{
    public class NightTextBox : TextBox
    {
        /// <summary>
        /// Border width
        /// </summary>
        private int BorderWidth => 1;

        public NightTextBox()
        {
            // The native border is turned off because OnPaint draws its own; AutoSize false lets
            // the height be set freely instead of following the font.
            BorderStyle = BorderStyle.None;
            AutoSize = false;

            SetStyle(ControlStyles.UserPaint |
                    ControlStyles.Opaque |
                    ControlStyles.ResizeRedraw |
                    ControlStyles.AllPaintingInWmPaint |
                    ControlStyles.OptimizedDoubleBuffer,
                    true);

            DoubleBuffered = true;
            UpdateThemeColors();
        }

        /// <summary>
        /// Left empty because OnPaint fills the whole client rectangle with the theme color, so no
        /// separate background pass is needed.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            Rectangle rect = ClientRectangle;
            bool isNight = ThemeManager.CurrentTheme == ThemeMode.Night;

            Color backColor = Enabled ?
                (isNight ? ThemeColors.NightInputBack : ThemeColors.DayInputBack) :
                (isNight ? ThemeColors.NightDisabledBack : ThemeColors.DayDisabledBack);

            Color borderColor = Enabled ?
                (isNight ? ThemeColors.NightBorder : ThemeColors.DayBorder) :
                (isNight ? ThemeColors.NightDisabledBorder : ThemeColors.DayDisabledBorder);

            Color textColor = Enabled ?
                (isNight ? ThemeColors.NightText : ThemeColors.DayText) :
                (isNight ? ThemeColors.NightDisabledText : ThemeColors.DayDisabledText);

            // Fill background
            using (SolidBrush brush = new SolidBrush(backColor))
            {
                g.FillRectangle(brush, rect);
            }


            // Draw border
            using (Pen pen = new Pen(borderColor, BorderWidth))
            {
                // Offsets the pen by half its width so the line lies inside the control: with
                // BorderWidth 1 the rectangle starts at 0.5 and measures Width - 1 by Height - 1.
                float offset = BorderWidth / 2f; 
                g.DrawRectangle(pen, offset, offset, 
                    Width - BorderWidth, Height - BorderWidth);
            }

            // Draw text
            if (!string.IsNullOrEmpty(Text))
            {
                // Keeps the text 4 pixels in from the left and right and 1 from the top and
                // bottom, clear of the border; a 100 x 24 box gives a text area of (4, 1, 92, 22).
                Rectangle textRect = new Rectangle(
                    rect.X + 4,
                    rect.Y + 1,
                    rect.Width - 8,
                    rect.Height - 2
                );

                TextRenderer.DrawText(g, Text, Font, textRect, textColor, backColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// Update theme colors (if the control supports theme switching)
        /// </summary>
        public void UpdateThemeColors()
        {
            // Colors are chosen inside OnPaint, so a repaint is all that a theme switch needs.
            Invalidate();
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Invalidate();
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            // Painting uses theme colors rather than BackColor or ForeColor, but a change still
            // triggers a repaint.
            Invalidate();
        }

        protected override void OnForeColorChanged(EventArgs e)
        {
            base.OnForeColorChanged(e);
            Invalidate();
        }
    }
}
