/*
 * The main window shows the sync's progress and passes each menu command on to Program.appContext.
 * The app context drives it back through output, clearOutput, summary, updateTime and
 * completeBackup, which set the log, the labels and the status. Pause and Resume also swap which
 * menu items are shown.
 */
using System;
using System.Windows.Forms;
using SolroNor.Properties;

namespace SolroNor
{
  /// <summary>
  /// The main window: banner, log, summary, elapsed time and the same commands as the tray menu.
  /// </summary>
  public partial class Main : Form
  {
    public Main()
    {
      InitializeComponent();
      Icon = Resources.AppIcon;
      bannerPictureBox.Image = Resources.AppBanner;
    }

    /// <summary>
    /// Each call adds one line to the end of the read-only log.
    /// </summary>
    public void output(string text)
    {
      logTextBox.AppendText(text + Environment.NewLine);
    }

    public void clearOutput()
    {
      logTextBox.Clear();
    }

    public void summary(string text)
    {
      summaryLabel.Text = text;
    }

    public void updateTime(string text)
    {
      timeLabel.Text = "Elapsed time: " + text;
    }

    public void completeBackup(string statusMessage)
    {
      statusLabel.Text = statusMessage;
    }

    private void signInToolStripMenuItem_Click(object sender, EventArgs e)
    {
      // Each command only forwards to Program.appContext; the window itself keeps no sync state.
      Program.appContext.signIn();
    }

    private void logoutToolStripMenuItem_Click(object sender, EventArgs e)
    {
      Program.appContext.logout();
    }

    private void pauseToolStripMenuItem_Click(object sender, EventArgs e)
    {
      Program.appContext.pauseMe();
      showPaused(true);
    }

    private void resumeToolStripMenuItem_Click(object sender, EventArgs e)
    {
      Program.appContext.resumeMe();
      showPaused(false);
    }

    /// <summary>
    /// While paused the menu offers Resume in place of Pause and Restart, as the tray menu does.
    /// </summary>
    private void showPaused(bool paused)
    {
      // Resume starts hidden in the designer, so the first pause is what shows it.
      pauseToolStripMenuItem.Visible = !paused;
      restartToolStripMenuItem.Visible = !paused;
      resumeToolStripMenuItem.Visible = paused;
    }

    private void restartToolStripMenuItem_Click(object sender, EventArgs e)
    {
      Program.appContext.restartMe();
    }

    private void preferencesToolStripMenuItem_Click(object sender, EventArgs e)
    {
      Program.appContext.ShowPreferences();
    }

    private void pathsToolStripMenuItem_Click(object sender, EventArgs e)
    {
      Program.appContext.ShowPaths();
    }

    private void exitToolStripMenuItem_Click(object sender, EventArgs e)
    {
      Program.appContext.exitMe();
    }
  }
}
