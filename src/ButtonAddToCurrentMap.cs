using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Mapping;
using Seldanix.GISquirrel.Pro.Db;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// Adds every selected GISquirrelSubItem to the active map. It is enabled only while a map view
    /// is active and at least one sub item is selected.
    /// </summary>
    internal class ButtonAddToCurrentMap : Button
    {
        protected override void OnUpdate()
        {
            base.OnUpdate();
            //we enable if the we can add to current map and catalog pane's selected items are all connections
            //or if the active catalog window's selected items are all connections
            Enabled = MapView.Active?.Map is not null
                && (Project.GetCatalogPane()?.SelectedItems.OfType<GISquirrelSubItem>().Count() > 0
                    || Project.GetActiveCatalogWindow()?.SelectedItems.OfType<GISquirrelSubItem>().Count() > 0
                    );
        }

        protected override async void OnClick()
        {
            // The map view can change between OnUpdate and the click, so the map is checked again
            // here.
            if (MapView.Active?.Map is null)
            {
                MapHelpers.ShowErrorToast(Db.Properties.Resources.ErrorNoCurrentMap, "GISquirrel");
                return;
            }

            IEnumerable<GISquirrelSubItem>? selItems = Project.GetCatalogPane()?.SelectedItems.OfType<GISquirrelSubItem>();
            // The catalog window is used only when the pane yields no sub items. The two
            // selections are never merged.
            if (selItems is null || selItems.Count() <= 0)
            {
                //If the catalog pane has nothing selected, we handle the right clicked context menu items in the active catalog window
                selItems = Project.GetActiveCatalogWindow()?.SelectedItems.OfType<GISquirrelSubItem>();
            }

            if (selItems is not null)
            {
                try
                {
                    foreach (GISquirrelSubItem item in selItems)
                    {
                        // Items are added one after another. An exception stops the loop, and
                        // items already added stay on the map.
                        await item.AddToMap(MapView.Active.Map);
                    }
                }
                catch (Exception ex)
                {
                    MapHelpers.ShowErrorMessage(ex);
                }
                finally
                {
                    // Runs whether an item failed or not, so the progress dialog is always hidden.
                    MapHelpers.HideProgressDialog();
                }
            }
        }
    }
}
