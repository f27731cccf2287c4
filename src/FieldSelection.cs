/*
 * Wraps an ArcGIS Field for a bindable list, adding selection and visibility flags and a
 * DisplayName that switches between the field's name and its alias. Changing Field or ShowName
 * also raises a change notice for DisplayName, because that computed property has no setter of its
 * own to raise one.
 */
using Seldanix.GISquirrel.Pro.Db;
using ArcGIS.Core.Data;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// This provides a Field with an "IsSelected" property.
    /// </summary>
    public class FieldSelection : ObservableObject
    {
        private Field _field;
        private bool _isSelected;
        private bool _isVisible = true;
        private bool _showName = true;

        public FieldSelection(Field field, bool showName, bool isVisible = true)
        {
            this.Field = field;
            this.IsVisible = isVisible;
            this.ShowName = showName;
        }

        public Field Field
        {
            get => _field;
            private set
            {
                if (SetProperty(ref _field, value))
                {
                    // DisplayName is computed from Field, so bound views must be told it changed
                    // too; this is raised only when SetProperty reports an actual change.
                    this.OnPropertyChanged("DisplayName");
                }
            }
        }
        /// <summary>
        /// Whether the field is visible in the parent list
        /// </summary>
        public bool IsVisible
        {
            get => _isVisible;
            set => SetProperty(ref _isVisible, value);
        }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
        public bool ShowName
        {
            get => _showName;
            set
            {
                if (SetProperty(ref _showName, value))
                {
                    this.OnPropertyChanged("DisplayName");
                }
            }
        }
        public string DisplayName
        {
            // For example, with ShowName false a field named POP_TOTAL whose alias is Population
            // shows as Population; with no Field the result is an empty string.
            get => Field != null ? (ShowName ? Field.Name : Field.AliasName) : string.Empty;
        }

        /// <summary>
        /// Has no rules to check, so it never adds errors.
        /// </summary>
        protected override void PerformValidation()
        {
            // nothing to do here
        }
    }
}
