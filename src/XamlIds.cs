namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// DAML ids of the GISquirrel plug-ins (Config.daml).
    /// </summary>
    internal static class XamlIds
    {
        public const string DockPaneLoadFeatures = "seldanix_GISquirrel_DockPaneLoadFeatures";
    }
}
