using System.Windows;
using System.Windows.Controls;
using Seldanix.GISquirrel.Pro.Controls;
using Seldanix.GISquirrel.Pro.DAO;
using Seldanix.GISquirrel.Pro.Db4Gis.Database;
using Seldanix.GISquirrel.Pro.Db4Gis.Model;
using Seldanix.GISquirrel.Pro.Db4Gis.Model.Layer;
using Seldanix.GISquirrel.Pro.Db4Gis.Model.MasterTableColumn;
using Seldanix.GISquirrel.Pro.Db4Gis.Model.Schema;
using Seldanix.GISquirrel.Pro.Db4Gis.Utils;
using Seldanix.GISquirrel.Pro.ModelStorage.MetadataElement;
using Seldanix.GISquirrel.Pro.Utils;
using Seldanix.GISquirrel.Pro.ViewModels;
using Settings;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Mapping;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// Interaktionslogik für FeatureClassWindow.xaml
    /// </summary>
    public partial class FeatureClassWindow : GISquirrelWindow
    {
        public FeatureClassWindow()
        {
            InitializeComponent();
        }
    }
}
