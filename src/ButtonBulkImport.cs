/*
 * Opens the bulk import window non-modally, or shows the evaluation dialog when no licence is
 * held. The view model's close event passes the import datasets, connection file and database, but
 * this handler only unsubscribes itself and closes the window.
 */
using System.Collections.Generic;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using Seldanix.GISquirrel.Pro.Db;

namespace Seldanix.GISquirrel.Pro
{
    internal class ButtonBulkImport : LicensedButton
    {
        protected override void OnUpdate()
        {
            // Disabled without a licence, and OnClick repeats the check.
            Enabled = Licence.Instance.IsLicensed;
        }

        protected override void OnClick()
        {
            if (!Licence.Instance.IsLicensed)
            {
                Licence.Instance.DisplayEvaluationDialog();
                return;
            }

            BulkImportWindow window = new();
            BulkImportViewModel viewModel = new(null);
            window.DataContext = viewModel;

            BulkImportViewModel.CloseWindowEventHandler? closeHandler = null;
            closeHandler = (List<BulkImportViewModel.ImportDataset> importDatasets, ConnectionFile? connFile, IDatabase? db) =>
            {
                viewModel.CloseWindowEvent -= closeHandler;

                window.Close();
            };

            viewModel.CloseWindowEvent += closeHandler;

            window.Show();
        }
    }
}
