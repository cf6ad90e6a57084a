namespace SolroNor
{
  partial class PopupAuth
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
      this.messageLabel = new System.Windows.Forms.Label();
      this.signInButton = new System.Windows.Forms.Button();
      this.cancelButton = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // messageLabel
      // 
      this.messageLabel.Location = new System.Drawing.Point(12, 12);
      this.messageLabel.Name = "messageLabel";
      this.messageLabel.Size = new System.Drawing.Size(330, 45);
      this.messageLabel.Text = "SolroNor needs to sign in to Google Drive to back up your project folders. Sign In opens the sign-in page in your browser.";
      // 
      // signInButton
      // 
      this.signInButton.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.signInButton.Location = new System.Drawing.Point(186, 65);
      this.signInButton.Name = "signInButton";
      this.signInButton.Size = new System.Drawing.Size(75, 25);
      this.signInButton.Text = "Sign In";
      // 
      // cancelButton
      // 
      this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.cancelButton.Location = new System.Drawing.Point(267, 65);
      this.cancelButton.Name = "cancelButton";
      this.cancelButton.Size = new System.Drawing.Size(75, 25);
      this.cancelButton.Text = "Cancel";
      // 
      // PopupAuth
      // 
      this.AcceptButton = this.signInButton;
      this.CancelButton = this.cancelButton;
      this.ClientSize = new System.Drawing.Size(354, 102);
      this.Controls.Add(this.messageLabel);
      this.Controls.Add(this.signInButton);
      this.Controls.Add(this.cancelButton);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.Name = "PopupAuth";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "Sign In";
      this.ResumeLayout(false);
    }

    #endregion

    private System.Windows.Forms.Label messageLabel;
    private System.Windows.Forms.Button signInButton;
    private System.Windows.Forms.Button cancelButton;
  }
}
