/*
 * Code-behind for the coordinate systems window, whose constructor only builds the layout declared
 * in the XAML file, with no event handlers here.
 */
using System.Windows;
using System.Windows.Controls;
using Seldanix.GISquirrel.Pro.Controls;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Controls;
using SpatialReference = ArcGIS.Core.Geometry.SpatialReference;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// Interaktionslogik für CoordinateSystemsWindow.xaml
    /// </summary>
    public partial class CoordinateSystemsWindow : GISquirrelWindow
    {
        public CoordinateSystemsWindow()
        {
            InitializeComponent();
        }
    }
}
