/*
 * Runs the dialog that scans for Bluetooth LE devices, lists them, and connects to or disconnects
 * from the one the user picks. Scan and connect requests go to Main.mManage_, and progress comes
 * back through BluetoothCallback, which routes found devices to RefreshItemList and status changes
 * to CheckBluetoothState. Device data and connection flags are shared with the main window through
 * static members of Main such as hashMap, _deviceMac and _isConnected, and the dialog registers
 * itself as Main.ConnectBleForm when it loads. A BluetoothThread animates the scanning and
 * connecting labels, and both of its timers are stopped when the dialog closes.
 */
namespace ASCOM.TMount
{
    partial class SearchEvent
    {
       public Main mainForm_;

        /// <summary>
        /// Re-entry guard set while btnScan_Click talks to the scan manager; ItemListenerClick also
        /// reads and clears it.
        /// </summary>
        private bool _isScanning;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Drives the dot animation of the state label through separate scan and connect timers.
        /// </summary>
        private BluetoothThread timer_ = new BluetoothThread();
        /// <summary>
        /// True while no scan runs, so the scan button starts one; false during a scan, so the
        /// button stops it. RefreshItemList also reads it to decide how many devices to list.
        /// </summary>
        private bool _scanFlag = true;
    }
}
namespace ASCOM.TMount
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;
    using ASCOM.TMount.Properties;
    using static ASCOM.TMount.Main;

    /// <summary>
    /// Search for ble device
    /// </summary>
    partial class SearchEvent : Form
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SearchEvent" /> class.
        /// </summary>
        public SearchEvent()
        {
            this.InitializeComponent();
            this.ShowIcon = false;

          
            // Apply theme to the search window
            if (ThemeManager.CurrentTheme == ThemeMode.Night)
            {
                ThemeManager.ApplyTheme(this);
            }


            // When GUtil.local is set, the title and button texts come from GUtil.fromid instead
            // of the designer defaults.
            if (GUtil.local) 
            {
                this.Text = GUtil.fromid("connectevent");
                this.btnScan.Text = GUtil.fromid("startscan");
                this.btnDisconnect.Text = GUtil.fromid("bledisconnected");
            }

            // Every list item uses image index 0, which is the single image that InitImage adds.
            this.InitImage();
            this.InitView();
                
            // Removed first, so the handler is added once however often the dialog is built.
            AppDomain.CurrentDomain.AssemblyResolve -= BluetoothUtility.CurrentDomain_AssemblyResolve;
            AppDomain.CurrentDomain.AssemblyResolve += BluetoothUtility.CurrentDomain_AssemblyResolve;
            this.Load += new EventHandler(this.ConnectForm_Load);
            this.FormClosed += new FormClosedEventHandler(this.ConnectForm_Closed);
            this.btnDisconnect.Enabled = false;
            // With a connection already open, scanning stays blocked until a Disconnected status
            // re-enables the button.
            if(Main._isConnected)
            {
                this.btnScan.Enabled = false;
            }
        }

        private void Connect_Load(object sender, EventArgs e)
        {
            
        }

        private void InitView()
        {
            this.bluetoothListView.LargeImageList = this.bluetoothImageList;
            this.bluetoothListView.SmallImageList = this.bluetoothImageList;
            this.bluetoothListView.Columns.Add("device name", 45, HorizontalAlignment.Left);
            this.bluetoothListView.Columns.Add("device address", 45, HorizontalAlignment.Left);
            this.bluetoothListView.Cursor = Cursors.Hand;
            // Selecting a device in the list starts the connection through ItemListenerClick.
            this.bluetoothListView.SelectedIndexChanged += new EventHandler(this.ItemListenerClick);
        }

        /// <summary>
        /// Setting the search state image
        /// </summary>
        private void InitImage()
        {
            byte[] buff = Resources.Search_Ble;
            using (MemoryStream ms = new MemoryStream(buff))
            {
                Image bmp = Image.FromStream(ms);
                this.bluetoothImageList.Images.Add(bmp);
            }

            this.bluetoothImageList.ImageSize = new Size(20, 20);
        }

        private void ConnectForm_Load(object sender, EventArgs e)
        {
           
            this.bluetoothListView.BeginUpdate();
            this.bluetoothListView.Items.Clear();
            // Rebuilds the list from Main.hashMap, so devices found by an earlier scan reappear
            // when the dialog is reopened. Name, MAC and UUID are added in that order because
            // ItemListenerClick reads them back by subitem index 0, 1 and 2.
            foreach (KeyValuePair<string, Main.BleDeviceInfo> pair in Main.hashMap)
            {
                Main.BleDeviceInfo info = pair.Value;
                ListViewItem item = new ListViewItem(info.Name);
                item.ImageIndex = 0;
                item.SubItems.Add(info.Mac);
                item.SubItems.Add(info.Uuid);
                item.Tag = info;
                this.bluetoothListView.Items.Add(item);
            }

            this.bluetoothListView.EndUpdate();
            Main.ConnectBleForm = this;
            // If a link already exists, replays a Connected status so the buttons and label match
            // it; because _isBluetoothConnected is already true, CheckBluetoothState neither
            // connects again nor closes the dialog.
            if (Main._isBluetoothConnected)
            {
                this.BluetoothCallback(MsgTypes.BluetoothStatus, Main._deviceMac, BluetoothState.Connected);
            }
        }

        private   void ConnectForm_Closed(object sender, FormClosedEventArgs e)
        {
            // Stops both label animations so their ticks no longer update the closed dialog.
            if (this.timer_ != null)
            {
                this.timer_.stopScanTimer();
                this.timer_.stopConnectTimer();
            }
        }
        private void ItemListenerClick(object sender, EventArgs e)
        {
            ListView list = (ListView)sender;
            if (list != null && list.SelectedItems.Count != 0)
            {
                // Runs on the main form's UI thread through Invoke, which waits until the block
                // has finished.
                Main.Instance.Invoke(new Action(() =>
                {

                    // If stopping the scan fails while a scan click is in progress, clears that
                    // flag and abandons the connection attempt; otherwise the selection goes ahead
                    // even when StopScan returned false.
                    if (!Main.mManage_.StopScan() && _isScanning)
                    {
                        _isScanning = false;
                        return;
                    }

                    this.timer_.stopScanTimer();
                    // The label is set before the timer starts because connectingDynamicChange
                    // stops itself unless the label contains "State:connecting".
                    this.lb_state.Text = "State:connecting";
                    this.timer_.startConnectTimer(new EventHandler(this.connectingDynamicChange));
                    this._scanFlag = true;
                    this.btnScan.Text = GUtil.fromid("startscan");
                    // Subitem 1 holds the MAC, 2 the UUID and 0 the name, matching the order in
                    // which ConnectForm_Load and RefreshItemList add them.
                    Main._deviceMac = list.SelectedItems[0].SubItems[1].Text;
                    Main._deviceName = list.SelectedItems[0].SubItems[0].Text;
                    Main._deviceUuid = list.SelectedItems[0].SubItems[2].Text;
                    Main.Instance.textBluetooth.Text = Main._deviceName;

                    Main.mManage_?.Connect( Main._deviceMac); 
                }));
            }
        }

        /// <summary>
        /// refresh item in bluetooth list
        /// </summary>
        /// <param name="info">bluetooth device information</param>
        private void RefreshItemList(Main.BleDeviceInfo info)
        {
            // Devices without a MAC are dropped, since the MAC is the key in both hashMap and the
            // list.
            if (!string.IsNullOrEmpty(info.Mac))
            {
                // While a scan runs (_scanFlag false), every device is accepted; otherwise devices
                // are added only while fewer than three are shown.
                if (this.bluetoothListView.Items.Count < 3 || !this._scanFlag)
                {
                    // A device already in both hashMap and the list is skipped; one known only to
                    // hashMap, such as after the list was cleared, is added to the list again.
                    if (Main.hashMap.ContainsKey(info.Mac))
                    {
                        foreach (ListViewItem item in this.bluetoothListView.Items)
                        {
                            if (item.SubItems[1].Text == info.Mac)
                            {
                                return;
                            }
                        }
                    }

                    this.bluetoothListView.BeginUpdate();
                    try
                    {
                        // Inserts or replaces, so hashMap keeps the latest info reported for each
                        // MAC.
                        if (!Main.hashMap.ContainsKey(info.Mac))
                        {
                            Main.hashMap.Add(info.Mac, info);
                        }
                        else
                        {
                            Main.hashMap[info.Mac] = info;
                        }

                        ListViewItem item = new ListViewItem();
                        item.ImageIndex = 0;
                        string name = info.Name;
                        if (string.IsNullOrEmpty(name))
                        {
                            name = "Unknown";
                        }

                        // Cuts long names to 21 characters: a 25-character name keeps its first 18
                        // characters and gains "...".
                        if (name.Length > 21)
                        {
                            name = name.Substring(0, 18) + "...";
                        }

                        item.Text = name;
                        item.SubItems.Add(info.Mac);
                        item.SubItems.Add(info.Uuid);
                        this.bluetoothListView.Items.Add(item);
                    }
                    finally
                    {
                        // EndUpdate runs even if adding throws, so the list view does not stay
                        // frozen.
                        this.bluetoothListView.EndUpdate();
                    }
                }
            }
        }

        /// <summary>
        /// Bluetooth current status
        /// </summary>
        /// <param name="state">Bluetooth state</param>
        /// <param name="msg">Bluetooth information</param>
        private void CheckBluetoothState(BluetoothState state, string msg)
        {
            
            // Status can arrive after the dialog has closed, and the controls of a disposed form
            // must not be touched.
            if (this.IsDisposed || this.Disposing)
            {
                return;
            }

            string state_msg = "State:";


            switch (state)
            {
                case BluetoothState.Scanned:
                   
                        // Scanned means idle again, so the button goes back to starting a scan.
                        state_msg += "scanned";   
                        this._scanFlag = true;
                        this.btnScan.Text = GUtil.fromid("startscan");
                    break;
                case BluetoothState.Scanning:

                    
                        state_msg += "scanning";
                        this._scanFlag = false;
                        this.btnScan.Text = GUtil.fromid("stopscan");
                        this.timer_.startScanTimer(new EventHandler(this.scanDynamicChange));
                    break;
                case BluetoothState.Connecting:
                        state_msg += "connecting";
                        this.timer_.startConnectTimer(new EventHandler(this.connectingDynamicChange));
                    break;
                case BluetoothState.Connected:
                    state_msg += "connected";
                    this.timer_.stopConnectTimer();
                    this.btnScan.Enabled = false;
                    this.btnDisconnect.Enabled = true;
                    // Only the first Connected report does the work below; a replay with
                    // _isBluetoothConnected already true only updates the buttons and label.
                    if (!Main._isBluetoothConnected)
                    {
                      
                        if (!Main._isBluetoothSelect)
                        {
                            Main._isBluetoothSelect = true;
                        }

                        Main._isBluetoothConnected = true;
                        Main._isBluetoothInterval = false;
                        Main._isConnected = true;

                        // A 20 ms one-shot WinForms timer moves the app connect, the main window
                        // update and Close to a later tick of the UI message loop, after this
                        // status handler has returned. The timer stops and disposes itself on that
                        // first tick.
                        System.Windows.Forms.Timer delayTimer = new System.Windows.Forms.Timer();
                        delayTimer.Interval = 20;
                        delayTimer.Tick += (s, e) =>
                        {
                            delayTimer.Stop();
                            delayTimer.Dispose();

                            App.Get().Connect(true, false);
                            Main.Instance.setConnectState(true);
                            this.Close();
                        };
                        delayTimer.Start();
                    }
                    break;
                case BluetoothState.Disconnecting:
                    state_msg += "disconnecting";
                    break;
                case BluetoothState.Disconnected:
                    state_msg += "disconnected";
                    this.btnScan.Enabled = true;
                    this.btnDisconnect.Enabled = false;
                    Main.Instance.textBluetooth.Text = "";
                    Main.Instance.setConnectState(false);
                    Main._isBluetoothInterval = false;
                    break;
                case BluetoothState.Error:
                    state_msg += "error";
                    // Error only clears the overall connected flag; the buttons keep their current
                    // state.
                    Main._isConnected = false;
                    break;
                // Any other state shows the bare "State:" prefix and stops both animations.
                default:
                    break;
            }

          
            
            
            // A scan that finishes after a device was picked must not replace the connecting text,
            // so the label and both timers are left unchanged.
            if(this.lb_state.Text.Contains("State:connecting") && state_msg.Equals("State:scanned"))
            {
                return;
            }


            // Stops each animation that does not match the new state; a timer started in the
            // switch above keeps running because its own state passes these checks.
            if (!state_msg.Contains("State:connecting"))
            {
                this.timer_?.stopConnectTimer();
            }

            if (!state_msg.Contains("State:scanning"))
            {
                this.timer_?.stopScanTimer();
            }
            this.lb_state.Text = state_msg;
        }

        /// <summary>
        /// Bluetooth status callback function   
        /// </summary>
        /// <param name="type">Bluetooth message type</param>
        /// <param name="str">Label</param>
        /// <param name="data">Bluetooth data</param>
        public void BluetoothCallback(MsgTypes type, string str, object data = null)
        {
            // Updates controls directly, so callers need to be on the UI thread.
            switch (type)
            {
                case MsgTypes.BluetoothDevice:
                    // Device messages carry a Main.BleDeviceInfo in data; any other value is
                    // ignored.
                    Main.BleDeviceInfo info = data as Main.BleDeviceInfo;
                    if (info != null)
                    {
                        this.RefreshItemList(info);
                    }
                    break;
                case MsgTypes.BluetoothStatus:
                    // Status messages must carry a boxed BluetoothState; a null or other value
                    // makes this cast throw.
                    this.CheckBluetoothState((BluetoothState)data, str);
                    break;
            }
        }

        /// <summary>
        /// Connecting message
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">args</param>
        private void connectingDynamicChange(object sender, EventArgs e)
        {
            // Each tick stops its own timer once the label no longer shows connecting, e.g. after
            // a Connected or Disconnected status.
            if(!this.lb_state.Text.Contains("State:connecting"))
            {
                this.timer_.stopConnectTimer();
                return;
            }
            string newText;
            // Cycles through zero to three dots: "State:connecting" becomes "State:connecting.",
            // then "..", then "...", and any other text restarts with no dots.
            switch (this.lb_state.Text)
            {
                case "State:connecting":
                    newText = "State:connecting.";
                    break;
                case "State:connecting.":
                    newText = "State:connecting..";
                    break;
                case "State:connecting..":
                    newText = "State:connecting...";
                    break;
                default:
                    newText = "State:connecting";
                    break;
            }

            this.lb_state.Text = newText;
        }

        /// <summary>
        /// Scanning message
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">args</param>
        private void scanDynamicChange(object sender, EventArgs e)
        {
            // Follows the same scheme as connectingDynamicChange, but for the scanning label.
            if (!this.lb_state.Text.Contains("State:scanning"))
            {
                this.timer_.stopScanTimer();
                return;
            }
            string newText;
            switch (this.lb_state.Text)
            {
                case "State:scanning":
                    newText = "State:scanning.";
                    break;
                case "State:scanning.":
                    newText = "State:scanning..";
                    break;
                case "State:scanning..":
                    newText = "State:scanning...";
                    break;
                default:
                    newText = "State:scanning";
                    break;
            }

            this.lb_state.Text = newText;
        }

        private void btnScan_Click(object sender, EventArgs e)
        {

            // Ignores clicks while an earlier click is still being processed.
            if(_isScanning)
            {
                return;
            }

                try
                {
                    _isScanning = true;
                    if (this._scanFlag)
                    {
                        // The list and hashMap are cleared only after StartScan succeeds, so a
                        // failed start leaves the previous results visible.
                        if (mManage_.StartScan())
                        {
                            this.bluetoothListView.Items.Clear();
                            hashMap.Clear();
                            this._scanFlag = false;
                            this.timer_.startScanTimer(new EventHandler(this.scanDynamicChange));
                            this.btnScan.Text = GUtil.fromid("stopscan");
                        }

                        // The guard is released once the start request returns; the scan keeps
                        // running and _scanFlag now tracks it.
                        _isScanning = false;
                    }
                    else
                    {
                        // If stopping fails, the dialog stays in scanning mode so the next click
                        // tries again.
                        if (!mManage_.StopScan())
                        {
                            _isScanning = false;
                            return;
                        }
                        this.timer_.stopScanTimer();
                        this.timer_.stopConnectTimer();
                        _isScanning = false;
                        this._scanFlag = true;
                        this.btnScan.Text = GUtil.fromid("startscan");
                    }
                }
                catch
                {
                    // Any exception from the scan manager is swallowed here, and only the re-entry
                    // guard is released.
                    _isScanning = false;
                }
           
        }

        private void btnDisconnect_Click(object sender, EventArgs e)
        {
            this._scanFlag = true;
            Main._isConnected = false;
            App.Get().Connect(false, false);
            Main.mManage_?.Dispose();
            this.bluetoothListView?.EndUpdate();
            this.btnScan.Text = GUtil.fromid("startscan");
            // Reports Disconnected through the same path a device status takes, so the buttons,
            // the main window text and the label are all reset in one place.
            this.BluetoothCallback(MsgTypes.BluetoothStatus, Main._deviceMac, BluetoothState.Disconnected);
        }
    }
}
namespace ASCOM.TMount
{
    partial class SearchEvent
    {
        /// <summary>
        /// clear all the resource
        /// </summary>
        /// <param name="disposing">if the managed resource should be released, return true, otherwise return false</param>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer's component container, which owns bluetoothImageList.
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Windows Forms designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.btnDisconnect = new System.Windows.Forms.Button();
            this.btnScan = new System.Windows.Forms.Button();
            this.lb_state = new System.Windows.Forms.Label();
            this.bluetoothListView = new System.Windows.Forms.ListView();
            this.bluetoothImageList = new System.Windows.Forms.ImageList(this.components);
            this.SuspendLayout();
            // 
            // btnDisconnect
            // 
            this.btnDisconnect.Enabled = false;
            this.btnDisconnect.Location = new System.Drawing.Point(256, 94);
            this.btnDisconnect.Margin = new System.Windows.Forms.Padding(4);
            this.btnDisconnect.Name = "btnDisconnect";
            this.btnDisconnect.Size = new System.Drawing.Size(195, 46);
            this.btnDisconnect.TabIndex = 14;
            this.btnDisconnect.Text = "Disconnect";
            this.btnDisconnect.UseVisualStyleBackColor = true;
            this.btnDisconnect.Click += new System.EventHandler(this.btnDisconnect_Click);
            // 
            // btnScan
            // 
            this.btnScan.Location = new System.Drawing.Point(257, 15);
            this.btnScan.Margin = new System.Windows.Forms.Padding(4);
            this.btnScan.Name = "btnScan";
            this.btnScan.Size = new System.Drawing.Size(195, 46);
            this.btnScan.TabIndex = 13;
            this.btnScan.Text = "Search Devices";
            this.btnScan.UseVisualStyleBackColor = true;
            this.btnScan.Click += new System.EventHandler(this.btnScan_Click);
            // 
            // lb_state
            // 
            this.lb_state.AutoSize = true;
            this.lb_state.Location = new System.Drawing.Point(263, 76);
            this.lb_state.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lb_state.Name = "lb_state";
            this.lb_state.Size = new System.Drawing.Size(119, 15);
            this.lb_state.TabIndex = 12;
            this.lb_state.Text = "State: Waiting";
            // 
            // bluetoothListView
            // 
            this.bluetoothListView.HideSelection = false;
            this.bluetoothListView.Location = new System.Drawing.Point(16, 15);
            this.bluetoothListView.Margin = new System.Windows.Forms.Padding(4);
            this.bluetoothListView.Name = "bluetoothListView";
            this.bluetoothListView.Size = new System.Drawing.Size(220, 124);
            this.bluetoothListView.TabIndex = 11;
            this.bluetoothListView.UseCompatibleStateImageBehavior = false;
            this.bluetoothListView.View = System.Windows.Forms.View.Tile;
            // 
            // bluetoothImageList
            // 
            this.bluetoothImageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth8Bit;
            this.bluetoothImageList.ImageSize = new System.Drawing.Size(16, 16);
            this.bluetoothImageList.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // SearchEvent
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(471, 149);
            this.Controls.Add(this.btnDisconnect);
            this.Controls.Add(this.btnScan);
            this.Controls.Add(this.lb_state);
            this.Controls.Add(this.bluetoothListView);
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "SearchEvent";
            this.Text = "Connect Event";
            this.Load += new System.EventHandler(this.Connect_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        private System.Windows.Forms.Button btnDisconnect;
        private System.Windows.Forms.Button btnScan;
        private System.Windows.Forms.Label lb_state;
        private System.Windows.Forms.ListView bluetoothListView;
        private System.Windows.Forms.ImageList bluetoothImageList;

        #endregion

       
    }
}
