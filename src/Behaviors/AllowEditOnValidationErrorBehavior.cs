/*
 * Cancels the start of a DataGrid edit while the row, or the cell being edited, is in a validation
 * error state, unless the AllowEditOnValidationError flag is set. The BeginningEdit handler is
 * hooked when the behavior attaches and removed when it detaches, so the check runs before each
 * edit begins.
 */
using Microsoft.Xaml.Behaviors;

using System.Windows;
using System.Windows.Controls;

namespace Seldanix.GISquirrel.Pro.Behaviors
{
    internal class AllowEditOnValidationErrorBehavior : Behavior<DataGrid>
    {
        #region DependencyProperties
        /// <summary>
        /// Allow/block editing of cells/rows if cell has validation error
        /// </summary>
        private static readonly DependencyProperty AllowEditOnValidationErrorProperty =
            DependencyProperty.Register("AllowEditOnValidationError", typeof(bool),
                typeof(AllowEditOnValidationErrorBehavior), new PropertyMetadata(false));

        /// <summary>
        /// Wrapper over the registered property; it defaults to false, so editing is blocked on
        /// error unless the flag is set to true.
        /// </summary>
        public bool AllowEditOnValidationError
        {
            get => (bool)GetValue(AllowEditOnValidationErrorProperty);
            set => SetValue(AllowEditOnValidationErrorProperty, value);
        }
        #endregion

        #region Overrides
        protected override void OnAttached()
        {
            base.OnAttached();
            if (AssociatedObject != null)
                AssociatedObject.BeginningEdit += OnBeginningEdit;
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            if (AssociatedObject != null)
                AssociatedObject.BeginningEdit -= OnBeginningEdit;
        }
        #endregion
         
        /// <summary>
        /// Determines if editing should be allowed on the selected cells
        /// </summary>
        private void OnBeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // Is editing allow while in validation error state?
            var cell = e.Column.GetCellContent(e.Row);
            // The row's error state is checked first. When GetCellContent returns null, only the
            // row counts. Example: flag false, row without error, cell with error, so the edit is
            // cancelled.
            if (!AllowEditOnValidationError && (Validation.GetHasError(e.Row) || (cell != null && Validation.GetHasError(cell))))
                e.Cancel = true;
        }
    }
}
