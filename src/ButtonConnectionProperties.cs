/*
 * Opens the connection properties of one selected GISquirrel project item, looking first in the
 * catalog pane and then in the active catalog window.
 */
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Core;
using System.Linq;

namespace Seldanix.GISquirrel.Pro
{
    internal class ButtonConnectionProperties : Button
    {
        protected override void OnUpdate()
        {
            base.OnUpdate();
            // Enabled when either source holds exactly one such item; two in the pane and none in
            // the window leaves it disabled.
            Enabled = Project.GetCatalogPane(true)?.SelectedItems?.OfType<GISquirrelProjectItem>()?.Count() == 1 ||
                      Project.GetActiveCatalogWindow()?.SelectedItems?.OfType<GISquirrelProjectItem>()?.Count() == 1;
        }

        protected override void OnClick()
        {
            GISquirrelProjectItem? gsItem = Project.GetCatalogPane(true)?.SelectedItems?.OfType<GISquirrelProjectItem>()?.FirstOrDefault();
            gsItem ??= Project.GetActiveCatalogWindow()?.SelectedItems?.OfType<GISquirrelProjectItem>()?.FirstOrDefault();
            gsItem?.ConnectionProperties();
        }
    }
}
