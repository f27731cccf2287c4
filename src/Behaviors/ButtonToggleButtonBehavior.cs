/*
 * Makes a Button flip the checked state of a linked ToggleButton. The Click handler is added on
 * attach and removed on detach, and each click inverts IsChecked on whatever ToggleButton the
 * property holds at that moment.
 */
using Microsoft.Xaml.Behaviors;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Seldanix.GISquirrel.Pro.Behaviors
{
    internal class ButtonToggleButtonBehavior : Behavior<Button>
    {
        public static readonly DependencyProperty ToggleButtonProperty = DependencyProperty.Register("ToggleButton", typeof(System.Windows.Controls.Primitives.ToggleButton), typeof(ButtonToggleButtonBehavior),new PropertyMetadata(null));

        internal ToggleButton ToggleButton
        {
            get => (ToggleButton)GetValue(ToggleButtonProperty);
            set => SetValue(ToggleButtonProperty, value);
        }

        protected override void OnAttached()
        {
            base.OnAttached();
            if (AssociatedObject != null)
                AssociatedObject.Click += OnClick;
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            if (AssociatedObject != null)
                AssociatedObject.Click -= OnClick;
        }

        void OnClick(object sender, RoutedEventArgs e)
        {
            // Does nothing while no ToggleButton is set. Negating the nullable IsChecked turns
            // true into false and false into true, while null (indeterminate) stays null.
            if (this.ToggleButton != null)
                this.ToggleButton.IsChecked = !this.ToggleButton.IsChecked;
        }
    }
}
