using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Core;
using System.Collections.Generic;
using System.Linq;
using System;
using ArcGIS.Desktop.Mapping;
using Seldanix.GISquirrel.Pro.Db;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// Button implementation to add the selected items in the catalog to the current ArcGIS Pro project.
    /// </summary>
    internal class ButtonAddToProject : Button
    {
        /// <summary>
        /// Occurs when this button is updated.
        /// </summary>
        protected override void OnUpdate()
        {
            base.OnUpdate();
            // Prefers the catalog pane's selection and falls back to the active catalog window
            // when the pane has none selected.
            IEnumerable<Item>? items = ArcGIS.Desktop.Core.Project.GetCatalogPane(true)?.SelectedItems?.OfType<GISquirrelProjectItem>();
            if (items == null || items.Count() <= 0)
            {
                items = ArcGIS.Desktop.Core.Project.GetActiveCatalogWindow()?.SelectedItems?.OfType<GISquirrelProjectItem>();
            }

            // Enabled when GISquirrelProjectItems are selected that are not yet part of the project
            Enabled = items != null && items.Any() && !items.Intersect(Project.Current.Items).Any();
        }

        /// <summary>
        /// Occurs when this button is clicked.
        /// </summary>
        protected override async void OnClick()
        {
            // Uses the same source order as OnUpdate, so the items added are the ones that enabled
            // the button.
            IEnumerable<GISquirrelProjectItem>? items = ArcGIS.Desktop.Core.Project.GetCatalogPane(true)?.SelectedItems?.OfType<GISquirrelProjectItem>();
            if (!(items?.Count() > 0))
            {
                items = ArcGIS.Desktop.Core.Project.GetActiveCatalogWindow()?.SelectedItems?.OfType<GISquirrelProjectItem>();
            }

            if (items != null)
            {
                try
                {
                    // Project.Current.AddItem has to run on the main CIM thread, so it goes inside
                    // QueuedTask.Run.
                    await QueuedTask.Run(() =>
                    {
                        foreach (GISquirrelProjectItem item in items)
                        {
                            Project.Current.AddItem(item);
                        }
                    });
                }
                catch (Exception ex)
                {
                    MapHelpers.ShowErrorMessage(ex, null);
                }
            }
        }
    }
}
