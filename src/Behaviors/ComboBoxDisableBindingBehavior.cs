/*
 * Suspends and restores the SelectedItem and Text bindings of a ComboBox from a bool dependency
 * property. On attach, or on the first non-null DataContext, the existing binding expressions are
 * captured. The property's change callback then either clears both bindings and hooks LostFocus,
 * or rebuilds them from the captured paths and unhooks LostFocus. While the bindings are off,
 * leaving the box writes a comma-joined list of selected array items into Text.
 */
using Microsoft.Xaml.Behaviors;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Seldanix.GISquirrel.Pro.Behaviors
{
  /// <summary>
  /// Disable the SelectedItem and Text binding of a combobox when true
  /// </summary>
  class ComboBoxDisableBindingBehavior : Behavior<ComboBox>
  {
    public static readonly DependencyProperty DisableSelectedItemBindingProperty =
        DependencyProperty.Register("DisableSelectedItemBinding", typeof(bool), typeof(ComboBoxDisableBindingBehavior), 
                                    new PropertyMetadata(false, (DependencyObject s, DependencyPropertyChangedEventArgs e) =>
                                    {
                                      if (s is ComboBoxDisableBindingBehavior behavior)
                                      {
                                        if (e.NewValue is bool bNewValue)
                                        {
                                          // WPF runs this callback only when the value actually
                                          // changes, so two true values in a row can't subscribe
                                          // LostFocus twice. If no SelectedItem expression has
                                          // been captured, for instance when the property is set
                                          // before the DataContext arrives, the toggle is ignored
                                          // and the bindings stay as they were.
                                          if (behavior._bindingExpressionSelectedItem != null)
                                          {
                                            if (bNewValue)
                                            {
                                              // Disable SelectItem and Text Binding
                                              BindingOperations.ClearBinding(behavior.AssociatedObject, Selector.SelectedItemProperty);
                                              BindingOperations.ClearBinding(behavior.AssociatedObject, ComboBox.TextProperty);
                                              behavior.AssociatedObject.LostFocus += behavior.OnLostFocus;
                                            }
                                            else
                                            {
                                              // Enable SelectItem and Text Binding
                                              behavior.AssociatedObject.SetBinding(Selector.SelectedItemProperty, new Binding(behavior._bindingExpressionSelectedItem.ParentBinding.Path.Path));
                                              behavior.AssociatedObject.SetBinding(ComboBox.TextProperty, new Binding(behavior._bindingExpressionText.ParentBinding.Path.Path));
                                              behavior.AssociatedObject.LostFocus -= behavior.OnLostFocus;
                                            }
                                          }
                                        }
                                      }
                                    }
                                    ));

    /// <summary>
    /// Items must be WhereClauseValue, because Cast throws otherwise. Take items A (array,
    /// selected), B (array, not selected), C (not array, selected) and D (array, selected): Text
    /// becomes "A,D", joined from each Value's string form.
    /// </summary>
    private void OnLostFocus(object sender, RoutedEventArgs e)
    {
      if (sender is ComboBox comboBox && comboBox.ItemsSource != null)
      {
        comboBox.Text = string.Join(",", comboBox.ItemsSource.Cast<WhereClauseValue>()
                                                                 .Where(wcv => wcv.IsArray && wcv.IsSelected)
                                                                 .Select(wcv => wcv.Value)
                                                                 .ToList());
      }
    }
    public bool DisableSelectedItemBinding
    {
      get => (bool)GetValue(DisableSelectedItemBindingProperty);
      set => SetValue(DisableSelectedItemBindingProperty, value);
    }

    private BindingExpression _bindingExpressionSelectedItem;
    private BindingExpression _bindingExpressionText;

    /// <summary>
    /// If a DataContext already exists, the bindings are read at once through a synthetic change
    /// event and no handler is subscribed, so later DataContext changes are not seen. Otherwise the
    /// behavior waits for the first change.
    /// </summary>
    protected override void OnAttached()
    {
      base.OnAttached();

      if (AssociatedObject != null)
      {
        if (AssociatedObject.DataContext == null)
          AssociatedObject.DataContextChanged += OnDataContextChanged;
        else
          OnDataContextChanged(AssociatedObject, new DependencyPropertyChangedEventArgs(FrameworkElement.DataContextProperty, null, AssociatedObject.DataContext));
      }
    }

    protected override void OnDetaching()
    {
      base.OnDetaching();
      if (AssociatedObject != null)
        AssociatedObject.DataContextChanged -= OnDataContextChanged;
    }

    /// <summary>
    /// A change to null keeps the previously captured expressions. GetBindingExpression gives null
    /// for a property that has no binding.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      if (e.NewValue != null)
      {
        if (sender is ComboBox comboBox)
        {
          _bindingExpressionSelectedItem = comboBox.GetBindingExpression(Selector.SelectedItemProperty);
          _bindingExpressionText = comboBox.GetBindingExpression(ComboBox.TextProperty);
        }
      }
    }
  }
}
