using System.Windows;
using System.Windows.Controls;
using Seldanix.GISquirrel.Pro.Controls;
using Seldanix.GISquirrel.Pro.DAO;
using Seldanix.GISquirrel.Pro.Db4Gis.Catalog;
using Seldanix.GISquirrel.Pro.Db4Gis.Model;
using Seldanix.GISquirrel.Pro.Db4Gis.Model.Layer;
using Seldanix.GISquirrel.Pro.Db4Gis.Model.MasterTableColumn;
using Seldanix.GISquirrel.Pro.Db4Gis.Model.Schema;
using Seldanix.GISquirrel.Pro.Db4Gis.Utils;
using Seldanix.GISquirrel.Pro.ViewModels;
using Settings;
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
