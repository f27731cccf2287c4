using ArcGIS.Desktop.Mapping;
using Seldanix.GISquirrel.Pro.Db;
using System;
using System.Windows;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// Static import class to make importlayers from several locations possible
    /// </summary>
    internal static class Import
    {
        /// <summary>
        /// Try to import a layer in the MapLayer, display a progressdialog/dialog for long operations or information purpose
        /// </summary>
        /// <param name="connectionFile">Connectionfile which point at the source data</param>
        /// <param name="db">An instantiated database helper class for connectionFile</param>
        /// <param name="tableInfo">The <c>GISquirrel</c> table to import</param>
        /// <param name="addLayerToMap">Add the Vector Layer to the current MapLayer</param>
        /// <param name="fLayer">Layer where we want to store the gis data in</param>
        /// <param name="importMethod">Import method to use</param>
        /// <returns>If a new layer has been created, we return True, otherwise False (unable top import, no selection, cancelled</returns>
        internal static bool ImportLayer(ConnectionFile connectionFile, IDatabase db, GISquirrelTableInfo tableInfo, FeatureLayer fLayer, bool addLayerToMap, ImportMethod importMethod)
        {
            // Any null argument skips the dialog and returns false.
            if (connectionFile != null && db != null && tableInfo != null && fLayer != null)
            {
                try
                {
                    ImportWindow window = new ImportWindow();
                    ImportViewModel viewModel = new ImportViewModel(db, tableInfo, addLayerToMap);
                    window.DataContext = viewModel;
                    bool importStopped = false;

                    ImportViewModel.CloseWindowEventHandler handler = null;

                    // The handler removes itself so the close logic runs at most once per window.
                    // It also disposes the view model.
                    handler = new ImportViewModel.CloseWindowEventHandler((bool stopped) =>
                    {
                        viewModel.CloseWindowEvent -= handler;
                        window.Close();

                        window = null;

                        viewModel.Dispose();
                        viewModel = null;

                        importStopped = stopped;
                    });

                    viewModel.CloseWindowEvent += handler;
                    // Queued at Loaded priority so the import starts after ShowDialog has begun
                    // its message loop and the window is on screen.
                    Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
                    {
                        await viewModel.ImportLayer(connectionFile, db, importMethod, tableInfo, fLayer, null, addLayerToMap);
                    })
                        , System.Windows.Threading.DispatcherPriority.Loaded);

                    // Blocks until the window closes. When the view model raises its close event,
                    // importStopped is set before this returns.
                    window.ShowDialog();

                    // True unless the view model reported the import as stopped.
                    return !importStopped;

                }
                catch (Exception ex)
                {
                    // Errors are shown to the user and false is returned.
                    MapHelpers.ShowErrorMessage(ex);
                }
            }
            return false;
        }
    }
}
