using System.Data.Common;
using System.Timers;
using System.Windows;
using Seldanix.GISquirrel.Pro.Controls;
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
            // Creates the controls declared in XAML, so progress updates touching named elements
            // must come after this call.
            InitializeComponent();
        }
    }
}
