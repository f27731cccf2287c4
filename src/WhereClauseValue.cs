/*
 * Holds one comparison value of a where-clause fragment together with a selection flag, and
 * reports whether the value is used as an array entry. It listens to its parent fragment so that a
 * change to the operator or to ExpressionCompareValues refreshes IsArray and Value in bound views.
 */
using Seldanix.GISquirrel.Pro.Db;
using System.Windows;

namespace Seldanix.GISquirrel.Pro
{
    internal class WhereClauseValue : ObservableObject
    {
        #region Private Fields

        private readonly WhereClauseFragment _parent;

        private string _value;

        private bool _isSelected;

        #endregion Private Fields

        #region Public Constructors

        public WhereClauseValue(string value, WhereClauseFragment parent, bool selected = false)
        {
            // use the property so we get any modifications
            Value = value;

            // Set after Value, so the Value setter never runs with a parent attached during
            // construction.
            _parent = parent;
            IsSelected = selected;

            if (_parent != null)
            {
                // if the user changes the operator, raise change events for IsArray and Value
                _parent.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == "ComparisonOperator" || e.PropertyName == "ExpressionCompareValues")
                    {
                        OnPropertyChanged("IsArray");
                        OnPropertyChanged("Value");
                    }
                };
            }
        }

        #endregion Public Constructors

        #region Public Properties

        public string Value
        {
            get => _value;
            set => SetProperty(ref _value, value);
        }

        /// <summary>
        /// True only when the parent's operator is an array operator and the parent compares
        /// against value lists. For example, an operator with IsArrayOperator true under a parent
        /// with ExpressionCompareValues false gives false. A missing parent or operator gives false
        /// as well.
        /// </summary>
        public bool IsArray => (_parent?.ComparisonOperator?.IsArrayOperator ?? false) && _parent.ExpressionCompareValues;

        public bool IsSelected 
        { 
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);

        }

        #endregion Public Properties

        #region Protected Methods

        protected override void PerformValidation()
        {
            // No rules to check, so the value is always valid.
            return;
        }

        #endregion Protected Methods
    }
}
