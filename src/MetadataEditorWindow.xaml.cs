using Seldanix.GISquirrel.Pro.Controls;

namespace Seldanix.GISquirrel.Pro
{
  /// <summary>
  /// Interaction logic for MetadataEditorWindow.xaml
  /// </summary>
  public partial class MetadataEditorWindow : GISquirrelWindow
  {
    public MetadataEditorWindow()
    {
      // Loads the XAML markup, so named elements exist only after this call.
      InitializeComponent();
    }
  }
}
