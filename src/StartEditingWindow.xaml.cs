using Seldanix.GISquirrel.Pro.Controls;

namespace Seldanix.GISquirrel.Pro
{
  /// <summary>
  /// Interaction logic for StartEditingWindow.xaml
  /// </summary>
  public partial class StartEditingWindow : GISquirrelWindow
  {
    public StartEditingWindow()
    {
      // Builds the window from XAML; touch named elements only after this.
      InitializeComponent();
    }
  }
}
