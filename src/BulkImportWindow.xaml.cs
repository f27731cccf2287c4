/*
 * Code-behind for the bulk import window, which holds no logic beyond loading the layout defined
 * in its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using Seldanix.GISquirrel.Pro.Controls;
using ArcGIS.Desktop.Framework.Dialogs;
using Microsoft.Win32;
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
            // Builds the named controls from the XAML markup.
            InitializeComponent();
        }
    }
}
