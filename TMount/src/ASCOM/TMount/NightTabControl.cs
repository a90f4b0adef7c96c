/*
 * Draws a tab control with theme colors from ThemeManager and ThemeColors instead of the system
 * look. OnPaint fills the whole control, frames the page area and then calls OnDrawItem itself for
 * every tab. OnDrawItem picks the highlighted tab by comparing the index with SelectedIndex, not
 * from the draw state. Changing the selection invalidates the control so the highlight moves.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace ASCOM.TMount
{
    /// <summary>
    /// Night theme TabControl to replace system default TabControl
    /// </summary>
    class NightTabControl : TabControl
    {
        public NightTabControl()
        {
            // Enable owner drawing
            DrawMode = TabDrawMode.OwnerDrawFixed;

            // Enable double buffering to reduce flicker
            SetStyle(ControlStyles.UserPaint |
                    ControlStyles.ResizeRedraw |
                    ControlStyles.AllPaintingInWmPaint |
                    ControlStyles.OptimizedDoubleBuffer,
                    true);
        }

        /// <summary>
        /// Custom tab drawing method
        /// </summary>
        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            bool isNight = ThemeManager.CurrentTheme == ThemeMode.Night;
            // Selection is read from SelectedIndex rather than e.State because OnPaint passes
            // DrawItemState.Default for every tab.
            bool isSelected = e.Index == SelectedIndex;

            // Determine colors based on theme and selection state
            Color backColor = isNight ?
                (isSelected ? ThemeColors.NightPanelBack : ThemeColors.NightInputBack) :
                (isSelected ? ThemeColors.DayPanelBack : ThemeColors.DayButtonBack);

            Color borderColor = isNight ? ThemeColors.NightBorder : ThemeColors.DayBorder;
            Color textColor = isNight ? ThemeColors.NightText : ThemeColors.DayText;

            // Get and adjust rectangle
            Rectangle tabRect = GetTabRect(e.Index);
            // Shrinks each tab by one pixel per side, e.g. an 80 x 24 tab becomes 78 x 22 at
            // offset (1, 1), which leaves a gap between neighbouring tab borders.
            tabRect.Inflate(-1, -1);

            // Draw background
            using (SolidBrush brush = new SolidBrush(backColor))
            using (Pen pen = new Pen(borderColor))
            {
                e.Graphics.FillRectangle(brush, tabRect);
                e.Graphics.DrawRectangle(pen, tabRect);
            }

            // Draw text
            TextRenderer.DrawText(e.Graphics,
                TabPages[e.Index].Text,
                this.Font,
                tabRect,
                textColor,
                backColor,
                TextFormatFlags.EndEllipsis |
                TextFormatFlags.HorizontalCenter |
                TextFormatFlags.VerticalCenter
            );
        }

        /// <summary>
        /// Background painting method
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            bool isNight = ThemeManager.CurrentTheme == ThemeMode.Night;
            // In day mode the control and page backgrounds use the system control color instead of
            // a ThemeColors value.
            Color backColor = isNight ? ThemeColors.NightFormBack : SystemColors.Control;
            Color tabPageBackColor = isNight ? ThemeColors.NightPanelBack : SystemColors.Control;
            Color borderColor = isNight ? ThemeColors.NightBorder : ThemeColors.DayBorder;

            // Fill entire control background
            using (SolidBrush brush = new SolidBrush(backColor))
            {
                e.Graphics.FillRectangle(brush, ClientRectangle);
            }

            // Fill TabPage display area
            if (TabPages.Count > 0)
            {
                Rectangle pageRect = DisplayRectangle;
                // Grows the page area by 2 pixels on every side so the fill and border reach past
                // the display rectangle; a 200 x 100 display rectangle becomes a 204 x 104 frame.
                pageRect.Inflate(2, 2);
                using (SolidBrush brush = new SolidBrush(tabPageBackColor))
                using (Pen pen = new Pen(borderColor))
                {
                    e.Graphics.FillRectangle(brush, pageRect);
                    e.Graphics.DrawRectangle(pen, pageRect);
                }
            }

            // Draw all tabs
            for (int i = 0; i < TabPages.Count; i++)
            {
                // Tabs are drawn after the page fill so they paint over it; each call passes the
                // tab's index, which OnDrawItem uses to fetch its rectangle and page text.
                OnDrawItem(new DrawItemEventArgs(
                    e.Graphics,
                    Font,
                    GetTabRect(i),
                    i,
                    DrawItemState.Default
                ));
            }
        }

        /// <summary>
        /// Handles tab selection changes
        /// </summary>
        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            base.OnSelectedIndexChanged(e);
            // Repaint so the previously selected tab loses the panel color and the newly selected
            // one gets it.
            Invalidate(); // Refresh drawing
        }
    }
}
