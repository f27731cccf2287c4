using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Contracts;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// A button of the feature class context menu, enabled when one feature class is selected.
    /// </summary>
    internal abstract class ButtonSubItem : Button
    {
        protected override void OnUpdate()
        {
            base.OnUpdate();
            Enabled = SelectedSubItem() is not null;
        }

        /// <summary>
        /// The one feature class selected in the catalog pane or else in the active catalog window, or null.
        /// </summary>
        protected static GISquirrelSubItem? SelectedSubItem()
        {
            List<GISquirrelSubItem>? items = Project.GetCatalogPane()?.SelectedItems.OfType<GISquirrelSubItem>().ToList();
            if (items is null || items.Count == 0)
            {
                //If the catalog pane has nothing selected, we handle the right clicked context menu items in the active catalog window
                items = Project.GetActiveCatalogWindow()?.SelectedItems.OfType<GISquirrelSubItem>().ToList();
            }
            return items?.Count == 1 ? items[0] : null;
        }
    }

    internal class ButtonSubItemProperties : ButtonSubItem
    {
        protected override async void OnClick()
        {
            if (SelectedSubItem() is GISquirrelSubItem item)
            {
                await item.Properties();
            }
        }
    }

    internal class ButtonSubItemEditMetadata : ButtonSubItem
    {
        protected override void OnClick()
        {
            SelectedSubItem()?.EditMetadata();
        }
    }
}
