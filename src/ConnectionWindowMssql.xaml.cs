/*
 * Code-behind for the SQL Server connection dialog, which loads its XAML layout and feeds password
 * edits to the view model set as DataContext.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Seldanix.GISquirrel.Pro.Controls;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Framework.Dialogs;
using Microsoft.Win32;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// Interaktionslogik für ConnectionWindowMssql.xaml
    /// </summary>
    public partial class ConnectionWindowMssql : GISquirrelWindow
    {
        public ConnectionWindowMssql()
        {
            InitializeComponent();
        }

        /// <summary>
        /// PasswordBox.Password is not bindable, so each change is copied here; a DataContext of
        /// another type throws InvalidCastException.
        /// </summary>
        private void TextBoxPassword_PasswordChanged(object sender, RoutedEventArgs e) => ((ConnectionViewModelMssql)DataContext).Password = TextBoxPassword.Password;
    }
}
