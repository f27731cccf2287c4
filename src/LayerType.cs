namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// Which map layers a layer list offers.
    /// </summary>
    internal enum LayerType
    {
        EditableGISquirrel
    }
}
