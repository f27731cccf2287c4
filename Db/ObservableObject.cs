using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Seldanix.GISquirrel.Pro.Db
{
    /// <summary>
    /// Base of the bindable objects: raises PropertyChanged and re-validates after every change.
    /// </summary>
    public abstract class ObservableObject : INotifyPropertyChanged, INotifyDataErrorInfo
    {
        #region Private Fields

        private readonly Dictionary<string, List<string>> _errors = [];

        #endregion Private Fields

        #region Public Events

        public event PropertyChangedEventHandler? PropertyChanged;

        public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

        #endregion Public Events

        #region Public Properties

        public bool HasErrors => _errors.Count > 0;

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Returns the errors of the property, or null if it has none.
        /// </summary>
        public IEnumerable GetErrors(string? propertyName)
        {
            return _errors.GetValueOrDefault(propertyName ?? string.Empty)!;
        }

        #endregion Public Methods

        #region Protected Methods

        protected abstract void PerformValidation();

        protected void AddError(string error, string propertyName)
        {
            if (!_errors.TryGetValue(propertyName, out List<string>? errors))
            {
                _errors[propertyName] = errors = [];
            }
            if (!errors.Contains(error))
            {
                errors.Add(error);
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Sets the field and, if the value changed, raises PropertyChanged with the old and new value.
        /// </summary>
        /// <returns>True if the value changed.</returns>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            T oldValue = field;
            field = value;
            OnPropertyChanged(new PropertyChangedExtendedEventArgs(propertyName, oldValue, value));
            return true;
        }

        #endregion Protected Methods

        #region Private Methods

        private void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);

            string[] cleared = [.. _errors.Keys];
            _errors.Clear();
            foreach (string propertyName in cleared)
            {
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            }
            PerformValidation();
        }

        #endregion Private Methods
    }

    /// <summary>
    /// PropertyChanged arguments that carry the value before and after the change.
    /// </summary>
    public class PropertyChangedExtendedEventArgs(string? propertyName, object? oldValue, object? newValue) : PropertyChangedEventArgs(propertyName)
    {
        public object? OldValue { get; } = oldValue;

        public object? NewValue { get; } = newValue;
    }
}
