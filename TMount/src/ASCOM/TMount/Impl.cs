using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using System.IO.Ports;
using System.IO;

namespace ASCOM.TMount
{
    internal class Impl : IMount
    {
        public static Impl Instance;

        public static string _logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "TMount Files");
        public static string _logFile = "";

        private void DebugLog(string action, string detail = null)
        {
            try
            {
                lock (lock_)
                {
                    Directory.CreateDirectory(_logDir);
                    string timeStamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    // Each line gets a millisecond timestamp, with the detail after " -> " when
                    // present.
                    string line = string.IsNullOrEmpty(detail)
                        ? $"[{timeStamp}] {action}"
                        : $"[{timeStamp}] {action} -> {detail}";
                    // This takes lock_ like Get and Send, so log writes never interleave. A
                    // failure is kept in lastIoError_ and never thrown to the caller.
                    File.AppendAllText(_logFile, line + Environment.NewLine, System.Text.Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                lastIoError_ = ex.Message;
            }
        }

        // event讓 main form獲得 遠端回來的 message 並和目前狀態比較更新ui
        public delegate void EvtHandler(eCMD evt, string str);
        private List<EvtHandler> evtlist_ = new List<EvtHandler>();

        public event EvtHandler evt
        {
            add { evtlist_.Add(value); }
            remove { evtlist_.Remove(value); }
        }

        /// <summary>
        /// Handlers run in order on the calling thread, and an exception in one stops the rest.
        /// </summary>
        public void FireEvent(eCMD evt, string str)
        {
            foreach (var e in evtlist_)
            {
                e(evt, str);
            }
        }

        public Impl()
        {
            // The last constructed instance replaces the static reference.
            Instance = this;
        }

        // 因為有可能沒有設 IP 或 COM有問題就會在沒有 Connect 情況下呼叫速度很慢的 Getxxx
        // 因此要先避免 console or form (cart) 內部自動更新 status
        public bool IsConnected() { return (iface_ != null && iface_.IsOpen); }

        public string LastConnectError { get { return lastConnectError_; } }

        public Config config_ = new Config();

        // thread for status update
        public Thread thrdLoop_;
        // loop flag for update thread
        public volatile bool loop_;

        // thread and wait for park
        public Thread thrdPark_;
        private volatile bool setupOpen_;
        // to control wait of Parkxxxx
        private volatile bool wait_;
        bool isPark_ = false;
        private bool IsPulseGuiding_;
        private string strRA_;
        private string strDec_;
        private string strAZ_;
        private string strAL_;
        private string strLST_;
        private double fDeclinationRate_;
        private double fRightAscensionRate_;

        // Private Functions
        private string NegSymbol(double dec)
        {
            return (dec >= 0) ? "+" : "";
        }

        private string NegSymbol(bool bNegative)
        {
            return bNegative ? "-" : "+";
        }

        /// <summary>
        /// Both a bare "1" and "1#" count as success; anything else, including "", is failure.
        /// </summary>
        private bool ParseRet(string strRet)
        {
            return (strRet == "1" || strRet == "1#");
        }

        private string GetStr(string strCmd, eCMD cmd)
        {
            string str = Get(strCmd, cmd);
            // Only one trailing '#' is removed; "" stays "".
            if (str.EndsWith("#"))
            {
                return str.Substring(0, str.Length - 1);
            }
            return str;
        }
        private void Send(string strCmd, eCMD cmd)
        {
            if (!IsConnected() || Main.IsUpgrading)
            {
                // A dropped connection or a firmware upgrade makes this a silent no-op, so callers
                // of Send get no sign that the command never left.
                return;
            }

            try
            {
                lock (lock_)
                {
                    iface_.WriteLine(strCmd);
                }
            }
            catch (Exception ex)
            {
                lastIoError_ = ex.Message;
            }
        }
        public string Get(string strCmd, eCMD cmd)
        {
            // An empty string means "not connected, upgrading or I/O failed". Callers such as
            // LoopThread count empty replies as lost contact, so never return "" for a real mount
            // reply.
            if (!IsConnected() || Main.IsUpgrading) return "";

            // "0#" is what the caller sees when no byte arrives within the timeout. It reads the
            // same as a mount that answered "0#".
            string response = "0#";

            try
            {
                // The same lock_ is taken by Send and DebugLog, so a command and its reply are
                // never interleaved with another thread's command. Monitor locks are re-entrant,
                // so DebugLog can be called while this lock is held.
                lock (lock_)
                {
                    // The interface is copied once, so a concurrent CloseInterface that nulls
                    // iface_ cannot swap the object under this exchange.
                    var conn = iface_; if (conn == null) return "";

                    conn.WriteLine(strCmd);
                    // On the Bluetooth EFR module the first command after connecting is written
                    // twice. The flag then stays set, so every later Get writes once.
                    if (!Main._isBluetoothInterval && Main._eINTERFACE == Main.eINTERFACE.Bluetooth && Main._isEFRModule)
                    {
                        conn.WriteLine(strCmd);
                        Main._isBluetoothInterval = true;
                    }
                    // 等候回應: 接受到訊息 或 時間超過
                    int tick = Environment.TickCount;

                    // This polls every 20 ms for up to 2000 ms, measured with TickCount
                    // differences so a tick wrap still gives the right elapsed time.
                    while (conn != null && conn.BytesToRead == 0 && Environment.TickCount - tick <= 2000)
                    {
                        // 這裡沒有 conn ，跳出去到下一個 connect 確認才對
                        if (Main.IsUpgrading || (conn == null))
                        {
                            Thread.Sleep(100);
                            return "";
                        }

                        Thread.Sleep(20);// 等候回應
                    }

                    // Once any byte has arrived, the "0#" placeholder is dropped so the reply is
                    // built only from received data.
                    if (conn.BytesToRead != 0)
                    {
                        response = "";
                    }

                    int bytes = conn.BytesToRead;
                    // Reads whatever is buffered. It stops as soon as the text holds a '#'
                    // terminator or a bootloader marker ("F3" or "Updating").
                    while (bytes > 0)
                    {
                        byte[] rbuf = new byte[bytes];
                        Array.Clear(rbuf, 0, bytes);
                        conn.Read(rbuf, 0, bytes);
                        response = response + System.Text.Encoding.ASCII.GetString(rbuf);

                        if (response.Contains("#") || response.Contains("F3") || response.Contains("Updating"))
                        {
                            break;
                        }
                        else
                        {
                            // A chunk with no terminator is kept and the rest of the reply is
                            // awaited within the same 2000 ms. A reply still incomplete then is
                            // returned as "0#".
                            while (conn.BytesToRead == 0 && Environment.TickCount - tick <= 2000) Thread.Sleep(20);
                            bytes = conn.BytesToRead;
                            if (bytes == 0) response = "0#";
                        }
                    }
                    return response;
                }
            }
            catch (Exception ex)
            {
                lastIoError_ = ex.Message;
                return "";
            }
        }

        /// <summary>
        /// 根據 直接輸入的時區
        /// </summary>
        /// <param name="nTimeZone">+xx or -xx</param>
        /// <returns></returns>
        public bool SetTimeZone(int nTimeZone)
        {
            // The double overload of NegSymbol returns "+" or nothing, because the number format
            // already prints a minus: 8 gives "+08" and -5 gives "-05".
            string strTimeZone = string.Format("{0}{1:D2}", NegSymbol(nTimeZone), nTimeZone);
            return ParseRet(Get(":SG" + strTimeZone + "#", eCMD.SET_TIMEZONE));
        }

        /// <summary> 根據小時根據分鐘
        /// UTC offset, equal or greater than 1 hour, 
        /// east side of Prime Meridian with "+" 
        /// and west side of Prime Meridian with "-"
        /// </summary>
        /// <param name="nHour">hour between -12 and +12 </param>
        /// <param name="nMinute"> minute</param>
        public bool SetTimeZone(int nHour, int nMinute)
        {
            // The ints bind to the double overload, so -5 and 30 give "-05:30" and 8 and 0 give
            // "+08:00".
            string newTimeZone = string.Format("{0}{1:D2}:{2:D2}", NegSymbol(nHour), nHour, nMinute);
            if (Main._saveLog)
                DebugLog("Set Time Zone", newTimeZone);
            return ParseRet(Get(":SG" + newTimeZone + "#", eCMD.SET_TIMEZONE));
        }

        public string GetTimeZone()
        {
            string tz = Get(":GG#", eCMD.GET_TIMEZONE);
            if (tz.StartsWith("-"))
                return tz;
            if (tz.StartsWith("+"))
                return tz;

            // A reply with no sign is taken as east, so "08:00#" becomes "+08:00#". The trailing
            // '#' is kept.
            return "+" + tz;
            
        }

        public bool SyncMountByPC(string strDate, string strTime, int nTimeZoneHour, int nTimeZoneMinute)
        {
            string mountDate = "01/01/22";

            // Order matters: time zone, then date, then time. The first refusal stops the sequence
            // and later values are not sent.
            if (!SetTimeZone(nTimeZoneHour, nTimeZoneMinute)) return false;
            // Only a 10-character yyyy-MM-dd string is converted, to MM/dd/yy. Any other length
            // sends the fixed fallback date.
            if (strDate.Length == 10)
                mountDate = strDate.Substring(5, 2) + "/" + strDate.Substring(8, 2) + "/" + strDate.Substring(2, 2);
            if (!SetDate(mountDate)) return false;
            if (!SetTime(strTime)) return false;

            return true;
        }

        //heavy mode 0 
        //normal mode 1
        //light mode 2
        public void SetLoadMode(eLOADMODE loadmode)
        {
            string modeStr = ((int)loadmode).ToString("D1");
            if (Main._saveLog)
                DebugLog("Set Load Mode", modeStr);
            switch (loadmode)
            {
                case eLOADMODE.HEAVYMODE:
                    Get(":HvM#", eCMD.NONE);
                    break;
                case eLOADMODE.NORMALMODE:
                    Get(":NvM#", eCMD.NONE);
                    break;
                case eLOADMODE.LIGHTMODE:
                    Get(":LvM#", eCMD.NONE);
                    break;
                default:
                    break;
            }
        }

        public void SetMountMode(bool bIsEqu)
        {
            if (bIsEqu)
            {
                Get(":AP#", eCMD.NONE);
            }
            else
            {
                Get(":AA#", eCMD.NONE);
            }
        }

        public bool SetDate(string strDate)
        {
            if (Main._saveLog)
                DebugLog("Set Date", strDate);
            return ParseRet(Get(":SC" + strDate + "#", eCMD.SET_DATE));
        }

        public bool SetDate(int nMonth, int nDay, int nYear)
        {
            string strDate = string.Format(
                "{0:D2}/{1:D2}/{2:D2}",
                nMonth, nDay, nYear % 100);
            return SetDate(strDate);
        }

        public string GetDate()
        {
            return Get(":GC#", eCMD.GET_DATE);
        }


        public bool SetTime(string strTime)
        {
            if (Main._saveLog)
                DebugLog("Set Time", strTime);
            return ParseRet(Get(":SL" + strTime + "#", eCMD.SET_TIME));

        }

        public bool SetTime(int nHour, int nMinute, int nSecond)
        {
            string strTime = string.Format("{0:D2}:{1:D2}:{2:D2}", nHour, nMinute, nSecond);
            return SetTime(strTime);
        }

        public string GetTime()
        {
            return Get(":GL#", eCMD.GET_TIME);
        }
        public DateTime GetDateTime()
        {
            string date = GetDate();
            string time = GetTime();
            bool b;
            return GUtil.ParseDateTime(date, time, out b);
        }
        public string SetLST(int nHour, int nMinute, int nSecond)
        {
            string lstSet = string.Format(":SS{0:D2}{1:D2}{2:D2}#", nHour, nMinute, nSecond);
            return Get(lstSet, eCMD.SET_LST);
        }

        public string SetLST(string strLST)
        {
            string lstSet = string.Format(":SS{0}#", strLST);
            return Get(lstSet, eCMD.SET_LST);
        }

        public string GetLST()
        {
            return GetStr(":GS#", eCMD.GET_LST);
        }

        public eErrCode SyncRADecToMount(
            int nRAD, int nRAM, int nRAS, int nDecD, int nDecM, int nDecS, bool bDecNegative)
        {
            string syncStr = string.Format(
                "{0:D2}:{1:D2}:{2:D2}&{3}{4:D2}*{5:D2}:{6:D2}",
                nRAD, nRAM, nRAS, NegSymbol(bDecNegative), nDecD, nDecM, nDecS);
            if (Main._saveLog)
                DebugLog("Sync Target RA&Dec To Mount", syncStr);
            string strRet = Get(":SMMC" + syncStr + "#", eCMD.SET_SYNC_RADEC);
            // "N/A#" is treated as success for the sync command.
            if (strRet == "N/A#") return eErrCode.OK;
            return ParseErrCode(strRet);
        }

        public string SyncRADecToMount(string strRA, string strDec)
        {
            string syncStr = string.Format(
                ":SMMC{0}&{1}#", strRA, strDec);
            return Get(syncStr, eCMD.SET_SYNC_RADEC);
        }

        public string SyncToMount()
        {
            return Get(":CM#", eCMD.SET_SYNC);
        }

        public string SyncRADec(string strRA, string strDec)
        {
            string syncStr = string.Format(
                ":SMMC{0}&{1}#", strRA, strDec);
            return Get(syncStr, eCMD.SET_SYNC_RADEC);
        }

        public eErrCode SyncRADec(
            int nRAD, int nRAM, int nRAS, int nDecD, int nDecM, int nDecS, bool bDecNegative)
        {
            string syncStr = string.Format(
                ":SMMC{0:D2}:{1:D2}:{2:D2}&{3}{4:D2}*{5:D2}:{6:D2}#",
                nRAD, nRAM, nRAS, NegSymbol(bDecNegative), nDecD, nDecM, nDecS);
            string strRet = Get(syncStr, eCMD.SET_SYNC_RADEC);
            if (strRet == "N/A#") return eErrCode.OK;
            return ParseErrCode(strRet);
        }

        public bool SetLati(
            int nLatiDegree, int nLatiMinute, int nLatiSecond, bool bNegative)
        {
            string setStr = string.Format(
                "{0}{1:D2}*{2:D2}:{3:D2}.000",
                NegSymbol(bNegative), nLatiDegree, nLatiMinute, nLatiSecond);
            if (Main._saveLog)
                DebugLog("Set Latitude", setStr);
            return ParseRet(Get(":St" + setStr + "#", eCMD.SET_LATI));
        }

        public bool SetLati(string strLati)
        {
            return ParseRet(Get(":St" + strLati + "#", eCMD.SET_LATI));
        }

        public string GetLati()
        {
            return GetStr(":Gt#", eCMD.GET_LATI);
        }

        public bool SetUTC(string strUTC)
        {
            if (Main._saveLog)
                DebugLog("Set UTC", strUTC);
            return ParseRet(Get(":SG" + strUTC + "#", eCMD.SET_UTC));

        }

        public string GetWlanInfo()
        {
            // :GMINF#                  Get module information of wifi
            //         Returns: 
            //         StationWifiModuleOFF# 
            //         StationWifiModuleON#
            //         APWifiModuleON# 
            //         BluetoothModuleON#
            const string strCmd = ":GMINF#";
            return GetStr(strCmd, eCMD.GET_WLAN);
        }

        public string SetWlanInfo(string ssid, string password)
        {
            // :SMINF[SSID]/[Password]# Switch to Wifi STA mode and set the SSID 
            //			and password to be connected to the core motor
            //			Center, for using with the APP "TMount"
            //Note: [/] is illegal character in both SSID and password 
            //Example: ":SMINF111/222#" , "String for SSID: 111, 
            //			String for Password: 222"#
            //         ":SMINFABCD/ABCD#", "String for SSID: ABCD, 
            //			String for Password: ABCD"
            //         Returns: 
            //         0x11 -- Successfully changed, Succeed in receiving
            //         and checking switch instruction
            //         0x12 -- Failed to change, Fail to receive switch 
            //			instruction or fail in check
            string strCmd = ":SMINF" + ssid + "/" + password + "#";
            return GetStr(strCmd, eCMD.SET_WLAN);
        }

        public void ResetWlanInfo()
        {
            //:FDR#                     Factory setting Wifi: SSID "TMOUNT", 
            //			password "00000000" . Android APP has a separate 
            //			connection method for the reconnect Getching the Wifi
            //         Returns: Nothing
            const string strCmd = ":FDR#";
            Send(strCmd, eCMD.RESET_WLAN);
        }

        public string GetBleInfo()
        {
            //         :GBTN#                      get name of bluetooth
            //         Returns: name..#
            const string strCmd = ":GBTN#";
            return GetStr(strCmd, eCMD.GET_BLE);
        }
        public string SetBleInfo(string name)
        {
            //		   :SBTN[AABBCCDDEEFF]# set only the name suffix
            //		   Returns: success 1 ,fail 0
            string strCmd = ":SBTN" + name + "#";
            return GetStr(strCmd, eCMD.SET_BLE);
        }
        public string ResetBleInfo()
        {
            //:RBTFN#                   Restore factory settings bluetooth name
            //         Returns: Success 1, fail 0
            const string strCmd = ":RBTFN#";
            return GetStr(strCmd, eCMD.RESET_BLE);
        }

        public string SetBridgeInfo(string ssid, string password)
        {
            // :EBINF[SSID]/[Password]# Connect External AP
            //         Returns: 
            //         success bind : A7xx#("xx" is fail count,"00" means 
            //         initial success bind)
            //		   fail bind: Axx#("xx" is fail count)
            string strCmd = ":EBINF" + ssid + "/" + password + "#";
            return GetStr(strCmd, eCMD.SET_BRIDGE);
        }

        public bool ParseLati(string strLati)
        {
            bool b;
            ParseLati(strLati, out b);
            return b;
        }

        public double ParseLati(string strLati, out bool bParseResult)
        {
            double result = 0.0;
            int latDeg = 0, latMin = 0, latSec = 0;
            bParseResult = false;

            //Example: ":St+DD*MM:SS.000#", ":St-DD*MM:SS.000#"
            if (strLati.Length < 9) return result;
            if (!(strLati.StartsWith("+") || strLati.StartsWith("-"))) return result;

            if (Int32.TryParse(strLati.Substring(1, 2), out latDeg) &&
                Int32.TryParse(strLati.Substring(4, 2), out latMin) &&
                Int32.TryParse(strLati.Substring(7, 2), out latSec) &&
                (latDeg >= 0 && latMin >= 0 && latSec >= 0))
            {
                result = latDeg + latMin / 60.0 + latSec / 3600.0;
                if (strLati.StartsWith("-")) result = -result;
                bParseResult = true;
                return result;
            }
            else
            {
                return 0.0;
            }
        }

        public bool SetLongi(
            int nLongiDegree, int nLongiMinute, int nLongiSecond, bool bNegative)
        {
            string setStr = string.Format(
                "{0}{1:D3}*{2:D2}:{3:D2}.000",
                NegSymbol(bNegative), nLongiDegree, nLongiMinute, nLongiSecond);
            if (Main._saveLog)
                DebugLog("Set Longitude", setStr);
            return ParseRet(Get(":Sg" + setStr + "#", eCMD.SET_LONGI));
        }

        public bool SetLongi(string strLongi)
        {
            strLongi = ProcLongi(strLongi);
            strLongi = ":Sg" + strLongi + "#";

            return ParseRet(Get(strLongi, eCMD.SET_LONGI));

        }

        public string GetLongi()
        {
            return ProcLongi(GetStr(":Gg#", eCMD.GET_LONGI));
        }

        public string GetVoltage()
        {
            return Get(":GmV#", eCMD.GET_VOLTAGE);
        }

        public string GetGP08()
        {
            return Get(":GP08#", eCMD.GET_GP08);
        }

        private string ProcLongi(string strLongi)
        {
            // An unsigned longitude is treated as east and gets a leading '+'.
            return (strLongi.StartsWith("-")) ? strLongi : (strLongi.StartsWith("+") ? strLongi : "+" + strLongi);
        }

        public bool ParseLongi(string strLongi)
        {
            bool b;
            ParseLongi(strLongi, out b);
            return b;
        }

        public double ParseLongi(string strLongi, out bool bParseResult)
        {
            double result = 0.0;
            int lonDeg = 0, lonMin = 0, lonSec = 0;
            bParseResult = false;

            //Example: ":Sg+DDD*MM:SS.000#", ":Sg-DDD*MM:SS.000#"
            if (strLongi.Length < 10) return result;
            if (!(strLongi.StartsWith("+") || strLongi.StartsWith("-"))) return result;

            if (Int32.TryParse(strLongi.Substring(1, 3), out lonDeg) &&
                Int32.TryParse(strLongi.Substring(5, 2), out lonMin) &&
                Int32.TryParse(strLongi.Substring(8, 2), out lonSec) &&
                (lonDeg >= 0 && lonMin >= 0 && lonSec >= 0))
            {
                result = lonDeg + lonMin / 60.0 + lonSec / 3600.0;
                if (strLongi.StartsWith("-")) result = -result;
                bParseResult = true;
                return result;
            }
            else
            {
                return 0.0;
            }
        }
        public bool SetLatiLongi(string strLati, string strLongi)
        {
            // The longitude sign is inverted for this command, so "+120*..." is sent as "-120*..."
            // and an unsigned value is sent as "+". Replace acts on every sign character in the
            // string.
            strLongi = (strLongi.StartsWith("-"))
                ? strLongi.Replace("-", "+")
                : (strLongi.StartsWith("+")
                    ? strLongi.Replace("+", "-")
                    : "+" + strLongi);

            // :SMGE[Latitude]&[Longitude]# Combine setting Latitude & Longitude
            // Settings Latitude & Longitude, Latitude and Longitude use symbols.
            //        Returns: 
            //        1
            return ParseRet(Get(string.Format(":SMGE{0}&{1}#", strLati, strLongi), eCMD.SET_LATI_LONGI));
        }

        public string GetRAString()
        {
            // The cached value from the status loop is preferred; the mount is queried only before
            // the first refresh.
            return (!string.IsNullOrEmpty(strRA_)) ? strRA_ : GetRA();
        }

        public string GetDecString()
        {
            return (!string.IsNullOrEmpty(strDec_)) ? strDec_ : GetDec();
        }

        public string GetAZString()
        {
            return (!string.IsNullOrEmpty(strAZ_)) ? strAZ_ : GetAZ();
        }

        public string GetALString()
        {
            return (!string.IsNullOrEmpty(strAL_)) ? strAL_ : GetAL();
        }

        public string GetLSTString()
        {
            return (!string.IsNullOrEmpty(strLST_)) ? strLST_ : GetLST();
        }

        public string GetRA()
        {
            return GetStr(":GR#", eCMD.GET_RA);
        }

        public string GetDec()
        {
            return GetStr(":GD#", eCMD.GET_DEC);
        }

        public string GetAZ()
        {
            return GetStr(":GZ#", eCMD.GET_AZ);
        }

        public double ParseAZ(string strAZ, out bool bParseResult)
        {
            return GUtil.ParseDec(strAZ, out bParseResult);
        }

        public string GetAL()
        {
            return GetStr(":GA#", eCMD.GET_AL);
        }

        public double ParseAL(string strAL, out bool bParseResult)
        {
            return GUtil.ParseDec(strAL, out bParseResult);
        }

        public string GetPier()
        {
            return GetStr(":Gm#", eCMD.GET_PIER);
        }

        public void StopMove()
        {
            // wait_ is cleared before the stop command, so a running Park thread or WaitForStatus
            // loop exits on its next check.
            wait_ = false;
            Send(":Q#", eCMD.NONE);

            // After a stop the park button is re-enabled even though the park thread may still be
            // finishing its 100 ms join.
            if (thrdPark_ != null)
            {
                thrdPark_.Join(100);
                thrdPark_ = null;
                FireEvent(eCMD.EVT_PARKBTNTRUE, "");
            }
        }

        // from :GA#
        public double GetAltitude()
        {
            bool b;
            return ParseAL(GetALString(), out b);
        }

        public bool AtHome()
        {
            // Home is reported when the status string contains "H".
            var str = GetStatus();
            return str.Contains("H");
        }
        public bool AtPark()
        {
            return IsPark();
        }

        public double Altitude()
        {
            bool b;
            return ParseAL(GetALString(), out b);
        }

        public double Azimuth()
        {
            bool b;
            return ParseAZ(GetAZString(), out b);
        }

        public double Declination()
        {
            bool b;
            return GUtil.ParseDec(GetDecString(), out b);
        }

        public double GetDeclinationRate()
        {
            return fDeclinationRate_;
        }

        public void SetDeclinationRate(double value)
        {
            // The mount's custom rate (:TC) is the RA tracking rate, so the declination rate is
            // only kept.
            fDeclinationRate_ = value;
        }

        // 儀器要求是  整數角度/秒 和角度/秒 (SetMoveRate) 風格相同
        // console 需要 角度/秒
        // s * 15.041084 / 3600 = d
        // d * 3600 / 15.041084 = s

        public double GetGuideRateDeclination()
        {
            // Mount guide rate 0.5 gives 0.5 × 15.041084 / 3600 ≈ 0.002089 degrees per second.
            return (GetGuideRate() * 15.041084 / 3600.0);
        }

        public void SetGuideRateDeclination(double value)
        {
            // Converts back: 0.002089 degrees per second gives 0.5. SetGuideRate ignores results
            // outside 0.10 to 0.90.
            SetGuideRate(value * 3600.0 / 15.041084);
        }

        // console 需要 角度/秒
        public double GetGuideRateRightAscension()
        {
            return (GetGuideRate() * 15.041084 / 3600.0);
        }

        // console 需要 角度/秒
        public void SetGuideRateRightAscension(double value)
        {
            SetGuideRate(value * 3600.0 / 15.041084);
        }

        public bool IsPulseGuiding()
        {
            return IsPulseGuiding_;
        }
        // 控制手機內 rate1~9
        public void MoveAxis(int Axis, double Rate)
        {
            // Rate 0 stops both directions of the given axis. Axis values other than 0 and 1 do
            // nothing.
            if (Rate == 0)
            {
                if (Axis == 0)
                {
                    MoveToEast(false);
                    MoveToWest(false);
                    return;
                }
                else if (Axis == 1)
                {
                    MoveToNorth(false);
                    MoveToSouth(false);
                    return;
                }
                return;
            }
            // console rate * 3600 / 15.041084 = s
            double s = Math.Abs(Rate) * 3600.0 / 15.041084;
            // 3.75/3600 ≈ 0.00104 degrees per second. Any rate within that band of zero stops the
            // mount instead of moving it.
            double lo_rate = 3.75 / 3600.0;
            // console 要 角度/秒
            SetMoveRate(s);

            switch (Axis)
            {
                case 0:// ra
                    if (Rate > lo_rate)
                    {
                        MoveToWest(true);
                        return;
                    }
                    else if (Rate < -lo_rate)
                    {
                        MoveToEast(true);
                        return;
                    }
                    else
                    {
                        StopMove();
                        return;
                    }
                case 1: // dec
                    if (Rate > lo_rate)
                    {
                        MoveToNorth(true);
                        return;
                    }
                    else if (Rate < -lo_rate)
                    {
                        MoveToSouth(true);
                        return;
                    }
                    else
                    {
                        StopMove();
                        return;
                    }
            }

        }

        public void PulseGuide(string strDirection, int Duration)
        {
            // This blocks the caller for the whole pulse. The mount clamps the duration to 3000
            // ms, but the sleep uses the unclamped value.
            IsPulseGuiding_ = true;
            SetGuide(strDirection, Duration);
            System.Threading.Thread.Sleep(Duration);
            IsPulseGuiding_ = false;
        }

        public double RightAscension()
        {
            bool b;
            return GUtil.ParseRA(GetRAString(), out b);
        }

        public double GetRightAscensionRate()
        {
            return fRightAscensionRate_;
        }

        public void SetRightAscensionRate(double value)
        {
            fRightAscensionRate_ = value;
            // RA rate is scaled by 0.9972695677 before the same division, so 15.041084 gives about
            // 0.99727.
            SetTrackRate((value * 0.9972695677) / 15.041084);
        }

        // can not create net api
        public int SideOfPier()
        {
            // A non-numeric pier reply makes Int32.Parse throw. Any number other than 0 or 1 is
            // returned as -1.
            int rtnValue = Int32.Parse(GetPier());
            if (rtnValue != 0 && 1 != rtnValue) rtnValue = -1;

            return rtnValue;
        }

        public double SiderealTime()
        {
            bool b;
            return GUtil.ParseTime(GetLSTString(), out b);
        }
        public double GetSiteElevation()
        {
            return config_.SiteElevation;
        }
        public void SetSiteElevation(double value)
        {
            // NaN is rejected along with values outside -300 to 10000 m. The elevation is kept
            // only in config and not sent to the mount.
            if (double.IsNaN(value) || value < -300 || value > 10000)
                throw new ArgumentException("Site elevation out of range: [-300, 10000]");
            config_.SiteElevation = value;
        }
        public double GetSiteLatitude()
        {
            bool b;
            var strLat = GetLati();
            return ParseLati(strLat, out b);
        }
        public void SetSiteLatitude(double value)
        {
            // Values in range are split into degrees, minutes and seconds plus a sign flag before
            // sending.
            if (value < -90 || value > 90)
                throw new ArgumentException("Latitude out of range: [-90, 90]");

            int latDeg, latMin, latSec;
            bool isNeg;
            GUtil.DMSDoubleToInt(
                value, out latDeg, out latMin, out latSec, out isNeg);
            SetLati(latDeg, latMin, latSec, isNeg);
        }

        public double GetSiteLongitude()
        {
            bool b;
            var strLong = GetLongi();
            return ParseLongi(strLong, out b);
        }

        public void SetSiteLongitude(double value)
        {
            if (value < -180 || value > 180)
                throw new ArgumentException("Longitude out of range: [-180, 180]");

            int lonDeg, lonMin, lonSec;
            bool isNeg;
            GUtil.DMSDoubleToInt(
                value, out lonDeg, out lonMin, out lonSec, out isNeg);

            SetLongi(lonDeg, lonMin, lonSec, isNeg);
        }

        /// <summary>
        /// Only "N", "n" and "H" may be waited on. Any other flag returns false at once without
        /// waiting.
        /// </summary>
        private bool WaitForStatus(string strStatus, int waitTimeInMs)
        {
            if ((strStatus != "N") &&
                (strStatus != "n") &&
                (strStatus != "H"))
            {
                return false;
            }

            // Setting wait_ here lets StopMove cancel the wait. The loop also ends when loop_ goes
            // false, which returns false as if timed out.
            wait_ = true;
            Stopwatch sw = Stopwatch.StartNew();

            while (loop_ && wait_ && sw.ElapsedMilliseconds < waitTimeInMs)
            {
                if (GetStatus().Contains(strStatus)) return true;
                Thread.Sleep(10);
            }
            return false;
        }

        private void ShowErr(string str, eErrCode e)
        {
            FireEvent(eCMD.EVT_ERROR, str + ", " + GUtil.fromid("errcode") + ": " + ErrString(e));
        }

        /// <summary>
        /// This blocks up to 60 s for the status to show "N" after the goto is issued, and throws
        /// if it does not.
        /// </summary>
        public void SlewToCoordinates(double RightAscension, double Declination)
        {
            SlewToCoordinatesAsync(RightAscension, Declination);
            // As in Park, a short pause lets the mount begin moving before status is read; until
            // then the status may still contain "N".
            Thread.Sleep(100);
            if (!WaitForStatus("N", 60 * 1000))
                throw new InvalidOperationException("SlewToCoordinates: slew did not complete");
        }

        public void SlewToCoordinatesAsync(double RightAscension, double Declination)
        {
            if (double.IsNaN(RightAscension) || RightAscension < 0 || RightAscension > 24)
                throw new ArgumentException("SlewToCoordinatesAsync, RightAscension must be between 0 and 24 hours");
            if (double.IsNaN(Declination) || Declination < -90 || Declination > 90)
                throw new ArgumentException("SlewToCoordinatesAsync, Declination must be between -90 and 90 degrees");

            // The mount's date must parse as MM/dd/yy. A year field of "00" is treated as an unset
            // clock and refused with the E7 message.
            var dateStr = GetDate();
            if (!DateTime.TryParseExact(
                    dateStr.TrimEnd(new char[] { '#' }),
                    "MM/dd/yy",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out _))
            {
                throw new InvalidOperationException("SlewToCoordinates: invalid mount date response: " + dateStr);
            }

            if (dateStr.Substring(6, 2) == "00")
                throw new InvalidOperationException("SlewToCoordinates: " + ErrString(eErrCode.E7));

            int RaDeg, RaMin, RaSec;
            int DeDeg, DeMin, DeSec;
            bool DeIsNeg, RaIsNeg; // don't need to use it
            GUtil.DMSDoubleToInt(
                RightAscension, out RaDeg, out RaMin, out RaSec, out RaIsNeg);
            GUtil.DMSDoubleToInt(
                Declination, out DeDeg, out DeMin, out DeSec, out DeIsNeg);

            // The mount must report "N" within 3 s before a new goto is sent.
            if (!WaitForStatus("N", 3 * 1000))
                throw new InvalidOperationException("SlewToCoordinates: mount did not become idle");

            // GoToTarget throws on a "0#" or unrecognized reply, so this check only sees the eN
            // error codes.
            var errC = GoToTarget(RaDeg, RaMin, RaSec, DeDeg, DeMin, DeSec, DeIsNeg);
            if (errC != eErrCode.OK)
                throw new InvalidOperationException("SlewToCoordinates: " + ErrString(errC));

            // Target RA and Dec are recorded only after the goto is accepted; each setter also
            // sends the target to the mount.
            SetTargetRightAscension(RightAscension);
            SetTargetDeclination(Declination);
        }

        public void SlewToTarget()
        {
            SlewToCoordinates(GetTargetRightAscension(), GetTargetDeclination());
        }

        public void SlewToTargetAsync()
        {
            SlewToCoordinatesAsync(
                GetTargetRightAscension(), GetTargetDeclination());
        }

        /// <summary>
        /// Any status string lacking "N" counts as slewing, including an empty reply from a dropped
        /// link.
        /// </summary>
        public bool Slewing()
        {
            return !GetStatus().Contains("N");
        }

        public void SyncToCoordinates(double RightAscension, double Declination)
        {
            if (RightAscension < 0 || RightAscension > 24)
                throw new ArgumentException("SyncToCoordinates, RightAscension must be between 0 and 24 hours");

            if (Declination < -90 || Declination > 90)
                throw new ArgumentException("SyncToCoordinates, Declination must be between -90 and 90 degrees");

            // Prepare sync
            int RaDeg, RaMin, RaSec;
            int DeDeg, DeMin, DeSec;
            bool DeIsNeg, RaIsNeg; // dont need it
            GUtil.DMSDoubleToInt(
                RightAscension, out RaDeg, out RaMin, out RaSec, out RaIsNeg);
            GUtil.DMSDoubleToInt(
                Declination, out DeDeg, out DeMin, out DeSec, out DeIsNeg);

            // Issue sync
            var errCode = SyncRADecToMount(RaDeg, RaMin, RaSec,
                DeDeg, DeMin, DeSec, DeIsNeg);

            if (errCode != eErrCode.OK)
            {
                ShowErr("SyncToCoordinates(" +
                    "RA:" + RightAscension.ToString("F2") + "," +
                    "Dec:" + Declination.ToString("F2") + ")", errCode);
                return;
            }

            // Console need it
            fTargetRightAscension_ = RightAscension;
            fTargetDeclination_ = Declination;
        }

        public void SyncToTarget()
        {
            // SyncToTarget refuses while parked and needs both target values, which start as NaN
            // until set.
            if (IsPark())
                throw new ArgumentException("ParkedException");

            if (double.IsNaN(fTargetDeclination_) || double.IsNaN(fTargetRightAscension_))
                throw new ArgumentException("ValueNotSetException: SyncToTarget");

            string _strRet = Get(":CM#", eCMD.SET_SYNC);

            // For :CM# a "0#" reply means success. Anything else goes through ParseErrCode, which
            // maps unknown text to OK.
            eErrCode _errCode = (_strRet == "0#") ? eErrCode.OK : ParseErrCode(_strRet);

            if (_errCode != eErrCode.OK)
            {
                ShowErr(@"SyncToTarget(RA:" + fTargetRightAscension_.ToString("F2") +
                    ", Dec:" + fTargetDeclination_.ToString("F2") + ")", _errCode);
            }
        }

        private double fTargetDeclination_ = double.NaN;

        public double GetTargetDeclination()
        {
            if (double.IsNaN(fTargetDeclination_))
                throw new ArgumentException("ValueNotSetException: TargetDeclination");
            return fTargetDeclination_;
        }

        public void SetTargetDeclination(double value)
        {
            if (value < -90 || value > 90)
                throw new ArgumentException("TargetDeclination must be between -90 and 90 degrees");
            int targetDec_deg, targetDec_min, targetDec_sec;
            bool targetDec_isNeg;
            GUtil.DMSDoubleToInt(
                value, out targetDec_deg, out targetDec_min, out targetDec_sec, out targetDec_isNeg);

            SetTargetDec(targetDec_deg, targetDec_min, targetDec_sec, targetDec_isNeg);
            fTargetDeclination_ = value;
        }

        private double fTargetRightAscension_ = double.NaN;

        public double GetTargetRightAscension()
        {
            if (double.IsNaN(fTargetRightAscension_))
                throw new ArgumentException("ValueNotSetException: TargetRightAscension");
            return fTargetRightAscension_;
        }
        public void SetTargetRightAscension(double value)
        {
            // RA is in hours, 0 to 24. The sign flag from the split is not used, since RA has no
            // sign.
            if (value < 0 || value > 24)
                throw new ArgumentException("TargetRightAscension must be between 0 and 24 degrees");

            int targetRa_deg, targetRa_min, targetRa_sec;
            bool targetRa_isNeg;
            GUtil.DMSDoubleToInt
                (value, out targetRa_deg, out targetRa_min, out targetRa_sec, out targetRa_isNeg);

            SetTargetRA(targetRa_deg, targetRa_min, targetRa_sec);
            fTargetRightAscension_ = value;
        }

        public bool GetTracking()
        {
            bool b;
            GetTrackingStatus(out b);
            return b;
        }

        public void SetTracking(bool value)
        {
            SetTrackEnable(value);
        }

        public int GetTrackingRate()
        {
            return (int)GetTrackRate();
        }

        public void SetTrackingRate(int value)
        {
            // Only 0 to 3 are accepted here. SetTrackRate maps any value other than sidereal,
            // lunar or solar to the sidereal command.
            if (value < 0 || value > 3)
                throw new ArgumentException("TrackingRate out of range [0,3]");
            SetTrackRate((eTRACKRATE)value);
        }

        public DateTime GetUTCDate()
        {
            // read get local date (MM-dd-yy) and get time(HH:mm:ss) base on 
            // timezone and make a utc date time

            string date = GetDate(); // MM-dd-yy# DST on 01-99-99#
            int month, day, year;
            try
            {
                // The date reply is read by fixed position as MM?dd?yy. A reply shorter than 8
                // characters raises ArgumentOutOfRangeException, which the FormatException handler
                // here does not catch.
                month = Convert.ToInt32(date.Substring(0, 2));
                day = Convert.ToInt32(date.Substring(3, 2));
                year = Convert.ToInt32(date.Substring(6, 2));
            }
            catch (FormatException)
            {
                throw new InvalidOperationException(
                    $"UTCDate, date unexpected value: {date}");
            }
            // Y2.1K bug!!
            year = (year <= 12) ? (year + 2100) : (year + 2000);

            string localTime = GetTime(); // HH:mm:ss#
            int hour, minute, second;
            try
            {
                hour = Convert.ToInt32(localTime.Substring(0, 2));
                minute = Convert.ToInt32(localTime.Substring(3, 2));
                second = Convert.ToInt32(localTime.Substring(6, 2));
            }
            catch (FormatException)
            {
                throw new InvalidOperationException(
                    $"UTCDate, local time unexpected value: {localTime}");
            }

            string offsetStr = GetTimeZone();
            double offsetDbl;
            try
            {
                int offsetHour = Int32.Parse(offsetStr.Substring(0, 3));
                int offsetMin = Int32.Parse(offsetStr.Substring(4, 2));
                // Offset "+08:00" gives 8.0 and "-05:30" gives -5.5. The minutes take the sign of
                // the hour part; an hour part of 0 subtracts them.
                offsetDbl = (offsetHour <= 0) ? (offsetHour - offsetMin / 60.0) : (offsetHour + offsetMin / 60.0);
            }
            catch (FormatException)
            {
                throw new InvalidOperationException(
                    $"UTCDate, UTC offset unexpected value: {offsetStr}");
            }

            DateTime localDateTime = new DateTime(year, month, day, hour, minute, second);
            // Local time minus the offset is UTC, so 20:00 at +08:00 gives 12:00.
            return localDateTime.AddHours(-offsetDbl);
        }

        public void SetUTCDate(DateTime value)
        {
            // utc time -> localtime
            string offsetStr = GetTimeZone();
            double offsetDbl;
            try
            {
                int offsetHour = Int32.Parse(offsetStr.Substring(0, 3));
                int offsetMin = Int32.Parse(offsetStr.Substring(4, 2));
                offsetDbl = (offsetHour <= 0) ? (offsetHour - offsetMin / 60.0) : (offsetHour + offsetMin / 60.0);
            }
            catch (FormatException)
            {
                throw new InvalidOperationException(
                    $"UTCDate, UTC offset unexpected value: {offsetStr}");
            }

            // UTC plus the offset gives the mount's local time, so 12:00 UTC at -05:30 becomes
            // 06:30. Date and time are then sent separately, date first.
            DateTime mytime = value.AddHours(offsetDbl);

            if (!SetDate(mytime.Month, mytime.Day, mytime.Year))
                throw new InvalidOperationException(
                    $"UTCDate, set date failed: {mytime.ToString("MM/dd/yy", System.Globalization.CultureInfo.GetCultureInfo("en-us"))}");

            if (!SetTime(mytime.Hour, mytime.Minute, mytime.Second))
                throw new InvalidOperationException(
                    $"UTCDate, set date failed: {mytime.ToString("HH:mm:ss", System.Globalization.CultureInfo.GetCultureInfo("en-us"))}");
        }

        public DateTime LocalDateTime
        {
            get
            {
                string strDate = GetDate(); // MM-dd-yy# DST on 01-99-99#
                int mon, day, year;
                try
                {
                    mon = Convert.ToInt32(strDate.Substring(0, 2));
                    day = Convert.ToInt32(strDate.Substring(3, 2));
                    year = Convert.ToInt32(strDate.Substring(6, 2));
                }
                catch (FormatException)
                {
                    throw new InvalidOperationException(
                        $"LocalDateTime, bad value: {strDate}");
                }

                // Y2.1K bug!!
                year = (year <= 12) ? (year + 2100) : (year + 2000);
                string strTime = GetTime(); // HH:mm:ss#
                int h, m, s;
                try
                {
                    h = Convert.ToInt32(strTime.Substring(0, 2));
                    m = Convert.ToInt32(strTime.Substring(3, 2));
                    s = Convert.ToInt32(strTime.Substring(6, 2));
                }
                catch (FormatException)
                {
                    throw new InvalidOperationException(
                        $"LocalDateTime, bad value: {strTime}");
                }

                // Unlike GetUTCDate, this returns the mount clock as-is with no offset applied.
                return new DateTime(year, mon, day, h, m, s);
            }
            set
            {
                if (!SetDate(value.Month, value.Day, value.Year))
                    throw new InvalidOperationException(
                        $"UTCDate, set date failed: {value.ToString("MM/dd/yy", System.Globalization.CultureInfo.GetCultureInfo("en-us"))}");

                if (!SetTime(value.Hour, value.Minute, value.Second))
                    throw new InvalidOperationException(
                        $"UTCDate, set date failed: {value.ToString("HH:mm:ss", System.Globalization.CultureInfo.GetCultureInfo("en-us"))}");

            }
        }

        public void Unpark()
        {
            Send(":MP0#", eCMD.NONE);
            // The cached park flag is cleared without waiting for the mount to confirm.
            isPark_ = false;
            FireEvent(eCMD.EVT_PARKBTNTRUE, "");
        }

        public void SetMoveRate(int nRate)
        {
            // Levels are clamped to 0–9, so 12 sends ":R9#".
            if (nRate < 0) nRate = 0;
            if (nRate > 9) nRate = 9;
            string rateStr = $"{nRate}";
            if (Main._saveLog)
                DebugLog("Set Move Rate Level", rateStr);
            Send($":R{nRate}#", eCMD.NONE);
        }

        public void SetMoveRate(double fRate)
        {
            // 12.5 becomes "0012.50", sent as ":RV0012.50#".
            string strRate = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0000.00}", fRate);
            if (Main._saveLog)
                DebugLog("Set Move Rate Value", strRate);
            Send(":RV" + strRate + "#", eCMD.NONE);
        }

        #region AxisMove control

        public void MoveToEast(bool bMove)
        {
            //:Qe#                  Stop Eastward (or Leftward) slewing
            //         :Me#                  Move Eastward (or Leftward) at current slew rate
            //         Returns: nothing
            //         New command set-move East Yes/No instead of toggle
            //         bolMove
            //         true - turning on only
            //         false - turning off only

            Send(bMove ? ":Me#" : ":Qe#", eCMD.NONE);

        }

        public void MoveToWest(bool bMove)
        {
            //:Qw#                  Stop Westward (or Rightward) slewing
            //         :Mw#                  Move Westward (or Rightward) at current slew rate
            //         Returns: nothing
            //         New command set-move West Yes/No instead of toggle
            Send(bMove ? ":Mw#" : ":Qw#", eCMD.NONE);
        }

        public void MoveToNorth(bool bMove)
        {
            //:Qn#                  Stop Northward (or Upward) slewing 
            //         :Mn#                  Move Northward (or Upward) at current slew rate 
            //         Returns: nothing 
            //         New command set-move North Yes/No instead of toggle
            Send(bMove ? ":Mn#" : ":Qn#", eCMD.NONE);
        }

        public void MoveToSouth(bool bMove)
        {
            //:Qs#                  Stop Southward (or Downward) slewing 
            //         :Ms#                  Move Southward (or Downward) at current slew rate 
            //         Returns: nothing 
            //         New command  set-move South Yes/No instead of toggle

            Send(bMove ? ":Ms#" : ":Qs#", eCMD.NONE);
        }
        #endregion

        #region Tracking function

        public bool SetTrackEnable(bool bEnable)
        {
            // :Te#                 Enable Tracking
            //         :Td#                 Disable Tracking
            //         Returns: nothing
            //
            if (Main._saveLog)
            {
                if (bEnable)
                    DebugLog("Enable Track");
                else
                    DebugLog("Disable Track");
            }
            return ParseRet(Get(bEnable ? ":Te#" : ":Td#", eCMD.SET_TRACKING));
        }

        public void SetTrackRate(eTRACKRATE trackRate)
        {
            string strTrackRate;
            switch (trackRate)
            {
                case eTRACKRATE.driveSidereal:
                    strTrackRate = ":TQ#";
                    break;
                case eTRACKRATE.driveLunar:
                    strTrackRate = ":TL#";
                    break;
                case eTRACKRATE.driveSolar:
                    strTrackRate = ":TS#";
                    break;
                default: strTrackRate = ":TQ#"; break;
            }

            Send(strTrackRate, eCMD.NONE);
        }

        public eTRACKRATE GetTrackRate()
        {
            return ParseTrackRate(Get(":GT#", eCMD.GET_TRACK_RATE));
        }

        public eTRACKRATE ParseTrackRate(string strTrackRate)
        {
            eTRACKRATE trackRate;
            switch (strTrackRate)
            {
                case "0#":
                    trackRate = eTRACKRATE.driveSidereal;
                    break;
                case "1#":
                    trackRate = eTRACKRATE.driveLunar;
                    break;
                case "2#":
                    trackRate = eTRACKRATE.driveSolar;
                    break;
                // Any unrecognized reply, including an empty one, reads as sidereal.
                default: trackRate = eTRACKRATE.driveSidereal; break;
            }

            return trackRate;
        }

        public bool SetTrackRate(double fRate)
        {
            // :TC[n.n]#             User defined tracking rate, Value range: 25.00hz~80.00hz
            //         Returns: nothing
            //         Note: This parameter is to be saved in EEPROM. Until 
            //         next setting this parameter, tracking rate is constant 
            //         after power on.
            string strRate = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0000.00}", fRate);
            return ParseRet(Get(":TC" + strRate + "#", eCMD.SET_USERDEFINED_TRACK_RATE));
        }

        public eErrCode GetTrackingStatus(out bool bIsTracking)
        {
            eErrCode errCode = eErrCode.OK;
            string _strStatus = Get(":GTS#", eCMD.GET_TRACK_STATUS);
            // Any reply other than "0#" or "1#" reports not tracking. The error code then comes
            // from ParseErrCode, which treats unknown text as OK.
            switch (_strStatus)
            {
                case "0#":
                    bIsTracking = false;
                    break;
                case "1#":
                    bIsTracking = true;
                    break;
                default:
                    bIsTracking = false;
                    errCode = ParseErrCode(_strStatus);
                    break;
            }
            return errCode;
        }

        private eErrCode ParseErrCode(string strErrCode)
        {
            eErrCode errCode = eErrCode.OK;
            switch (strErrCode)
            {
                case "e1#":
                    errCode = eErrCode.E1;
                    break;
                case "e10#":
                    errCode = eErrCode.E10;
                    break;
                case "e11#":
                    errCode = eErrCode.E11;
                    break;
                case "e12#":
                    errCode = eErrCode.E12;
                    break;
                case "e13#":
                    errCode = eErrCode.E13;
                    break;
                case "e2#":
                    errCode = eErrCode.E2;
                    break;
                case "e3#":
                    errCode = eErrCode.E3;
                    break;
                case "e4#":
                    errCode = eErrCode.E4;
                    break;
                case "e5#":
                    errCode = eErrCode.E5;
                    break;
                case "e6#":
                    errCode = eErrCode.E6;
                    break;
                case "e7#":
                    errCode = eErrCode.E7;
                    break;
                case "e8#":
                    errCode = eErrCode.E8;
                    break;
                case "e9#":
                    errCode = eErrCode.E9;
                    break;
                // Any text that is not an exact eN# code, such as "0#" or "", maps to OK.
                default: break;
            }

            return errCode;
        }

        public string ErrString(eErrCode errCode)
        {
            switch (errCode)
            {
                case eErrCode.OK: return GUtil.fromid("ok");
                case eErrCode.E1: return GUtil.fromid("e1");
                case eErrCode.E2: return GUtil.fromid("e2");
                case eErrCode.E3: return GUtil.fromid("e3");
                case eErrCode.E4: return GUtil.fromid("e4");
                case eErrCode.E5: return GUtil.fromid("e5");
                case eErrCode.E6: return GUtil.fromid("e6");
                case eErrCode.E7: return GUtil.fromid("e7");
                case eErrCode.E8: return GUtil.fromid("e8");
                case eErrCode.E9: return GUtil.fromid("e9");
                case eErrCode.E10: return GUtil.fromid("e10");
                case eErrCode.E11: return GUtil.fromid("e11");
                case eErrCode.E12: return GUtil.fromid("e12");
                case eErrCode.E13: return GUtil.fromid("e13");
                default:
                    return "";
            }

        }
        #endregion Tracking function 


        #region Utilities & Properties

        // console uses9 directions = n,s,e,w
        // iface Method =  n,s,e,w
        public void SetGuide(string strDirection, int nDuration)
        {
            // :Myn1000#             Move to north 1000ms seconds from current position
            //         :Mys1000#             Move to south 1000ms seconds from current position 
            //         :Mye1000#             Move to east  1000ms seconds from current position
            //         :Myw0500#             Move to west   500ms seconds from current position 
            //         Returns: nothing
            //         Note: This command must be called repeatedly till the 
            //         relative distance is arrived.
            //         Called repeatedly; will not stop at target.
            if (strDirection == "e" ||
                strDirection == "w" ||
                strDirection == "s" ||
                strDirection == "n")
            {
                // The duration is clamped to 0–3000 and sent as four digits: west 500 gives
                // ":Mgw0500#". Any direction other than n, s, e, w sends nothing.
                if (nDuration < 0)
                    nDuration = 0;
                if (nDuration > 3000)
                    nDuration = 3000;
                Send(":Mg" + strDirection + string.Format("{0:D4}", nDuration) + "#", eCMD.NONE);
            }
        }

        // same for display and ascom
        public void SetGuideRate(double fRate)
        {
            // :Sgr[n.nn]#           Guiding rate, Value range: [0.10-0.90]
            //         Returns: nothing
            if (fRate >= 0.1 && fRate <= 0.90)
                Send(":Sgr" + GUtil.DoubleToText(fRate, 2) + "#", eCMD.NONE);
        }

        public double GetGuideRate()
        {
            // :Ggr#                   Get guiding rate
            //         Returns: n.n#
            string strRate = Get(":Ggr#", eCMD.GET_GUIDE_RATE);

            // Only a four-character reply like "0.5#" within 0.1 to 0.9 is accepted; anything else
            // reads as 0.5.
            if (strRate.EndsWith("#") && strRate.Length == 4)
            {
                double dblRate = 0.5;
                if (GUtil.TextToDouble(strRate.Substring(0, 3), out dblRate) &&
                    dblRate >= 0.1 && dblRate <= 0.9)
                {
                    return dblRate;
                }
            }
            return 0.5;
        }

        public void GoHome()
        {
            // :MH#                  Goto home position 
            // Returns: nothing
            if (Main._saveLog)
                DebugLog("Go Home");
            Send(":MH#", eCMD.NONE);
        }

        // it will make telescope keep find home position
        public void FindHome()
        {
            Send(":MH#", eCMD.NONE);
        }

        public void SearchHome()
        {
            // :MFH#                 Goto target home position
            // Returns: nothing
            // Note: This command is different from slewtohome. Actual Home relative position isn't available and it's 
            //       used to know the initial position

            if (Main._saveLog)
                DebugLog("Search Home");
            Send(":MFH#", eCMD.NONE);
        }

        public string SetHome()
        {
            // :SH#                     Set current position as home 
            // Returns: nothing
            if (Main._saveLog)
                DebugLog("Set Home");
            return GetStr(":SH#", eCMD.NONE);
        }

        public void SetPark()
        {
            // :SPc#                 Set current position as park
            //         :SPr#                 Set ra axis's Marked initial position as park
            //         :SPd#                 Set dec axis's Marked initial position as park
            //         Returns: nothing
            //         Note: 
            //         "c": Set current position to the park position
            //         "r": Set ra axis's park position as Marked initial position 
            //         "d": Set dec axis's park position as Marked initial position
            //         "N/A#", Set failed
            if (Main._saveLog)
                DebugLog("Set Park");
            Get(":SPc#", eCMD.NONE);
        }

        public void Park()
        {
            if (Main._saveLog)
                DebugLog("Go Park");

            // Only one park wait may run at a time. A second Park while one is alive is ignored,
            // and the mount command is not resent.
            if (thrdPark_ != null)
            {
                if (thrdPark_.IsAlive) return;

                thrdPark_.Join(100);
                thrdPark_ = null;
            }

            // wait_ must be set before the thread starts, or the loop would exit at once.
            wait_ = true;
            Send(":MP1#", eCMD.NONE);
            FireEvent(eCMD.EVT_PARKBTN, "");
            // Short pause so the mount has begun moving before status is read; until then the
            // status may still contain "N".
            Thread.Sleep(100);

            thrdPark_ = new Thread(() =>
            {
                // This polls status back to back until it contains "N", StopMove clears wait_, or
                // the link loop ends.
                while (loop_ && wait_ == true)
                {
                    if (GetStatus().Contains("N"))
                    {
                        FireEvent(eCMD.EVT_PARKBTNTRUE, "");
                        break;
                    }
                }
            });
            thrdPark_.Start();
        }

        public eErrCode GetParkStatus(out bool bCanPark, out string strParkStatus)
        {
            eErrCode errCode = eErrCode.OK;
            string _strParkStatus = Get(":GPS#", eCMD.GET_PARK_STATUS);

            switch (_strParkStatus)
            {
                // "0#" means parking is possible. "1#" and "2#" block it, and IsPark takes "2#" as
                // parked. Any other reply is reported as "e#".
                case "0#":
                    bCanPark = true;
                    strParkStatus = _strParkStatus;
                    break;
                case "1#":
                case "2#":
                    bCanPark = false;
                    strParkStatus = _strParkStatus;
                    break;
                default:
                    bCanPark = false;
                    strParkStatus = "e#";
                    errCode = ParseErrCode(_strParkStatus);
                    break;
            }

            return errCode;
        }

        // called by UI status
        public string GetStatus()
        {
            return Get(":GU#", eCMD.GET_STATUS);
        }

        // 組合 slave mcu status ":Gm#" --> pier-side, interface & version
        // called by ui process main
        public string FwVer_Mount()
        {
            // The first five characters are the version number, so "1.24.00" appears in the
            // banner. Replies shorter than five leave the banner unchanged.
            string version = GetStr(":GV#", eCMD.GET_FWVER); // ex: 1.24.00#0000

            if (version.Length >= 5)
            {
                Main._currentVersion_SH = version;
                // Four-letter model names get one more leading space and two more after "_VERSION"
                // than other names.
                if (Main.hardwareModStr.Length == 4)
                {
                    Main.hardwareVerStr = @"    " +
                                Main.hardwareModStr + "_VERSION   " + version.Substring(0, 5);
                }
                else
                {
                    Main.hardwareVerStr = @"   " +
                                Main.hardwareModStr + "_VERSION " + version.Substring(0, 5);
                }
            }
            return version;
        }

        public string Model_Mount()
        {
            //:GVP#  Return product name information 
            //        Returns: string#
            // TMOUNT#
            return Main.hardwareModStr = GetStr(":GVP#", eCMD.GET_MODEL);
        }

        public string FwVer_MHC()
        {
            return Main._currentVersion_MHC = GetStr(":GMV#", eCMD.GET_FWVER); // ex: 1.24.01#0000
        }

        public string Model_MHC()
        {
            return GetStr(":GMVP#", eCMD.GET_MODEL);
        }

        public string SetTargetRA(int nRAD, int nRAM, int nRAS)
        {
            string strCmd = string.Format(
                ":Sr{0:D2}:{1:D2}:{2:D2}#", nRAD, nRAM, nRAS);
            return Get(strCmd, eCMD.SET_TARGET_RA);
        }

        public string GetTargetRA()
        {
            return Get(":Gr#", eCMD.GET_TARGET_RA);
        }

        public string SetTargetDec(
            int nDecD, int nDecM, int nDecS, bool bDecNegative)
        {
            string strCmd = string.Format(
                ":Sd{0}{1:D2}*{2:D2}:{3:D2}#",
                NegSymbol(bDecNegative), nDecD, nDecM, nDecS);

            return Get(strCmd, eCMD.SET_TARGET_DEC);
        }

        public string GetTargetDec()
        {
            return Get(":Gd#", eCMD.GET_TARGET_DEC);
        }


        public string SetGotoMinAltitude(int nAltitude)
        {
            // :Sh<ab>#              Set minimum altitude
            //          <ab>: degree of minimum altitude
            //          <ab> has a fixed format of minus sign plus two characters. 
            //          e.g: -20, -10, +02  
            //          Returns: nothing 
            if (nAltitude < 0)
                nAltitude = 0;
            if (nAltitude > 89)
                nAltitude = 89;

            string strCmd = string.Format(":Sh{0:D2}#", nAltitude);
            return Get(strCmd, eCMD.SET_GOTO_MIN_ALTITUDE);
        }

        public int GetGotoMinAltitude()
        {
            // :Gh#                   Get min altitude 
            //         Returns: <ab>#
            //         <ab>: degree of minimum altitude
            string strRet = Get(":Gh#", eCMD.GET_GOTO_MIN_ALTITUDE);

            // Only a three-character reply like "15#" is parsed; anything else, or a value outside
            // -30 to 89, returns 0.
            if (strRet.EndsWith("#") && strRet.Length == 3)
            {
                string c = strRet.Substring(0, 2);

                int altitude;

                if (Int32.TryParse(c, out altitude) &&
                    altitude >= -30 && altitude <= 89)
                {
                    return altitude;
                }
            }
            return 0;
        }

        public string ClearAlignData()
        {
            // :NSC#                 Clear align data
            //         Returns: success 1 , fail 0
            return Get(":NSC#", eCMD.SET_CLEARALIGNDATA);
        }

        public bool SetMaxMoveRate(int nMaxMoveRate)
        {
            // :SRl[d]#          Set Maximum Move Rate
            //         d: 2, 8, 16
            //         Returns -- 1 if successful; 0 if failed
            bool b = (Get(string.Format(":SRl{0:D}#", nMaxMoveRate), eCMD.SET_MAXMOVERATE) == "1#");
            // Only an exact "1#" counts as success, and only then are listeners told the new
            // maximum.
            if (b)
            {
                FireEvent(eCMD.SET_MAXMOVERATE, nMaxMoveRate.ToString());
            }
            return b;
        }

        public int GetMaxMoveRate()
        {
            // :GRl#                    Get Maximum Move Rate
            //         Returns: Max Move Rate
            string strRet = GetStr(":GRl#", eCMD.GET_MAXMOVERATE);
            try
            {
                return Convert.ToInt32(strRet);
            }
            catch
            {
                return 0;
            }
        }
        // :GRV#                  Get the current move rate
        //         Returns: "sss.ss#"
        //        "0000.00#"--0.125X
        //        "0000.50#"--1.0X
        //        "0001.00#"--2.0X
        //        "0002.00#"--4.0X
        //        "0004.00#"--8.0X
        //        "0008.00#"--16.0X
        public int GetMoveRate()
        {
            string strRet = GetStr(":GRV#", eCMD.GET_MOVE_RATE);
            try
            {
                // The reply is parsed as a double and rounded to an int, so "0000.50" gives 0 and
                // "0002.00" gives 2.
                return Convert.ToInt32(Convert.ToDouble(strRet, System.Globalization.CultureInfo.InvariantCulture));
            }
            catch
            {
                return 0;
            }
        }

        // :SBz[d]#              Set Beep mode
        //         d:	0 Enable goto and alignment beep
        //		1 Disable goto beep
        //		2 Disable alignment beep
        //		3 Disable goto and alignment beep
        //         Returns: nothing
        public string SetBeepMode(int nBeepMode)
        {
            string modeStr = string.Format("{0:D}", nBeepMode);
            if (Main._saveLog)
                DebugLog("Set Beep Mode", modeStr);
            return Get(":SBz" + modeStr + "#", eCMD.SET_BEEPMODE);
        }

        public int GetBeepMode()
        {
            // :Gbz#              Get Beep mode
            //         Returns
            //         d:	0 Enable goto and alignment beep
            //		1 Disable goto beep
            //		2 Disable alignment beep
            //		3 Disable goto and alignment beep
            //         Returns: nothing
            string strRet = GetStr(":GBz#", eCMD.GET_BEEPMODE);

            try
            {
                return Convert.ToInt32(strRet);
            }
            catch
            {
                return 0;
            }
        }

        public string SetMeridianFlipBehavior(bool benableMeridianFlip, bool bContinueTrack, int nAngle)
        {
            // Angle 8 with both flags on gives "11+08", and -8 with both off gives "00-08". It is
            // sent after ":STa".
            string c = string.Format(@"{0:D}{1:D}{2}{3:D}{4:D}", // ":STabcdd#"
                benableMeridianFlip ? 1 : 0, //a
                bContinueTrack ? 1 : 0, // b
                (nAngle >= 0) ? '+' : '-', // c
                Math.Abs(nAngle / 10), // dd
                Math.Abs(nAngle % 10)); // dd
            if (Main._saveLog)
                DebugLog("Set Meridian Flip", c);
            return Get(":STa" + c + "#", eCMD.SET_MERIDIANFLIP);
        }

        //:GTa#                  Get Meridian Flip Behavior
        //Return:  abcdd#
        //a: Enable Meridian Flip
        //0: Closed Meridian Flip Auto
        //1: Open Meridian Flip Auto
        //b: Readjust tracking after Meridian Flip
        //0: Closed Continue Track
        //1: Open Continue Track
        //c: + Degrees or -Degrees
        //“+” Forward; “ - “ Back
        //dd: Value Range:00-30    (Set Integer)
        //eg. :  00+30#  01-08# means Closed Meridian Flip Auto，Closed Continue Track，and  turn back 0.8 Degrees，
        //11+30# means Open Meridian Flip Auto，Open Continue Track，and forward 3.0 Degrees
        public string GetMeridianFlipBehavior()
        {
            return Get(":GTa#", eCMD.GET_MERIDIANFLIP);
        }

        //:GLC#                  Get if taking account of altitude limit in Line Computing
        //
        //Return:  0# or 1#
        //0# : Don’t take account of altitude limit in Line Computing
        //1# : take account of altitude limit in Line Compu
        public string GetAltitudeLimitEnable()
        {
            return Get(":GLC#", eCMD.GET_ALTITUDELIMITENABLE);
        }



        //:SLCt#                   Set if taking account of altitude limit in Line Computing
        //
        //Return:  None
        //:SLC0#: Don’t take account of altitude limit in Line Computing
        //:SLC1#: take account of altitude limit in Line Compug#

        public string SetAltitudeUpperLimit(int nAngle)
        {
            // :Soddf#                  Set upper bound for altitude in align stage
            //         Returns: nothing
            //         d: decade
            //         f: unit
            //         Example: :So45#: set upper bound for altitude as 45 degree.
            //         Note: 
            //         This parameter is used to avoid abnormal matching point. Mount will beep 
            //         to warn that abnormal point occurs when automatic alignment is enabled, 
            //         and new matching point will not be confirmed.
            string limit = string.Format(
                @"{0:D}{1:D}",
                nAngle / 10, nAngle % 10);
            if (Main._saveLog)
                DebugLog("Set Altitude Upper Limit", limit);
            return Get(":So" + limit + "#", eCMD.SET_ALTITUDEUPPERLIMIT);
        }

        public int GetAltitudeUpperLimit()
        {
            // :Go#                   Get upper bound for altitude in align stage
            //         Returns: se.ff#
            //         s : decade
            //         e : unit
            //         f : decimal fraction, e.g: 8.53 means to get the value '8.53'

            string strRet = GetStr(":Go#", eCMD.GET_ALTITUDEUPPERLIMIT);

            try
            {
                // A fractional reply such as "8.53" cannot be parsed as an int and returns -1.
                return Convert.ToInt32(strRet);
            }
            catch
            {
                return -1;
            }
        }

        public string SetAltitudeLowerLimit(int nAngle)
        {
            // :Shab#                  Set lower bound for altitude for goto, Unit: degree
            //         Returns: nothing
            //         a: "+" or "-"
            //         b: Integer, value range: [-30, 09]
            //         Example: :Sh02#: Set lower bound for altitude as 2 degree. Mount will firstly 
            //         goto an upper enough point and then the point of target celestial body
            string limit = string.Format(
                @"{0}{1:D}{2:D}", NegSymbol(nAngle < 0),
                Math.Abs(nAngle) / 10, Math.Abs(nAngle) % 10);
            if (Main._saveLog)
                DebugLog("Set Altitude Lower Limit", limit);
            return Get(":Sh" + limit + "#", eCMD.SET_ALTITUDELOWERLIMIT);
        }

        public int GetAltitudeLowerLimit()
        {
            // :Gh#                   Get lower bound for altitude for goto
            //         Returns: sab#
            //         s: sign
            //         a: 10-unit
            //         b: 1-unit

            string strRet = GetStr(":Gh#", eCMD.GET_ALTITUDELOWERLIMIT);

            try
            {
                // A reply with a sign or a fraction that Convert cannot parse returns -1.
                return Convert.ToInt32(strRet);
            }
            catch
            {
                return -1;
            }
        }

        public string EnableAltitudeLimit(bool bEnable)
        {
            // :SLE#                 Enable taking account of altitude limit in Line Computing
            //         :SLD#                 Disable taking account of altitude limit in Line Computing
            //         Returns: nothing
            if (Main._saveLog)
            {
                if (bEnable)
                    DebugLog("Enable Altitude Limit");
                else
                    DebugLog("Disable Altitude Limit");
            }
            return Get(bEnable ? ":SLE#" : ":SLD#", eCMD.SET_ALTITUDELIMIT);
        }

        public string GetLoadMode()
        {
            // :GvM#                 get load mode
            // Returns
            // 0#    Heavy mode
            // 1#    Normal mode
            // 2#    Lgiht mode
            return Get(":GvM#", eCMD.GET_LOADMODE);
        }
        public string GetEquipmentMode()
        {
            //status = :GEM#
            //F3# - Programming mode
            //AZ # Azimuth Mode
            //AP # Equatorial Mode
            
            if (Main._eINTERFACE == Main.eINTERFACE.Serial) serial_.Write(check_curmode, 0, check_curmode.Length);
            return Get(":GEM#", eCMD.GET_EQUIPMENTMODE);
        }

        public string SetEquipmentMode(bool bMode)
        {
            // :AP#                 Equatorial German-type
            // :AA#                 Azimuth

            if (Main._saveLog)
            {
                if (bMode)
                    DebugLog("Switch To Equatorial Mode");
                else
                    DebugLog("Switch To Altazimuth Mode");
            }
            return Get(bMode ? ":AP#" : ":AA#", eCMD.GET_EQUIPMENTMODE);
        }

        public string GetReverseOutputAngle()
        {
            // :GRPI#                 Get rotation angle of mount base
            // Returns: integer#
            return GetStr(":GRPI#", eCMD.NONE);
        }

        public void SetReverseOutputAngle(int angle)
        {
            //:SRPI  Set rotation angle of mount base（will be clear when power off）
            //       58#
            //       Value range: (-60~60)°
            Send(":SRPI" + angle.ToString() + "#", eCMD.NONE);
        }

        public string GetCurrentProtect()
        {
            //:GCPI#  Get current protection value
            //Return:
            //“XXX#”  XXX is floating-point numbers with a value range of 5~25。
            return GetStr(":GCPI#", eCMD.NONE);
        }

        public void SetCurrentProtect(double current)
        {
            //:SCPI  Set Current Protect (will be clear when power off）。
            //       XXX#
            //Value range: (5~25)
            Send(":SCPI" + current.ToString() + "#", eCMD.NONE);
        }

        public string GetTempProtect()
        {
            //:GTPI#
            //Return:
            //“XXX#”  XXX is floating-point numbers with a value range of 50~100。
            return GetStr(":GTPI#", eCMD.NONE);
        }

        public void SetTempProtect(double temp)
        {
            // :STPI   Set temperature protection effective values (will be clear when 
            //        power off）.
            // Value: XXX#
            //          XXX  floating-point numbers with a value range of 50~100。
            Send(":STPI" + temp.ToString() + "#", eCMD.NONE);
        }

        public string GetRAStatus()
        {
            //:GIS01#
            //Return: a#
            //a = 0:   Normal state
            //a = 1:   Angular over-speed protection
            //a = 2:   Step Error
            //a = 4:   Over current protection
            //a = 8:   Over-temperature protection
            //a = 16： Live Support
            //a = 32： Unsafe
            //a = 64： Abnormal Angular speed setted
            //a = 255: Unknow Error
            return GetStr(":GIS01#", eCMD.GET_RASTATUS);
        }

        public string GetDecStatus()
        {
            //:GIS02#
            //Return: a#
            //a = 0:   Normal state
            //a = 1:   Angular over-speed protection
            //a = 2:   Step Error
            //a = 4:   Over current protection
            //a = 8:   Over-temperature protection
            //a = 16： Live Support
            //a = 32： Unsafe
            //a = 64： Abnormal Angular speed setted
            //a = 255: Unknow Error
            return GetStr(":GIS02#", eCMD.GET_DECSTATUS);
        }

        public string GetTotalStatus()
        {
            //:GES#
            //Return: a#
            //a = 0:   Normal state
            //a = 1:   RA Axis Error
            //a = 2:   DEC Axis Error
            //a = 4:   Both Error
            return GetStr(":GES#", eCMD.GET_TOTALSTATUS);
        }

        public void ClearMotorErrorFlag()
        {
            // :RstErr#
            // Clear Motor Error Flag
            Get(":RstErr#", eCMD.NONE);
        }

        public string Type()
        {
            //:GVP#  Return product name information 
            //Returns: string# 
            return GetStr(":GVP#", eCMD.GET_TYPE);
        }

        public eErrCode GoToTarget(
            int nRAD, int nRAM, int nRAS, int nDecD, int nDecM, int nDecS, bool bDecNegative)
        {
            // :SMeqdd:mm:ss&snndd*mm:ss# Set target RA and Dec and goto
            //
            // Negative: if the minus sign is contained in the last prefix
            string gotoStr = string.Format(
                "{0:D2}:{1:D2}:{2:D2}&{3}{4:D2}*{5:D2}:{6:D2}",
                nRAD, nRAM, nRAS, NegSymbol(bDecNegative), nDecD, nDecM, nDecS);
            if (Main._saveLog)
                DebugLog("Set Goto Target", gotoStr);
            string resultString = Get(":SMeq" + gotoStr + "#", eCMD.SET_TARGET_RADEC);
            // Only "1#" is success and "0#" a rejection. An "eN#" code is returned to the caller,
            // and any other text throws, because ParseErrCode would map it to OK.
            if (resultString== "1#") return eErrCode.OK;
            if (resultString== "0#")
                throw new InvalidOperationException("SlewToCoordinates: mount rejected GoTo");

            var errCode = ParseErrCode(resultString);
            if (errCode == eErrCode.OK)
                throw new InvalidOperationException("SlewToCoordinates: unexpected GoTo response: " + resultString);

            return errCode;
        }

        public int MoveRate
        {
            get { return config_.MoveRate; }
            // set move_rate 1~9
            set
            {
                // The level is stored in config before it is sent, so the stored value may be
                // outside the 0–9 that SetMoveRate clamps to.
                config_.MoveRate = value;
                SetMoveRate(value);
            }
        }

        public bool IsPark()
        {
            bool bCanPark = false;
            string strParkStatus = null;

            GetParkStatus(out bCanPark, out strParkStatus);
            // Each call queries the mount and overwrites the cached isPark_; only "2#" counts as
            // parked.
            isPark_ = (strParkStatus == "2#");

            return isPark_;
        }

        public string ComPort
        {
            get { return config_.ComPort; }
            set { config_.ComPort = value; }
        }

        public string WifiAddress
        {
            get { return config_.WifiAddress; }
            set { config_.WifiAddress = value; }
        }

        public void SetSetupOpen(bool open)
        {
            this.setupOpen_ = open;
        }
        #endregion Utilities & Properties 

        private void LoopThread()
        {
            int errCount = 0;
            bool _attitudeFetched = false;
            int _lastAttitudeTick = 0;

            // This status poll runs on its own thread. Every FireEvent below runs handlers on this
            // thread, not on the UI thread.
            while (loop_)
            {
                string status = GetStatus();

                // error >= 3 times it means connect fail so invoke EVT_CONNECT with value 0
                if (status == "")
                {
                    // means get no response
                    errCount++;
                    if (errCount >= 3)
                    {
                        // Clearing loop_ first makes this loop and the park thread leave their
                        // while conditions. The Join on thrdLoop_ is this same thread and so just
                        // waits out its 100 ms.
                        if (Main._isConnected)
                        {
                            loop_ = false;
                            Main._isConnected = false;

                            if (thrdLoop_ != null)
                            {
                                thrdLoop_.Join(100);
                                thrdLoop_ = null;
                            }
                            if (thrdPark_ != null)
                            {
                                thrdPark_.Join(100);
                                thrdPark_ = null;
                            }

                            CloseInterface();
                            // The message box must be raised through Invoke because this code runs
                            // off the UI thread.
                            Main.Instance.Invoke((Action)(() =>
                            {
                                GUtil.MsgBox(Main.Instance, "badconerror", false);
                            }));
                        }
                        else
                        {
                            loop_ = false;
                            CloseInterface();
                        }
                        // EVT_CONNECT "0" is fired even when Main had already marked the link as
                        // down, so listeners always learn of the close.
                        FireEvent(eCMD.EVT_CONNECT, "0");
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
                }
                else
                {
                    errCount = 0;

                    FireEvent(eCMD.EVT_STATUS, status);
                    bool b = false;

                    if (eErrCode.OK == GetTrackingStatus(out b))
                    {
                        FireEvent(eCMD.EVT_TRACKING_STATUS, b.ToString());
                    }
                    int now = Environment.TickCount;
                    // With a network link and the setup dialog open, position queries run at most
                    // once per 3000 ms. In every other case they run on each pass. The uint cast
                    // keeps the interval right across a TickCount wrap.
                    if (Main._eINTERFACE != Main.eINTERFACE.NetWork || !setupOpen_ || !_attitudeFetched ||
                        (uint)(now - _lastAttitudeTick) >= 3000)
                    {
                        strRA_ = GetRA();
                        strDec_ = GetDec();
                        strAZ_ = GetAZ();
                        strAL_ = GetAL();
                        strLST_ = GetLST();
                        _lastAttitudeTick = now;
                        // After the first refresh this flag stays true, so the 3000 ms throttle
                        // applies from then on whenever the network and setup conditions hold.
                        _attitudeFetched = true;
                    }


                    // One status cycle per second. The cached strRA_, strDec_, strAZ_, strAL_ and
                    // strLST_ served by the Get*String methods are at most this old, or older when
                    // throttled.
                    Thread.Sleep(1000);
                }
            }
        }

        public Iface iface_;
        public SerialPort serial_ = new SerialPort();

        private object lock_ = new object();
        private string lastIoError_ = "";
        private string lastConnectError_ = "";
        /// <summary>
        /// Sent raw over serial by GetEquipmentMode.
        /// </summary>
        private readonly byte[] check_curmode = { 0xEE, 0xEF, 0xF3, 0xEF, 0xEE };

        #region Access methods used by Setup dialog
        /// <summary>
        /// Open Comport
        /// </summary>
        /// <returns> returns true if COM port opened otherwise returns false</returns>

        public bool OpenComPort()
        {
            try
            {
                if (!serial_.IsOpen)
                {
                    // Port settings are applied only while closed; changing them on an open port
                    // would not reconnect. The mount link is 115200 8N1 with CRLF line endings and
                    // 500 ms read and write timeouts.
                    serial_.PortName = config_.ComPort;
                    serial_.BaudRate = 115200;
                    serial_.DataBits = 8;
                    serial_.StopBits = System.IO.Ports.StopBits.One;
                    serial_.Parity = System.IO.Ports.Parity.None;
                    serial_.ReadTimeout = 500;
                    serial_.WriteTimeout = 500;
                    serial_.NewLine = "\r\n";
                    serial_.Open();
                }
            }
            catch
            {
                if (serial_.IsOpen)
                {
                    serial_.Close();
                }
            }
            return serial_.IsOpen;
        }

        /// <summary>
        /// This method closes the com port if it is open.
        /// </summary>
        private void CloseComPort()
        {
            if (serial_.IsOpen)
            {
                serial_.Close();
            }
        }

        /// <summary>
        /// Open the serial port, TCP socket or bluetooth interface.
        /// bThrow = true throws when the address or port is empty.
        /// </summary>
        /// <returns>true if the interface is open</returns>
        private bool OpenInterface(bool bThrow)
        {
            switch (Main._eINTERFACE)
            {
                case Main.eINTERFACE.Serial:
                    if (bThrow && string.IsNullOrEmpty(config_.ComPort))
                    {
                        // For Hand-Pad
                        throw new ArgumentException("Empty com port");
                    }
                    iface_ = new ISerial(serial_);
                    break;
                case Main.eINTERFACE.NetWork:
                    // The network address is taken from the main form's text box when that exists.
                    // The stored address is kept only when there is no form or no text.
                    config_.WifiAddress = Main.Instance?.textNetWork?.Text?.Trim() ?? config_.WifiAddress;
                    if (bThrow && string.IsNullOrWhiteSpace(config_.WifiAddress))
                    {
                        // For Hand-Pad
                        throw new ArgumentException("Empty network ip");
                    }
                    iface_ = new IWifi();
                    break;
                case Main.eINTERFACE.Bluetooth:
                    iface_ = new IBle();
                    break;
                default:
                    return false;
            }

            // Open reads the port or address from config_, so the assignments above must come
            // first.
            iface_.Open(config_);
            return iface_.IsOpen;
        }

        /// <summary>
        /// Close Interface Serial or NetWork
        /// </summary>
        private void CloseInterface()
        {
            try
            {
                // Closing always leaves bootloader mode, and close errors are swallowed so that
                // iface_ is still nulled.
                Main._isBootloader = false;
                if (iface_ != null) iface_.Close();
            }
            catch
            {
            }
            iface_ = null;
        }

        /// <summary>
        /// Connect interface without Control UI
        /// </summary>
        /// <param name="value">connect true or disconnect false</param>
        /// <param name="bThrow">catch exception or not</param>
        /// <returns>success return value ,fail return opposite value</returns>
        public bool Connect(bool value, bool bThrow)
        {
            lastConnectError_ = "";
            lastIoError_ = "";

            // Asking for the state already in force, or any request during an upgrade, returns the
            // requested value without touching the link.
            if ((IsConnected() == value) || Main.IsUpgrading) return value;

            // It's a disconnect request
            if (!value)
            {
                // Worker threads are stopped before the interface closes, so no poll is left
                // writing to a closed port.
                StopWorkerThreads();
                CloseInterface();
                FireEvent(eCMD.EVT_CONNECT, "0");
                return false;
            }

            if (!OpenInterface(bThrow))
            {
                switch (Main._eINTERFACE)
                {
                    case Main.eINTERFACE.Serial:
                        string serialError = ISerial.LastOpenError;
                        if (string.IsNullOrWhiteSpace(serialError))
                        {
                            lastConnectError_ = string.Format(
                                "Failed to open COM port ({0}).", config_.ComPort);
                        }
                        else
                        {
                            lastConnectError_ = string.Format(
                                "Failed to open COM port ({0}): {1}", config_.ComPort, serialError);
                        }
                        break;
                    case Main.eINTERFACE.NetWork:
                        lastConnectError_ = "Failed to open network socket.";
                        break;
                    case Main.eINTERFACE.Bluetooth:
                        lastConnectError_ = "Failed to connect bluetooth interface.";
                        break;
                    default:
                        break;
                }
                return false;
            }

            // The mode query comes first. A mount in the bootloader answers with "F3" or
            // "Updating" instead of a mode, and that reply decides the whole connect path.
            string eqMountMode = GetEquipmentMode();

            // In bootloader state the link counts as connected, but no status thread is started,
            // so no normal commands are polled while upgrading.
            if (eqMountMode.Contains("F3") || eqMountMode.Contains("Updating"))
            {
                if (!Main._mainInitialize)
                {
                    Thread.Sleep(500);
                }

                Main._isBootloader = true;
                FireEvent(eCMD.EVT_CONNECT, "1");
                return true;
            }

            // Model_Mount and FwVer_Mount also store the model and version strings on Main. They
            // must run before the loop thread starts using the link.
            bool mcuCommOk = (Model_Mount().Length > 0) && (FwVer_Mount().Length > 0);
            // m command, 0~700 ms initial
            if (Main._eINTERFACE == Main.eINTERFACE.NetWork)
            {
                // Over the network the hand-controller version must also answer before the link
                // counts as up.
                mcuCommOk = mcuCommOk && (FwVer_MHC().Length > 0);
            }

            if (mcuCommOk)
            {
                // The 500 ms pause happens only before Main has finished initializing; later
                // reconnects skip it.
                if (!Main._mainInitialize)
                {
                    Thread.Sleep(500);
                }

                loop_ = true;
                thrdLoop_ = new Thread(() => { LoopThread(); });
                thrdLoop_.Start();
                FireEvent(eCMD.EVT_CONNECT, "1");
                return true;
            }

            // When the mount does not answer, the opened port is closed so IsConnected stays false
            // for the next attempt.
            CloseInterface();
            if (Main._eINTERFACE == Main.eINTERFACE.Serial && string.IsNullOrWhiteSpace(lastIoError_))
            {
                lastConnectError_ = "COM port opened but mount did not reply to firmware query.";
            }
            else if (Main._eINTERFACE == Main.eINTERFACE.Serial)
            {
                lastConnectError_ = string.Format(
                    "Serial communication failed: {0}", lastIoError_);
            }

            if (bThrow)
            {
                // For Hand-Pad
                throw new ArgumentException("Check device failed");
            }
            return false;
        }

        public void StopWorkerThreads()
        {
            // Clearing loop_ is what ends both LoopThread and the park wait. Each Join waits at
            // most 100 ms, and the reference is dropped even if the thread has not yet exited.
            loop_ = false;
            if (thrdLoop_ != null)
            {
                thrdLoop_.Join(100);
                thrdLoop_ = null;
            }
            if (thrdPark_ != null)
            {
                thrdPark_.Join(100);
                thrdPark_ = null;
            }
        }
        #endregion Access methods used by Setup dialog
        #region  interop for MouseWheel 
        // ported from winuser.h (32bit Win7 x86public)
        struct Message
        {
            public IntPtr hWnd;
            public uint msg;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public System.Drawing.Point pt;
        }
        #endregion
    }
}
