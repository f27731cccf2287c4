/*
 * Code-behind for the feature class import window, whose constructor only builds the layout
 * declared in XAML.
 */
using System.Data.Common;
using System.Windows;
using System.Windows.Controls;
using Seldanix.GISquirrel.Pro.Controls;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Mapping;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;

namespace Seldanix.GISquirrel.Pro
{
    public partial class FeatureClassImportWindow : GISquirrelWindow
    {
        public FeatureClassImportWindow()
        {
            InitializeComponent();
        }
    }
}
