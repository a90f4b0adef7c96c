/*
 * Windows Forms dialog that downloads the newest SH20 and MHC firmware images from an HTTP index,
 * compares their versions with the ones the connected mount reports, and streams a chosen image to
 * the device in numbered packets. On open, a background task picks a writable cache folder and
 * downloads one image per prefix. When that task ends, the version boxes are filled and the
 * matching update buttons are enabled. An upgrade stops the app's polling threads, hooks the
 * serial or socket receive event and sends an entry command. Every reply then goes through
 * updateEvent_AnalysisReplyMsg, which sends the next packet, resends the current one or finishes,
 * while two UI timers retry when the device is silent. The packet counters, the file name buffer
 * and _isUpdating are shared by all these handlers, so updateEvent_CheckFirmware must fill them
 * before the first packet is sent.
 */
using System;
using System.Linq;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Drawing;
using ASCOM.TMount;


namespace ASCOM.TMount
{
    public class UpdateEvent : Form
    {
        /// <summary>
        /// True when the running or last started upgrade is for SH. The click handlers set it, and
        /// the timers and the close handler read it to decide which path to resume or release.
        /// </summary>
        private bool _isUpgSH = false;
        /// <summary>
        /// Latch that makes the F2 reply be acted on once per dialog. Nothing in this form clears
        /// it, so later F2 replies are ignored.
        /// </summary>
        private bool _isDesignUpgArea = false;
        /// <summary>
        /// When true, socket framing with 4086-byte packets is used; when false, serial framing
        /// with 2048-byte packets. CheckUserOption sets it from the active interface, and each Exec
        /// method sets it again.
        /// </summary>
        private bool _isNetworkInterface = false;
        /// <summary>
        /// Only IDLE and BUSY are assigned here. An Exec method sets BUSY, and TransferFinish,
        /// ConnectInterrupt or an exhausted retry puts it back to IDLE. Progress updates and
        /// reply-timer restarts happen only while BUSY.
        /// </summary>
        private UpdateState _isUpdating = UpdateState.IDLE;
        /// <summary>
        /// Byte count of the last packet, computed by updateEvent_CheckFirmware. It equals a full
        /// packet when the file size is an exact multiple of the packet size.
        /// </summary>
        private int _updatemsg_taillen = 0;
        /// <summary>
        /// Digit taken from the image file name. Its parity picks the one-part or two-part command
        /// in the F2 handling and the third byte of update_stm_flash.
        /// </summary>
        private int _updatemsg_versionnum = 0;
        /// <summary>
        /// Bytes sent so far. The progress bar divides this by _updatemsg_generallen.
        /// </summary>
        private int _updatemsg_currentlen = 0;
        private int _updatemsg_generallen = 0;
        /// <summary>
        /// Zero-based index of the last packet, that is, the packet count minus one.
        /// </summary>
        private int _updatemsg_generalserialnum = 0;
        /// <summary>
        /// Index of the packet to send next. It advances only on a busy or Correct reply, so a
        /// resend reuses the same index.
        /// </summary>
        private int _updatemsg_currentserialnum = 0;
        /// <summary>
        /// A full socket frame body is 2 head + 4086 data + 4 checksum + 2 serial + 2 tail = 4096
        /// bytes, which is this total. The serial path instead sends 4096 / 2 = 2048 data bytes per
        /// packet.
        /// </summary>
        private const int _updatepacket_totallen = 4096;
        /// <summary>
        /// Data bytes per socket packet. It is also the stride used to seek in the file for MHC,
        /// and for SH over the network.
        /// </summary>
        private const int _updatepacket_actuallen = 4086;
        /// <summary>
        /// True while GetFirmwareInfoAsync runs. It blocks closing and stops the close handler from
        /// clearing the cache folder.
        /// </summary>
        private bool _firmwareLoading = false;
        /// <summary>
        /// Number of prefixes whose download succeeded. Zero makes GetMissingFirmwareText report
        /// that no firmware info was fetched.
        /// </summary>
        private int _firmwareDownloadedCount = 0;
        /// <summary>
        /// Consecutive failed attempts to reopen the port. The pre-increment check against
        /// _connectMaxRetry abandons the upgrade on the eleventh failure.
        /// </summary>
        private int _connectRetryCount = 0;
        private const int _connectMaxRetry = 10;
        /// <summary>
        /// Timeouts in milliseconds for TimeoutWebClient: 15 s for each index request and 120 s for
        /// each firmware file.
        /// </summary>
        private const int _firmwareIndexTimeoutMs = 15000;
        private const int _firmwareDownloadTimeoutMs = 120000;
        /// <summary>
        /// Minimum time the searching text stays visible, so a quick check does not make it flash.
        /// </summary>
        private const int _firmwareCheckingMinMs = 1500;
        public static string _firmwareBaseUrl = "http://192.168.1.26:8080/firmware/mount/SH20/";
        /// <summary>
        /// GetFirmwareBaseUrl picks this address when the UI language is zh-CN. It is also the
        /// fallback when the external address is blank.
        /// </summary>
        public static string _firmwareInternalUrl = "http://203.0.113.10:8058/firmware/mount/SH20/";
        /// <summary>
        /// Picked by GetFirmwareBaseUrl for every language other than zh-CN.
        /// </summary>
        public static string _firmwareExternalUrl = "http://203.0.113.20:8058/firmware/mount/SH20/";
        /// <summary>
        /// ASCII command that starts an SH upgrade over serial. The next two fields are the socket
        /// commands for SH and for MHC.
        /// </summary>
        private string _updateserial_SH = ":Update#";
        private string _updatenetwork_SH = ":Update01#";
        private string _updatenetwork_MHC = ":Update02#";
        /// <summary>
        /// Full path of the SH image in the cache folder, or empty when there is none.
        /// _updatepacketversion_SH holds its bare file name for the version display.
        /// </summary>
        private string _updatepacketpath_SH = "";
        private string _updatepacketversion_SH = "";
        /// <summary>
        /// Matched against cached file names and against updatemsg_filename to send packets down
        /// the SH or the MHC path.
        /// </summary>
        private string _updatepacketprefix_SH = "SH20";
        private string _updatepacketpath_MHC = "";
        private string _updatepacketversion_MHC = "";
        private string _updatepacketprefix_MHC = "MHC";
        /// <summary>
        /// Path of the image being sent. Each Exec method sets it, and the file is reopened for
        /// every packet.
        /// </summary>
        private string _updatemsg_filepath = "";
        /// <summary>
        /// Serial port name saved before the port is closed, so ConnectInterrupt can reopen the
        /// same port.
        /// </summary>
        private string _updatemsg_portname = "";
        /// <summary>
        /// The image's file name as ASCII, zero-padded to 32 bytes by updateEvent_CheckFirmware.
        /// Its prefix decides the packet path, and its character at index 10 gives the version
        /// digit.
        /// </summary>
        private byte[] updatemsg_filename = new byte[32];
        /// <summary>
        /// Scratch copy of the first 32 name bytes, used while handling F2.
        /// </summary>
        private byte[] updatemsg_namebuffer = new byte[32];
        /// <summary>
        /// Frame markers indexed by UpdateIndex. A continue pair wraps every packet except the
        /// last, and a finish pair wraps the last one. ProcessMHC uses the ESP pairs and ProcessSH
        /// over the socket uses the STM pairs.
        /// </summary>
        private readonly byte[][] updatesocket_group = new byte[][]
        {
            new byte[] {0xee, 0xe1},    //espcontinue_head
            new byte[] {0x1e, 0xee},    //espcontinue_tail
            new byte[] {0xee, 0xe2},    //espfinish_head
            new byte[] {0x2e, 0xee},    //espfinish_tail
            new byte[] {0xee, 0xe3},    //stmcontinue_head
            new byte[] {0x3e, 0xee},    //stmcontinue_tail
            new byte[] {0xee, 0xe4},    //stmfinish_head
            new byte[] {0x4e, 0xee},    //stmfinish_tail
        };
        /// <summary>
        /// Socket command sent after the last MHC packet, preceded by its 2-byte length.
        /// </summary>
        private readonly byte[] update_esp_flash = new byte[] { 0xee, 0x1e };
        /// <summary>
        /// Socket command sent after the last SH packet. TransferFinish overwrites its third byte
        /// with 1 or 2, so the array is shared mutable state.
        /// </summary>
        private readonly byte[] update_stm_flash = new byte[] { 0xee, 0x2e, 0x00 };
        /// <summary>
        /// Sent by UpdateInterrupt when a socket reply times out.
        /// </summary>
        private readonly byte[] update_unvalidreply = new byte[] { 0xee, 0x3e };
        /// <summary>
        /// Serial sequences. The bootloader sequence starts the transfer, onepart or twopart
        /// answers F2, and finish follows the last SH packet. The reply sequence is sent on
        /// timeout, and head and tail wrap each serial packet.
        /// </summary>
        private readonly byte[] update_usb_bootloader = new byte[] { 0xee, 0xef, 0xf2, 0xef, 0xee };
        private readonly byte[] update_usb_onepart = new byte[] { 0xee, 0xef, 0xe1, 0xef, 0xee };
        private readonly byte[] update_usb_twopart = new byte[] { 0xee, 0xef, 0xe2, 0xef, 0xee };
        private readonly byte[] update_usb_finish = new byte[] { 0xee, 0xef, 0xe3, 0xef, 0xee };
        private readonly byte[] update_usb_reply = new byte[] { 0xee, 0xef, 0xf4, 0xef, 0xee };
        private readonly byte[] update_usb_head = new byte[] { 0xee, 0xef, 0xe6 };
        private readonly byte[] update_usb_tail = new byte[] { 0xef, 0xee };
        /// <summary>
        /// Shared singletons. impl_.IsConnected gates every update button and Exec method, and
        /// impl_.iface_ must be open before any socket send.
        /// </summary>
        private Impl impl_ = Impl.Instance;
        private Setup setup_ = Setup.Instance;
        /// <summary>
        /// WinForms timers tick on the UI thread. updateTimer fires when a packet reply is missing,
        /// and connectTimer drives port reopening and handshake retries.
        /// </summary>
        private readonly System.Windows.Forms.Timer updateTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer connectTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Cache folder chosen by GetTheStoragePath on the background task. Until it is set,
        /// updateEvent_GetFirmwarePath returns empty.
        /// </summary>
        private string firmwareDir = "";
        /// <summary>
        /// The button disabled by SetUpgradeInProgress, plus its Enabled value from before the
        /// upgrade, which is restored when the upgrade ends.
        /// </summary>
        private Button _otherButtonDuringUpgrade = null;
        private bool _otherButtonEnabledBeforeUpgrade = true;
        private System.ComponentModel.IContainer components;
        private Button btnUpdateMHC;
        private NightProgressBar progressBarUpdate;
        private Label lbCurrentVersionMHC;
        private Label lbLastVersionMHC;
        private NightTextBox textBoxCurrentVersionMHC;
        private NightTextBox textBoxLastVersionMHC;
        private Label lbLastVersionSH;
        private Label lbCurrentVersionSH;
        private NightTextBox textBoxCurrentVersionSH;
        private NightTextBox textBoxLastVersionSH;
        private Button btnUpdateSH;
        /// <summary>
        /// Indexes into updatesocket_group; the numeric values must match the row order of that
        /// array.
        /// </summary>
        private enum UpdateIndex
        {
            ESPCONTINUE_HEAD = 0,
            ESPCONTINUE_TAIL = 1,
            ESPFINISH_HEAD = 2,
            ESPFINISH_TAIL = 3,
            STMCONTINUE_HEAD = 4,
            STMCONTINUE_TAIL = 5,
            STMFINISH_HEAD = 6,
            STMFINISH_TAIL = 7,
        };

        private enum UpdateState
        {
            IDLE = 0,
            BUSY = 1,
            FINISH = 2,
            WATTING = 3,
        };

        /// <summary>
        /// Writes to the console in Chinese when the UI language is zh-CN, and in English
        /// otherwise.
        /// </summary>
        private static void DebugOutput(string messageCN, string messageEN) { Console.WriteLine(Main.CurrentLanguage == "zh-CN" ? messageCN : messageEN); }

        /// <summary>
        /// Clamps the length instead of throwing. SafeSubstring("SH20_v1.2.5", 6, int.MaxValue)
        /// gives "1.2.5", and a null value or a start at or past the end gives an empty string.
        /// </summary>
        private static string SafeSubstring(string value, int startIndex, int length)
        {
            if (string.IsNullOrEmpty(value) || startIndex < 0 || startIndex >= value.Length)
            {
                return string.Empty;
            }

            return value.Substring(startIndex, Math.Min(length, value.Length - startIndex));
        }

        /// <summary>
        /// Takes the first digits.digits.digits run anywhere in text and parses it. "SH20_v1.2.5"
        /// yields 1.2.5, because SH20 has no dots. Blank text or no match returns false with a null
        /// version.
        /// </summary>
        private static bool TryGetFirmwareVersion(string text, out Version version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            Match match = _firmwareVersionRegex.Match(text);
            if (!match.Success)
            {
                return false;
            }

            return Version.TryParse(match.Groups[1].Value, out version);
        }

        /// <summary>
        /// Enables a button only when asked to and while the device is connected. The button held
        /// disabled by a running upgrade is left alone, so the version checks cannot re-enable it.
        /// </summary>
        private void SetFirmwareUpdateButton(Button button, bool enabled)
        {
            if (button == null) return;
            if (button == _otherButtonDuringUpgrade) return; // don't change state during upgrade
            button.Enabled = enabled && impl_.IsConnected();
        }

        /// <summary>Disable the other button (not the one being upgraded) while a firmware upgrade is running.</summary>
        private void SetUpgradeInProgress(bool upgSH, bool busy)
        {
            // Returns quietly once the form is disposed, since its controls can no longer be
            // touched.
            if (IsDisposed)
            {
                return;
            }
            // A call from a receive thread is queued to the UI thread with the same arguments. Any
            // failure to queue it, such as a missing handle, is ignored.
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action<bool, bool>(SetUpgradeInProgress), upgSH, busy); }
                catch { }
                return;
            }
            // Disable the OTHER button while upgrade is in progress
            Button otherButton = upgSH ? btnUpdateMHC : btnUpdateSH;
            if (busy)
            {
                // Only the first busy call records the state. A repeated busy call, such as when
                // ConnectInterrupt reruns an Exec method, cannot capture the already-disabled
                // value and leave the button off afterwards.
                if (_otherButtonDuringUpgrade == null)
                {
                    _otherButtonDuringUpgrade = otherButton;
                    _otherButtonEnabledBeforeUpgrade = otherButton.Enabled;
                    otherButton.Enabled = false;
                }
            }
            else if (_otherButtonDuringUpgrade != null)
            {
                // Restores what the button showed before the upgrade, not a freshly computed
                // state.
                _otherButtonDuringUpgrade.Enabled = _otherButtonEnabledBeforeUpgrade;
                _otherButtonDuringUpgrade = null;
            }
        }

        /// <summary>固件文件信息（包含下载URL）。</summary>
        public class FirmwareInfo
        {
            /// <summary>固件下载URL（绝对地址）。</summary>
            public string Url { get; set; }
            /// <summary>设备前缀，如 SH20 或 MHC。</summary>
            public string Prefix { get; set; }
            /// <summary>固件文件名，如 SH20_v1.2.5.bin。</summary>
            public string FileName { get; set; }
            /// <summary>固件版本号。</summary>
            public Version Version { get; set; }
            /// <summary>固件MD5校验（可选）。</summary>
            public string Md5 { get; set; }
            /// <summary>固件文件大小（字节，可选，用于校验）。</summary>
            public long Size { get; set; }
        }

        /// <summary>
        /// WebClient has no timeout setting of its own, so this subclass applies one to each
        /// request it creates. For HTTP, ReadWriteTimeout also limits stalls while the response
        /// body is read.
        /// </summary>
        private class TimeoutWebClient : WebClient
        {
            private readonly int _timeoutMs;
            public TimeoutWebClient(int timeoutMs)
                : base()
            {
                _timeoutMs = timeoutMs;
            }
            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest request = base.GetWebRequest(address);
                if (request != null)
                {
                    request.Timeout = _timeoutMs;
                    HttpWebRequest httpRequest = request as HttpWebRequest;
                    if (httpRequest != null)
                    {
                        httpRequest.ReadWriteTimeout = _timeoutMs;
                    }
                }
                return request;
            }
        }

        /// <summary>
        /// The buttons start disabled and the boxes show a searching message. GetFirmwareInfoAsync
        /// returns at its first await, so the form opens while downloads run and the version checks
        /// fill the boxes later. The timers are only configured here; an upgrade starts them.
        /// </summary>
        public UpdateEvent()
        {
            InitializeComponent();
            this.ShowIcon = false;
            CheckUserOption();
            CheckLocalGUtil();
            btnUpdateSH.Enabled = false;
            btnUpdateMHC.Enabled = false;
            InitializeVersionBoxes();
            ShowFirmwareChecking();
            GetFirmwareInfoAsync();
            updateEvent_TimerInitialize();
            this.FormClosed += UpdateForm_Closed;     
        }

        /// <summary>
        /// Returns the caller's no-device text when at least one image was downloaded, so a missing
        /// image for this prefix reads as a device problem. With zero downloads it reports that no
        /// firmware info was fetched.
        /// </summary>
        private string GetMissingFirmwareText(string defaultText)
        {
            if (_firmwareDownloadedCount > 0)
            {
                return defaultText;
            }
            return Main.CurrentLanguage == "zh-CN" ? "未获取到固件信息" : "No firmware info";
        }

        /// <summary>
        /// Asks Windows to paint the form and its children with double buffering, which reduces
        /// flicker when several boxes change text at once.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x02000000;  // WS_EX_COMPOSITED
                return cp;
            }
        }
        
        /// <summary>初始化版本显示框（只读）。</summary>
        private void InitializeVersionBoxes()
        {
            textBoxLastVersionSH.ReadOnly = true;
            textBoxCurrentVersionSH.ReadOnly = true;
            textBoxLastVersionMHC.ReadOnly = true;
            textBoxCurrentVersionMHC.ReadOnly = true;
        }

        /// <summary>显示“正在查找固件中...”。</summary>
        private void ShowFirmwareChecking()
        {
            string msg = Main.CurrentLanguage == "zh-CN" ? "正在查找固件中..." : "Searching firmware...";
            // The leading spaces indent the text inside the borderless boxes, matching the version
            // strings set later.
            textBoxLastVersionSH.Text = "    " + msg;
            textBoxCurrentVersionSH.Text = "    " + msg;
            textBoxLastVersionMHC.Text = "    " + msg;
            textBoxCurrentVersionMHC.Text = "    " + msg;
        }

        /// <summary>后台检查固件，避免阻塞窗体打开。</summary>
        private async void GetFirmwareInfoAsync()
        {
            // Set before any await, so closing is blocked from the first moment.
            _firmwareLoading = true;
            int startTick = Environment.TickCount;
            try
            {
                // GetFirmwareInfo does blocking HTTP and file work on a pool thread. The await
                // resumes on the UI thread, so the code after it may touch controls.
                await Task.Run(() => GetFirmwareInfo());
            }
            catch (Exception ex)
            {
                DebugOutput($"检查固件失败: {ex.Message}", $"Check firmware failed: {ex.Message}");
            }
            finally
            {
                // Pads the wait to at least 1500 ms: a check that took 400 ms waits 1100 ms more,
                // and one that took longer than 1500 ms waits nothing. Subtracting the two
                // TickCount values stays correct when the counter wraps.
                int elapsed = Environment.TickCount - startTick;
                int delay = _firmwareCheckingMinMs - elapsed;
                if (delay > 0)
                {
                    try { await Task.Delay(delay); } catch { }
                }
                _firmwareLoading = false;
                // Closing is blocked while loading, but disposal is still checked before the
                // controls are touched.
                if (!IsDisposed)
                {
                    CheckSHFirmware();
                    CheckMHCFirmware();
                }
            }
        }

        /// <summary>
        /// Handle user option settings, such as theme mode, serial/network interface selection
        /// </summary>
        private void CheckUserOption()
        {
            if (ThemeManager.CurrentTheme == ThemeMode.Night)
            {
                ThemeManager.ApplyTheme(this);
            }

            // The interface flag is read from Main only while connected. Otherwise it stays false,
            // meaning serial, until an Exec method sets it.
            if (App.Get().IsConnected())
            {
                _isNetworkInterface = Main._eINTERFACE == Main.eINTERFACE.NetWork;
            }
        }

        /// <summary>
        /// localized
        /// </summary>
        private void CheckLocalGUtil()
        {
            // Replaces the designer's English captions with localized text when GUtil.local is
            // set.
            if (GUtil.local)
            {
                this.Text = GUtil.fromid("update");
                this.btnUpdateSH.Text = GUtil.fromid("updatesh");
                this.lbLastVersionSH.Text = GUtil.fromid("lastversionsh");
                this.lbCurrentVersionSH.Text = GUtil.fromid("curversionsh");
                this.btnUpdateMHC.Text = GUtil.fromid("updatemhc");
                this.lbLastVersionMHC.Text = GUtil.fromid("lastversionmhc");
                this.lbCurrentVersionMHC.Text = GUtil.fromid("curversionmhc");
            }
        }

        /// <summary>
        /// Check SH firmware information: latest version matched with current version.
        /// </summary>
        private void CheckSHFirmware()
        {
            // This call also stores the found file name in _updatepacketversion_SH, which the next
            // line reads. If no SH image is found, that field keeps its earlier value, which is
            // empty on the first check.
            _updatepacketpath_SH = updateEvent_GetFirmwarePath(_updatepacketprefix_SH);
            string compatibleVersion = Path.GetFileNameWithoutExtension(_updatepacketversion_SH);
            // No SH image in the cache: show the missing text, grey out both labels and keep the
            // button off.
            if (string.IsNullOrEmpty(compatibleVersion))
            {
                textBoxLastVersionSH.Text = GetMissingFirmwareText(GUtil.fromid("nodevice"));
                textBoxCurrentVersionSH.Text = GUtil.fromid("nodevice");
                lbLastVersionSH.Enabled = false;
                lbCurrentVersionSH.Enabled = false;
                SetFirmwareUpdateButton(btnUpdateSH, false);
                return;
            }

            Version compatibleVersionValue;
            bool compatibleVersionValid = TryGetFirmwareVersion(compatibleVersion, out compatibleVersionValue);
            // If the name holds no parsable version, shows the text after the six characters of
            // SH20_v.
            textBoxLastVersionSH.Text = $"    SH20_VERSION {(compatibleVersionValid ? compatibleVersionValue.ToString() : SafeSubstring(compatibleVersion, 6, int.MaxValue))}";
            // In bootloader mode the device reports no version, so the button is offered whenever
            // a valid image exists.
            if (Main._isBootloader)
            {
                textBoxCurrentVersionSH.Text = "      BOOTLOADER MODE";
                SetFirmwareUpdateButton(btnUpdateSH, compatibleVersionValid);
            }
            else
            {
                Version currentVersionValue;
                if (!TryGetFirmwareVersion(Main._currentVersion_SH, out currentVersionValue))
                {
                    textBoxCurrentVersionSH.Text = GUtil.fromid("nodevice");
                    lbLastVersionSH.Enabled = false;
                    lbCurrentVersionSH.Enabled = false;
                    SetFirmwareUpdateButton(btnUpdateSH, false);
                    return;
                }
                textBoxCurrentVersionSH.Text = $"    SH20_VERSION {currentVersionValue.ToString()}";
                // The button is offered only for a strictly newer image. 1.2.5 over 1.2.4 enables
                // it; 1.2.5 against 1.2.5 or 1.3.0 leaves it off and greys out both labels.
                bool shUpgradable = compatibleVersionValid && compatibleVersionValue > currentVersionValue;
                SetFirmwareUpdateButton(btnUpdateSH, shUpgradable);

                if (!shUpgradable)
                {
                    lbLastVersionSH.Enabled = false;
                    lbCurrentVersionSH.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Check MHC firmware information: latest version matched with current version. 
        /// </summary>
        private void CheckMHCFirmware()
        {
            // MHC upgrades run only over the socket, so in serial mode the MHC button stays off
            // even when a newer image exists.
            bool isSerialMode = Main._eINTERFACE == Main.eINTERFACE.Serial;
            _updatepacketpath_MHC = updateEvent_GetFirmwarePath(_updatepacketprefix_MHC);
            string compatibleVersion = Path.GetFileNameWithoutExtension(_updatepacketversion_MHC);
            if (string.IsNullOrEmpty(compatibleVersion))
            {
                textBoxLastVersionMHC.Text = GetMissingFirmwareText(GUtil.fromid("noconnect"));
                textBoxCurrentVersionMHC.Text = GUtil.fromid("noconnect");
                lbLastVersionMHC.Enabled = false;
                lbCurrentVersionMHC.Enabled = false;
                SetFirmwareUpdateButton(btnUpdateMHC, false);
                return;
            }

            Version compatibleVersionValue;
            bool compatibleVersionValid = TryGetFirmwareVersion(compatibleVersion, out compatibleVersionValue);
            // The fallback here skips the five characters of MHC_v.
            textBoxLastVersionMHC.Text = $"     MHC_VERSION {(compatibleVersionValid ? compatibleVersionValue.ToString() : SafeSubstring(compatibleVersion, 5, int.MaxValue))}";
            if (Main._isBootloader)
            {
                textBoxCurrentVersionMHC.Text = "      BOOTLOADER MODE";
                SetFirmwareUpdateButton(btnUpdateMHC, compatibleVersionValid && !isSerialMode);
            }
            else
            {
                Version currentVersionValue;
                if (!TryGetFirmwareVersion(Main._currentVersion_MHC, out currentVersionValue))
                {
                    textBoxCurrentVersionMHC.Text = GUtil.fromid("noconnect");
                    lbLastVersionMHC.Enabled = false;
                    lbCurrentVersionMHC.Enabled = false;
                    SetFirmwareUpdateButton(btnUpdateMHC, false);
                    return;
                }
                textBoxCurrentVersionMHC.Text = $"     MHC_VERSION {currentVersionValue.ToString()}";
                bool mhcUpgradable = compatibleVersionValid && compatibleVersionValue > currentVersionValue && !isSerialMode;
                SetFirmwareUpdateButton(btnUpdateMHC, mhcUpgradable);

                if (!mhcUpgradable)
                {
                    lbLastVersionMHC.Enabled = false;
                    lbCurrentVersionMHC.Enabled = false;
                }
            }
        }

        private void UpdateEvent_Load(object sender, EventArgs e)
        {
        }

        /// <summary>Block closing while firmware download or upgrade is running.</summary>
        public bool IsCloseBlocked { get { return _firmwareLoading || Main.IsUpgrading; } }

        /// <summary>
        /// The base call raises FormClosing for subscribers first. The cancel is then forced while
        /// a download or an upgrade is running, whatever the close reason.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (IsCloseBlocked) { e.Cancel = true; return; }
        }


        /// <summary>
        /// Deletes the cached images, restores the locked button, releases Main's upgrade lock and
        /// reconnects if still connected. Finally it detaches the receive handler of the active
        /// interface.
        /// </summary>
        private void UpdateForm_Closed(object sender, FormClosedEventArgs e)
        {
            // clear cache data from cache folder
            if (!_firmwareLoading && Directory.Exists(firmwareDir))
            {
                ClearDirectory(firmwareDir);
            }
            // Passing false restores the locked button whichever prefix was being upgraded.
            SetUpgradeInProgress(_isUpgSH, false);
            // Release upgrade lock if still held (e.g. user closed form mid-upgrade)
            if (Main.IsUpgrading)
            {
                Main.SetUpgrading(false);
                // Reconnect via App (owner) so 'connected' is restored.
                if (impl_.IsConnected()) App.Get().Connect(false, false);
            }
            // unsubscribe callback function from serial port data received event
            if (Main._eINTERFACE == Main.eINTERFACE.NetWork)
            {
                Main.OnSocketReceived -= updateSocket_CallBack;
                return;
            }
            // Only the handler of the current interface is removed; the network branch returns
            // before this line.
            Main.serial_.DataReceived -= updateSerial_CallBack;
        }

        /// <summary>
        /// Initialize the update and connect timers.
        /// </summary>
        private void updateEvent_TimerInitialize()
        {
            // Two seconds before the first reply timeout. Each packet send resets the interval to
            // three seconds.
            this.updateTimer.Interval = 2000;
            this.updateTimer.Tick += (object s, EventArgs e) =>
            {
                updateEvent_UpdateInterrupt();
            };
            // One second between port reopen attempts in ConnectInterrupt.
            this.connectTimer.Interval = 1000;
            this.connectTimer.Tick += (object s, EventArgs e) =>
            {
                updateEvent_ConnectInterrupt();
            };
        }

        #region callback
        /// <summary>
        /// socket datareceived callback.
        /// </summary>
        /// <param name="data"> receive bytes datasource</param>
        private void updateSocket_CallBack(byte[] data)
        {
            // Bytes are decoded as ASCII so one string matcher serves both interfaces. Exceptions
            // are logged and do not leave the callback.
            try
            {
                string rawMessage = Encoding.ASCII.GetString(data);
                updateEvent_AnalysisReplyMsg(rawMessage);
            }
            catch (Exception ex)
            {
                DebugOutput($"处理网络升级数据失败: {ex.Message}", $"Process network update data failed: {ex.Message}");
            }
        }

        /// <summary>
        /// serialport datareceived callback.
        /// </summary>
        private void updateSerial_CallBack(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // ReadExisting returns whatever is buffered at that moment. The matcher's
                // exact-length checks expect exactly one reply per call.
                string rawMessage = Main.serial_.ReadExisting();
                updateEvent_AnalysisReplyMsg(rawMessage);
            }
            catch (Exception ex)
            {
                DebugOutput($"处理串口升级数据失败: {ex.Message}", $"Process serial update data failed: {ex.Message}");
            }
        }
        #endregion

        /// <summary>
        /// occurs after timeout while waiting serialport 'enter bootloader' reply msg.
        /// </summary>
        private void updateEvent_UpdateInterrupt()
        {
            #region reply msg default in bootloader
            // Over serial, sends the reply sequence once and leaves the timer stopped. Over the
            // socket, sends a length-prefixed invalid-reply frame and restarts the timer, so this
            // repeats every interval until a reply handler stops it.
            updateTimer.Stop();
            if (_isNetworkInterface == false)
            {
                updateEvent_SerialWrite(update_usb_reply);
                return;
            }

            // The 2-byte length becomes big-endian by reversing BitConverter's little-endian bytes
            // on a little-endian host. update_unvalidreply has 2 bytes, so the prefix is 00 02.
            byte[] lengthbuffer = BitConverter.GetBytes((Int16)update_unvalidreply.Length).Reverse().ToArray();
            updateEvent_SocketSend(lengthbuffer);
            updateEvent_SocketSend(update_unvalidreply);
            updateTimer.Start();
            #endregion
        }

        /// <summary>
        /// occurs after timeout while connecting mcu.
        /// </summary>
        private void updateEvent_ConnectInterrupt()
        {
            // The timer is stopped on entry. Every branch that continues restarts it explicitly,
            // and the give-up branches leave it stopped.
            connectTimer.Stop();
            try
            {
                // The port is open again. A BUSY upgrade is reset to IDLE and its Exec method
                // rerun, so the handshake restarts on the reopened port. The timer then keeps
                // ticking until a reply handler stops it.
                if (impl_.iface_.IsOpen)
                {
                    _connectRetryCount = 0;
                    if (_isUpdating == UpdateState.BUSY)
                    {
                        _isUpdating = UpdateState.IDLE;
                        if (_isUpgSH)
                        {
                             updateEvent_ExecSH(); 
                        }
                        else
                        {
                             updateEvent_ExecMHC();
                        }
                    }
                    // keep last connect timer
                    this.connectTimer.Interval = 1000;
                    connectTimer.Start();
                }
                else
                {
                    // Pre-increment means the eleventh consecutive failure ends the upgrade: BUSY
                    // is cleared, the other button is unlocked and Main's lock is released.
                    if (++_connectRetryCount > _connectMaxRetry)
                    {
                        _isUpdating = UpdateState.IDLE;
                        updateTimer.Stop();
                        SetUpgradeInProgress(_isUpgSH, false);
                        Main.SetUpgrading(false);
                        DebugOutput("打开升级串口失败，已停止重试", "Failed to open upgrade port, retries stopped");
                        return;
                    }
                    // Reopens the port name saved before the close, then sends the bootloader
                    // sequence.
                    Impl.Instance.config_.ComPort = _updatemsg_portname;
                    impl_.iface_.Open(Impl.Instance.config_);
                    updateEvent_SerialWrite(this.update_usb_bootloader);
                    this.connectTimer.Interval = 1000;
                    connectTimer.Start();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from Open or Write count as failed attempts against the same limit.
                DebugOutput($"升级串口连接异常: {ex.Message}", $"Upgrade port connection error: {ex.Message}");
                if (++_connectRetryCount > _connectMaxRetry)
                {
                    _isUpdating = UpdateState.IDLE;
                    updateTimer.Stop();
                    SetUpgradeInProgress(_isUpgSH, false);
                    Main.SetUpgrading(false);
                    connectTimer.Stop();
                    DebugOutput("升级串口连接失败，已停止重试", "Upgrade port connection failed, retries stopped");
                    return;
                }
                this.connectTimer.Interval = 1000;
                connectTimer.Start();
            }
        }

        /// <summary>
        /// 协议解析处理中心，通过应答字符串判断状态后执行相应处理,并发送新模式请求
        /// </summary>
        private void updateEvent_AnalysisReplyMsg(string msg)
        {
            //应答正确，处理进度
            if ((msg.Contains("busy")&&msg.Length == 4) || (msg.Contains("Correct") && msg.Length == 7))
            {
                // Contains combined with an exact length makes these whole-message matches. "busy"
                // or "Correct" acknowledges the last packet, so both timers stop and progress
                // advances.
                updateTimer.Stop();
                connectTimer.Stop();
                updateEvent_AnalysisProgress();
            }
            else if ((msg.Contains("reset") && msg.Length == 5 )|| (msg.Contains("Error") && msg.Length == 5 ))
            {
                updateTimer.Stop();           //停止定时器
                // reset or Error resends the packet at the current index, because the serial
                // number is not advanced.
                updateEvent_TransferContinue();
            }
            //完成强制关闭
            else if (msg.Contains("finish")|| msg.Contains("E3"))
            {
                // finish or E3 ends the upgrade: the timers stop, the button lock and Main's lock
                // are released, and the form is closed.
                updateTimer.Stop();
                connectTimer.Stop();
                SetUpgradeInProgress(_isUpgSH, false);
                Main.SetUpgrading(false);
                // Reconnect so Main resumes polling timer before closing
                if (impl_.IsConnected()) App.Get().Connect(false, false);
                // Close must run on the UI thread, so a call from a receive thread goes through
                // Invoke.
                if (this.InvokeRequired)
                {
                    this.Invoke(new Action(() =>
                    {
                        Close();
                    }));
                    return;
                }
            }
            //进入boot模式
            else if (msg.Contains("Updating") && msg.Length == 8 || msg.Contains("F3") && msg.Length == 2)
            {
                updateTimer.Stop();
                connectTimer.Stop();
                // Only records bootloader mode; no data is sent in this branch.
                Main._isBootloader = true;
            }
            //继续传输
            else if (msg.Contains("E1") || msg.Contains("E2")|| _isUpdating == UpdateState.BUSY && msg.Contains("1#") )
            {
                // E1 or E2, or any reply containing 1# while BUSY, sends the packet at the current
                // index.
                updateEvent_TransferContinue();
            }
            else if (msg.Contains("F2"))
            {
                // Acted on once per form, guarded by _isDesignUpgArea.
                if (!_isDesignUpgArea)
                {
                    connectTimer.Stop();
                    _isDesignUpgArea = true;
                    //获取文件名，设置换区标志
                    Array.Copy(updatemsg_filename, updatemsg_namebuffer, 32);

                    int verNum;
                    // Takes the character at index 10 of the zero-trimmed name; for
                    // SH20_v1.2.5.bin that is 5. If that character is not a digit,
                    // _updatemsg_versionnum keeps its previous value.
                    string verNumberStr = Encoding.ASCII.GetString(updatemsg_namebuffer).Trim('\0').Substring(10, 1);
                    if (int.TryParse(verNumberStr, out verNum))
                    {
                        _updatemsg_versionnum = verNum;
                    }

                    if (_isNetworkInterface == false)
                    {
                        // An odd digit sends the one-part command and an even digit the two-part
                        // command. Over the socket nothing is sent here.
                        if (_updatemsg_versionnum % 2 == 1)
                        {
                            updateEvent_SerialWrite(this.update_usb_onepart);
                        }
                        else
                        {
                            updateEvent_SerialWrite(this.update_usb_twopart);
                        }
                    }
                }
            }
            else if (_updatemsg_currentserialnum == _updatemsg_generalserialnum)
            {
                // After the last index, with the state already IDLE from TransferFinish, a reply
                // containing 1E or 2E only stops both timers.
                if ((msg.Contains("1E") || msg.Contains("2E")) && _isUpdating == UpdateState.IDLE)
                {
                    updateTimer.Stop();
                    connectTimer.Stop();
                }
            }

            // A short pause on the calling thread after every reply.
            System.Threading.Thread.Sleep(2);
        }

        /// <summary>
        /// 处理进度
        /// </summary>
        private void updateEvent_AnalysisProgress()
        {
            // Stops the reply timer. A reply that arrives outside an upgrade changes nothing else.
            updateTimer.Stop();
            if(_isUpdating != UpdateState.BUSY) return;
            
            // Fraction sent, capped at 1. Example: 6144 of 10000 bytes gives 0.6144, shown as 61
            // over serial and 60 over the socket, whose scale stops at 99.
            double progress = (double)_updatemsg_currentlen / _updatemsg_generallen;
            progress = progress >= 1.0 ? 1.0 : progress;
            if (Main._eINTERFACE == Main.eINTERFACE.Serial)
            {
                progress = progress * 100;
            }
            else if (Main._eINTERFACE == Main.eINTERFACE.NetWork)
            {
                progress = progress * 99;
            }
            // Invoke blocks the receive thread until the UI thread has updated the bar.
            this.Invoke((MethodInvoker)delegate
            {
                progressBarUpdate.Value = (int)progress;
            });

            // Advances to the next index and sends it, or after the last packet sends the finish
            // command instead.
            if (_updatemsg_currentserialnum < _updatemsg_generalserialnum)
            {
                _updatemsg_currentserialnum++;
                updateEvent_TransferContinue();
            }
            else
            {
                updateEvent_TransferFinish();
            }
        }

        /// <summary>
        /// 进行MHC固件传输处理
        /// </summary>
        private void updateEvent_ProcessMHC(Stream fs)
        {
            // Sends one socket frame for the current index. Every packet except the last carries
            // 4086 bytes and the last carries _updatemsg_taillen. The checksum is the plain sum of
            // the data bytes.
            int check = 0;
            byte[] headflag, tailflag;

            int upgradepacket_padlen = (_updatemsg_currentserialnum != _updatemsg_generalserialnum) ? _updatepacket_actuallen : _updatemsg_taillen;

            byte[] data = new byte[upgradepacket_padlen];
            // Seeks to index × 4086, so packet 3 starts at byte 12258.
            fs.Position = _updatemsg_currentserialnum * _updatepacket_actuallen;
            fs.Read(data, 0, data.Length);
            foreach (byte b in data)
            {
                // Masking a byte with 0xff and taking Abs leaves its value unchanged. Even 4086
                // bytes of 255 sum to only 1041930, well inside int.
                check += Math.Abs(b & 0xff);
            }

            if (_updatemsg_currentserialnum != _updatemsg_generalserialnum)
            {
                headflag = updatesocket_group[(int)UpdateIndex.ESPCONTINUE_HEAD];
                tailflag = updatesocket_group[(int)UpdateIndex.ESPCONTINUE_TAIL];
            }
            else
            {
                headflag = updatesocket_group[(int)UpdateIndex.ESPFINISH_HEAD];
                tailflag = updatesocket_group[(int)UpdateIndex.ESPFINISH_TAIL];
            }

            // The checksum takes 4 bytes and the serial number 2 bytes, both big-endian after the
            // reverse. The length covers everything after itself: 2 + 4086 + 4 + 2 + 2 = 4096 for
            // a full packet.
            byte[] checkbuffer = BitConverter.GetBytes(check).Reverse().ToArray();
            byte[] serialbuffer = BitConverter.GetBytes((Int16)_updatemsg_currentserialnum).Reverse().ToArray();
            byte[] lengthbuffer = BitConverter.GetBytes((Int16)(headflag.Length + upgradepacket_padlen + checkbuffer.Length + serialbuffer.Length + tailflag.Length)).Reverse().ToArray();
            updateEvent_SocketSend(lengthbuffer);
            updateEvent_SocketSend(headflag);
            updateEvent_SocketSend(data);
            updateEvent_SocketSend(checkbuffer);
            updateEvent_SocketSend(serialbuffer);
            updateEvent_SocketSend(tailflag);
            // Counted on send, so the progress shown on the next acknowledgement includes this
            // packet.
            _updatemsg_currentlen = _updatemsg_currentlen + upgradepacket_padlen;

            // Arms a 3-second reply timeout only while BUSY; UpdateInterrupt handles its expiry.
            if (_isUpdating == UpdateState.BUSY)
            {
               updateTimer.Interval = 3000;
               updateTimer.Start();
            }
        }

        /// <summary>
        /// 进行SH固件传输处理
        /// </summary>
        private void updateEvent_ProcessSH(Stream fs)
        {
            int check = 0;
            byte[] headflag, tailflag;
            // Packet size depends on the link: 4086 bytes over the socket, 2048 over serial.
            Int16 upgradepacket_actuallen = _isNetworkInterface ? (Int16)_updatepacket_actuallen :  (Int16)(_updatepacket_totallen/2);
            Int16 upgradepacket_padlen = (_updatemsg_currentserialnum != _updatemsg_generalserialnum) ? upgradepacket_actuallen : (Int16)_updatemsg_taillen;
            
            byte[] data = new byte[upgradepacket_padlen];
            // Seeks by the full packet size, so the short last packet still starts right after the
            // last full one. With 2048 bytes per packet, index 4 starts at 8192.
            fs.Position = _updatemsg_currentserialnum * upgradepacket_actuallen;
            fs.Read(data, 0, data.Length);
            foreach (byte b in data)
            {
                check += Math.Abs(b & 0xff);
            }

            // Serial frame layout: 3-byte head, data, 4-byte big-endian checksum, 2-byte
            // big-endian serial number and 2-byte tail, with no length prefix.
            if (_isNetworkInterface == false)
            {
                updateEvent_SerialWrite(this.update_usb_head);
                updateEvent_SerialWrite(data);
                updateEvent_SerialWrite(BitConverter.GetBytes(check).Reverse().ToArray());
                // UInt16 here and Int16 on the socket path give the same two bytes for any index
                // up to 32767.
                byte[] serialbuffer = BitConverter.GetBytes((UInt16)_updatemsg_currentserialnum);
                updateEvent_SerialWrite(serialbuffer.Reverse().ToArray());
                updateEvent_SerialWrite(this.update_usb_tail);
            }
            else
            {
                // The socket frame has the same layout as in ProcessMHC, but with the STM marker
                // pairs.
                if (_updatemsg_currentserialnum != _updatemsg_generalserialnum)
                {
                    headflag = updatesocket_group[(int)UpdateIndex.STMCONTINUE_HEAD];
                    tailflag = updatesocket_group[(int)UpdateIndex.STMCONTINUE_TAIL];
                }
                else
                {
                    headflag = updatesocket_group[(int)UpdateIndex.STMFINISH_HEAD];
                    tailflag = updatesocket_group[(int)UpdateIndex.STMFINISH_TAIL];
                }

                byte[] checkbuffer = BitConverter.GetBytes(check).Reverse().ToArray();
                byte[] serialbuffer = BitConverter.GetBytes((Int16)_updatemsg_currentserialnum).Reverse().ToArray();
                byte[] lengthbuffer = BitConverter.GetBytes((Int16)(headflag.Length + upgradepacket_padlen + checkbuffer.Length + serialbuffer.Length + tailflag.Length)).Reverse().ToArray();
                updateEvent_SocketSend(lengthbuffer);
                updateEvent_SocketSend(headflag);
                updateEvent_SocketSend(data);
                updateEvent_SocketSend(checkbuffer);
                updateEvent_SocketSend(serialbuffer);
                updateEvent_SocketSend(tailflag);
            }

            _updatemsg_currentlen = _updatemsg_currentlen + upgradepacket_padlen;

            if (_isUpdating == UpdateState.BUSY)
            {
                updateTimer.Interval = 3000;
                updateTimer.Start();
            }
        }

        /// <summary>
        /// 进行固件传输处理
        /// </summary>
        private void updateEvent_TransferContinue()
        {
            // Does nothing when the image file no longer exists.
            if (!File.Exists(_updatemsg_filepath))
            {
                return;
            }

            // The file is opened again for each packet and closed as soon as that packet is sent.
            using (FileStream fs = new FileStream(_updatemsg_filepath, FileMode.Open, FileAccess.Read))
            {
                // Chooses the path by the prefix of the stored name; a name with neither prefix
                // sends nothing.
                string rawName = Encoding.ASCII.GetString(updatemsg_filename).Trim().Trim('\0');
                if (rawName.StartsWith(_updatepacketprefix_SH))
                {
                    updateEvent_ProcessSH(fs);
                }
                else if (rawName.StartsWith(_updatepacketprefix_MHC))
                {
                    updateEvent_ProcessMHC(fs);
                }
            }
        }

        /// <summary>
        /// 全部数据传输完成
        /// </summary>
        private void updateEvent_TransferFinish()
        {
            // Sends the closing command for the image, then sets IDLE so later acknowledgements no
            // longer advance progress.
            string rawName = Encoding.ASCII.GetString(updatemsg_filename).Trim().Trim('\0');
            if (rawName.StartsWith(_updatepacketprefix_SH))
            {
                if (_isNetworkInterface)
                {
                    int verNum;
                    // Uses the same index-10 digit as the F2 handling: an odd digit writes 1 into
                    // the command's third byte, an even digit writes 2.
                    if (int.TryParse(rawName.Substring(10, 1), out verNum))
                    {
                        _updatemsg_versionnum = verNum;
                    }
                    if (_updatemsg_versionnum % 2 == 1)
                    {
                        this.update_stm_flash[2] = 1;
                    }
                    else
                    {
                        this.update_stm_flash[2] = 2;
                    }
                        
                    byte[] lengthbuffer = BitConverter.GetBytes((Int16)update_stm_flash.Length).Reverse().ToArray();
                    updateEvent_SocketSend(lengthbuffer);
                    updateEvent_SocketSend(update_stm_flash);
                }
                else
                {
                    updateEvent_SerialWrite(this.update_usb_finish);
                }
            }
            else if (rawName.StartsWith(_updatepacketprefix_MHC))
            {
                // MHC is always finished over the socket.
                byte[] lengthbuffer = BitConverter.GetBytes((Int16)update_esp_flash.Length).Reverse().ToArray();
                updateEvent_SocketSend(lengthbuffer);
                updateEvent_SocketSend(update_esp_flash);
            }
            _isUpdating = UpdateState.IDLE;
        }

        /// <summary>
        /// 通过socket发送数据，数据来源于固件文件，需要先打开socket
        /// </summary>
        /// <param name="data"> socket发送信息流 </param>
        private void updateEvent_SocketSend(byte[] data)
        {
            // Sends only while Main exists, its socket is set and the interface reports open;
            // otherwise the bytes are dropped.
            if (Main.Instance != null && Main.socket_ != null && impl_.iface_.IsOpen)
            {
                Main.socket_.Send(data);
            }
        }

        /// <summary>
        /// 通过串口发送数据，数据来源于固件文件，需要先打开串口
        /// </summary>
        private void updateEvent_SerialWrite(byte[] data)
        {
            // Writes only while the serial port is open; otherwise the bytes are dropped.
            if (Impl.Instance != null && Main.serial_.IsOpen)
            {
                Main.serial_.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// mutex for quit
        /// </summary>
        private void updateEvent_QuitLoopThread()
        {
            // Takes Main's upgrade lock first. Then it clears the flags of the app's loop, park
            // and UI refresh threads and waits briefly for each.
            Main.SetUpgrading(true);

            //socket holding thread
            Impl.Instance.loop_ = false;
            if (Impl.Instance != null && Impl.Instance.thrdLoop_ != null)
            {
                // Each join waits at most 100 ms. The reference is cleared either way, so a thread
                // still finishing is no longer tracked.
                Impl.Instance.thrdLoop_.Join(100);
                Impl.Instance.thrdLoop_ = null;
            }
            if (Impl.Instance != null && Impl.Instance.thrdPark_ != null)
            {
                Impl.Instance.thrdPark_.Join(100);
                Impl.Instance.thrdPark_ = null;
            }

            //query thread
            if (Setup.Instance != null && Setup.Instance.FreshUiThrd_ != null)
            {
                Setup.Instance.IsFreshUI_ = false;
                Setup.Instance.FreshUiThrd_.Join(100);
                Setup.Instance.FreshUiThrd_ = null;
            }

            // Extra 100 ms pause before the caller sends its first command.
            System.Threading.Thread.Sleep(100);
        }

        /// <summary>
        /// execute go to update SH event.
        /// </summary>
        private void updateEvent_ExecSH()
        {
            // Returns when not connected. The name buffer is filled by updateEvent_CheckFirmware,
            // and nothing else changes unless that buffer starts with SH20.
            if (!impl_.IsConnected()) return;

            _isNetworkInterface = (Main._eINTERFACE == Main.eINTERFACE.NetWork);
            // Resets the retry budget for this attempt.
            _connectRetryCount = 0;

            _updatemsg_filepath = updateEvent_GetFirmwarePath(_updatepacketprefix_SH);
            updateEvent_CheckFirmware(_updatemsg_filepath);
            if (!Encoding.ASCII.GetString(updatemsg_filename).Trim().StartsWith(_updatepacketprefix_SH)) return;

            // A repeated call while BUSY does nothing.
            if (_isUpdating == UpdateState.IDLE)
            {
                _isUpdating = UpdateState.BUSY;
                SetUpgradeInProgress(true, true);
                updateEvent_QuitLoopThread();

                // Serial path: subscribe to replies, send the upgrade command, then close the port
                // so ConnectInterrupt reopens it each second and sends the bootloader sequence. If
                // the device is already in bootloader mode, that sequence is sent at once.
                if (_isNetworkInterface == false)
                {
                    _updatemsg_portname = Impl.Instance.config_.ComPort;
                    Main.serial_.DataReceived += updateSerial_CallBack;
                    if (!Main._isBootloader)
                    {
                        updateEvent_SerialWrite(Encoding.ASCII.GetBytes(_updateserial_SH));
                        connectTimer.Interval = 1000;
                        connectTimer.Start();
                        Main.serial_.Close();
                    }
                    else
                    {
                        updateEvent_SerialWrite(update_usb_bootloader);
                    }
                    return;
                }

                // Removing before adding keeps exactly one subscription when this method is rerun
                // from ConnectInterrupt.
                Main.OnSocketReceived -= updateSocket_CallBack;
                Main.OnSocketReceived += updateSocket_CallBack;
                Main.StartSocketReceive();
                updateEvent_SocketSend(Encoding.ASCII.GetBytes(_updatenetwork_SH));
                // The socket path waits 3 seconds before ConnectInterrupt checks the link and
                // reruns this method.
                connectTimer.Interval = 3000;
                connectTimer.Start();
            }
        }

        /// <summary>Close all other open windows except the main window before an in-place firmware upgrade.</summary>
        private void CloseOtherWindows()
        {
            // OpenForms is copied to an array first, because closing a form removes it from that
            // collection. Forms without a handle, this dialog and the main window are skipped, and
            // errors from Close are ignored.
            try
            {
                Form[] toClose = Application.OpenForms.Cast<Form>().ToArray();
                foreach (Form f in toClose)
                {
                    if (f == null || f.IsDisposed || !f.IsHandleCreated) continue;
                    if (f == this || f == Main.Instance) continue;
                    try { f.Close(); } catch { }
                }
            }
            catch (Exception ex)
            {
                DebugOutput($"关闭其它窗口失败: {ex.Message}", $"Close other windows failed: {ex.Message}");
            }
        }

        private void btnUpdateSH_Click(object sender, EventArgs e)
        {
            // Starts only after the user confirms. Exec passes the SH flag to SetUpgradeInProgress
            // directly, so the later _isUpgSH assignment matters to the timer and close handlers.
            if (MessageBox.Show(this, GUtil.fromid("updatemegshw"), GUtil.fromid("updatewarning"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            {
                return;
            }
            CloseOtherWindows();
            updateEvent_ExecSH();
            _isUpgSH = true;
        }

        /// <summary>
        /// execute go to update MHC event.
        /// </summary>
        private void updateEvent_ExecMHC()
        {
            // only support wifi upgrade
            if (!impl_.IsConnected() || Main._eINTERFACE != Main.eINTERFACE.NetWork) return;
            // MHC always uses socket framing and packet sizes.
            _isNetworkInterface = true;
            _connectRetryCount = 0;

            _updatemsg_filepath = updateEvent_GetFirmwarePath(_updatepacketprefix_MHC);
            updateEvent_CheckFirmware(_updatemsg_filepath);
            if (!Encoding.ASCII.GetString(updatemsg_filename).Trim().StartsWith(_updatepacketprefix_MHC)) return;

            if (_isUpdating == UpdateState.IDLE)
            {
                // Unlike SH, the threads are stopped before BUSY is set, and the upgrade command
                // is sent without starting connectTimer.
                updateEvent_QuitLoopThread();
                _isUpdating = UpdateState.BUSY;
                SetUpgradeInProgress(false, true);
                Main.OnSocketReceived -= updateSocket_CallBack;
                Main.OnSocketReceived += updateSocket_CallBack;
                Main.StartSocketReceive();
                updateEvent_SocketSend(Encoding.ASCII.GetBytes(_updatenetwork_MHC));
            }
        }

        private void btnUpdateMHC_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(this, GUtil.fromid("updatemegshw"), GUtil.fromid("updatewarning"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            {
                return;
            }
            CloseOtherWindows();
            updateEvent_ExecMHC();
            _isUpgSH = false;
        }

        /// <summary>
        /// CallerFilePath fills in the compile-time source path of the calling code, not a location
        /// at run time.
        /// </summary>
        public string updateEvent_GetFilePath([CallerFilePath] string csPath = ""){return csPath;}

        /// <summary>
        /// Returns the full path of the first .bin in the cache folder named prefix_vX.Y.Z.bin,
        /// ignoring case, and stores its bare name in the matching version field. Returns empty
        /// when the folder is unset, invalid or missing, or when no file matches.
        /// </summary>
        private string updateEvent_GetFirmwarePath(string prefix)
        {
            if (string.IsNullOrWhiteSpace(firmwareDir))
            {
                return string.Empty;
            }

            string fullDir;
            try
            {
                fullDir = Path.GetFullPath(firmwareDir);
            }
            catch (Exception ex)
            {
                DebugOutput($"固件目录无效: {ex.Message}", $"Invalid firmware directory: {ex.Message}");
                return string.Empty;
            }

            DirectoryInfo directory = new DirectoryInfo(fullDir);
            if (!directory.Exists)
            {
                return string.Empty;
            }

            // The prefix goes into the pattern unescaped; SH20 and MHC contain no regex
            // metacharacters.
            Regex regex = new Regex($"^{prefix}_v\\d+\\.\\d+\\.\\d+\\.bin$", RegexOptions.IgnoreCase);
            FileInfo[] files = directory.GetFiles("*.bin");
            string filePath = string.Empty;
            foreach (FileInfo file in files)
            {
                string name = file.Name;
                if (regex.IsMatch(name))
                {
                    // A name matched by the anchored pattern starts with that same prefix, so only
                    // one of these branches can apply.
                    if (name.StartsWith(_updatepacketprefix_MHC, StringComparison.OrdinalIgnoreCase))
                    {
                        _updatepacketversion_MHC = name;
                    }
                    else if (name.StartsWith(_updatepacketprefix_SH, StringComparison.OrdinalIgnoreCase))
                    {
                        _updatepacketversion_SH = name;
                    }
                    filePath = file.FullName;
                    break;
                }
            }
            return filePath;
        }
        
        /// <summary>
        /// Builds the packet plan from the file size. Over serial, a 10000-byte file gives
        /// ceil(10000 / 2048) - 1 = 4 as the last index and a 1808-byte tail. An 8192-byte file
        /// gives last index 3 and, since 8192 % 2048 is 0, a full 2048-byte tail. A missing file
        /// leaves all fields unchanged.
        /// </summary>
        private void updateEvent_CheckFirmware(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }
            string fileName = Path.GetFileName(path);
            // PadRight zero-fills the name to 32 characters; a longer name is kept whole.
            updatemsg_filename = Encoding.ASCII.GetBytes(fileName.PadRight(32, '\0'));
            FileInfo info = new FileInfo(path);
            _updatemsg_generallen = (int)info.Length;
            // This must match the packet size used by ProcessSH and ProcessMHC, so
            // _isNetworkInterface has to be set before this call.
            int pktLen = _isNetworkInterface ? _updatepacket_actuallen : (_updatepacket_totallen / 2);
            _updatemsg_generalserialnum = (int)Math.Ceiling((double)_updatemsg_generallen / pktLen) - 1;
            _updatemsg_taillen = _updatemsg_generallen % pktLen;
            if (_updatemsg_taillen == 0)
            {
                _updatemsg_taillen = pktLen;
            }
        }

        private void GetFirmwareInfo()
        {
            // Runs on a pool thread. The folder is emptied, and ClearDirectory removes the folder
            // itself, or created, so only this check's downloads remain. DownloadFirmware
            // recreates the folder when needed.
            firmwareDir = GetTheStoragePath();
            if (string.IsNullOrWhiteSpace(firmwareDir))
            {
                DebugOutput("未找到可用的固件存储目录", "No available firmware storage directory");
                return;
            }
            if (Directory.Exists(firmwareDir))
            {
                ClearDirectory(firmwareDir);
            }
            else
            {
                Directory.CreateDirectory(firmwareDir);
            }

            IEnumerable<FirmwareInfo> firmwareList = GetAllFirmwareList();

            _firmwareDownloadedCount = 0;
            // For each prefix, tries images newest first and keeps the first that downloads and
            // verifies. If SH20 1.2.5 fails and 1.2.4 succeeds, only 1.2.4 is saved and counted.
            foreach (var group in firmwareList.GroupBy(f => f.Prefix))
            {
                foreach (var info in group.OrderByDescending(f => f.Version))
                {
                    string savePath = Path.Combine(firmwareDir, info.FileName);
                    if (!DownloadFirmware(info, savePath))
                    {
                        continue;
                    }
                    _firmwareDownloadedCount++;
                    break;
                }
            }
        }

        private string GetTheStoragePath()
        {
            // Tried in order: local app data, Documents, then the temp folder. The first folder
            // where a probe file can be written and deleted is used; if none works, empty is
            // returned.
            string[] candidates = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TMount", "Firmware"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "TMount Files", "Firmware"),
                Path.Combine(Path.GetTempPath(), "TMount", "Firmware")
            };

            foreach (string candidate in candidates)
            {
                try
                {
                    Directory.CreateDirectory(candidate);
                    string probe = Path.Combine(candidate, ".probe");
                    File.WriteAllText(probe, "x");
                    File.Delete(probe);
                    return candidate;
                }
                catch (Exception ex)
                {
                    DebugOutput($"固件目录不可写 ({candidate}): {ex.Message}", $"Firmware directory not writable ({candidate}): {ex.Message}");
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// 获取固件基地址（根据语言选择内外网地址）。
        /// </summary>
        public static string GetFirmwareBaseUrl()
        {
            // zh-CN picks the internal address and any other language the external one. A blank
            // external address falls back to the internal one.
            string url = Main.CurrentLanguage == "zh-CN" ? _firmwareInternalUrl : _firmwareExternalUrl;
            if (string.IsNullOrWhiteSpace(url))
            {
                url = _firmwareInternalUrl;
            }

            // The trailing slash makes relative names resolve inside the last folder. Without it,
            // new Uri(base, "SH20.json") would replace the final SH20 segment instead of appending
            // after it.
            if (!string.IsNullOrWhiteSpace(url) && !url.EndsWith("/"))
            {
                url += "/";
            }
            return url;
        }

        /// <summary>
        /// 从固件基地址末尾提取设备型号，如 ".../firmware/mount/SH20/" -> "SH20"。
        /// </summary>
        public static string GetFirmwareModelName()
        {
            string baseUrl = GetFirmwareBaseUrl();
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return string.Empty;
            }
            try
            {
                // Trailing slashes are trimmed first so the last segment is the folder name and
                // not empty. An address that cannot be parsed is logged and gives empty.
                string path = new Uri(baseUrl).AbsolutePath.TrimEnd('/');
                int slash = path.LastIndexOf('/');
                return slash >= 0 ? path.Substring(slash + 1) : path;
            }
            catch (Exception ex)
            {
                DebugOutput($"固件地址无效: {ex.Message}", $"Invalid firmware base url: {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Candidate index files in order of preference. With no model name, the list starts at
        /// Changelog.txt.
        /// </summary>
        private static List<string> GetFirmwareIndexNames()
        {
            List<string> names = new List<string>();
            string modelName = GetFirmwareModelName();
            if (!string.IsNullOrWhiteSpace(modelName))
            {
                names.Add($"{modelName}.json");
            }
            names.Add("Changelog.txt");
            names.Add("manifest.txt");
            return names;
        }

        /// <summary>
        /// Builds the URL of the first candidate index without checking that the file exists.
        /// </summary>
        public static string GetFirmwareIndexUrl()
        {
            string baseUrl = GetFirmwareBaseUrl();
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return string.Empty;
            }
            try
            {
                return new Uri(new Uri(baseUrl), GetFirmwareIndexNames()[0]).ToString();
            }
            catch (Exception ex)
            {
                DebugOutput($"固件索引地址无效: {ex.Message}", $"Invalid firmware index url: {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// 从索引文件读取全部固件信息并返回
        /// </summary>
        private List<FirmwareInfo> GetAllFirmwareList()
        {
            // Uses the first candidate index that returns non-blank text, falling back to the base
            // URL itself. If that request fails too, the list is returned empty.
            List<FirmwareInfo> list = new List<FirmwareInfo>();
            string baseUrl = GetFirmwareBaseUrl();
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return list;
            }

            string indexUrl = null;
            string content = null;
            using (TimeoutWebClient client = new TimeoutWebClient(_firmwareIndexTimeoutMs))
            {
                // Every request reuses this client with the 15-second timeout and decodes the text
                // as UTF-8.
                client.Headers.Add("User-Agent", "Mozilla/5.0");
                client.Encoding = Encoding.UTF8;
                foreach (string indexName in GetFirmwareIndexNames())
                {
                    try
                    {
                        string candidate = new Uri(new Uri(baseUrl), indexName).ToString();
                        string candidateContent = client.DownloadString(candidate);
                        if (!string.IsNullOrWhiteSpace(candidateContent))
                        {
                            indexUrl = candidate;
                            content = candidateContent;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        DebugOutput($"获取固件索引失败 ({indexName}): {ex.Message}", $"Get firmware index failed ({indexName}): {ex.Message}");
                    }
                }
                if (content == null)
                {
                    try
                    {
                        indexUrl = baseUrl;
                        content = client.DownloadString(baseUrl);
                    }
                    catch (Exception ex)
                    {
                        DebugOutput($"获取固件列表失败: {ex.Message}", $"Get firmware list failed: {ex.Message}");
                        return list;
                    }
                }
            }

            // One case-insensitive name set is shared by all parse passes, so a file found more
            // than once is added once.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Uri indexUri;
            try
            {
                // Relative paths in the index are resolved against the URL it was fetched from.
                indexUri = new Uri(indexUrl);
            }
            catch (Exception ex)
            {
                DebugOutput($"固件索引地址无效: {ex.Message}", $"Invalid firmware index url: {ex.Message}");
                return list;
            }

            // Regex pass for text that is not JSON, or JSON without usable entries. It takes the
            // quoted values of "file" keys, then of "path" keys, without md5 or size.
            Action parseFallback = () =>
            {
                foreach (Match match in _firmwareFileRegex.Matches(content))
                {
                    TryAddFirmware(list, indexUri, match.Groups[1].Value, null, 0L, seen);
                }
                foreach (Match match in _firmwarePathRegex.Matches(content))
                {
                    TryAddFirmware(list, indexUri, match.Groups[1].Value, null, 0L, seen);
                }
            };

            if (!TryParseFirmwareIndex(content, indexUri, list, seen))
            {
                parseFallback();
            }

            // Last resort: scans the whole text for any name_vX.Y.Z.bin token.
            if (list.Count == 0)
            {
                foreach (Match match in _firmwareScanRegex.Matches(content))
                {
                    TryAddFirmware(list, indexUri, match.Value, null, 0L, seen);
                }
            }

            return list;
        }

        /// <summary>
        /// 尝试解析 JSON 固件索引，返回是否成功解析到条目。
        /// </summary>
        private bool TryParseFirmwareIndex(string content, Uri indexUri, List<FirmwareInfo> list, HashSet<string> seen)
        {
            // Only text starting with { or [ is parsed; JavaScriptSerializer returns
            // Dictionary<string, object> for objects and object[] for arrays. Returns true only
            // when at least one entry was added, so valid JSON without firmware still triggers the
            // regex pass. Parse errors are logged and return false.
            if (string.IsNullOrWhiteSpace(content))
            {
                return false;
            }

            string trimmed = content.TrimStart();
            if (trimmed.Length == 0 || (trimmed[0] != '{' && trimmed[0] != '['))
            {
                return false;
            }

            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                object node = serializer.DeserializeObject(content);
                int beforeCount = list.Count;
                CollectFirmwareEntries(node, indexUri, list, seen);
                return list.Count > beforeCount;
            }
            catch (Exception ex)
            {
                DebugOutput($"解析固件索引失败: {ex.Message}", $"Parse firmware index failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 递归遍历索引节点，将符合条件的固件（含 file 字段）加入列表。
        /// </summary>
        private void CollectFirmwareEntries(object node, Uri indexUri, List<FirmwareInfo> list, HashSet<string> seen)
        {
            // Each object adds at most one entry, from the first non-blank of file, path or url,
            // together with its md5 and size. All of its values are then searched as well, so
            // entries nested at any depth are found.
            if (node == null)
            {
                return;
            }

            Dictionary<string, object> dict = node as Dictionary<string, object>;
            if (dict != null)
            {
                string fileName = GetStringValue(dict, "file");
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    fileName = GetStringValue(dict, "path");
                }
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    fileName = GetStringValue(dict, "url");
                }

                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    string md5 = GetStringValue(dict, "md5");
                    long size = GetLongValue(dict, "size");
                    TryAddFirmware(list, indexUri, fileName, md5, size, seen);
                }

                foreach (KeyValuePair<string, object> kv in dict)
                {
                    CollectFirmwareEntries(kv.Value, indexUri, list, seen);
                }
                return;
            }

            object[] array = node as object[];
            if (array != null)
            {
                foreach (object item in array)
                {
                    CollectFirmwareEntries(item, indexUri, list, seen);
                }
            }
        }

        private static string GetStringValue(Dictionary<string, object> dict, string key)
        {
            if (dict == null || string.IsNullOrWhiteSpace(key))
            {
                return null;
            }
            foreach (KeyValuePair<string, object> kv in dict)
            {
                // Keys match regardless of case and the first non-null match wins; numbers are
                // returned in their string form.
                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase) && kv.Value != null)
                {
                    return Convert.ToString(kv.Value);
                }
            }
            return null;
        }

        private static long GetLongValue(Dictionary<string, object> dict, string key)
        {
            // A missing or non-numeric size gives 0, which DownloadFirmware treats as no size
            // check.
            string text = GetStringValue(dict, key);
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0;
            }
            long value;
            return long.TryParse(text.Trim(), out value) ? value : 0;
        }

        /// <summary>
        /// 解析固件文件名并加入列表，自动去重。
        /// </summary>
        private bool TryAddFirmware(List<FirmwareInfo> list, Uri indexUri, string pathOrName, string md5, long size, HashSet<string> seen)
        {
            // Keeps only the last path segment and accepts it only in the form prefix_vX.Y.Z.bin.
            // Example: bin\SH20_v1.2.5.bin becomes SH20_v1.2.5.bin, with prefix SH20 and version
            // 1.2.5.
            if (string.IsNullOrWhiteSpace(pathOrName))
            {
                return false;
            }

            string trimmed = pathOrName.Trim().Replace('\\', '/');
            string fileName = Path.GetFileName(trimmed);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return false;
            }

            Match match = _firmwareFileNameRegex.Match(fileName);
            if (!match.Success)
            {
                return false;
            }

            string prefix = match.Groups[1].Value.Trim();
            Version version;
            if (!Version.TryParse(match.Groups[2].Value.Trim(), out version))
            {
                return false;
            }

            // Duplicates are checked after validation, so an invalid name never blocks a later
            // valid one.
            if (!seen.Add(fileName))
            {
                return false;
            }

            string downloadUrl;
            try
            {
                // A relative path resolves against the index URL, and an absolute URL is kept as
                // it is. If that throws, the bare name is resolved against the base URL instead.
                downloadUrl = new Uri(indexUri, trimmed).ToString();
            }
            catch (Exception ex)
            {
                DebugOutput($"解析固件地址失败 ({fileName}): {ex.Message}", $"Resolve firmware url failed ({fileName}): {ex.Message}");
                try
                {
                    downloadUrl = new Uri(new Uri(GetFirmwareBaseUrl()), fileName).ToString();
                }
                catch
                {
                    downloadUrl = null;
                }
            }
            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                return false;
            }

            list.Add(new FirmwareInfo
            {
                Prefix = prefix,
                FileName = fileName,
                Url = downloadUrl,
                Version = version,
                Md5 = string.IsNullOrWhiteSpace(md5) ? null : md5.Trim(),
                Size = size
            });
            return true;
        }

        /// <summary>
        /// 从下载URL下载固件，支持MD5与大小校验；失败返回false。
        /// </summary>
        private bool DownloadFirmware(FirmwareInfo firmware, string savePath)
        {
            // Downloads to savePath + ".tmp", checks the size when it is known and the MD5 when
            // one is given, then moves the file into place. Every failure deletes the temp file
            // and returns false, so the caller tries the next older version.
            if (firmware == null || string.IsNullOrWhiteSpace(firmware.Url) || string.IsNullOrWhiteSpace(savePath))
            {
                return false;
            }

            string tempPath = savePath + ".tmp";
            try
            {
                string saveDir = Path.GetDirectoryName(savePath);
                if (!string.IsNullOrWhiteSpace(saveDir) && !Directory.Exists(saveDir))
                {
                    Directory.CreateDirectory(saveDir);
                }

                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }

                using (TimeoutWebClient client = new TimeoutWebClient(_firmwareDownloadTimeoutMs))
                {
                    client.Headers.Add("User-Agent", "Mozilla/5.0");
                    client.DownloadFile(firmware.Url, tempPath);
                }

                FileInfo info = new FileInfo(tempPath);
                if (firmware.Size > 0 && info.Length != firmware.Size)
                {
                    DebugOutput($"固件大小校验失败 ({firmware.FileName}): 期望 {firmware.Size}，实际 {info.Length}", $"Firmware size mismatch ({firmware.FileName}): expected {firmware.Size}, actual {info.Length}");
                    File.Delete(tempPath);
                    return false;
                }

                if (!string.IsNullOrWhiteSpace(firmware.Md5))
                {
                    string actualMd5 = ComputeMd5(tempPath);
                    if (!string.Equals(actualMd5, firmware.Md5, StringComparison.OrdinalIgnoreCase))
                    {
                        DebugOutput($"固件 MD5 校验失败 ({firmware.FileName}): 期望 {firmware.Md5}，实际 {actualMd5}", $"Firmware MD5 mismatch ({firmware.FileName}): expected {firmware.Md5}, actual {actualMd5}");
                        File.Delete(tempPath);
                        return false;
                    }
                }

                // The old file is deleted first because File.Move does not overwrite an existing
                // destination.
                if (File.Exists(savePath))
                {
                    File.Delete(savePath);
                }
                File.Move(tempPath, savePath);
                return true;
            }
            catch (Exception ex)
            {
                DebugOutput($"下载固件失败 ({firmware.FileName}): {ex.Message}", $"Download firmware failed ({firmware.FileName}): {ex.Message}");
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch
                {
                }
                return false;
            }
        }

        private static string ComputeMd5(string path)
        {
            // Returns the 32-character lowercase hex digest. The caller compares it ignoring case,
            // so an uppercase value in the index still matches.
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                byte[] hash = md5.ComputeHash(stream);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Deletes the folder's files, then its subfolders, then the folder itself. Errors are
        /// logged, and whatever could not be deleted stays.
        /// </summary>
        private void ClearDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    foreach (string file in Directory.GetFiles(path))
                    {
                        File.Delete(file);
                    }
                    foreach (string dir in Directory.GetDirectories(path))
                    {
                        Directory.Delete(dir, true);
                    }
                    Directory.Delete(path, true);
                }
            }
            catch (Exception ex)
            {
                DebugOutput($"清理目录失败: {ex.Message}", $"Clear directory failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Deletes the folder recursively; errors are only logged.
        /// </summary>
        private void DeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch (Exception ex)
            {
                DebugOutput($"删除目录失败: {ex.Message}", $"Delete directory failed: {ex.Message}");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: the MHC controls sit in the top rows, the SH controls below them and
        /// the progress bar at the bottom. Both update buttons' Click handlers and the Load handler
        /// are wired here.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnUpdateMHC = new System.Windows.Forms.Button();
            this.progressBarUpdate = new ASCOM.TMount.NightProgressBar();
            this.lbCurrentVersionMHC = new System.Windows.Forms.Label();
            this.lbLastVersionMHC = new System.Windows.Forms.Label();
            this.textBoxCurrentVersionMHC = new ASCOM.TMount.NightTextBox();
            this.textBoxLastVersionMHC = new ASCOM.TMount.NightTextBox();
            this.lbLastVersionSH = new System.Windows.Forms.Label();
            this.lbCurrentVersionSH = new System.Windows.Forms.Label();
            this.textBoxCurrentVersionSH = new ASCOM.TMount.NightTextBox();
            this.textBoxLastVersionSH = new ASCOM.TMount.NightTextBox();
            this.btnUpdateSH = new System.Windows.Forms.Button();
            this.SuspendLayout();
            
            // btnUpdateMHC
            this.btnUpdateMHC.Location = new System.Drawing.Point(26, 20);
            this.btnUpdateMHC.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.btnUpdateMHC.Name = "btnUpdateMHC";
            this.btnUpdateMHC.Size = new System.Drawing.Size(147, 63);
            this.btnUpdateMHC.TabIndex = 1;
            this.btnUpdateMHC.Text = "Update MHC";
            this.btnUpdateMHC.UseVisualStyleBackColor = true;
            this.btnUpdateMHC.Click += new System.EventHandler(this.btnUpdateMHC_Click);
            
            // progressBarUpdate
            this.progressBarUpdate.Location = new System.Drawing.Point(26, 176);
            this.progressBarUpdate.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.progressBarUpdate.Name = "progressBarUpdate";
            this.progressBarUpdate.Size = new System.Drawing.Size(551, 34);
            this.progressBarUpdate.TabIndex = 3;
            
            // lbCurrentVersionMHC
            this.lbCurrentVersionMHC.AutoSize = true;
            this.lbCurrentVersionMHC.Location = new System.Drawing.Point(174, 27);
            this.lbCurrentVersionMHC.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lbCurrentVersionMHC.Name = "lbCurrentVersionMHC";
            this.lbCurrentVersionMHC.Size = new System.Drawing.Size(143, 18);
            this.lbCurrentVersionMHC.TabIndex = 4;
            this.lbCurrentVersionMHC.Text = "Current Version";
            
            // lbLastVersionMHC
            this.lbLastVersionMHC.AutoSize = true;
            this.lbLastVersionMHC.Location = new System.Drawing.Point(174, 60);
            this.lbLastVersionMHC.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lbLastVersionMHC.Name = "lbLastVersionMHC";
            this.lbLastVersionMHC.Size = new System.Drawing.Size(134, 18);
            this.lbLastVersionMHC.TabIndex = 5;
            this.lbLastVersionMHC.Text = "Latest Version";
            
            // textBoxCurrentVersionMHC
            this.textBoxCurrentVersionMHC.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBoxCurrentVersionMHC.Location = new System.Drawing.Point(321, 20);
            this.textBoxCurrentVersionMHC.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.textBoxCurrentVersionMHC.Name = "textBoxCurrentVersionMHC";
            this.textBoxCurrentVersionMHC.Size = new System.Drawing.Size(256, 32);
            this.textBoxCurrentVersionMHC.TabIndex = 6;
            
            // textBoxLastVersionMHC
            this.textBoxLastVersionMHC.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBoxLastVersionMHC.Location = new System.Drawing.Point(321, 56);
            this.textBoxLastVersionMHC.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.textBoxLastVersionMHC.Name = "textBoxLastVersionMHC";
            this.textBoxLastVersionMHC.Size = new System.Drawing.Size(256, 32);
            this.textBoxLastVersionMHC.TabIndex = 7;
            
            // lbLastVersionSH
            this.lbLastVersionSH.AutoSize = true;
            this.lbLastVersionSH.Location = new System.Drawing.Point(174, 136);
            this.lbLastVersionSH.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lbLastVersionSH.Name = "lbLastVersionSH";
            this.lbLastVersionSH.Size = new System.Drawing.Size(134, 18);
            this.lbLastVersionSH.TabIndex = 10;
            this.lbLastVersionSH.Text = "Latest Version";
            
            // lbCurrentVersionSH
            this.lbCurrentVersionSH.AutoSize = true;
            this.lbCurrentVersionSH.Location = new System.Drawing.Point(174, 104);
            this.lbCurrentVersionSH.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lbCurrentVersionSH.Name = "lbCurrentVersionSH";
            this.lbCurrentVersionSH.Size = new System.Drawing.Size(143, 18);
            this.lbCurrentVersionSH.TabIndex = 9;
            this.lbCurrentVersionSH.Text = "Current Version";
            
            // textBoxCurrentVersionSH
            this.textBoxCurrentVersionSH.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBoxCurrentVersionSH.Location = new System.Drawing.Point(321, 96);
            this.textBoxCurrentVersionSH.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.textBoxCurrentVersionSH.Name = "textBoxCurrentVersionSH";
            this.textBoxCurrentVersionSH.Size = new System.Drawing.Size(256, 32);
            this.textBoxCurrentVersionSH.TabIndex = 13;
            
            // textBoxLastVersionSH
            this.textBoxLastVersionSH.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBoxLastVersionSH.Location = new System.Drawing.Point(321, 133);
            this.textBoxLastVersionSH.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.textBoxLastVersionSH.Name = "textBoxLastVersionSH";
            this.textBoxLastVersionSH.Size = new System.Drawing.Size(256, 32);
            this.textBoxLastVersionSH.TabIndex = 14;
            
            // btnUpdateSH
            this.btnUpdateSH.Location = new System.Drawing.Point(26, 98);
            this.btnUpdateSH.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.btnUpdateSH.Name = "btnUpdateSH";
            this.btnUpdateSH.Size = new System.Drawing.Size(147, 63);
            this.btnUpdateSH.TabIndex = 8;
            this.btnUpdateSH.Text = "Update SH";
            this.btnUpdateSH.UseVisualStyleBackColor = true;
            this.btnUpdateSH.Click += new System.EventHandler(this.btnUpdateSH_Click);
            
            // UpdateEvent
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(608, 228);
            this.Controls.Add(this.textBoxLastVersionSH);
            this.Controls.Add(this.textBoxCurrentVersionSH);
            this.Controls.Add(this.lbLastVersionSH);
            this.Controls.Add(this.lbCurrentVersionSH);
            this.Controls.Add(this.btnUpdateSH);
            this.Controls.Add(this.textBoxLastVersionMHC);
            this.Controls.Add(this.textBoxCurrentVersionMHC);
            this.Controls.Add(this.lbLastVersionMHC);
            this.Controls.Add(this.lbCurrentVersionMHC);
            this.Controls.Add(this.progressBarUpdate);
            this.Controls.Add(this.btnUpdateMHC);
            this.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.Name = "UpdateEvent";
            this.Text = "Update Event";
            this.Load += new System.EventHandler(this.UpdateEvent_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Anchored, so the whole file name must be prefix_vX.Y.Z.bin. Group 1 is the prefix and
        /// group 2 the version.
        /// </summary>
        private static readonly Regex _firmwareFileNameRegex = new Regex("^([A-Za-z0-9]+)_v(\\d+\\.\\d+\\.\\d+)\\.bin$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Unanchored form of the same pattern, used to scan free text.
        /// </summary>
        private static readonly Regex _firmwareScanRegex = new Regex("([A-Za-z0-9]+)_v(\\d+\\.\\d+\\.\\d+)\\.bin", RegexOptions.IgnoreCase);
        /// <summary>
        /// Captures the quoted string value of a "path" key in raw text; the next pattern does the
        /// same for "file".
        /// </summary>
        private static readonly Regex _firmwarePathRegex = new Regex("\\\"path\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"", RegexOptions.IgnoreCase);
        private static readonly Regex _firmwareFileRegex = new Regex("\\\"file\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches the first three-part dotted number in a string.
        /// </summary>
        private static readonly Regex _firmwareVersionRegex = new Regex("(\\d+\\.\\d+\\.\\d+)", RegexOptions.IgnoreCase);
    }
}
