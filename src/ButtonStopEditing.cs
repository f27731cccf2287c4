/*
 * Ends the running edit session. The button is enabled only while editing, and a click awaits
 * Editor.StopEditing.
 */
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Mapping;
using Seldanix.GISquirrel.Pro.Db;
using System.Windows;

namespace Seldanix.GISquirrel.Pro
{
    internal class ButtonStopEditing : Button
    {
        protected override void OnUpdate()
        {
            Enabled = Editor.IsEditing;
        }

        protected override async void OnClick()
        {
            await Editor.StopEditing();
        }
    }
}
