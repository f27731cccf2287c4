/*
 * Keeps a Selector from holding a selection: whenever an item is added to the selection,
 * SelectedItem is reset to null.
 */
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Seldanix.GISquirrel.Pro.Behaviors
{
  class DisableSelectionBehavior : Behavior<Selector>
  {
    protected override void OnAttached()
    {
      base.OnAttached();

      if (AssociatedObject != null)
      {
        // Removing first stops the handler from being attached twice if OnAttached runs again.
        AssociatedObject.SelectionChanged -= OnSelectionChanged;
        AssociatedObject.SelectionChanged += OnSelectionChanged;
      }
    }

    protected override void OnDetaching()
    {
      base.OnDetaching();

      if (AssociatedObject != null)
        AssociatedObject.SelectionChanged -= OnSelectionChanged;
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // Clearing SelectedItem raises SelectionChanged again with only removed items, so this check
      // stops the handler from recursing.
      if (e.AddedItems.Count > 0)
      {
        if (sender is Selector selector)
          selector.SelectedItem = null;
      }
    }
  }
}
