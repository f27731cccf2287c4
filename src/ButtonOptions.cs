/*
 * Shows the options dialog modally. The view model's close event passes a save flag that this
 * handler ignores; the handler detaches itself, closes the window and disposes the view model.
 */
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using System.Text.Json.Serialization;
using System.Windows;

namespace Seldanix.GISquirrel.Pro
{
    internal class ButtonOptions : Button
    {
        protected override void OnUpdate()
        {
            
        }

        protected override void OnClick()
        {
            OptionsWindow window = new OptionsWindow();
            OptionsViewModel viewModel = new OptionsViewModel();

            // Declared null before assignment so the lambda can unsubscribe itself.
            OptionsViewModel.CloseWindowHandler? closeWindowHandler = null;
            closeWindowHandler = (save) => {
                viewModel.CloseWindow -= closeWindowHandler;
                window.Close();
                window = null;

                viewModel.Dispose();
                viewModel = null;
            };

            viewModel.CloseWindow += closeWindowHandler;
            window.DataContext = viewModel;
            window.ShowDialog();
        }
    }
}
