using System.Windows.Forms;
using System.Drawing;
using ASCOM.TMount;

/// <summary>
/// Holds the theme every window opens in and colours a control tree from ThemeColors. Declared
/// outside any namespace, like ThemeColors and ThemeMode.
/// </summary>
static class ThemeManager
{
    // 当前主题，启动时为明亮主题
    internal static ThemeMode CurrentTheme = ThemeMode.Day;

    /// <summary>
    /// Colours the control and all its children for the current theme. The owner-drawn Night*
    /// controls paint themselves from CurrentTheme, so they are only invalidated.
    /// </summary>
    internal static void ApplyTheme(Control control)
    {
        bool isNight = CurrentTheme == ThemeMode.Night;
        Color text = isNight ? ThemeColors.NightText : ThemeColors.DayText;
        Color input = isNight ? ThemeColors.NightInputBack : ThemeColors.DayInputBack;

        if (control is NightRadioButton || control is NightTabControl || control is NightProgressBar)
        {
            control.Invalidate();
        }
        else if (control is Form)
        {
            control.BackColor = isNight ? ThemeColors.NightFormBack : ThemeColors.DayFormBack;
            control.ForeColor = text;
        }
        else if (control is Button)
        {
            Button button = (Button)control;
            // A flat button keeps the theme colours; the system style would paint over them.
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = isNight ? ThemeColors.NightBorder : ThemeColors.DayBorder;
            button.FlatAppearance.MouseOverBackColor = isNight ? ThemeColors.NightMouseOverBack : ThemeColors.DayMouseOverBack;
            button.FlatAppearance.MouseDownBackColor = isNight ? ThemeColors.NightMouseDownBack : ThemeColors.DayMouseDownBack;
            button.BackColor = isNight ? ThemeColors.NightButtonBack : ThemeColors.DayButtonBack;
            button.ForeColor = text;
        }
        else if (control is TextBox || control is ComboBox || control is ListView)
        {
            control.BackColor = input;
            control.ForeColor = text;
        }
        else if (control is Panel || control is GroupBox)
        {
            control.BackColor = isNight ? ThemeColors.NightPanelBack : ThemeColors.DayPanelBack;
            control.ForeColor = text;
        }
        else if (control is Label || control is CheckBox || control is RadioButton)
        {
            // Labels and check boxes take the colour of what they sit on.
            control.BackColor = control.Parent != null ? control.Parent.BackColor : Color.Transparent;
            control.ForeColor = text;
        }

        foreach (Control child in control.Controls)
        {
            ApplyTheme(child);
        }
    }
}
