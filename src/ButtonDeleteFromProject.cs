using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using Seldanix.GISquirrel.Pro.Db;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// Removes the selected GISquirrelProjectItems from the current project's items.
    /// </summary>
    internal class ButtonDeleteFromProject : Button
    {
        protected override void OnUpdate()
        {
            base.OnUpdate();

            //we enable if the catalog pane's selected items are all connections
            var catalogPaneItems = Project.GetCatalogPane()?.SelectedItems.OfType<GISquirrelProjectItem>();
            if (catalogPaneItems is null || catalogPaneItems.Count() <= 0) //If the catalog pane has nothing selected, we handle the right clicked context menu items in the active catalog window
            {
                catalogPaneItems = Project.GetActiveCatalogWindow()?.SelectedItems.OfType<GISquirrelProjectItem>();
            }


            // Enabled only when every selected item is in Project.Current.Items. With 3 selected
            // and 2 of them in the project, Intersect gives 2, which is not 3, so the button stays
            // disabled.
            Enabled = catalogPaneItems  is not null && catalogPaneItems.Any() && catalogPaneItems.Intersect(Project.Current.Items).Count() == catalogPaneItems.Count();
        }

        protected override void OnClick()
        {
            //gives access to the current catalog pane
            var items = Project.GetCatalogPane()?.SelectedItems.OfType<GISquirrelProjectItem>();
            // As in OnUpdate, the window's selection is used only when the pane yields nothing.
            if (items is null || items?.Count() <= 0) //If the catalog pane has nothing selected, we handle the right clicked context menu items in the active catalog window
            {
                items = Project.GetActiveCatalogWindow()?.SelectedItems.OfType<GISquirrelProjectItem>();
            }

            if (items is not null)
            {
                try
                {
                    // RemoveItem runs on the QueuedTask. The task is discarded, so OnClick returns
                    // before the items are removed.
                    _ = QueuedTask.Run(() =>
                    {
                        foreach (GISquirrelProjectItem projectItem in items)
                        {
                            Project.Current.RemoveItem(projectItem);
                        }
                    });
                }
                catch (Exception ex)
                {
                    ex.ShowErrorMessage();
                }
            }
        }
    }
}
