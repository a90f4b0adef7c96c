/*
 * Chooses between a day and a night colour theme.
 */
using System.Windows.Forms;
using System.Drawing.Drawing2D;

enum ThemeMode
{
    Day, Night
}
