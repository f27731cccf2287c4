/*
 * Opens the support address from the resources through the shell, so the system's default handler
 * for it is used.
 */
using ArcGIS.Desktop.Framework.Contracts;
using Seldanix.GISquirrel.Pro.Db;
using System.Diagnostics;

namespace Seldanix.GISquirrel.Pro
{
    internal class ButtonHelp : Button
    {
        protected override void OnUpdate()
        {
        }

        protected override void OnClick()
        {
            Process.Start(new ProcessStartInfo { UseShellExecute = true, FileName = Db.Properties.Resources.SupportUrl });
        }
    }
}
