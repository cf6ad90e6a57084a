namespace SolroNor
{
  partial class Preferences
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
      this.emailLabel = new System.Windows.Forms.Label();
      this.emailTextBox = new System.Windows.Forms.TextBox();
      this.delayLabel = new System.Windows.Forms.Label();
      this.delayTextBox = new System.Windows.Forms.TextBox();
      this.saveButton = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // emailLabel
      // 
      this.emailLabel.Location = new System.Drawing.Point(12, 15);
      this.emailLabel.Name = "emailLabel";
      this.emailLabel.Size = new System.Drawing.Size(120, 20);
      this.emailLabel.Text = "Notification e-mail";
      // 
      // emailTextBox
      // 
      this.emailTextBox.Location = new System.Drawing.Point(140, 12);
      this.emailTextBox.Name = "emailTextBox";
      this.emailTextBox.Size = new System.Drawing.Size(230, 20);
      // 
      // delayLabel
      // 
      this.delayLabel.Location = new System.Drawing.Point(12, 45);
      this.delayLabel.Name = "delayLabel";
      this.delayLabel.Size = new System.Drawing.Size(120, 20);
      this.delayLabel.Text = "Delay (e.g. 2 hours)";
      // 
      // delayTextBox
      // 
      this.delayTextBox.Location = new System.Drawing.Point(140, 42);
      this.delayTextBox.Name = "delayTextBox";
      this.delayTextBox.Size = new System.Drawing.Size(230, 20);
      // 
      // saveButton
      // 
      this.saveButton.Location = new System.Drawing.Point(295, 75);
      this.saveButton.Name = "saveButton";
      this.saveButton.Size = new System.Drawing.Size(75, 25);
      this.saveButton.Text = "Save";
      this.saveButton.Click += new System.EventHandler(this.saveButton_Click);
      // 
      // Preferences
      // 
      this.AcceptButton = this.saveButton;
      this.ClientSize = new System.Drawing.Size(384, 112);
      this.Controls.Add(this.emailLabel);
      this.Controls.Add(this.emailTextBox);
      this.Controls.Add(this.delayLabel);
      this.Controls.Add(this.delayTextBox);
      this.Controls.Add(this.saveButton);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.Name = "Preferences";
      this.Text = "Preferences";
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    #endregion

    private System.Windows.Forms.Label emailLabel;
    private System.Windows.Forms.TextBox emailTextBox;
    private System.Windows.Forms.Label delayLabel;
    private System.Windows.Forms.TextBox delayTextBox;
    private System.Windows.Forms.Button saveButton;
  }
}
