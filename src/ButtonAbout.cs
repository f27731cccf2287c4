/*
 * Shows the About dialog modally with a new view model as its data context. When the view model
 * raises its close event, the handler closes the window, detaches itself and disposes the view
 * model, so each click builds and releases its own pair.
 */
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using Seldanix.GISquirrel.Pro.Db;
using System;

namespace Seldanix.GISquirrel.Pro
{
    internal class ButtonAbout : Button
    {
        protected override void OnUpdate()
        {
        }

        protected override void OnClick()
        {
            AboutWindow window = new AboutWindow();
            AboutViewModel viewModel = new AboutViewModel();

            // Declared as null first so the lambda can refer to itself when it unsubscribes.
            EventHandler? closeWindowEvent = null;
            closeWindowEvent = (s, e) =>
            {
                window.Close();

                // Unsubscribe from close window event
                viewModel.CloseWindowEvent -= closeWindowEvent;

                viewModel.Dispose();
                viewModel = null;

                window = null;
            };

            // Subscribe to close window event
            viewModel.CloseWindowEvent += closeWindowEvent;
            window.DataContext = viewModel;
            window.ShowDialog();
        }
    }
}
