using System.Windows;
using System.Windows.Controls;
using Seldanix.GISquirrel.Pro.Controls;
using Seldanix.GISquirrel.Pro.DAO;
using Seldanix.GISquirrel.Pro.Db4Gis.Catalog;
using Seldanix.GISquirrel.Pro.Db4Gis.Importer;
using Seldanix.GISquirrel.Pro.Db4Gis.Model;
using Seldanix.GISquirrel.Pro.Db4Gis.Model.Layer;
using Seldanix.GISquirrel.Pro.Db4Gis.Model.MasterTableColumn;
using Seldanix.GISquirrel.Pro.Db4Gis.Model.Schema;
using Seldanix.GISquirrel.Pro.Db4Gis.Utils;
using Seldanix.GISquirrel.Pro.ModelStorage.Connection;
using Seldanix.GISquirrel.Pro.Utils;
using Seldanix.GISquirrel.Pro.ViewModels;
using Settings;
using ArcGIS.Desktop.Framework.Dialogs;
using Microsoft.Win32;
using Npgsql;
using ArcGIS.Core.Data;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// Interaktionslogik für BulkImportWindow.xaml
    /// </summary>
    public partial class BulkImportWindow : GISquirrelWindow
    {
        public BulkImportWindow()
        {
            InitializeComponent();
        }
    }
}
