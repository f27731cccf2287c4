using Seldanix.GISquirrel.Pro.Controls;

namespace Seldanix.GISquirrel.Pro
{
  /// <summary>
  /// Interaction logic for OptionsWindow.xaml
  /// </summary>
  public partial class OptionsWindow : GISquirrelWindow
  {
    public OptionsWindow()
    {
     // Builds the window from its XAML; its named elements are unset before this.
     InitializeComponent();
    }
  }
}
