/*
 * Pushes a ComboBox's SelectedItem binding to its source on every selection change, using a flag
 * to ignore selection changes raised while that update runs.
 */
using Microsoft.Xaml.Behaviors;

using System.Windows.Controls;

namespace Seldanix.GISquirrel.Pro.Behaviors
{
    internal class ComboBoxSelectionBehavior : Behavior<ComboBox>
    {
        private bool _isUpdating = false;
        protected override void OnAttached()
        {
            base.OnAttached();
            if (AssociatedObject != null)
                AssociatedObject.SelectionChanged += OnSelectionChanged;
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            if (AssociatedObject != null)
                AssociatedObject.SelectionChanged -= OnSelectionChanged;
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdating == false)
                if (sender is ComboBox comboBox)
                {
                    // While the flag is set, any SelectionChanged raised during UpdateSource is
                    // ignored, so updates do not nest. A missing binding expression skips the
                    // update.
                    _isUpdating = true;
                    comboBox.GetBindingExpression(ComboBox.SelectedItemProperty)?.UpdateSource();
                    _isUpdating = false;
                }
        }
    }
}
