using System;
using System.Windows.Forms;
using DALRITRO.Helpers;

namespace SolroNor
{
  /// <summary>
  /// The user's preferences, kept in User/scpref.json. GetPreferences and UpdatePreferences are
  /// called from the sync's worker thread, so they touch no control.
  /// </summary>
  public partial class Preferences : Form
  {
    public Preferences()
    {
      InitializeComponent();
    }

    public SCPref GetPreferences()
    {
      // SCPref.delayMinutes, which the JSON writer reads, needs a delay that is not null.
      return AppShared.ReadJsonFromFile<SCPref>(Program.appContext.scPrefPath) ?? new SCPref() { notificationEmail = string.Empty, delay = string.Empty };
    }

    public void UpdatePreferences(SCPref preferences)
    {
      AppShared.WriteJsonToFile(preferences, Program.appContext.scPrefPath);
    }

    public void LoadPreferences()
    {
      SCPref preferences = GetPreferences();
      emailTextBox.Text = preferences.notificationEmail;
      delayTextBox.Text = preferences.delay;
    }

    private void saveButton_Click(object sender, EventArgs e)
    {
      UpdatePreferences(new SCPref() { notificationEmail = emailTextBox.Text, delay = delayTextBox.Text });
      Close();
    }
  }
}
