using System.Data.Common;
using System.Timers;
using System.Windows;
using Seldanix.GISquirrel.Pro.Configuration;
using Seldanix.GISquirrel.Pro.Controls;
using Seldanix.GISquirrel.Pro.DAO;
using Seldanix.GISquirrel.Pro.Db4Gis.Catalog;
using Seldanix.GISquirrel.Pro.Db4Gis.Database;
using Seldanix.GISquirrel.Pro.Db4Gis.Database.ShpExtension;
using Seldanix.GISquirrel.Pro.Db4Gis.Importer;
using Seldanix.GISquirrel.Pro.Db4Gis.Model;
using Seldanix.GISquirrel.Pro.Db4Gis.Model.Layer;
using Seldanix.GISquirrel.Pro.Db4Gis.Model.Schema;
using Seldanix.GISquirrel.Pro.Gui;
using Seldanix.GISquirrel.Pro.Utils;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// Represents a window that provides a user-progress-feedback in a non-modal form which is
    /// updated during import or create database or create table task.
    /// Further to this, the user can cancel the task
    /// </summary>
    public partial class ImportWindow : GISquirrelWindow
    {
        public ImportWindow()
        {
            InitializeComponent();
        }
    }
}
