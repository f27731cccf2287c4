// Stand-in for the ArcGIS Pro SDK (the host program): the types and members GISquirrel calls, written from its callers.
namespace ArcGIS.Desktop.Core.Geoprocessing
{
    /// <summary>Placeholder: the add-in imports this namespace and calls nothing in it.</summary>
    public static class Geoprocessing
    {
    }
}

namespace ArcGIS.Desktop.Mapping.Controls
{
    public class CoordinateSystemsControl : System.Windows.Controls.UserControl
    {
    }
}
