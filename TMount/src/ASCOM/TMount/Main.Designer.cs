namespace ASCOM.TMount
{
    partial class Main
    {
        private System.ComponentModel.IContainer components = null;
        private ASCOM.TMount.NightRadioButton rbSerial;
        private ASCOM.TMount.NightRadioButton rbNetWork;
        private ASCOM.TMount.NightRadioButton rbBluetooth;
        private System.Windows.Forms.Label lbComPort;
        private System.Windows.Forms.ComboBox comboComPort;
        private System.Windows.Forms.Label lbNetWork;
        public ASCOM.TMount.NightTextBox textNetWork;
        private System.Windows.Forms.Label lbBluetooth;
        public ASCOM.TMount.NightTextBox textBluetooth;
        private System.Windows.Forms.Button btnSearch;
        private System.Windows.Forms.Button btnConnect;
        private System.Windows.Forms.Button btnPark;
        private System.Windows.Forms.Button btnHome;
        private System.Windows.Forms.Button btnFirmware;
        private System.Windows.Forms.Button btnSetup;
        private System.Windows.Forms.Label lbStatus;
        private System.Windows.Forms.Label lbTracking;
        private System.Windows.Forms.Label lbPosition;
        private System.Windows.Forms.Label lbVersion;
        private System.Windows.Forms.CheckBox chkNight;
        private System.Windows.Forms.CheckBox chkSaveLog;
        private System.Windows.Forms.Timer evtTimer;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.rbSerial = new ASCOM.TMount.NightRadioButton();
            this.rbNetWork = new ASCOM.TMount.NightRadioButton();
            this.rbBluetooth = new ASCOM.TMount.NightRadioButton();
            this.lbComPort = new System.Windows.Forms.Label();
            this.comboComPort = new System.Windows.Forms.ComboBox();
            this.lbNetWork = new System.Windows.Forms.Label();
            this.textNetWork = new ASCOM.TMount.NightTextBox();
            this.lbBluetooth = new System.Windows.Forms.Label();
            this.textBluetooth = new ASCOM.TMount.NightTextBox();
            this.btnSearch = new System.Windows.Forms.Button();
            this.btnConnect = new System.Windows.Forms.Button();
            this.btnPark = new System.Windows.Forms.Button();
            this.btnHome = new System.Windows.Forms.Button();
            this.btnFirmware = new System.Windows.Forms.Button();
            this.btnSetup = new System.Windows.Forms.Button();
            this.lbStatus = new System.Windows.Forms.Label();
            this.lbTracking = new System.Windows.Forms.Label();
            this.lbPosition = new System.Windows.Forms.Label();
            this.lbVersion = new System.Windows.Forms.Label();
            this.chkNight = new System.Windows.Forms.CheckBox();
            this.chkSaveLog = new System.Windows.Forms.CheckBox();
            this.evtTimer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();

            this.rbSerial.Location = new System.Drawing.Point(16, 12);
            this.rbSerial.Name = "rbSerial";
            this.rbSerial.Size = new System.Drawing.Size(110, 24);
            this.rbSerial.TabIndex = 0;
            this.rbSerial.Text = "Serial";
            this.rbSerial.CheckedChanged += new System.EventHandler(this.rbInterface_CheckedChanged);

            this.rbNetWork.Location = new System.Drawing.Point(136, 12);
            this.rbNetWork.Name = "rbNetWork";
            this.rbNetWork.Size = new System.Drawing.Size(110, 24);
            this.rbNetWork.TabIndex = 1;
            this.rbNetWork.Text = "Network";
            this.rbNetWork.CheckedChanged += new System.EventHandler(this.rbInterface_CheckedChanged);

            this.rbBluetooth.Location = new System.Drawing.Point(256, 12);
            this.rbBluetooth.Name = "rbBluetooth";
            this.rbBluetooth.Size = new System.Drawing.Size(110, 24);
            this.rbBluetooth.TabIndex = 2;
            this.rbBluetooth.Text = "Bluetooth";
            this.rbBluetooth.CheckedChanged += new System.EventHandler(this.rbInterface_CheckedChanged);

            this.lbComPort.AutoSize = true;
            this.lbComPort.Location = new System.Drawing.Point(16, 50);
            this.lbComPort.Name = "lbComPort";
            this.lbComPort.TabIndex = 3;
            this.lbComPort.Text = "COM Port";

            this.comboComPort.Location = new System.Drawing.Point(120, 46);
            this.comboComPort.Name = "comboComPort";
            this.comboComPort.Size = new System.Drawing.Size(190, 24);
            this.comboComPort.TabIndex = 4;

            this.lbNetWork.AutoSize = true;
            this.lbNetWork.Location = new System.Drawing.Point(16, 84);
            this.lbNetWork.Name = "lbNetWork";
            this.lbNetWork.TabIndex = 5;
            this.lbNetWork.Text = "IP Address";

            this.textNetWork.Location = new System.Drawing.Point(120, 80);
            this.textNetWork.Name = "textNetWork";
            this.textNetWork.Size = new System.Drawing.Size(190, 26);
            this.textNetWork.TabIndex = 6;

            this.lbBluetooth.AutoSize = true;
            this.lbBluetooth.Location = new System.Drawing.Point(16, 118);
            this.lbBluetooth.Name = "lbBluetooth";
            this.lbBluetooth.TabIndex = 7;
            this.lbBluetooth.Text = "Device";

            this.textBluetooth.Location = new System.Drawing.Point(120, 114);
            this.textBluetooth.Name = "textBluetooth";
            this.textBluetooth.ReadOnly = true;
            this.textBluetooth.Size = new System.Drawing.Size(190, 26);
            this.textBluetooth.TabIndex = 8;

            this.btnSearch.Location = new System.Drawing.Point(324, 112);
            this.btnSearch.Name = "btnSearch";
            this.btnSearch.Size = new System.Drawing.Size(120, 30);
            this.btnSearch.TabIndex = 9;
            this.btnSearch.Text = "Search";
            this.btnSearch.UseVisualStyleBackColor = true;
            this.btnSearch.Click += new System.EventHandler(this.btnSearch_Click);

            this.btnConnect.Location = new System.Drawing.Point(324, 44);
            this.btnConnect.Name = "btnConnect";
            this.btnConnect.Size = new System.Drawing.Size(120, 62);
            this.btnConnect.TabIndex = 10;
            this.btnConnect.Text = "Connect";
            this.btnConnect.UseVisualStyleBackColor = true;
            this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);

            this.btnPark.Location = new System.Drawing.Point(16, 156);
            this.btnPark.Name = "btnPark";
            this.btnPark.Size = new System.Drawing.Size(100, 34);
            this.btnPark.TabIndex = 11;
            this.btnPark.Text = "Park";
            this.btnPark.UseVisualStyleBackColor = true;
            this.btnPark.Click += new System.EventHandler(this.btnPark_Click);

            this.btnHome.Location = new System.Drawing.Point(125, 156);
            this.btnHome.Name = "btnHome";
            this.btnHome.Size = new System.Drawing.Size(100, 34);
            this.btnHome.TabIndex = 12;
            this.btnHome.Text = "Home";
            this.btnHome.UseVisualStyleBackColor = true;
            this.btnHome.Click += new System.EventHandler(this.btnHome_Click);

            this.btnFirmware.Location = new System.Drawing.Point(234, 156);
            this.btnFirmware.Name = "btnFirmware";
            this.btnFirmware.Size = new System.Drawing.Size(100, 34);
            this.btnFirmware.TabIndex = 13;
            this.btnFirmware.Text = "Firmware";
            this.btnFirmware.UseVisualStyleBackColor = true;
            this.btnFirmware.Click += new System.EventHandler(this.btnFirmware_Click);

            this.btnSetup.Location = new System.Drawing.Point(344, 156);
            this.btnSetup.Name = "btnSetup";
            this.btnSetup.Size = new System.Drawing.Size(100, 34);
            this.btnSetup.TabIndex = 14;
            this.btnSetup.Text = "Setup";
            this.btnSetup.UseVisualStyleBackColor = true;
            this.btnSetup.Click += new System.EventHandler(this.btnSetup_Click);

            this.lbStatus.Location = new System.Drawing.Point(16, 204);
            this.lbStatus.Name = "lbStatus";
            this.lbStatus.Size = new System.Drawing.Size(428, 20);
            this.lbStatus.TabIndex = 15;

            this.lbTracking.Location = new System.Drawing.Point(16, 228);
            this.lbTracking.Name = "lbTracking";
            this.lbTracking.Size = new System.Drawing.Size(428, 20);
            this.lbTracking.TabIndex = 16;

            this.lbPosition.Location = new System.Drawing.Point(16, 252);
            this.lbPosition.Name = "lbPosition";
            this.lbPosition.Size = new System.Drawing.Size(428, 20);
            this.lbPosition.TabIndex = 17;

            this.lbVersion.Location = new System.Drawing.Point(16, 276);
            this.lbVersion.Name = "lbVersion";
            this.lbVersion.Size = new System.Drawing.Size(428, 20);
            this.lbVersion.TabIndex = 18;

            this.chkNight.AutoSize = true;
            this.chkNight.Location = new System.Drawing.Point(16, 306);
            this.chkNight.Name = "chkNight";
            this.chkNight.TabIndex = 19;
            this.chkNight.Text = "Night";
            this.chkNight.CheckedChanged += new System.EventHandler(this.chkNight_CheckedChanged);

            this.chkSaveLog.AutoSize = true;
            this.chkSaveLog.Location = new System.Drawing.Point(136, 306);
            this.chkSaveLog.Name = "chkSaveLog";
            this.chkSaveLog.TabIndex = 20;
            this.chkSaveLog.Text = "Save log";
            this.chkSaveLog.CheckedChanged += new System.EventHandler(this.chkSaveLog_CheckedChanged);

            this.evtTimer.Interval = 100;

            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(460, 340);
            this.Controls.Add(this.chkSaveLog);
            this.Controls.Add(this.chkNight);
            this.Controls.Add(this.lbVersion);
            this.Controls.Add(this.lbPosition);
            this.Controls.Add(this.lbTracking);
            this.Controls.Add(this.lbStatus);
            this.Controls.Add(this.btnSetup);
            this.Controls.Add(this.btnFirmware);
            this.Controls.Add(this.btnHome);
            this.Controls.Add(this.btnPark);
            this.Controls.Add(this.btnConnect);
            this.Controls.Add(this.btnSearch);
            this.Controls.Add(this.textBluetooth);
            this.Controls.Add(this.lbBluetooth);
            this.Controls.Add(this.textNetWork);
            this.Controls.Add(this.lbNetWork);
            this.Controls.Add(this.comboComPort);
            this.Controls.Add(this.lbComPort);
            this.Controls.Add(this.rbBluetooth);
            this.Controls.Add(this.rbNetWork);
            this.Controls.Add(this.rbSerial);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "Main";
            this.Text = "TMount";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
