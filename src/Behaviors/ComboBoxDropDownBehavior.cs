/*
 * Runs a bound ICommand each time the ComboBox's drop-down opens. The DropDownOpened handler is
 * hooked on attach and removed on detach.
 */
using Microsoft.Xaml.Behaviors;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Seldanix.GISquirrel.Pro.Behaviors
{
    /// <summary>
    /// Behavior for a combobox that has a DropDown with a dynamic content.
    /// </summary>
    internal class ComboBoxDropDownBehavior : Behavior<ComboBox>
    {
        #region Dependency Properties
        /// <summary>
        /// Registered with a null default; while it is unset, opening the drop-down does nothing.
        /// </summary>
        public static DependencyProperty ComboBoxDropDownCommandProperty = DependencyProperty.Register("ComboBoxDropDownCommand", typeof(ICommand), typeof(ComboBoxDropDownBehavior), new FrameworkPropertyMetadata(null));
        public ICommand ComboBoxDropDownCommand
        {
            get
            {
                return (ICommand)GetValue(ComboBoxDropDownCommandProperty);
            }
            set
            {
                SetValue(ComboBoxDropDownCommandProperty, value);
            }
        }        
        #endregion
        #region Overrides
        protected override void OnAttached()
        {
            base.OnAttached();
            if (AssociatedObject != null)
                AssociatedObject.DropDownOpened += OnDropDownOpened; ;
               
        }
        protected override void OnDetaching()
        {
            base.OnDetaching();
            if (AssociatedObject != null)
                AssociatedObject.DropDownOpened -= OnDropDownOpened;
        }
        #endregion
        #region private methods
        private void OnDropDownOpened(object sender, EventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                // The command gets a null parameter and runs only when CanExecute(null) returns
                // true. A null command makes the comparison false, so it is skipped.
                if (ComboBoxDropDownCommand?.CanExecute(null) == true)
                    ComboBoxDropDownCommand.Execute(null);
            }
        }
        #endregion
    }
}
