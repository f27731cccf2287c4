/*
 * Shortens long paths for display by keeping their start and end around an ellipsis. It works
 * directly as a XAML markup extension because ProvideValue returns the instance.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace Seldanix.GISquirrel.Pro
{
    public class LongFileNameConverter : MarkupExtension, IValueConverter
    {
        #region MarkupExtension Methods
        public LongFileNameConverter() { }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
        #endregion

        public static int MaxLength = 60;

        #region IValueConverter Methods

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string path && !string.IsNullOrEmpty(path))
            {
                int maxLength = MaxLength;
                // A numeric converter parameter overrides the shared default of 60.
                if (parameter != null && int.TryParse(parameter.ToString(), out int paramMaxLength))
                {
                    maxLength = paramMaxLength;
                }

                if (path.Length > maxLength)
                {
                    // Example: a 100-character path with limit 60 keeps 60/2-2 = 28 characters at
                    // each end plus " ... ", giving 61 characters.
                    int length = maxLength / 2 - 2;
                    return path.Substring(0, length) + " ... " + path.Substring(path.Length - length, length);
                }
            }
            // Non-strings, empty strings and paths within the limit pass through unchanged.
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
        #endregion
    }
}
