/*
 * A small dialog offering two mount park actions: one parks through App.Get().Park(), then calls
 * Main.Instance.setParkstation() and closes. The other calls SetPark only when the mount is not
 * parked. The constructor builds the controls, applies the night theme, and swaps in localized
 * captions.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ASCOM.TMount
{
    public class ParkEvent: Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button btn_Park;
        private System.Windows.Forms.Button btn_SetPark;
        
        public ParkEvent()
        {
            InitializeComponent();
            ShowIcon = false;
            if (ThemeManager.CurrentTheme == ThemeMode.Night)
            {
                ThemeManager.ApplyTheme(this);
            }
            // This runs after InitializeComponent so the localized captions overwrite the
            // designer's defaults.
            if (GUtil.local)
            {
                Text = GUtil.fromid("parkevent");
                btn_Park.Text = GUtil.fromid("gopark");
                btn_SetPark.Text = GUtil.fromid("setpark");
            }
        }

        private void ParkEvent_Load(object sender, EventArgs e)
        {

        }

        private void btn_Park_Click(object sender, EventArgs e)
        {
            App.Get().Park();
            Main.Instance.setParkstation();
            Close();
        }

        private void btn_SetPark_Click(object sender, EventArgs e)
        {
            // When already parked, nothing is stored and the dialog stays open.
            if (App.Get().IsPark())
            {
                return;
            }

            App.Get().SetPark();
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            // InitializeComponent never assigns components, so the null check keeps disposal from
            // failing.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.btn_Park = new System.Windows.Forms.Button();
            this.btn_SetPark = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // btn_Park
            this.btn_Park.Location = new System.Drawing.Point(145, 18);
            this.btn_Park.Margin = new System.Windows.Forms.Padding(4);
            this.btn_Park.Name = "btn_Park";
            this.btn_Park.Size = new System.Drawing.Size(116, 41);
            this.btn_Park.TabIndex = 0;
            this.btn_Park.Text = "Park";
            this.btn_Park.UseVisualStyleBackColor = true;
            this.btn_Park.Click += new System.EventHandler(this.btn_Park_Click);
            // btn_SetPark
            this.btn_SetPark.Location = new System.Drawing.Point(125, 67);
            this.btn_SetPark.Margin = new System.Windows.Forms.Padding(4);
            this.btn_SetPark.Name = "btn_SetPark";
            this.btn_SetPark.Size = new System.Drawing.Size(155, 39);
            this.btn_SetPark.TabIndex = 1;
            this.btn_SetPark.Text = "Set Park";
            this.btn_SetPark.UseVisualStyleBackColor = true;
            this.btn_SetPark.Click += new System.EventHandler(this.btn_SetPark_Click);
            // ParkEvent
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(401, 123);
            this.Controls.Add(this.btn_SetPark);
            this.Controls.Add(this.btn_Park);
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "ParkEvent";
            this.Text = "ParkEvent";
            this.Load += new System.EventHandler(this.ParkEvent_Load);
            this.ResumeLayout(false);

        }
    }
}
