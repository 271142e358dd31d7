namespace LiamTestTeams
{
    partial class frmMain
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent() {
            this.labelTenant = new System.Windows.Forms.Label();
            this.textBoxTenant = new System.Windows.Forms.TextBox();
            this.labelClientAppID = new System.Windows.Forms.Label();
            this.textBoxClientAppID = new System.Windows.Forms.TextBox();
            this.labelClientSecret = new System.Windows.Forms.Label();
            this.textBoxClientSecret = new System.Windows.Forms.TextBox();
            this.buttonLogon = new System.Windows.Forms.Button();
            this.tabControlMain = new System.Windows.Forms.TabControl();
            this.tabPageMsTeams = new System.Windows.Forms.TabPage();
            this.ctrlTabMsTeams = new LiamTestTeams.ctrlTabLiam();
            this.tabPageLiam = new System.Windows.Forms.TabPage();
            this.ctrlTabLiamProvider = new LiamTestTeams.ctrlTabLiam();
            this.tabControlMain.SuspendLayout();
            this.tabPageMsTeams.SuspendLayout();
            this.tabPageLiam.SuspendLayout();
            this.SuspendLayout();
            //
            // labelTenant
            //
            this.labelTenant.AutoSize = true;
            this.labelTenant.Location = new System.Drawing.Point(12, 15);
            this.labelTenant.Name = "labelTenant";
            this.labelTenant.Text = "Tenant";
            //
            // textBoxTenant
            //
            this.textBoxTenant.Location = new System.Drawing.Point(95, 12);
            this.textBoxTenant.Name = "textBoxTenant";
            this.textBoxTenant.TabIndex = 0;
            this.textBoxTenant.Size = new System.Drawing.Size(260, 20);
            //
            // labelClientAppID
            //
            this.labelClientAppID.AutoSize = true;
            this.labelClientAppID.Location = new System.Drawing.Point(12, 41);
            this.labelClientAppID.Name = "labelClientAppID";
            this.labelClientAppID.Text = "Client app ID";
            //
            // textBoxClientAppID
            //
            this.textBoxClientAppID.Location = new System.Drawing.Point(95, 38);
            this.textBoxClientAppID.Name = "textBoxClientAppID";
            this.textBoxClientAppID.TabIndex = 1;
            this.textBoxClientAppID.Size = new System.Drawing.Size(260, 20);
            //
            // labelClientSecret
            //
            this.labelClientSecret.AutoSize = true;
            this.labelClientSecret.Location = new System.Drawing.Point(12, 67);
            this.labelClientSecret.Name = "labelClientSecret";
            this.labelClientSecret.Text = "Client secret";
            //
            // textBoxClientSecret
            //
            this.textBoxClientSecret.Location = new System.Drawing.Point(95, 64);
            this.textBoxClientSecret.Name = "textBoxClientSecret";
            this.textBoxClientSecret.TabIndex = 2;
            this.textBoxClientSecret.Size = new System.Drawing.Size(260, 20);
            this.textBoxClientSecret.UseSystemPasswordChar = true;
            //
            // buttonLogon
            //
            this.buttonLogon.Location = new System.Drawing.Point(370, 62);
            this.buttonLogon.Name = "buttonLogon";
            this.buttonLogon.TabIndex = 3;
            this.buttonLogon.Size = new System.Drawing.Size(90, 23);
            this.buttonLogon.Text = "Logon";
            this.buttonLogon.Click += new System.EventHandler(this.buttonLogon_Click);
            //
            // tabControlMain
            //
            this.tabControlMain.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tabControlMain.Controls.Add(this.tabPageMsTeams);
            this.tabControlMain.Controls.Add(this.tabPageLiam);
            this.tabControlMain.Location = new System.Drawing.Point(12, 96);
            this.tabControlMain.Name = "tabControlMain";
            this.tabControlMain.TabIndex = 4;
            this.tabControlMain.SelectedIndex = 0;
            this.tabControlMain.Size = new System.Drawing.Size(576, 325);
            //
            // tabPageMsTeams
            //
            this.tabPageMsTeams.Controls.Add(this.ctrlTabMsTeams);
            this.tabPageMsTeams.Name = "tabPageMsTeams";
            this.tabPageMsTeams.Text = "MS Teams";
            //
            // ctrlTabMsTeams
            //
            this.ctrlTabMsTeams.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ctrlTabMsTeams.Name = "ctrlTabMsTeams";
            //
            // tabPageLiam
            //
            this.tabPageLiam.Controls.Add(this.ctrlTabLiamProvider);
            this.tabPageLiam.Name = "tabPageLiam";
            this.tabPageLiam.Text = "LIAM";
            //
            // ctrlTabLiamProvider
            //
            this.ctrlTabLiamProvider.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ctrlTabLiamProvider.Name = "ctrlTabLiamProvider";
            //
            // frmMain
            //
            this.AcceptButton = this.buttonLogon;
            this.ClientSize = new System.Drawing.Size(600, 433);
            this.Controls.Add(this.tabControlMain);
            this.Controls.Add(this.buttonLogon);
            this.Controls.Add(this.textBoxClientSecret);
            this.Controls.Add(this.labelClientSecret);
            this.Controls.Add(this.textBoxClientAppID);
            this.Controls.Add(this.labelClientAppID);
            this.Controls.Add(this.textBoxTenant);
            this.Controls.Add(this.labelTenant);
            this.Name = "frmMain";
            this.Text = "LIAM Test Teams";
            this.Load += new System.EventHandler(this.frmMain_Load);
            this.tabControlMain.ResumeLayout(false);
            this.tabPageMsTeams.ResumeLayout(false);
            this.tabPageLiam.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label labelTenant;
        private System.Windows.Forms.TextBox textBoxTenant;
        private System.Windows.Forms.Label labelClientAppID;
        private System.Windows.Forms.TextBox textBoxClientAppID;
        private System.Windows.Forms.Label labelClientSecret;
        private System.Windows.Forms.TextBox textBoxClientSecret;
        private System.Windows.Forms.Button buttonLogon;
        private System.Windows.Forms.TabControl tabControlMain;
        private System.Windows.Forms.TabPage tabPageMsTeams;
        private System.Windows.Forms.TabPage tabPageLiam;
        internal LiamTestTeams.ctrlTabLiam ctrlTabMsTeams;
        internal LiamTestTeams.ctrlTabLiam ctrlTabLiamProvider;
    }
}
