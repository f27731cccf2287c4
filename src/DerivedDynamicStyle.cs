/*
 * Builds one WPF style for an element out of two attached Style properties, a base and a derived
 * one. Setting either property calls StylesChanged, which reads both current values, drops any
 * null, and hands the rest to MergeStyles. MergeStyles walks each style's BasedOn chain from the
 * root down and copies every setter and trigger into a new Style, which then replaces the
 * element's Style.
 */
using System.Collections.Generic;
using System.Windows;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// Allows the creation of a derived WPF dynamic style.
    /// <remarks>
    ///     <para>
    ///         DerivedDynamicStyle.BaseStyle="{DynamicResource ..."
    ///         DerivedDynamicStyle.DerivedStyle="{DynamicResource ..."
    ///     </para>
    /// </remarks>
    /// </summary>
    public class DerivedDynamicStyle
    {
        #region BaseStyle

        /// <summary>
        /// Registered as attached so it can be set in XAML on any element, and a change to it runs
        /// StylesChanged.
        /// </summary>
        public static readonly DependencyProperty BaseStyleProperty =
            DependencyProperty.RegisterAttached(
                "BaseStyle",
                typeof(Style),
                typeof(DerivedDynamicStyle),
                new UIPropertyMetadata(StylesChanged));

        public static Style GetBaseStyle(DependencyObject obj)
        {
            return (Style)obj.GetValue(BaseStyleProperty);
        }

        public static void SetBaseStyle(DependencyObject obj, Style value)
        {
            obj.SetValue(BaseStyleProperty, value);
        }

        #endregion // BaseStyle

        #region DerivedStyle

        /// <summary>
        /// Shares the StylesChanged callback with BaseStyle, so a change to either one rebuilds the
        /// merged style from the current values of both.
        /// </summary>
        public static readonly DependencyProperty DerivedStyleProperty =
            DependencyProperty.RegisterAttached(
                "DerivedStyle",
                typeof(Style),
                typeof(DerivedDynamicStyle),
                new UIPropertyMetadata(StylesChanged));

        public static Style GetDerivedStyle(DependencyObject obj)
        {
            return (Style)obj.GetValue(DerivedStyleProperty);
        }

        public static void SetDerivedStyle(DependencyObject obj, Style value)
        {
            obj.SetValue(DerivedStyleProperty, value);
        }

        #endregion // DerivedStyle

        #region Private Methods

        /// <summary>
        /// Only FrameworkElement targets are handled; other targets are left untouched.
        /// </summary>
        private static void StylesChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            var targetElement = target as FrameworkElement;
            if (targetElement != null)
            {
                // The base style is added first and the derived style second, so their setters
                // come in that order; if both are null, the element gets an empty Style.
                var stylesToMerge = new List<Style>();

                var baseStyle = GetBaseStyle(target);
                if (baseStyle != null)
                {
                    stylesToMerge.Add(baseStyle);
                }

                var derivedStyle = GetDerivedStyle(target);
                if (derivedStyle != null)
                {
                    stylesToMerge.Add(derivedStyle);
                }

                targetElement.Style = MergeStyles(stylesToMerge);
            }
        }

        private static Style MergeStyles(ICollection<Style> Styles)
        {
            Style result = new Style();

            // For a derived style D based on C and a base style B, the styles visited are B, then
            // C, then D.
            foreach (Style BasedOnStyle in Styles.SelectMany(InheritanceChain))
            {
                foreach (var Setter in BasedOnStyle.Setters)
                {
                    result.Setters.Add(Setter);
                }

                foreach (var Trigger in BasedOnStyle.Triggers)
                {
                    result.Triggers.Add(Trigger);
                }
            }

            return result;
        }

        /// <summary>
        /// The style and the styles it is based on, the base first, so that the style's own setters and triggers come after theirs.
        /// </summary>
        private static IEnumerable<Style> InheritanceChain(Style style)
        {
            return style.BasedOn == null ? new[] { style } : InheritanceChain(style.BasedOn).Append(style);
        }
        #endregion // Private Methods
    }
}
