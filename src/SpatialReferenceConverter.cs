/*
 * Converts in both directions between spatial references and display strings of the form "Name
 * [wkid]" for WPF bindings, and serves as its own markup extension. Convert accepts a reference
 * list (when the target is IEnumerable), an integer id, or a single reference. ConvertBack parses
 * a string or a string list with a regular expression, and GetSpatialReferenceSystem builds each
 * reference from its id, falling back to an unknown coordinate system.
 */
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Core.Geometry;
using ArcGIS.Core.Internal.CIM;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using SpatialReference = ArcGIS.Core.Geometry.SpatialReference;

namespace Seldanix.GISquirrel.Pro
{
    class SpatialReferenceConverter : MarkupExtension, IValueConverter
    {
        public SpatialReferenceConverter() { }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }

        private const string _srNameDelimPrefix = "[";
        private const string _srNameDelimSuffix = "]";
        /// <summary>
        /// Must match the whole string: a run of word characters as the name, then digits in square
        /// brackets, with whitespace allowed around them; "WGS_1984 [4326]" gives name WGS_1984 and
        /// code 4326.
        /// </summary>
        private Regex _srNameRegex = new Regex(@"\A\s*(?<name>\w+)\s*" + Regex.Escape(_srNameDelimPrefix) + @"(?<code>\d+)" + Regex.Escape(_srNameDelimSuffix) + @"\s*\z");

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Lists are converted only when the binding target asks for IEnumerable; any other
            // target type goes to the single-reference branch.
            if (value is List<SpatialReference> list && targetType.Equals(typeof(IEnumerable)))
            {
                List<string> srString = new List<string>();
                foreach (SpatialReference sr in list)
                {
                    srString.Add(ComposeSpatialRefString(sr));
                }
                return srString;
            }
            else if (value is int srid)
            {
                return ComposeSpatialRefString(GetSpatialReferenceSystem(srid));
            }
            else
            {
                // A null reference yields a null string.
                return ComposeSpatialRefString((SpatialReference)value);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                string srName = string.Empty;
                int srCode = -1;
                if (value is string strVal)
                {
                    SplitSpatialRefString(strVal, ref srName, ref srCode);
                    // -1 means no code was parsed, so such a string becomes an unknown coordinate
                    // system.
                    if (srCode != -1)
                    {
                        return GetSpatialReferenceSystem(srCode);
                    }
                    else
                    {
                        return new UnknownCoordinateSystem();
                    }
                }
                else if (value is List<string> strList)
                {
                    List<SpatialReference> retVal = new List<SpatialReference>();
                    foreach (string val in strList)
                    {
                        // Reset for each item so a code from the previous string cannot carry
                        // over; items without a code are skipped.
                        srCode = -1;
                        SplitSpatialRefString(val, ref srName, ref srCode);
                        if (srCode != -1)
                        {
                            retVal.Add(GetSpatialReferenceSystem(srCode));
                        }
                    }
                    return retVal;
                }
                return null;
            }
            catch
            {
                // Any exception during parsing or lookup yields null to the binding.
                return null;
            }
        }

        public static SpatialReference GetSpatialReferenceSystem(int srid)
        {
            try
            {
                // Only positive ids are tried; zero, negative ids and ids the builder rejects fall
                // through to an unknown coordinate system.
                if (srid > 0)
                {
                    return SpatialReferenceBuilder.CreateSpatialReference(srid);
                }
            }
            catch { }
            SpatialReference spatRef = null;
            // The CIM conversion runs on the QueuedTask thread and is waited on synchronously, so
            // the caller blocks until it finishes.
            QueuedTask.Run(() => spatRef = CIMGeomertyHelper.ToCoreSpatialReference(new UnknownCoordinateSystem())).Wait();

            return spatRef;
        }

        private string ComposeSpatialRefString(SpatialReference sr)
        {
            if (sr != null)
            {
                return $"{sr.Name} {_srNameDelimPrefix}{sr.Wkid}{_srNameDelimSuffix}";
            }
            return null;
        }

        private void SplitSpatialRefString(string srString, ref string srName, ref int srCode)
        {
            try
            {
                Match match = _srNameRegex.Match(srString);
                // Each group is assigned only when matched, so on no match the caller's values
                // stay as passed in.
                if (match.Groups["name"].Success)
                {
                    srName = match.Groups["name"].Value;
                }

                if (match.Groups["code"].Success)
                {
                    // A digit run too large for an int throws here, and the catch below resets
                    // name and code.
                    srCode = System.Convert.ToInt32(match.Groups["code"].Value);
                }
            }
            catch (Exception)
            {
                srName = string.Empty;
                srCode = -1;
            }
        }
    }
}
