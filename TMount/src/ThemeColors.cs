/*
 * Defines a fixed palette for two interface themes: a light set prefixed Day and a dark set
 * prefixed Night, with largely matching roles such as input, form, panel, button, hover, press,
 * border, text, check mark and disabled colours. All fields are static readonly Color values set
 * once when the class is first touched, so callers can read them but cannot swap them at run time.
 */
using System.Drawing;

// 界面主题颜色
static class ThemeColors
{
    // 明亮主题
    internal static readonly Color DayInputBack = Color.FromArgb(255, 255, 255);
    internal static readonly Color DayFormBack = Color.FromArgb(242, 242, 242);
    internal static readonly Color DayPanelBack = Color.FromArgb(255, 255, 255);
    internal static readonly Color DayButtonBack = Color.FromArgb(225, 225, 225);
    /// <summary>
    /// Hover and pressed shades are both blue tints; the pressed one is darker, so a click reads as
    /// a deeper state than hover.
    /// </summary>
    internal static readonly Color DayMouseOverBack = Color.FromArgb(210, 230, 255);
    internal static readonly Color DayMouseDownBack = Color.FromArgb(180, 200, 230);
    internal static readonly Color DayBorder = Color.FromArgb(180, 180, 180);
    internal static readonly Color DayText = Color.FromArgb(30, 30, 30);
    internal static readonly Color DayTextDim = Color.FromArgb(120, 120, 120);
    internal static readonly Color DayCheckMark = Color.FromArgb(0, 122, 204);

    // 复选框悬停色（浅蓝色）
    internal static readonly Color DayCheckboxHover = Color.FromArgb(230, 240, 255);

    // 暗黑主题
    // DarkDisabled背景色 RGB(45, 45, 48)
    internal static readonly Color NightDisabledBack = Color.FromArgb(45, 45, 48);
    // DarkDisabled边框色 RGB(60, 60, 65)
    internal static readonly Color NightDisabledBorder = Color.FromArgb(60, 60, 65);
    // DarkDisabled文字色 RGB(100, 100, 100)
    internal static readonly Color NightDisabledText = Color.FromArgb(100, 100, 100);

    // DarkInput背景色
    internal static readonly Color NightInputBack = Color.FromArgb(37, 37, 38);
    /// <summary>
    /// The form background sits between NightInputBack (37,37,38) and NightPanelBack (45,45,48), so
    /// input fields look darker than the form and panels look lighter.
    /// </summary>
    internal static readonly Color NightFormBack = Color.FromArgb(40, 40, 43);
    // DarkPanel背景色
    internal static readonly Color NightPanelBack = Color.FromArgb(45, 45, 48);
    // DarkButton背景色 #3F3F46
    internal static readonly Color NightButtonBack = Color.FromArgb(63, 63, 70);
    // DarkMouseOver背景色
    internal static readonly Color NightMouseOverBack = Color.FromArgb(70, 70, 80);
    // DarkMouseDown背景色
    internal static readonly Color NightMouseDownBack = Color.FromArgb(55, 55, 65);
    // DarkBorder边框色
    internal static readonly Color NightBorder = Color.FromArgb(104, 104, 117);
    // DarkText文字色
    internal static readonly Color NightText = Color.FromArgb(241, 241, 241);
    // DarkTextDim文字色
    internal static readonly Color NightTextDim = Color.FromArgb(200, 200, 200);
    // DarkCheckMark 打钩符号色 (Lime - 亮绿色，醒目)
    internal static readonly Color NightCheckMark = Color.LimeGreen;

    // DarkSelection选中行背景
    internal static readonly Color NightListSelectionBack = Color.FromArgb(70, 70, 80);

    /// <summary>
    /// These are the day counterparts of the Night disabled colours; Color.Gray is
    /// RGB(128,128,128).
    /// </summary>
    internal static readonly Color DayDisabledBack = Color.FromArgb(230, 230, 230);
    internal static readonly Color DayDisabledBorder = Color.FromArgb(200, 200, 200);
    internal static readonly Color DayDisabledText   = Color.Gray;
}
