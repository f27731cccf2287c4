using System;
using ArcGIS.Desktop.Framework.Contracts;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// Registered while a GISquirrel edit session runs. The session writes its edits to the database when it stops,
    /// so ArcGIS Pro's Save edits doesn't run, and its Discard edits discards the session's edits.
    /// </summary>
    internal class EditorCustomizationFilter : CustomizationFilter, IDisposable
    {
        #region Public Methods

        public void Dispose()
        {
            // Nothing to release.
        }

        #endregion Public Methods

        #region Protected Methods

        protected override bool OnCommandToExecute(string ID)
        {
            switch (ID)
            {
                case "esri_editing_SaveEditsBtn":
                    return false;
                case "esri_editing_DiscardEditsBtn":
                    _ = Editor.DiscardEdits();
                    return false;
                default:
                    return true;
            }
        }

        #endregion Protected Methods
    }
}
