/*
 * Sets the pixel width of one DataGrid column to BaseWidth plus IndentationLevel times Indent. The
 * width is applied once on attach and again whenever IndentationLevel changes. Changing only
 * ColumnIndex, BaseWidth or Indent does not resize the column.
 */
using Microsoft.Xaml.Behaviors;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Seldanix.GISquirrel.Pro.Behaviors
{
  /// <summary>
  /// Set indentation of a DataGridColumn
  /// </summary>
  class DataGridColumnIndentationBehavior : Behavior<DataGrid>
  {
    public static readonly DependencyProperty IndentationLevelProperty = DependencyProperty.Register("IndentationLevel", typeof(int), typeof(DataGridColumnIndentationBehavior), new PropertyMetadata(0, (DependencyObject dp, DependencyPropertyChangedEventArgs e) =>
    {
      // An out-of-range index, or a column not yet in Columns, is skipped without error. For
      // BaseWidth 100, Indent 16 and IndentationLevel 2, the column gets 100 + 2 * 16 = 132.
      if (dp is DataGridColumnIndentationBehavior behavior &&
          behavior.AssociatedObject != null && behavior.ColumnIndex > -1 && behavior.ColumnIndex < behavior.AssociatedObject.Columns.Count)
        behavior.AssociatedObject.Columns[behavior.ColumnIndex].Width = new DataGridLength(behavior.BaseWidth + behavior.IndentationLevel * behavior.Indent);
    }));

    /// <summary>
    /// When unset, ColumnIndex defaults to 0 and BaseWidth and Indent default to 0, so the first
    /// column is targeted and its width becomes 0.
    /// </summary>
    public static readonly DependencyProperty ColumnIndexProperty = DependencyProperty.Register("ColumnIndex", typeof(int), typeof(DataGridColumnIndentationBehavior));
    public static readonly DependencyProperty BaseWidthProperty = DependencyProperty.Register("BaseWidth", typeof(Double), typeof(DataGridColumnIndentationBehavior));
    public static readonly DependencyProperty IndentProperty = DependencyProperty.Register("Indent", typeof(Double), typeof(DataGridColumnIndentationBehavior));

    public int IndentationLevel
    {
      get => (int)GetValue(IndentationLevelProperty);
      set => SetValue(IndentationLevelProperty, value);
    }

    public int ColumnIndex
    {
      get => (int)GetValue(ColumnIndexProperty);
      set => SetValue(ColumnIndexProperty, value);
    }

    public Double BaseWidth
    {
      get => (Double)GetValue(BaseWidthProperty);
      set => SetValue(BaseWidthProperty, value);
    }

    public Double Indent
    {
      get => (Double)GetValue(IndentProperty);
      set => SetValue(IndentProperty, value);
    }

    protected override void OnAttached()
    {
      base.OnAttached();
      // This uses the same guard and formula as the IndentationLevel callback. If the grid has no
      // columns yet when the behavior attaches, nothing is set until IndentationLevel next
      // changes.
      if (AssociatedObject != null && ColumnIndex > -1 && ColumnIndex < AssociatedObject.Columns.Count)
        AssociatedObject.Columns[ColumnIndex].Width = new DataGridLength(BaseWidth + IndentationLevel * Indent);
    }

    protected override void OnDetaching()
    {
      base.OnDetaching();
    }
  }
}
