namespace ASCOM.TMount
{
    partial class HomeEvent
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button bt_GoHome;
        private System.Windows.Forms.Button bt_FindHome;
        private System.Windows.Forms.Button bt_SetHome;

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
            this.bt_GoHome = new System.Windows.Forms.Button();
            this.bt_FindHome = new System.Windows.Forms.Button();
            this.bt_SetHome = new System.Windows.Forms.Button();
            this.SuspendLayout();

            this.bt_GoHome.Location = new System.Drawing.Point(113, 20);
            this.bt_GoHome.Margin = new System.Windows.Forms.Padding(4);
            this.bt_GoHome.Name = "bt_GoHome";
            this.bt_GoHome.Size = new System.Drawing.Size(180, 36);
            this.bt_GoHome.TabIndex = 0;
            this.bt_GoHome.Text = "Go Home";
            this.bt_GoHome.UseVisualStyleBackColor = true;
            this.bt_GoHome.Click += new System.EventHandler(this.buttonGoHome_Click);

            this.bt_FindHome.Location = new System.Drawing.Point(113, 69);
            this.bt_FindHome.Margin = new System.Windows.Forms.Padding(4);
            this.bt_FindHome.Name = "bt_FindHome";
            this.bt_FindHome.Size = new System.Drawing.Size(180, 36);
            this.bt_FindHome.TabIndex = 1;
            this.bt_FindHome.Text = "Find Home";
            this.bt_FindHome.UseVisualStyleBackColor = true;
            this.bt_FindHome.Click += new System.EventHandler(this.buttonFindHome_Click);

            this.bt_SetHome.Location = new System.Drawing.Point(81, 118);
            this.bt_SetHome.Margin = new System.Windows.Forms.Padding(4);
            this.bt_SetHome.Name = "bt_SetHome";
            this.bt_SetHome.Size = new System.Drawing.Size(243, 36);
            this.bt_SetHome.TabIndex = 2;
            this.bt_SetHome.Text = "Set Home";
            this.bt_SetHome.UseVisualStyleBackColor = true;
            this.bt_SetHome.Click += new System.EventHandler(this.buttonSetHome_Click);

            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(405, 169);
            this.Controls.Add(this.bt_SetHome);
            this.Controls.Add(this.bt_FindHome);
            this.Controls.Add(this.bt_GoHome);
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "HomeEvent";
            this.Text = "Home";
            this.Load += new System.EventHandler(this.HomeEvent_Load);
            this.ResumeLayout(false);
        }
    }
}
