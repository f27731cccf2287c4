using Seldanix.GISquirrel.Pro.Controls;

namespace Seldanix.GISquirrel.Pro
{
  /// <summary>
  /// Interaction logic for RegistrationWindow.xaml
  /// </summary>
  public partial class RegistrationWindow : GISquirrelWindow
  {
    public RegistrationWindow()
    {
      // Loads the XAML; code touching named elements must come after this.
      InitializeComponent();
    }
  }
}
