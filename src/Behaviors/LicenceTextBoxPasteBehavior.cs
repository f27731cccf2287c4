/*
 * Lets a user paste a whole licence key into any of five text boxes and have it spread over all
 * five, one part per box. Assigning a box to any key property attaches a Paste command binding
 * that routes to OnPaste and OnCanExecutePaste. OnPaste trims the clipboard text and splits it
 * into parts. Only when exactly five parts result does it fill the boxes in order and move focus
 * to the licensee name box.
 */
using Microsoft.Xaml.Behaviors;
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Seldanix.GISquirrel.Pro.Behaviors
{
  /// <summary>
  /// Paste license key from clipboard distributing key in groups of five to text boxes
  /// </summary>
  class LicenceTextBoxPasteBehavior : Behavior<Control>
  {
    /// <summary>
    /// All five boxes share the same handlers, so pasting into any one of them fills every box.
    /// </summary>
    public static readonly DependencyProperty TextBoxLicenceKey0Property = DependencyProperty.Register("TextBoxLicenceKey0", typeof(TextBox), typeof(LicenceTextBoxPasteBehavior),
      new PropertyMetadata((DependencyObject d, DependencyPropertyChangedEventArgs e) => 
      {
        if (d is LicenceTextBoxPasteBehavior behavior && 
            e.NewValue is TextBox box)
        {
          box.CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, behavior.OnPaste, behavior.OnCanExecutePaste));
        }
      }));
    public static readonly DependencyProperty TextBoxLicenceKey1Property = DependencyProperty.Register("TextBoxLicenceKey1", typeof(TextBox), typeof(LicenceTextBoxPasteBehavior),
      new PropertyMetadata((DependencyObject d, DependencyPropertyChangedEventArgs e) =>
      {
        if (d is LicenceTextBoxPasteBehavior behavior &&
            e.NewValue is TextBox box)
        {
          box.CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, behavior.OnPaste, behavior.OnCanExecutePaste));
        }
      }));
    public static readonly DependencyProperty TextBoxLicenceKey2Property = DependencyProperty.Register("TextBoxLicenceKey2", typeof(TextBox), typeof(LicenceTextBoxPasteBehavior),
      new PropertyMetadata((DependencyObject d, DependencyPropertyChangedEventArgs e) =>
      {
        if (d is LicenceTextBoxPasteBehavior behavior &&
            e.NewValue is TextBox box)
        {
          box.CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, behavior.OnPaste, behavior.OnCanExecutePaste));
        }
      }));
    public static readonly DependencyProperty TextBoxLicenceKey3Property = DependencyProperty.Register("TextBoxLicenceKey3", typeof(TextBox), typeof(LicenceTextBoxPasteBehavior),
      new PropertyMetadata((DependencyObject d, DependencyPropertyChangedEventArgs e) =>
      {
        if (d is LicenceTextBoxPasteBehavior behavior &&
            e.NewValue is TextBox box)
        {
          box.CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, behavior.OnPaste, behavior.OnCanExecutePaste));
        }
      }));
    public static readonly DependencyProperty TextBoxLicenceKey4Property = DependencyProperty.Register("TextBoxLicenceKey4", typeof(TextBox), typeof(LicenceTextBoxPasteBehavior),
      new PropertyMetadata((DependencyObject d, DependencyPropertyChangedEventArgs e) =>
      {
        if (d is LicenceTextBoxPasteBehavior behavior &&
            e.NewValue is TextBox box)
        {
          box.CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, behavior.OnPaste, behavior.OnCanExecutePaste));
        }
      }));
    /// <summary>
    /// The licensee name box gets no paste binding. It only receives focus after a successful
    /// paste, and it may be left unset.
    /// </summary>
    public static readonly DependencyProperty TextBoxLicenseeNameProperty = DependencyProperty.Register("TextBoxLicenseeName", typeof(TextBox), typeof(LicenceTextBoxPasteBehavior), new PropertyMetadata(null));

    public TextBox TextBoxLicenceKey0
    {
      get => (TextBox)GetValue(TextBoxLicenceKey0Property);
      set => SetValue(TextBoxLicenceKey0Property, value);
    }
    public TextBox TextBoxLicenceKey1
    {
      get => (TextBox)GetValue(TextBoxLicenceKey1Property);
      set => SetValue(TextBoxLicenceKey1Property, value);
    }
    public TextBox TextBoxLicenceKey2
    {
      get => (TextBox)GetValue(TextBoxLicenceKey2Property);
      set => SetValue(TextBoxLicenceKey2Property, value);
    }
    public TextBox TextBoxLicenceKey3
    {
      get => (TextBox)GetValue(TextBoxLicenceKey3Property);
      set => SetValue(TextBoxLicenceKey3Property, value);
    }
    public TextBox TextBoxLicenceKey4
    {
      get => (TextBox)GetValue(TextBoxLicenceKey4Property);
      set => SetValue(TextBoxLicenceKey4Property, value);
    }
    public TextBox TextBoxLicenseeName
    {
      get => (TextBox)GetValue(TextBoxLicenseeNameProperty);
      set => SetValue(TextBoxLicenseeNameProperty, value);
    }

    protected override void OnAttached()
    {
      base.OnAttached();
    }
    protected override void OnDetaching()
    {
      base.OnDetaching();
    }

    private void OnCanExecutePaste(object sender, CanExecuteRoutedEventArgs e)
    {
      // Paste is offered only from an enabled TextBox or PasswordBox; any other sender leaves it
      // off.
      e.CanExecute = false;

      if (sender is TextBox box)
        e.CanExecute = box.IsEnabled;
      else if (sender is PasswordBox pwdBox)
        e.CanExecute = pwdBox.IsEnabled;
    }

    private void OnPaste(object sender, ExecutedRoutedEventArgs e)
    {
      // Nothing happens unless the clipboard holds text and all five key boxes are assigned, so a
      // partly wired view never gets a partial fill.
      if (Clipboard.ContainsText() && TextBoxLicenceKey0 != null && TextBoxLicenceKey1 != null && TextBoxLicenceKey2 != null && TextBoxLicenceKey3 != null && TextBoxLicenceKey4 != null)
      {
        // remove leading & trailing white space
        var clipboard = Regex.Replace(Clipboard.GetText(), @"(\A\s+|\s+\z)", "");

        // The trim anchors on \A and \z, the very start and end of the text, so whitespace between
        // groups survives for the split below.
        string[] licenceKeys = null;

        // if there are exactly 25 characters, no white space necessary for further processing
        if (clipboard.Length == 25)
        {
          // A 25-character key is cut at offsets 0, 5, 10, 15 and 20 into five parts of five
          // characters each, even if it contains spaces or dashes.
          licenceKeys = new string[5];
          for (int i = 0; i <= 4; i++)
            licenceKeys[i] = clipboard.Substring(i * 5, 5);
        }
        // Otherwise split on whitespace into five
        else
          licenceKeys = Regex.Split(clipboard, @"\s+");
      
        // Any other length goes through the whitespace split, which must yield exactly five parts.
        // Five groups of any length separated by spaces, tabs or newlines are accepted. A
        // 29-character key joined by dashes gives one part and is ignored.
        if (licenceKeys.Length == 5)
        {
          TextBoxLicenceKey0.Text = licenceKeys[0];
          TextBoxLicenceKey1.Text = licenceKeys[1];
          TextBoxLicenceKey2.Text = licenceKeys[2];
          TextBoxLicenceKey3.Text = licenceKeys[3];
          TextBoxLicenceKey4.Text = licenceKeys[4];
          // With no licensee box set, the boxes are still filled and focus stays where it was.
          TextBoxLicenseeName?.Focus();
        }
      }
    }
  }
}
