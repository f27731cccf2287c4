using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Seldanix.GISquirrel.Pro.Configuration;
using Seldanix.GISquirrel.Pro.Controls;
using Seldanix.GISquirrel.Pro.DAO;
using Seldanix.GISquirrel.Pro.Db4Gis.Catalog;
using Seldanix.GISquirrel.Pro.ModelStorage.Connection;
using Seldanix.GISquirrel.Pro.Utils;
using Seldanix.GISquirrel.Pro.ViewModels;
using Npgsql;
using Settings;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Core.Geoprocessing;
using Microsoft.Win32;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// Interaktionslogik für ConnectionWindowPgsql.xaml
    /// </summary>
    public partial class ConnectionWindowPgsql : GISquirrelWindow
    {
        public ConnectionWindowPgsql()
        {
            InitializeComponent();
        }
    }
}
