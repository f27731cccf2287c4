using System.Windows.Controls;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// The feature class's name and editing group, bound to the window's FeatureClassViewModel.
    /// </summary>
    public partial class FeatureClassControlFeatureClass : UserControl
    {
        public FeatureClassControlFeatureClass()
        {
            InitializeComponent();
        }
    }
}
