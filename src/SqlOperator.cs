/*
 * Describes one SQL comparison operator offered when building a where clause. It holds the
 * predicate, the operator text and a display label, plus flags for taking no operand or a list of
 * values. It also holds an Expression delegate that produces clause text asynchronously.
 */
using System;
using System.Threading.Tasks;
using ArcGIS.Core.Data;
using Seldanix.GISquirrel.Pro.Db;

namespace Seldanix.GISquirrel.Pro
{
    internal class SqlOperator : ObservableObject
    {
        private SQLPredicate _predicate;
        private string _operator;
        private string _displayValue;
        private bool _isUnary;
        private bool _isArrayOperator;
        public SQLPredicate Predicate
        {
            get => _predicate;
            set => SetProperty(ref _predicate, value);
        }
        public string Operator
        {
            get => _operator;
            set => SetProperty(ref _operator, value);
        }
        public string DisplayValue
        {
            get => _displayValue;
            set => SetProperty(ref _displayValue, value);
        }
        public bool IsUnary
        {
            get => _isUnary;
            set => SetProperty(ref _isUnary, value);
        }
        public bool IsArrayOperator
        {
            get => _isArrayOperator;
            set => SetProperty(ref _isArrayOperator, value);
        }
        /// <summary>
        /// Takes a field, the SQL syntax, a string and a flag, and returns the clause text as a
        /// task.
        /// </summary>
        public Func<Field, SQLSyntax, string, bool, Task<string>> Expression { get; set; }

        /// <summary>
        /// No rules to check, so it adds no errors.
        /// </summary>
        protected override void PerformValidation()
        {
        }
    }
}
