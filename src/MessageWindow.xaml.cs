using Seldanix.GISquirrel.Pro.Controls;

namespace Seldanix.GISquirrel.Pro
{
  /// <summary>
  /// Interaction logic for MessageWindow.xaml
  /// </summary>
  public partial class MessageWindow : GISquirrelWindow
  {
    public MessageWindow()
    {
      // Loads the window's XAML; named elements stay null until this runs.
      InitializeComponent();
    }
  }
}
