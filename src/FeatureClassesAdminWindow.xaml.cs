using System.Windows;
using Seldanix.GISquirrel.Pro.Controls;
using ArcGIS.Desktop.Framework.Dialogs;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;

namespace Seldanix.GISquirrel.Pro
{
    public partial class FeatureClassesAdminWindow : GISquirrelWindow
    {
        public FeatureClassesAdminWindow()
        {
            InitializeComponent();
        }
    }
}
