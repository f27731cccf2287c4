/*
 * Keeps a given control as wide as the panel this behavior is attached to, by copying the panel's
 * ActualWidth into the control's Width each time the panel's size changes.
 */
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Controls;

namespace Seldanix.GISquirrel.Pro.Behaviors
{
  /// <summary>
  /// Syncronises the width of a child control to it's parent panel's width
  /// </summary>
  class SynchChildWidthBehavior : Behavior<Panel>
  {
    public static readonly DependencyProperty ChildControlProperty = DependencyProperty.Register("ChildControl", typeof(Control), typeof(SynchChildWidthBehavior), new PropertyMetadata(null));

    public Control ChildControl
    {
      get => (Control)GetValue(ChildControlProperty);
      set => SetValue(ChildControlProperty, value);
    }

    protected override void OnAttached()
    {
      base.OnAttached();

      if (AssociatedObject != null)
        AssociatedObject.SizeChanged += OnSizeChanged;
    }

    protected override void OnDetaching()
    {
      base.OnDetaching();
      if (AssociatedObject != null)
        AssociatedObject.SizeChanged -= OnSizeChanged;
    }

    /// <summary>
    /// The control is resized only on a panel SizeChanged. A ChildControl assigned after the panel
    /// is laid out keeps its own width until the panel next resizes.
    /// </summary>
    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
      if (sender is Panel panel)
      {
        if (ChildControl != null)
          ChildControl.Width = panel.ActualWidth;
      }
    }
  }
}
