namespace SolroNor
{
  partial class Paths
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
      this.pathsTreeView = new System.Windows.Forms.TreeView();
      this.saveButton = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // pathsTreeView
      // 
      this.pathsTreeView.CheckBoxes = true;
      this.pathsTreeView.Dock = System.Windows.Forms.DockStyle.Fill;
      this.pathsTreeView.Name = "pathsTreeView";
      // 
      // saveButton
      // 
      this.saveButton.Dock = System.Windows.Forms.DockStyle.Bottom;
      this.saveButton.Height = 30;
      this.saveButton.Name = "saveButton";
      this.saveButton.Text = "Save";
      this.saveButton.Click += new System.EventHandler(this.saveButton_Click);
      // 
      // Paths
      // 
      this.ClientSize = new System.Drawing.Size(480, 400);
      this.Controls.Add(this.pathsTreeView);
      this.Controls.Add(this.saveButton);
      this.Name = "Paths";
      this.Text = "Backup Paths";
      this.ResumeLayout(false);
    }

    #endregion

    private System.Windows.Forms.TreeView pathsTreeView;
    private System.Windows.Forms.Button saveButton;
  }
}
