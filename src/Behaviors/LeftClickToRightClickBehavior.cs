/*
 * Turns each Click of a Button into a synthesized right-button MouseUp on the same button. The
 * event is pushed through the WPF input pipeline, so right-mouse-up handlers react as if the right
 * button had been released there.
 */
using Microsoft.Xaml.Behaviors;
using System;
using System.Windows;
using System.Windows.Input;

namespace Seldanix.GISquirrel.Pro.Behaviors
{
  /// <summary>
  /// Map an OnClick event on a Button to an MouseEventArgs right mouse up event. 
  /// </summary>
  class LeftClickToRightClickBehavior : Behavior<System.Windows.Controls.Button>
  {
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

    private void OnClick(object sender, RoutedEventArgs e)
    {
      // Environment.TickCount stamps the event with the current time, and setting Source to the
      // button makes the button the event's origin.
      var newEventArgs = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Right)
      {
        RoutedEvent = Mouse.MouseUpEvent,
        Source = sender,
      };

      InputManager.Current.ProcessInput(newEventArgs);
    }
  }
}
