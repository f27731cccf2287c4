/*
 * Code-behind for the PostgreSQL connection dialog, which loads its XAML layout and copies
 * password edits into the ConnectionViewModelPgsql set as DataContext.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Seldanix.GISquirrel.Pro.Controls;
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

        /// <summary>
        /// Runs on each keystroke, since PasswordBox.Password cannot be bound; the DataContext must
        /// already be that view model type.
        /// </summary>
        private void TextBoxPassword_PasswordChanged(object sender, RoutedEventArgs e) => ((ConnectionViewModelPgsql)DataContext).Password = TextBoxPassword.Password;
    }
}
