/*
 * Code-behind for the feature class report window; the constructor only loads the XAML layout, so
 * no report logic lives in this class.
 */
using System.Windows;
using System.Windows.Controls;
using Seldanix.GISquirrel.Pro.Controls;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Framework.Dialogs;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// Interaction logic for FeatureClassReportWindow.xaml
    /// </summary>
    public partial class FeatureClassReportWindow : GISquirrelWindow
    {
        public FeatureClassReportWindow()
        {
            InitializeComponent();
        }
    }
}
