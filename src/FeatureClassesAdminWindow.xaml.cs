/*
 * Code-behind for the feature class admin window, which mirrors the list box's multi-selection
 * into its view model.
 */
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

        /// <summary>
        /// Builds a fresh list on each change; any selected item that is not GISquirrelTableInfo
        /// throws InvalidCastException.
        /// </summary>
        private void ListBoxFeatureClasses_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => ((FeatureClassesAdminViewModel)DataContext).SelectedFeatureClasses = ListBoxFeatureClasses.SelectedItems.Cast<Db.GISquirrelTableInfo>().ToList();
    }
}
