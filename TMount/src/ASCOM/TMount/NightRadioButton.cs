/*
 * Paints a radio button entirely by hand in day or night colors: a 14-pixel circle at the left
 * edge, a smaller filled dot when checked, and single-line text to its right. Colors are looked up
 * from ThemeManager.CurrentTheme and ThemeColors on every paint, so the control keeps no color
 * state of its own. The mouse, checked and enabled overrides only invalidate, and the next paint
 * picks up the new hover, check or enabled state.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace ASCOM.TMount
{
     class NightRadioButton : RadioButton
    {
        public NightRadioButton()
        {
            // UserPaint together with Opaque hands all drawing to OnPaint and skips the base
            // background pass, so OnPaint must cover the whole client area itself.
            SetStyle(ControlStyles.UserPaint |
                    ControlStyles.ResizeRedraw |
                    ControlStyles.AllPaintingInWmPaint |
                    ControlStyles.OptimizedDoubleBuffer,
                    true);
            DoubleBuffered = true;
            SetStyle(ControlStyles.Opaque, true);
            Cursor = Cursors.Hand;
            UseVisualStyleBackColor = false;
        }

        protected override void OnPaint(PaintEventArgs pevent)
        {
            Graphics g = pevent.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            bool isNight = ThemeManager.CurrentTheme == ThemeMode.Night;
            // Hover comes from the cursor position at paint time rather than a stored flag, so the
            // enter and leave handlers only need to invalidate; after MouseLeave the cursor lies
            // outside and the plain input color returns.
            bool isHover = ClientRectangle.Contains(PointToClient(Cursor.Position));
            // Takes the parent's background so the control blends into its panel, falling back to
            // the theme panel color when there is no parent.
            Color backColor = Parent?.BackColor ?? (isNight ? ThemeColors.NightPanelBack : ThemeColors.DayPanelBack);

            g.Clear(backColor);

            Color radioBorderColor = isNight ? ThemeColors.NightBorder : ThemeColors.DayBorder;
            Color radioBackColor = isNight ?
                (isHover ? ThemeColors.NightMouseOverBack : ThemeColors.NightInputBack) :
                (isHover ? ThemeColors.DayCheckboxHover : ThemeColors.DayInputBack);
            Color checkBackColor = isNight ? ThemeColors.NightCheckMark : ThemeColors.DayCheckMark;
            Color textColor = Enabled ?
                (isNight ? ThemeColors.NightText : ThemeColors.DayText) :
                (isNight ? ThemeColors.NightDisabledText : ThemeColors.DayDisabledText);

            using (SolidBrush brush = new SolidBrush(backColor))
            {
                g.FillRectangle(brush, ClientRectangle);
            }

            int size = 14;
            // Centers the circle vertically: for Height 20, y = (20 - 14) / 2 = 3; the text starts
            // 6 pixels past the circle, at x = 20.
            int y = (Height - size) / 2;
            Rectangle radioRect = new Rectangle(0, y, size, size);
            Rectangle textRect = new Rectangle(size + 6, 0, Width - size - 6, Height);

            using (SolidBrush brush = new SolidBrush(radioBackColor))
            using (Pen pen = new Pen(radioBorderColor))
            {
                g.FillEllipse(brush, radioRect);
                g.DrawEllipse(pen, radioRect);
            }

            if (Checked)
            {
                // Insets the dot 4 pixels on each side, so the 14-pixel circle gets a centered
                // 6-pixel dot.
                Rectangle innerRect = new Rectangle(radioRect.X + 4, radioRect.Y + 4, size - 8, size - 8);
                using (SolidBrush brush = new SolidBrush(checkBackColor))
                {
                    g.FillEllipse(brush, innerRect);
                }
            }

            TextRenderer.DrawText(g,
                               Text,
                               Font,
                               textRect,
                               textColor,
                               backColor,
                               TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            Invalidate();
        }

        protected override void OnCheckedChanged(EventArgs e)
        {
            base.OnCheckedChanged(e);
            Invalidate();
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Invalidate();
        }
    }
}
