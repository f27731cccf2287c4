/*
 * Tests shared helpers. QuoteValue writes SQL literals by field type. ObservableObject, through
 * the Probe subclass, raises change events carrying old and new values and tracks validation
 * errors. The settings store persists a saved value. Probe's validation marks Name as required so
 * that setting and clearing errors can be watched.
 */
using System.ComponentModel;
using ArcGIS.Core.Data;
using Seldanix.GISquirrel.Pro.Db;
using Seldanix.GISquirrel.Pro.Db.Properties;
using Xunit;

namespace Seldanix.GISquirrel.Pro.Tests
{
    using Settings = Seldanix.GISquirrel.Pro.Db.Properties.Settings;

    public class SupportTests
    {
        /// <summary>
        /// A minimal ObservableObject whose Name setter goes through SetProperty, which triggers
        /// PerformValidation.
        /// </summary>
        private class Probe : ObservableObject
        {
            private string? _name;

            public string? Name { get => _name; set => SetProperty(ref _name, value); }

            protected override void PerformValidation()
            {
                // Both null and an empty string count as missing.
                if (string.IsNullOrEmpty(_name))
                {
                    AddError("required", nameof(Name));
                }
            }
        }

        /// <summary>
        /// A quote inside a string is doubled; a date gets seconds appended and is quoted; numbers
        /// pass through unchanged.
        /// </summary>
        [Theory]
        [InlineData(FieldType.String, "O'Brien", "'O''Brien'")]
        [InlineData(FieldType.Integer, "42", "42")]
        [InlineData(FieldType.Double, "1.5", "1.5")]
        [InlineData(FieldType.Date, "2024-05-01 13:45", "'2024-05-01 13:45:00'")]
        public void QuoteValue_WritesLiteralByFieldType(FieldType type, string value, string expected)
        {
            Assert.Equal(expected, MapHelpers.QuoteValue(type, null!, value));
        }

        [Fact]
        public void SetProperty_RaisesOldAndNewValue_OnlyOnChange()
        {
            // Name is set before the handler is attached, so this first assignment is not
            // recorded.
            var probe = new Probe { Name = "a" };
            var raised = new List<PropertyChangedEventArgs>();
            probe.PropertyChanged += (s, e) => raised.Add(e);

            probe.Name = "b";
            // Repeating the same value raises no event, so only the change from "a" to "b" is
            // recorded.
            probe.Name = "b";

            var e = Assert.IsType<PropertyChangedExtendedEventArgs>(Assert.Single(raised));
            Assert.Equal(("Name", "a", "b"), (e.PropertyName, e.OldValue, e.NewValue));
        }

        [Fact]
        public void Validation_ErrorsSetAndClearedOnChange()
        {
            var probe = new Probe { Name = "a" };
            var changed = new List<string?>();
            probe.ErrorsChanged += (s, e) => changed.Add(e.PropertyName);

            // An empty name adds the "required" error for Name and raises ErrorsChanged.
            probe.Name = "";
            Assert.True(probe.HasErrors);
            Assert.Equal(["required"], probe.GetErrors(nameof(Probe.Name)) as List<string>);

            probe.Name = "b";
            Assert.False(probe.HasErrors);
            // Once the error is cleared, GetErrors returns null rather than an empty list.
            Assert.Null(probe.GetErrors(nameof(Probe.Name)));
            // One ErrorsChanged is raised when the error is added and one when it is cleared.
            Assert.Equal(["Name", "Name"], changed);
        }

        [Fact]
        public void Settings_SavedValueIsReadBack()
        {
            int original = Settings.Default.CommandTimeout;
            try
            {
                Settings.Default.CommandTimeout = original + 7;
                Settings.Default.Save();
                // A new Settings instance reads the value that Save persisted, not the in-memory
                // Default.
                Assert.Equal(original + 7, new Settings().CommandTimeout);
            }
            finally
            {
                // Restored and saved again so the persisted setting is left as it was.
                Settings.Default.CommandTimeout = original;
                Settings.Default.Save();
            }
        }
    }
}
