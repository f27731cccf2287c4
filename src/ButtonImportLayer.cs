/*
 * Imports a map feature layer into a database feature class through a modal dialog. The button is
 * enabled while the active map's layer list has a feature layer and no edit session is running.
 * After the evaluation period a click shows the evaluation dialog instead. When the view model
 * raises its close event with the connection file, database, target class, layer, import method
 * and add-to-map flag, the window and view model are released and the import is queued.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Mapping;
using Seldanix.GISquirrel.Pro.Db;

namespace Seldanix.GISquirrel.Pro
{
    internal class ButtonImportLayer : LicensedButton
    {
        protected override void OnUpdate()
        {
            Enabled = MapView.Active?.Map?.Layers?.OfType<FeatureLayer>()?.Any() == true && !Editor.IsEditing;
        }

        protected override void OnClick()
        {
            if (Licence.Instance.EvaluationTimeElapsed)
            {
                Licence.Instance.DisplayEvaluationDialog();
                return;
            }

            try
            {
                FeatureClassImportWindow window = new();
                FeatureClassViewModel viewModel = new(WindowType.ImportLayer, null, null);
                window.DataContext = viewModel;

                FeatureClassViewModel.CloseImportWindowEventHandler? closeWindowHandler = null;
                closeWindowHandler = (cf, db, dbFClass, fLayer, importMethod, addLayerToMap) =>
                {
                    viewModel.CloseFeatureClassImportWindow -= closeWindowHandler;
                    window.Close();
                    window = null;
                    viewModel.Dispose();
                    viewModel = null;
                    // Queued at ApplicationIdle so the import runs after the dialog has closed and
                    // the UI is idle. It is skipped when the connection file, database or target
                    // class is null.
                    Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        if (cf != null && db != null && dbFClass != null)
                        {
                            Import.ImportLayer(cf, db, dbFClass, fLayer, addLayerToMap, importMethod);
                        }
                    }, DispatcherPriority.ApplicationIdle);
                };

                viewModel.CloseFeatureClassImportWindow += closeWindowHandler;

                window.ShowDialog();
            }
            catch (Exception ex)
            {
                // Errors from building or showing the dialog are shown in a message instead of
                // propagating.
                MapHelpers.ShowErrorMessage(ex, null);
            }
        }
    }
}
