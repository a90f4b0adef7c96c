/*
 * Provides shared helpers for the forms: a Win32 broadcast-message declaration, localized message
 * boxes, launching a companion program once, loading embedded images, and text conversions for
 * numbers, angles, times, dates and coordinates. Localized text goes through GUtil.fromid, which
 * reads the single static i18n_ instance loaded from resources named under ASCOM.TMount.Resources.
 * The conversion helpers keep no state. Parsers report success through a bool beside the value,
 * and the degree helpers split a signed decimal into unsigned parts plus a separate negative flag.
 */
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Reflection;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System;

// Windows API消息发送类
internal class NativeMethods
{
    /// <summary>
    /// Passing HWND_BROADCAST as the window handle makes PostMessage deliver the message to every
    /// top-level window.
    /// </summary>
    public const int HWND_BROADCAST = 0xffff;
    /// <summary>
    /// RegisterWindowMessage returns the same id in every process that registers the same string,
    /// so separate programs can agree on this message.
    /// </summary>
    public static readonly int MSG_SHOWAPP = RegisterWindowMessage("MSG_SHOWAPP");

    [DllImport("user32")]
    public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

    [DllImport("user32")]
    public static extern int RegisterWindowMessage(string message);
}

// 通用实用类
static class GUtil
{
    // local language exists
    public static bool local { get { return i18n_.local; } }
    
    // get string in language of userinterface
    public static String fromid(string id)
    {
       return i18n_.fromid(id);
    }

    // start the program from this assembly's folder unless it already runs
    public static void StartExe(string mutexName, string exeName)
    {
        // On Windows the running program holds the named mutex.
        Mutex mutex;
        try
        {
            // The opened handle is disposed at once, because only the mutex's existence matters.
            if (Mutex.TryOpenExisting(mutexName, out mutex))
            {
                mutex.Dispose();
                return;
            }
        }
        catch (UnauthorizedAccessException)
        {
            // the mutex exists but belongs to another user: the program runs
            return;
        }

        // Mono's named mutexes are per process, so the process list is checked as well.
        bool onMono = Type.GetType("Mono.Runtime") != null;
        // Process names lack the extension, so exeName is searched without ".exe". The Process
        // objects are only counted and then disposed.
        Process[] running = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exeName));
        bool found = running.Length > 0;
        foreach (Process p in running)
        {
            p.Dispose();
        }
        // Mono names other processes after the runtime binary (mono-sgen), not after the managed
        // program, so on Linux the command lines of mono processes are searched for the exe too.
        if (!found && onMono && Directory.Exists("/proc"))
        {
            foreach (string proc in Directory.GetDirectories("/proc"))
            {
                try
                {
                    // /proc/PID/cmdline holds NUL-separated arguments. args[0] is the runtime
                    // binary and the managed program follows it, so each later argument is
                    // compared by file name, ignoring case.
                    string[] args = File.ReadAllText(Path.Combine(proc, "cmdline")).Split('\0');
                    if (args.Length > 1 && Path.GetFileName(args[0]).StartsWith("mono"))
                    {
                        for (int i = 1; i < args.Length; i++)
                        {
                            if (string.Equals(Path.GetFileName(args[i]), exeName, StringComparison.OrdinalIgnoreCase))
                            {
                                found = true;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // not a process folder, or the process ended meanwhile
                }
            }
        }
        if (found)
        {
            return;
        }

        // The program is expected beside this assembly, and it runs with that folder as its
        // working directory.
        string dir  = Path.GetDirectoryName(typeof(GUtil).Assembly.Location);
        string path = Path.Combine(dir, exeName);
        var info = new ProcessStartInfo();
        if (onMono)
        {
            // under Mono an .exe is not directly executable
            info.FileName  = "mono";
            // The quotes keep a path that contains spaces as a single argument to mono.
            info.Arguments = "\"" + path + "\"";
        }
        else
        {
            info.FileName = path;
        }
        info.UseShellExecute  = false;
        info.WorkingDirectory = dir;
        Process.Start(info);
    }

    // 获取消息对话框标题
    private static string MsgBoxCaption(MessageBoxIcon icon)
    {
        // Only the warning, error and information icons get a localized caption; any other icon
        // leaves the caption null.
        string caption = null;
        switch (icon)
        {
            case MessageBoxIcon.Exclamation: caption = GUtil.fromid("warn"); break;
            case MessageBoxIcon.Hand:        caption = GUtil.fromid("err" ); break;
            case MessageBoxIcon.Asterisk:    caption = GUtil.fromid("info"); break;
        }
        return caption;
    }

    // 显示带图标的消息对话框
    public static DialogResult MsgBox(IWin32Window owner, string strid, MessageBoxIcon icon)
    {
        return MessageBox.Show(owner, GUtil.fromid(strid), MsgBoxCaption(icon), MessageBoxButtons.OK, icon);
    }

    // 显示带操作结果的消息对话框
    public static DialogResult MsgBox(IWin32Window owner, string strid, bool ok)
    {
        // MessageBoxIcon.Information shares its value with Asterisk, and Stop shares its value
        // with Hand, so a success gets the "info" caption and a failure the "err" caption.
        return MsgBox(owner, strid, ok ? MessageBoxIcon.Information : MessageBoxIcon.Stop);
    }

    // 显示带操作结果的消息对话框
    public static void MsgBox(IWin32Window owner, string strSetType, string strRes)
    {
        // A result of "1" means success and shows nothing; any other value shows an error box.
        if(strRes != "1")
        {
            MsgBox(owner, GUtil.fromid("errcode") + ": " + strSetType, MessageBoxIcon.Hand);
        }
    }

    // 消息弹窗
    public static void MsgErr(IWin32Window owner, string str)
    {
        MessageBox.Show(owner, str, MsgBoxCaption(MessageBoxIcon.Hand), MessageBoxButtons.OK, MessageBoxIcon.Hand);
    }

    // 读取rsc png
    public static Bitmap loadPng(string name)
    {
        // The name is expanded to ASCOM.TMount.Resources.name.png, so the image must be embedded
        // under that manifest name.
        return new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format("ASCOM.TMount.Resources.{0}.png", name))); 
    }

    // 初始化按钮图片
    public static void BtnImage(Button btn, Bitmap rsc)
    {
        btn.BackgroundImage       = rsc;
        btn.BackgroundImageLayout = ImageLayout.Stretch;
    }

    #region ComboBox

    //将组合框里的值写入到数组里
    public static string[] ToArray(ComboBox.ObjectCollection items)
    {
        int nCount = items.Count;
        string[] strValues = new string[nCount];
        for (int i = 0; i < nCount; ++i)
        {
            strValues[i] = items[i].ToString();
        }
        return strValues;
    }
    #endregion

    #region 数值与文本转换函数

    // 转换浮点数值为文本
    public static string FloatToText(float fValue, int nPrec = 2)
    {
        return DoubleToText(fValue, nPrec);
    }

    // 转换浮点数值为文本
    public static string DoubleToText(double fValue, int nPrec = 2)
    {
        // A negative precision returns an empty string. Precision zero uses Math.Round's default
        // round-half-to-even rule, so 2.5 gives "2".
        if (nPrec < 0)
        {
            return "";
        }
        else if (nPrec == 0)
        {
            return ((int)Math.Round(fValue)).ToString();
        }
        else
        {
            if (fValue >= 0)
            {
                int nValueInt = (int)fValue;
                // The fraction is scaled to nPrec digits and rounded separately from the integer
                // part; for example, 2.999 with nPrec 2 gives 2 and round(99.9) = 100.
                int nValueFloat = (int)Math.Round((fValue - nValueInt) * Math.Pow(10, nPrec));
                int nScale = (int)Math.Pow(10, nPrec);
                // A fraction that rounds up to the full scale carries into the integer part, so
                // the 2.999 example becomes 3 and 0, printed as "3.00".
                if (nValueFloat >= nScale)
                {
                    nValueInt += 1;
                    nValueFloat -= nScale;
                }

                // For nPrec 2 the inner format builds {1:D2}, which zero-pads the fraction so that
                // 3.05 prints as "3.05" rather than "3.5".
                return string.Format("{0}." + string.Format("{{1:D{0}}}", nPrec), nValueInt, nValueFloat);
            }
            else
            {
                fValue = -fValue;
                return "-" + DoubleToText(fValue, nPrec);
            }
        }
    }

    // 转换文本为浮点数值
    public static bool TextToFloat(string strText, out float fValue)
    {
        double fOut = 0;
        bool bResult = TextToDouble(strText, out fOut);
        fValue = (float)fOut;
        return bResult;
    }

    // 转换文本为双精度浮点数值
    public static bool TextToDouble(string strText, out double fValue)
    {
        fValue = 0;
        if (strText.Contains("."))
        {
            // Text with more than one dot is rejected. An empty side, such as "3.", fails
            // int.TryParse and is rejected as well.
            string[] strValue = strText.Split('.');
            if (strValue.Length > 2)
            {
                return false;
            }
            else
            {
                int nValueInt = 0;
                if (!int.TryParse(strValue[0], out nValueInt))
                {
                    return false;
                }

                int nValueFloat = 0;
                if (!int.TryParse(strValue[1], out nValueFloat))
                {
                    return false;
                }

                // The fraction digits are divided by 10 raised to their count, so leading zeros
                // matter: "1.05" gives 5/100 = 0.05.
                double fValueFloat = nValueFloat / Math.Pow(10, strValue[1].Length);
                // An integer part of "-0" parses as 0, so the sign in the text is checked too:
                // "-0.5" takes the subtraction branch and gives -0.5.
                if (nValueInt >= 0 && !strValue[0].TrimStart().StartsWith("-"))
                {
                    fValue = nValueInt + fValueFloat;
                }
                else
                {
                    fValue = nValueInt - fValueFloat;
                }
            }
        }
        else
        {
            int nValueInt = 0;
            if (!int.TryParse(strText, out nValueInt))
            {
                return false;
            }
            else
            {
                fValue = nValueInt;
            }
        }
        return true;
    }

    // 转换DD.DD格式整性度为DD:MM 值
    public static void DMDoubleToInt(double fDMS, out int nD, out int nM, out bool bNegative)
    {
        bNegative = false;
        if (fDMS < 0)
        {
            bNegative = true;
            fDMS = -fDMS;
        }
        nD = (int)fDMS;
        // Minutes are truncated, not rounded: 12.5 gives 12 degrees 30 minutes. The sign comes
        // back only through bNegative.
        nM = (int)((fDMS - nD) * 60);
    }

    // 转换DD:MM度格式整性度为DD.DD值
    public static double DMIntToDouble(int nD, int nM, bool bNegative)
    {
        // The parts are taken as magnitudes and the sign comes only from bNegative: (12, 30, true)
        // gives -12.5.
        if (nD < 0)
        {
            nD = -nD;
        }
        if (nM < 0)
        {
            nM = -nM;
        }
        double fDMS = nD + nM / 60.0;
        if (bNegative)
        {
            fDMS = -fDMS;
        }
        return fDMS;
    }

    // 转换DD.DD度格式整性度为DD:MM:SS 值
    public static void DMSDoubleToInt(double fDMS, out int nD, out int nM, out int nS, out bool bNegative)
    {
        bNegative = false;
        if (fDMS < 0)
        {
            bNegative = true;
            fDMS = -fDMS;
        }
        // Truncates to whole seconds after dropping floating-point noise: 12.5125 gives 1845 s
        // past 12 degrees, which is 30 m 45 s.
        int nTemp = (int)Math.Round(fDMS * 3600, 6);
        nD = nTemp / 3600;
        nTemp -= nD * 3600;
        nM = nTemp / 60;
        nS = nTemp - nM * 60;
    }

    // 转换DD:MM:SS度格式整性度为DD.DD值
    public static double DMSIntToDouble(int nD, int nM, int nS, bool bNegative)
    {
        if (nD < 0)
        {
            nD = -nD;
        }
        if (nM < 0)
        {
            nM = -nM;
        }
        if (nS < 0)
        {
            nS = -nS;
        }
        // (12, 30, 45, false) gives 12 + 0.5 + 0.0125 = 12.5125, the inverse of DMSDoubleToInt.
        double fDMS = nD + nM / 60.0 + nS / 3600.0;
        if (bNegative)
        {
            fDMS = -fDMS;
        }
        return fDMS;
    }

    // 转换为日期时间格式
    public static DateTime ParseDateTime(string strDate, string strTime, out bool bParseResult)
    {
        bParseResult = false;
        int nYear = 2022;
        int nMonth = 1;
        int nDay = 1;
        int nHour = 0;
        int nMinute = 0;
        int nSecond = 0;

        // '#' characters are removed first. The date must then be exactly 8 characters in MM/DD/YY
        // form, and the time 8 characters in HH:MM:SS form.
        strDate = strDate.Replace("#", "");
        strTime = strTime.Replace("#", "");

        if (strDate.Length == 8)
        {
            string[] strMDY = strDate.Split('/');
            if (strMDY.Length == 3 &&
                int.TryParse(strMDY[0], out nMonth) && nMonth >= 1 && nMonth <= 12 &&
                int.TryParse(strMDY[1], out nDay) && nDay >= 1 && nDay <= 31 &&
                int.TryParse(strMDY[2], out nYear) && nYear > 0)
            {
                // Two-digit years are counted from 2000: "03/15/24" yields the year 2024.
                nYear += 2000;
                if (strTime.Length == 8)
                {
                    string[] strHMS = strTime.Split(':');
                    if (strHMS.Length == 3 &&
                        int.TryParse(strHMS[0], out nHour) && nHour >= 0 && nHour <= 23 &&
                        int.TryParse(strHMS[1], out nMinute) && nMinute >= 0 && nMinute <= 59)
                    {
                        int.TryParse(strHMS[2], out nSecond);
                        if (nSecond >= 0 && nSecond <= 59)
                        {
                            bParseResult = true;
                            return new DateTime(nYear, nMonth, nDay, nHour, nMinute, nSecond);
                        }
                    }
                }
            }
        }

        // On any mismatch the current local time is returned with bParseResult left false, so
        // callers must check the flag.
        return DateTime.Now;
    }

    // 转换为时间格式
    public static double ParseTime(string strTime, out bool bParseResult)
    {
        bParseResult = false;
        int nHour, nMinute, nSecond;
        // The regex is not anchored, so it only requires an HH:MM:SS run somewhere in the text;
        // the fields are then read at fixed offsets 0, 3 and 6. "12:30:45" gives 12.5125 hours.
        if (!Regex.IsMatch(strTime, "[0-9]{2}:[0-9]{2}:[0-9]{2}") ||
            !int.TryParse(strTime.Substring(0, 2), out nHour) ||
            !int.TryParse(strTime.Substring(3, 2), out nMinute) ||
            !int.TryParse(strTime.Substring(6, 2), out nSecond))
        {
            return -1;
        }
        bParseResult = true;
        return nHour + nMinute / 60.0 + nSecond / 3600.0;
    }

    // 判断时区格式
    public static bool ParseTimeZone(string strTimeZone)
    {
        if (strTimeZone.Length < 7)
        {
            return false;
        }
        int nHour, nMinute;
        // Only checks that the signed hour in the first three characters (e.g. "+08") and the
        // minutes in characters 4-5 parse; neither value is range-checked.
        return int.TryParse(strTimeZone.Substring(0, 3), out nHour) && int.TryParse(strTimeZone.Substring(4, 2), out nMinute);
    }

    // 获取当前时区
    public static bool GetTimeZone(out int nHour, out int nMinute)
    {
        string strTimeZone = TimeZoneInfo.Local.ToString();
        // TimeZoneInfo.ToString returns the display name, such as "(UTC+08:00) ...", so characters
        // 4-6 give "+08" and characters 8-9 give "00". The non-short-circuit & makes both parses
        // run.
        return int.TryParse(strTimeZone.Substring(4, 3), out nHour) & int.TryParse(strTimeZone.Substring(8, 2), out nMinute);
    }

    // 检测输入经纬度数值合法性
    public static bool CheckLongiLati(string strText, string strType, out int nDegree, out int nMinute, out int nSecond, out bool bNegative)
    {
        nDegree = 0; nMinute = 0; nSecond = 0; bNegative = false;
        // The expected form is a signed value such as -120°30'15": the degree, minute and second
        // marks must all be present, and the text must begin with + or -.
        if (!strText.Contains("°") || !strText.Contains("'") || !strText.Contains("\""))
        {
            return false;
        }
        if (!strText.StartsWith("+") && !strText.StartsWith("-"))
        {
            return false;
        }
        if (strText.StartsWith("-"))
        {
            bNegative = true;
        }
        int nDegreeIndex = strText.IndexOf("°");
        // Degrees are parsed with their sign, so the range check sees -180..180 for LONGITUDE and
        // -90..90 for any other type.
        if (!int.TryParse(strText.Substring(0, nDegreeIndex), out nDegree))
        {
            return false;
        }
        if (strType == "LONGITUDE")
        {
            if (nDegree < -180 || nDegree > 180)
            {
                return false;
            }
        }
        else
        {
            if (nDegree < -90 || nDegree > 90)
            {
                return false;
            }
        }

        int nMinuteIndex = strText.IndexOf("'");
        if (!int.TryParse(strText.Substring(nDegreeIndex + 1, nMinuteIndex - nDegreeIndex - 1), out nMinute))
        {
            return false;
        }
        if (nMinute < 0 || nMinute >= 60)
        {
            return false;
        }
        int nSecondIndex = strText.IndexOf("\"");
        if (!int.TryParse(strText.Substring(nMinuteIndex + 1, nSecondIndex - nMinuteIndex - 1), out nSecond))
        {
            return false;
        }
        if (nSecond < 0 || nSecond >= 60)
        {
            return false;
        }
        // Degrees are returned as a magnitude with the sign in bNegative, so -120°30'15" gives
        // 120, 30, 15 and true; a leading "-0" still sets bNegative.
        nDegree = Math.Abs(nDegree);
        return true;
    }

    // 转换赤经
    public static double ParseRA(string strRA, out bool bParseResult)
    {
        bParseResult = false;
        // The length is checked before '#' is stripped, so both "HH:MM:SS" and "HH:MM:SS#" pass,
        // and any parts beyond the third are ignored. "05:30:00" gives 5.5 hours.
        if (strRA.Length < 8)
        {
            return 0;
        }
        strRA = strRA.Replace("#", "");
        string[] strHMS = strRA.Split(':');
        if (strHMS.Length >= 3)
        {
            int nH = 0;
            int nM = 0;
            int nS = 0;
            if (int.TryParse(strHMS[0], out nH) && int.TryParse(strHMS[1], out nM) && int.TryParse(strHMS[2], out nS))
            {
                double fRA = 0;
                if (nH >= 0 && nM >= 0 && nS >= 0)
                {
                    fRA = nH + nM / 60.0 + nS / 3600.0;
                }
                bParseResult = true;
                return fRA;
            }
        }
        return 0;
    }

    // 转换赤纬
    public static double ParseDec(string strDec, out bool bParseResult)
    {
        if (strDec.Length < 9)
        {
            bParseResult = false;
            return 0;
        }
        int nD = 0;
        int nM = 0;
        int nS = 0;
        // The fields sit at fixed offsets, as in "+45:30:15": sign and degrees at 0-2, minutes at
        // 4-5 and seconds at 7-8, which gives 45.5041667. The separators at 3 and 6 are not
        // checked.
        if (int.TryParse(strDec.Substring(0, 3), out nD) && int.TryParse(strDec.Substring(4, 2), out nM) && int.TryParse(strDec.Substring(7, 2), out nS))
        {
            if (nD < 0)
            {
                nD = -nD;
            }
            double fDec = nD + nM / 60.0 + nS / 3600.0;
            // The sign is taken from the text rather than from nD, because "-00" parses to 0;
            // "-00:30:00" therefore still gives -0.5.
            if (strDec.StartsWith("-"))
            {
                fDec = -fDec;
            }
            bParseResult = true;
            return fDec;
        }
        bParseResult = false;
        return 0;
    }
    #endregion

    /// <summary>
    /// Initialized when GUtil is first used. The prefix makes the English table's resource name
    /// ASCOM.TMount.Resources.enu.xml.
    /// </summary>
    private static i18n i18n_ = new i18n("ASCOM.TMount.");
}
