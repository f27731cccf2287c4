using ArcGIS.Desktop.Mapping;
using Seldanix.GISquirrel.Pro.Db;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// A map layer offered for choice.
    /// </summary>
    /// <param name="name">The name shown.</param>
    /// <param name="layer">The layer.</param>
    /// <param name="tableInfo">The layer's GISquirrel feature class, if known.</param>
    /// <param name="isSelected">Whether the layer is chosen.</param>
    internal class LayerSelection(string name, FeatureLayer layer, GISquirrelTableInfo tableInfo, bool isSelected)
    {
        public string Name { get; } = name;

        public FeatureLayer Layer { get; } = layer;

        public GISquirrelTableInfo TableInfo { get; } = tableInfo;

        public bool IsSelected { get; set; } = isSelected;
    }
}
