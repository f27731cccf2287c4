using Seldanix.GISquirrel.Pro.Controls;

namespace Seldanix.GISquirrel.Pro
{
  /// <summary>
  /// Interaction logic for SqlScriptWindow.xaml
  /// </summary>
  public partial class SqlScriptWindow : GISquirrelWindow
  {
    public SqlScriptWindow()
    {
      // Loads the window's XAML markup; named elements are assigned only here.
      InitializeComponent();
    }
  }
}
