using System.Windows;
using Seldanix.GISquirrel.Pro.Controls;
using Seldanix.GISquirrel.Pro.DAO;
using Seldanix.GISquirrel.Pro.Db4Gis.Catalog;
using Seldanix.GISquirrel.Pro.Db4Gis.Database;
using Seldanix.GISquirrel.Pro.Db4Gis.Model;
using Seldanix.GISquirrel.Pro.Db4Gis.Model.Layer;
using Seldanix.GISquirrel.Pro.Db4Gis.Model.Schema;
using Seldanix.GISquirrel.Pro.Db4Gis.Utils;
using Seldanix.GISquirrel.Pro.ViewModels;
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
