namespace SolroNor
{
  partial class Main
  {
    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    private void InitializeComponent()
    {
      this.menuStrip = new System.Windows.Forms.MenuStrip();
      this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.signInToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.logoutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.pauseToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.resumeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.restartToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.settingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.preferencesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.pathsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.bannerPictureBox = new System.Windows.Forms.PictureBox();
      this.statusLabel = new System.Windows.Forms.Label();
      this.summaryLabel = new System.Windows.Forms.Label();
      this.timeLabel = new System.Windows.Forms.Label();
      this.logTextBox = new System.Windows.Forms.TextBox();
      this.menuStrip.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.bannerPictureBox)).BeginInit();
      this.SuspendLayout();
      // 
      // menuStrip
      // 
      this.menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.settingsToolStripMenuItem});
      this.menuStrip.Name = "menuStrip";
      // 
      // fileToolStripMenuItem
      // 
      this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.signInToolStripMenuItem,
            this.logoutToolStripMenuItem,
            this.pauseToolStripMenuItem,
            this.resumeToolStripMenuItem,
            this.restartToolStripMenuItem,
            this.exitToolStripMenuItem});
      this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
      this.fileToolStripMenuItem.Text = "&File";
      // 
      // signInToolStripMenuItem
      // 
      this.signInToolStripMenuItem.Name = "signInToolStripMenuItem";
      this.signInToolStripMenuItem.Text = "Sign In";
      this.signInToolStripMenuItem.Click += new System.EventHandler(this.signInToolStripMenuItem_Click);
      // 
      // logoutToolStripMenuItem
      // 
      this.logoutToolStripMenuItem.Name = "logoutToolStripMenuItem";
      this.logoutToolStripMenuItem.Text = "Logout";
      this.logoutToolStripMenuItem.Click += new System.EventHandler(this.logoutToolStripMenuItem_Click);
      // 
      // pauseToolStripMenuItem
      // 
      this.pauseToolStripMenuItem.Name = "pauseToolStripMenuItem";
      this.pauseToolStripMenuItem.Text = "Pause";
      this.pauseToolStripMenuItem.Click += new System.EventHandler(this.pauseToolStripMenuItem_Click);
      // 
      // resumeToolStripMenuItem
      // 
      this.resumeToolStripMenuItem.Name = "resumeToolStripMenuItem";
      this.resumeToolStripMenuItem.Text = "Resume";
      this.resumeToolStripMenuItem.Visible = false;
      this.resumeToolStripMenuItem.Click += new System.EventHandler(this.resumeToolStripMenuItem_Click);
      // 
      // restartToolStripMenuItem
      // 
      this.restartToolStripMenuItem.Name = "restartToolStripMenuItem";
      this.restartToolStripMenuItem.Text = "Restart";
      this.restartToolStripMenuItem.Click += new System.EventHandler(this.restartToolStripMenuItem_Click);
      // 
      // exitToolStripMenuItem
      // 
      this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
      this.exitToolStripMenuItem.Text = "Exit";
      this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
      // 
      // settingsToolStripMenuItem
      // 
      this.settingsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.preferencesToolStripMenuItem,
            this.pathsToolStripMenuItem});
      this.settingsToolStripMenuItem.Name = "settingsToolStripMenuItem";
      this.settingsToolStripMenuItem.Text = "&Settings";
      // 
      // preferencesToolStripMenuItem
      // 
      this.preferencesToolStripMenuItem.Name = "preferencesToolStripMenuItem";
      this.preferencesToolStripMenuItem.Text = "Preferences";
      this.preferencesToolStripMenuItem.Click += new System.EventHandler(this.preferencesToolStripMenuItem_Click);
      // 
      // pathsToolStripMenuItem
      // 
      this.pathsToolStripMenuItem.Name = "pathsToolStripMenuItem";
      this.pathsToolStripMenuItem.Text = "Paths";
      this.pathsToolStripMenuItem.Click += new System.EventHandler(this.pathsToolStripMenuItem_Click);
      // 
      // bannerPictureBox
      // 
      this.bannerPictureBox.Dock = System.Windows.Forms.DockStyle.Top;
      this.bannerPictureBox.Height = 80;
      this.bannerPictureBox.Name = "bannerPictureBox";
      this.bannerPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
      // 
      // statusLabel
      // 
      this.statusLabel.Dock = System.Windows.Forms.DockStyle.Top;
      this.statusLabel.Height = 24;
      this.statusLabel.Name = "statusLabel";
      // 
      // summaryLabel
      // 
      this.summaryLabel.Dock = System.Windows.Forms.DockStyle.Top;
      this.summaryLabel.Height = 40;
      this.summaryLabel.Name = "summaryLabel";
      // 
      // timeLabel
      // 
      this.timeLabel.Dock = System.Windows.Forms.DockStyle.Top;
      this.timeLabel.Height = 24;
      this.timeLabel.Name = "timeLabel";
      // 
      // logTextBox
      // 
      this.logTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
      this.logTextBox.Multiline = true;
      this.logTextBox.Name = "logTextBox";
      this.logTextBox.ReadOnly = true;
      this.logTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
      // 
      // Main
      // 
      this.ClientSize = new System.Drawing.Size(640, 480);
      this.Controls.Add(this.logTextBox);
      this.Controls.Add(this.timeLabel);
      this.Controls.Add(this.summaryLabel);
      this.Controls.Add(this.statusLabel);
      this.Controls.Add(this.bannerPictureBox);
      this.Controls.Add(this.menuStrip);
      this.MainMenuStrip = this.menuStrip;
      this.Name = "Main";
      this.Text = "SolroNor";
      this.menuStrip.ResumeLayout(false);
      this.menuStrip.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.bannerPictureBox)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    #endregion

    private System.Windows.Forms.MenuStrip menuStrip;
    private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
    public System.Windows.Forms.ToolStripMenuItem signInToolStripMenuItem;
    public System.Windows.Forms.ToolStripMenuItem logoutToolStripMenuItem;
    public System.Windows.Forms.ToolStripMenuItem pauseToolStripMenuItem;
    public System.Windows.Forms.ToolStripMenuItem resumeToolStripMenuItem;
    private System.Windows.Forms.ToolStripMenuItem restartToolStripMenuItem;
    private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
    private System.Windows.Forms.ToolStripMenuItem settingsToolStripMenuItem;
    private System.Windows.Forms.ToolStripMenuItem preferencesToolStripMenuItem;
    private System.Windows.Forms.ToolStripMenuItem pathsToolStripMenuItem;
    private System.Windows.Forms.PictureBox bannerPictureBox;
    private System.Windows.Forms.Label statusLabel;
    private System.Windows.Forms.Label summaryLabel;
    private System.Windows.Forms.Label timeLabel;
    private System.Windows.Forms.TextBox logTextBox;
  }
}
