/*
 * Shows the registration dialog modally. The view model's close event detaches its handler, closes
 * the window and disposes the view model.
 */
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using Seldanix.GISquirrel.Pro.Db;
using System.Windows;

namespace Seldanix.GISquirrel.Pro
{
    internal class ButtonRegistration : Button
    {
        protected override void OnUpdate()
        {
            // Enabled when a licence is held or the licence reports it can be updated; otherwise
            // the dialog cannot be opened from this button.
            Enabled = Licence.Instance.IsLicensed || Licence.Instance.CanUpdateLicence;
        }

        protected override void OnClick()
        {
            RegistrationWindow window = new();
            RegistrationViewModel viewModel = new();

            RegistrationViewModel.CloseWindowEventHandler? closeWindowEventHandler = null;
            closeWindowEventHandler = () =>
            {
                viewModel.CloseWindowEvent -= closeWindowEventHandler;
                window.Close();
                window = null;

                viewModel.Dispose();
                viewModel = null;
            };
            viewModel.CloseWindowEvent += closeWindowEventHandler;

            window.DataContext = viewModel;
            window.ShowDialog();
        }
    }
}
