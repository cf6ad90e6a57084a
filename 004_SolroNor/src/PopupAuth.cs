using System.Windows.Forms;

namespace SolroNor
{
  /// <summary>
  /// Asks the user to sign in to Google Drive: Sign In closes it with OK, Cancel with Cancel.
  /// </summary>
  public partial class PopupAuth : Form
  {
    public PopupAuth()
    {
      InitializeComponent();
    }
  }
}
