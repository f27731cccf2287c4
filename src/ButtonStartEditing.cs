/*
 * Starts an edit session on layers chosen in a modal dialog. The button is enabled only when no
 * session is running and the active map, nested layers included, holds a feature layer that the
 * GISquirrel helper accepts. Each layer is checked with an awaited call, and the search stops at
 * the first match. After the evaluation period a click shows the evaluation dialog instead.
 */
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Mapping;
using Seldanix.GISquirrel.Pro.Db;
using System.Linq;
using System.Windows;

namespace Seldanix.GISquirrel.Pro
{
    internal class ButtonStartEditing : LicensedButton
    {
        protected override async void OnUpdate()
        {
            if (Editor.IsEditing || MapView.Active?.Map == null)
            {
                Enabled = false;
                return;
            }

            foreach (var layer in MapView.Active.Map.GetLayersAsFlattenedList())
            {
                if (layer is FeatureLayer gsLayer && await Db.GISquirrelHelpers.IsGISquirrelLayer(gsLayer))
                {
                    Enabled = true;
                    return;
                }
            }

            Enabled = false;
        }

        protected override void OnClick()
        {
            if (Licence.Instance.EvaluationTimeElapsed)
            {
                Licence.Instance.DisplayEvaluationDialog();
                return;
            }

            StartEditingWindow window = new();
            StartEditingViewModel viewModel = new(LayerType.EditableGISquirrel);
            window.DataContext = viewModel;

            // Create closeWindowEvent handler
            StartEditingViewModel.CloseWindowEventHandler? closeWindowHandler = null;
            // Closes the window and unsubscribes first. It starts editing only when at least one
            // layer came back, and disposes the view model after that call completes.
            closeWindowHandler = async (layers, editSelectedRecords) =>
            {
                window.Close();

                // Unsubscribe from close window event
                viewModel.CloseWindowEvent -= closeWindowHandler;

                window = null;

                // A null or empty layer list starts no session.
                if (layers?.Any() == true)
                {
                    await Editor.StartEditing(layers, editSelectedRecords);
                }

                viewModel.Dispose();
                viewModel = null;
            };

            // Subscribe to close window event
            viewModel.CloseWindowEvent += closeWindowHandler;

            window.ShowDialog();
        }
    }
}
