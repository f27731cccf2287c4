using System.Windows.Controls;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// The OK and Cancel buttons of the window's FeatureClassViewModel.
    /// </summary>
    public partial class FeatureClassControlButtons : UserControl
    {
        public FeatureClassControlButtons()
        {
            InitializeComponent();
        }
    }
}
