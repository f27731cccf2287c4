using Seldanix.GISquirrel.Pro.Controls;

namespace Seldanix.GISquirrel.Pro
{
  /// <summary>
  /// Interaction logic for AboutWindow.xaml
  /// </summary>
  public partial class AboutWindow : GISquirrelWindow
  {
    public AboutWindow()
    {
      InitializeComponent();
    }
  }
}
