namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// What the feature class window is opened for.
    /// </summary>
    internal enum WindowType
    {
        /// <summary>
        /// AddFeatureClass opens the window with NewFeatureClass.
        /// </summary>
        NewFeatureClass,
        EditFeatureClass,
        ImportLayer
    }
}
