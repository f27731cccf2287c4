using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Contracts;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// Deletes the one GISquirrelProjectItem selected, looking in the catalog pane first and then
    /// in the active catalog window. The button stays disabled unless exactly one such item is
    /// selected.
    /// </summary>
    internal class ButtonDeleteConnection : Button
    {
        protected override void OnUpdate()
        {
            base.OnUpdate();
            //we enable if the catalog pane's selected items count is 1 and is a connection
            //or if the active catalog window's selected item count is 1 and is a connection
            Enabled = Project.GetCatalogPane()?.SelectedItems.OfType<GISquirrelProjectItem>().Count() == 1
                || Project.GetActiveCatalogWindow()?.SelectedItems.OfType<GISquirrelProjectItem>().Count() == 1;
        }

        protected override void OnClick()
        {
            GISquirrelProjectItem? projectItem;
            //gives access to the current catalog pane
            if (Project.GetCatalogPane()?.SelectedItems.OfType<GISquirrelProjectItem>().Count() == 1)
            {
                projectItem = Project.GetCatalogPane()?.SelectedItems.OfType<GISquirrelProjectItem>().First();
                if (projectItem is not null)
                {
                    projectItem.Delete();
                    // Returning here keeps the catalog window's item from also being deleted.
                    return;
                }
            }
            //If the catalog pane has nothing selected, we handle the right clicked context menu items in the active catalog window
            if (Project.GetActiveCatalogWindow()?.SelectedItems.OfType<GISquirrelProjectItem>().Count() == 1)
            {
                projectItem = Project.GetActiveCatalogWindow()?.SelectedItems.OfType<GISquirrelProjectItem>().First();
                projectItem?.Delete();
            }
        }
    }
}
