using Seldanix.GISquirrel.Pro.Controls;

namespace Seldanix.GISquirrel.Pro
{
  /// <summary>
  /// Interaction logic for SelectDatabaseTypeWindow.xaml
  /// </summary>
  public partial class SelectDatabaseTypeWindow : GISquirrelWindow
  {
    public SelectDatabaseTypeWindow()
    {
      // Builds the window from XAML; named elements are null before this call.
      InitializeComponent();
    }
  }
}
