/*
 * Shows the saved serial port and Wi-Fi address when the dialog opens, and hands the trimmed edits
 * to a new Config when OK is pressed. Cancel, Escape and the close box never reach buttonOK_Click,
 * so they leave the settings untouched.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;

namespace ASCOM.TMount
{
    /// <summary>
    /// Setup dialog for the driver. It shows and saves the settings TMount.exe connects with:
    /// the serial port and the Wi-Fi address, both kept by Config in TMount.xml.
    /// </summary>
    public class SetupDialogMount : Form
    {
        private Label labelComPort;
        private ComboBox comboComPort;
        private Label labelWifi;
        private TextBox textWifi;
        private Button buttonOK;
        private Button buttonCancel;

        public SetupDialogMount()
        {
            InitializeComponent();
            LoadSettings();
        }

        /// <summary>
        /// Fills the port list with the ports present now and shows the saved values. The combo
        /// box stays editable, so a port that is not plugged in can still be typed.
        /// </summary>
        private void LoadSettings()
        {
            var config = new Config();
            var ports = SerialPort.GetPortNames();
            // The ordinal, case-insensitive sort puts "com3" next to "COM3", and compares text
            // rather than numbers, so COM10 comes before COM2.
            Array.Sort(ports, StringComparer.OrdinalIgnoreCase);
            comboComPort.Items.AddRange(ports);
            // A null saved port shows as an empty box instead of throwing.
            comboComPort.Text = config.ComPort ?? "";
            textWifi.Text = config.WifiAddress;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            var config = new Config();
            // Trimming keeps stray spaces typed around a port name or address out of the saved
            // values.
            config.ComPort = comboComPort.Text.Trim();
            config.WifiAddress = textWifi.Text.Trim();
            DialogResult = DialogResult.OK;
            Close();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        #region Designer code

        private void InitializeComponent()
        {
            this.labelComPort = new Label();
            this.comboComPort = new ComboBox();
            this.labelWifi = new Label();
            this.textWifi = new TextBox();
            this.buttonOK = new Button();
            this.buttonCancel = new Button();
            this.SuspendLayout();
            //
            // labelComPort
            //
            this.labelComPort.AutoSize = true;
            this.labelComPort.Location = new System.Drawing.Point(12, 16);
            this.labelComPort.Name = "labelComPort";
            this.labelComPort.Text = "Serial port:";
            //
            // comboComPort
            //
            this.comboComPort.DropDownStyle = ComboBoxStyle.DropDown;
            this.comboComPort.Location = new System.Drawing.Point(110, 12);
            this.comboComPort.Name = "comboComPort";
            this.comboComPort.Size = new System.Drawing.Size(180, 21);
            this.comboComPort.TabIndex = 0;
            //
            // labelWifi
            //
            this.labelWifi.AutoSize = true;
            this.labelWifi.Location = new System.Drawing.Point(12, 48);
            this.labelWifi.Name = "labelWifi";
            this.labelWifi.Text = "Wi-Fi address:";
            //
            // textWifi
            //
            this.textWifi.Location = new System.Drawing.Point(110, 44);
            this.textWifi.Name = "textWifi";
            this.textWifi.Size = new System.Drawing.Size(180, 20);
            this.textWifi.TabIndex = 1;
            //
            // buttonOK
            //
            this.buttonOK.Location = new System.Drawing.Point(134, 80);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 25);
            this.buttonOK.TabIndex = 2;
            this.buttonOK.Text = "OK";
            this.buttonOK.Click += new EventHandler(this.buttonOK_Click);
            //
            // buttonCancel
            //
            this.buttonCancel.Location = new System.Drawing.Point(215, 80);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 25);
            this.buttonCancel.TabIndex = 3;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.Click += new EventHandler(this.buttonCancel_Click);
            //
            // SetupDialogMount
            //
            this.AcceptButton = this.buttonOK;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(304, 117);
            this.Controls.Add(this.labelComPort);
            this.Controls.Add(this.comboComPort);
            this.Controls.Add(this.labelWifi);
            this.Controls.Add(this.textWifi);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SetupDialogMount";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "TMount Setup";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
