/*
 * Shows the feature class administration window non-modally and keeps its view model in a field,
 * so the button stays disabled while a window is held. After the evaluation period has elapsed, a
 * click shows the evaluation dialog instead. The view model's close event unsubscribes the
 * handler, closes the window, then disposes the view model and clears the field.
 */
using System.Linq;
using System.Windows;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;

using Seldanix.GISquirrel.Pro.Db;

namespace Seldanix.GISquirrel.Pro
{
    internal class ButtonFeatureClassAdmin : LicensedButton
    {

        private FeatureClassesAdminViewModel? _viewModel = null;

        protected override void OnUpdate()
        {
            // Enabled when no view model is held, or when the held one reports no Window.
            Enabled = _viewModel?.Window == null;
        }

        protected override void OnClick()
        {
            if (Licence.Instance.EvaluationTimeElapsed)
            {
                Licence.Instance.DisplayEvaluationDialog();
                return;
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                FeatureClassesAdminWindow window = new();
                _viewModel = new(null);
                window.DataContext = _viewModel;

                FeatureClassesAdminViewModel.CloseWindowEventHandler? closeWindowEvent = null;
                closeWindowEvent += () =>
                {
                    // Unsubscribe from close window event
                    _viewModel.CloseWindowEvent -= closeWindowEvent;

                    window.Close();
                    window = null;

                    _viewModel.Dispose();
                    _viewModel = null;
                };

                _viewModel.CloseWindowEvent += closeWindowEvent;

                window.Show();
            });
        }
    }
}
