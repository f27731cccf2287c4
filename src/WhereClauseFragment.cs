/*
 * Models one condition row of a SQL where-clause editor: a boolean connector to the previous row,
 * optional parentheses, a target column, a comparison operator and a value, which Build joins into
 * text. Choosing a column, operator, value or compare mode starts background work that refills the
 * Values list and rebuilds a cached comparison expression from the chosen operator's Expression
 * delegate. Values holds either distinct values read from the table or the other column names.
 * Selecting items in Values feeds back into WhereClauseValueText, which in turn picks the matching
 * Value. The table's SQL syntax is fetched asynchronously at construction, and reading values or
 * building the expression does nothing until it has arrived.
 */
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using Seldanix.GISquirrel.Pro.Db;
using Seldanix.GISquirrel.Pro.Db.Properties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Seldanix.GISquirrel.Pro
{
    internal class WhereClauseFragment : ObservableObject
    {
        #region Static Fields

        /// <summary>
        /// Connectors offered between fragments; Build prefixes every fragment except the first
        /// with the chosen entry's Operator text, so a second fragment using "Or" starts with "OR
        /// ".
        /// </summary>
        private static readonly List<SqlOperator> _booleanOperators = new List<SqlOperator>
        {
            new SqlOperator { DisplayValue = "And",  Operator =    "AND" },
            new SqlOperator { DisplayValue = "Or",   Operator =     "OR" },
        };

        /// <summary>
        /// Shared by every fragment. Each entry pairs an SQLPredicate, a display text, a
        /// format-style Operator string and an Expression delegate taking the field, the syntax,
        /// the value text and iv, and returning the SQL after the column name. Several entries
        /// share a predicate: Like covers begins-with, ends-with and contains. This means the
        /// predicate alone does not identify which entry was picked.
        /// </summary>
        private static readonly List<SqlOperator> _comparisonOperators = new List<SqlOperator>
        {
            new SqlOperator { Predicate = SQLPredicate.EqualTo, DisplayValue = Resources.SqlOperatorEqual, Operator = "= {0}", Expression = (fld, syx, v, iv) => {
                    // The text is produced on the ArcGIS queued worker and handed back through a
                    // TaskCompletionSource. Callers await the returned task and never block on the
                    // queued work.
                    var tcs = new TaskCompletionSource<string>();
                    QueuedTask.Run(() =>
                    {
                        // An empty value or missing field yields an empty string.
                        // BuildComparisonExpression stores that empty string, and
                        // PerformValidation reports it as an operator error.
                        if (string.IsNullOrEmpty(v) || fld == null)
                        {
                            tcs.SetResult(string.Empty);
                        }
                        else
                        {
                            // When iv is true, v is a literal and is passed to
                            // MapHelpers.QuoteValue with the field type. When iv is false, v is a
                            // column name and is written unquoted, comparing one column against
                            // another.
                            if (iv)
                            {
                                tcs.SetResult("= " + MapHelpers.QuoteValue(fld.FieldType, syx, v));
                            }
                            else
                            {
                                tcs.SetResult("= " + v);
                            }
                        }
                    });
                    return tcs.Task;
                }
            },
            new SqlOperator { Predicate = SQLPredicate.NotEqualTo, DisplayValue = Resources.SqlOperatorNotEqual, Operator = "<> {0}", Expression = (fld, syx, v, iv) => {
                    var tcs = new TaskCompletionSource<string>();
                    QueuedTask.Run(() =>
                    {
                        if (string.IsNullOrEmpty(v) || fld == null)
                        {
                            tcs.SetResult(string.Empty);
                        }
                        else
                        {
                            if (iv)
                            {
                                tcs.SetResult("<> " + MapHelpers.QuoteValue(fld.FieldType, syx, v));
                            }
                            else
                            {
                                tcs.SetResult("<> " + v);
                            }
                        }
                    });
                    return tcs.Task;
                }
            },
            new SqlOperator { Predicate = SQLPredicate.Like, DisplayValue = Resources.SqlOperatorBeginsWith, Operator = "LIKE '{0}%'", Expression = (fld, syx, v, iv) => {
                    var tcs = new TaskCompletionSource<string>();
                    QueuedTask.Run(() =>
                    {
                        if (string.IsNullOrEmpty(v) || fld == null)
                        {
                            tcs.SetResult(string.Empty);
                        }
                        else
                        {
                            if (iv)
                            {
                                // The syntax's many-match wildcard is appended before quoting, so
                                // it ends up inside the literal. With a wildcard of %, the value
                                // Ab is quoted as the text Ab%.
                                tcs.SetResult("LIKE " + MapHelpers.QuoteValue(fld.FieldType, syx, v + syx.GetSpecialCharacter(SQLSpecialCharacter.WildcardManyMatch)));
                            }
                            else
                            {
                                // In column mode the wildcard cannot go inside a name. It is
                                // joined with the || concatenation operator instead, so value NAME
                                // gives LIKE NAME || '%' when the wildcard is %.
                                tcs.SetResult($"LIKE {v} || '{syx.GetSpecialCharacter(SQLSpecialCharacter.WildcardManyMatch)}'");
                            }
                        }
                    });
                    return tcs.Task;
                }
            },
            new SqlOperator { Predicate = SQLPredicate.NotLike, DisplayValue = Resources.SqlOperatorNotBeginsWith, Operator = "NOT LIKE '{0}%'", Expression = (fld, syx, v, iv) => {
                    var tcs = new TaskCompletionSource<string>();
                    QueuedTask.Run(() =>
                    {
                        if (string.IsNullOrEmpty(v) || fld == null)
                        {
                            tcs.SetResult(string.Empty);
                        }
                        else
                        {

                            if (iv)
                            {
                                tcs.SetResult("NOT LIKE " + MapHelpers.QuoteValue(fld.FieldType, syx, v + syx.GetSpecialCharacter(SQLSpecialCharacter.WildcardManyMatch)));
                            }
                            else
                            {
                                tcs.SetResult($"NOT LIKE {v} || '{syx.GetSpecialCharacter(SQLSpecialCharacter.WildcardManyMatch)}'");
                            }
                        }
                    });
                    return tcs.Task;
                }
            },
            new SqlOperator { Predicate = SQLPredicate.Like, DisplayValue = Resources.SqlOperatorEndsWith, Operator = "LIKE '%{0}'", Expression = (fld, syx, v, iv) => {
                    var tcs = new TaskCompletionSource<string>();
                    QueuedTask.Run(() =>
                    {
                        if (string.IsNullOrEmpty(v) || fld == null)
                        {
                            tcs.SetResult(string.Empty);
                        }
                        else
                        {
                            if (iv)
                            {
                                // For ends-with, the wildcard is put in front of the value before
                                // quoting. With %, the value son becomes the literal %son.
                                tcs.SetResult("LIKE " + MapHelpers.QuoteValue(fld.FieldType, syx, syx.GetSpecialCharacter(SQLSpecialCharacter.WildcardManyMatch) + v));
                            }
                            else
                            {
                                // Column-mode ends-with puts the quoted wildcard first, so OWNER
                                // gives LIKE '%' || OWNER when the wildcard is %.
                                tcs.SetResult($"LIKE '{syx.GetSpecialCharacter(SQLSpecialCharacter.WildcardManyMatch)}' || {v}");
                            }
                        }
                    });
                    return tcs.Task;
                }
            },
            new SqlOperator { Predicate = SQLPredicate.NotLike, DisplayValue = Resources.SqlOperatorNotEndsWith, Operator = "NOT LIKE '%{0}'", Expression = (fld, syx, v, iv) => {
                    var tcs = new TaskCompletionSource<string>();
                    QueuedTask.Run(() =>
                    {
                        if (string.IsNullOrEmpty(v) || fld == null)
                        {
                            tcs.SetResult(string.Empty);
                        }
                        else
                        {
                            if (iv)
                            {
                                tcs.SetResult("NOT LIKE " + MapHelpers.QuoteValue(fld.FieldType, syx, syx.GetSpecialCharacter(SQLSpecialCharacter.WildcardManyMatch) + v));
                            }
                            else
                            {
                                tcs.SetResult($"NOT LIKE '{syx.GetSpecialCharacter(SQLSpecialCharacter.WildcardManyMatch)}' || {v}");
                            }
                        }
                    });
                    return tcs.Task;
                }
            },
            new SqlOperator { Predicate = SQLPredicate.In, DisplayValue = Resources.SqlOperatorIncludesValues, Operator = "IN ( {0} )", IsArrayOperator = true, Expression = (fld, syx, v, iv) => {
                    var tcs = new TaskCompletionSource<string>();
                    QueuedTask.Run(() =>
                    {
                        if (string.IsNullOrEmpty(v) || fld == null)
                        {
                            tcs.SetResult(string.Empty);
                        }
                        else
                        {
                            if (iv)
                            {
                                // The comma-separated selection is split and each piece is quoted
                                // on its own, then rejoined. The text a,b becomes IN (qa,qb),
                                // where qa and qb are what QuoteValue returns for each piece.
                                tcs.SetResult("IN (" + string.Join(",", v.Split(',').Select(e => MapHelpers.QuoteValue(fld.FieldType, syx, e))) + ")");
                            }
                            else
                            {
                                // A list operator has no column-name form, so column mode yields
                                // an empty expression. Validation then flags both the operator and
                                // the compare mode.
                                tcs.SetResult(string.Empty);
                            }
                        }
                    });
                    return tcs.Task;
                }
            },
            new SqlOperator { Predicate = SQLPredicate.NotIn, DisplayValue = Resources.SqlOperatorNotIncludesValues, Operator = "NOT IN ( {0} )", IsArrayOperator = true, Expression = (fld, syx, v, iv) => {
                    var tcs = new TaskCompletionSource<string>();
                    QueuedTask.Run(() =>
                    {
                        if (string.IsNullOrEmpty(v) || fld == null)
                        {
                            tcs.SetResult(string.Empty);
                        }
                        else
                        {
                            if (iv)
                            {
                                // Same splitting and per-item quoting as the IN entry, with the
                                // NOT IN keyword in front.
                                tcs.SetResult("NOT IN (" + string.Join(",", v.Split(',').Select(e => MapHelpers.QuoteValue(fld.FieldType, syx, e))) + ")");
                            }
                            else
                            {
                                // Column mode yields an empty expression here too, so the fragment
                                // stays invalid.
                                tcs.SetResult(string.Empty);
                            }
                        }
                    });
                    return tcs.Task;
                }
            },
            new SqlOperator { Predicate = SQLPredicate.Like, DisplayValue = Resources.SqlOperatorContainsText, Operator = "LIKE '%{0}%'", Expression = (fld, syx, v, iv) => {
                    var tcs = new TaskCompletionSource<string>();
                    QueuedTask.Run(() =>
                    {
                        if (string.IsNullOrEmpty(v) || fld == null)
                        {
                            tcs.SetResult(string.Empty);
                        }
                        else
                        {
                            if (iv)
                            {
                                // For contains, the wildcard goes on both sides of the value
                                // before quoting. With %, the value ab becomes %ab%.
                                tcs.SetResult("LIKE " + MapHelpers.QuoteValue(fld.FieldType, syx, 
                                    syx.GetSpecialCharacter(SQLSpecialCharacter.WildcardManyMatch) + v + 
                                    syx.GetSpecialCharacter(SQLSpecialCharacter.WildcardManyMatch)));
                            }
                            else
                            {
                                tcs.SetResult(
                                    $"LIKE '{syx.GetSpecialCharacter(SQLSpecialCharacter.WildcardManyMatch)}' || {v} ||" +
                                    $" '{syx.GetSpecialCharacter(SQLSpecialCharacter.WildcardManyMatch)}'");
                            }
                        }
                    });
                    return tcs.Task;
                }
            },
            new SqlOperator { Predicate = SQLPredicate.NotLike, DisplayValue = Resources.SqlOperatorNotContainsText, Operator = "NOT LIKE '%{0}%'", Expression = (fld, syx, v, iv) => {
                    var tcs = new TaskCompletionSource<string>();
                    QueuedTask.Run(() =>
                    {
                        if (string.IsNullOrEmpty(v) || fld == null)
                        {
                            tcs.SetResult(string.Empty);
                        }
                        else
                        {
                            if (iv)
                            {
                                // Same wrapping in wildcards as contains, negated.
                                tcs.SetResult("NOT LIKE " + MapHelpers.QuoteValue(fld.FieldType, syx, 
                                    syx.GetSpecialCharacter(SQLSpecialCharacter.WildcardManyMatch) + v +
                                    syx.GetSpecialCharacter(SQLSpecialCharacter.WildcardManyMatch)));
                            }
                            else
                            {
                                tcs.SetResult(
                                    $"NOT LIKE '{syx.GetSpecialCharacter(SQLSpecialCharacter.WildcardManyMatch)}' || {v} ||" +
                                    $" '{syx.GetSpecialCharacter(SQLSpecialCharacter.WildcardManyMatch)}'");
                            }
                        }
                    });
                    return tcs.Task;
                }
            },
            new SqlOperator { Predicate = SQLPredicate.IsNull, DisplayValue = Resources.SqlOperatorIsNull, Operator = "IS NULL", IsUnary = true, Expression = (fld, syx, v, iv) => {
                    // Unary operators ignore field and value and always return their keyword. That
                    // is why PerformValidation's operator check passes for them even when nothing
                    // is entered.
                    return QueuedTask.Run(() => "IS NULL");
                }
            },
            new SqlOperator { Predicate = SQLPredicate.IsNotNull, DisplayValue = Resources.SqlOperatorIsNotNull, Operator = "IS NOT NULL", IsUnary = true, Expression = (fld, syx, v, iv) => {
                    return QueuedTask.Run(() => "IS NOT NULL");
                }
            },
            new SqlOperator { Predicate = SQLPredicate.LessThan, DisplayValue = Resources.SqlOperatorLessThan, Operator = "< {0}", Expression = (fld, syx, v, iv) => {
                    var tcs = new TaskCompletionSource<string>();
                    QueuedTask.Run(() =>
                    {
                        if (string.IsNullOrEmpty(v) || fld == null)
                        {
                            tcs.SetResult(string.Empty);
                        }
                        else
                        {
                            if (iv)
                            {
                                // The relational entries follow the same pattern as equality: a
                                // quoted literal when iv is true, a bare column name otherwise.
                                tcs.SetResult("< " + MapHelpers.QuoteValue(fld.FieldType, syx, v));
                            }
                            else
                            {
                                tcs.SetResult("< " + v);
                            }
                        }
                    });
                    return tcs.Task;
                }
            },
            new SqlOperator { Predicate = SQLPredicate.GreaterThan, DisplayValue = Resources.SqlOperatorGreaterThan, Operator = "> {0}", Expression = (fld, syx, v, iv) => {
                    var tcs = new TaskCompletionSource<string>();
                    QueuedTask.Run(() =>
                    {
                        if (string.IsNullOrEmpty(v) || fld == null)
                        {
                            tcs.SetResult(string.Empty);
                        }
                        else
                        {
                            if (iv)
                            {
                                tcs.SetResult("> " + MapHelpers.QuoteValue(fld.FieldType, syx, v));
                            }
                            else
                            {
                                tcs.SetResult("> " + v);
                            }
                        }
                    });
                    return tcs.Task;
                }
            },
            new SqlOperator { Predicate = SQLPredicate.LessThanOrEqualTo, DisplayValue = Resources.SqlOperatorLessThanOrEqual, Operator = "<= {0}", Expression = (fld, syx, v, iv) => {
                    var tcs = new TaskCompletionSource<string>();
                    QueuedTask.Run(() =>
                    {
                        if (string.IsNullOrEmpty(v) || fld == null)
                        {
                            tcs.SetResult(string.Empty);
                        }
                        else
                        {
                            if (iv)
                            {
                                tcs.SetResult("<= " + MapHelpers.QuoteValue(fld.FieldType, syx, v));
                            }
                            else
                            {
                                tcs.SetResult("<= " + v);
                            }
                        }
                    });
                    return tcs.Task;
                }
            },
            new SqlOperator { Predicate = SQLPredicate.GreaterThanOrEqualTo, DisplayValue = Resources.SqlOperatorGreaterThanOrEqual, Operator = ">= {0}", Expression = (fld, syx, v, iv) => {
                    var tcs = new TaskCompletionSource<string>();
                    QueuedTask.Run(() =>
                    {
                        if (string.IsNullOrEmpty(v) || fld == null)
                        {
                            tcs.SetResult(string.Empty);
                        }
                        else
                        {
                            if (iv)
                            {
                                tcs.SetResult(">= " + MapHelpers.QuoteValue(fld.FieldType, syx, v));
                            }
                            else
                            {
                                tcs.SetResult(">= " + v);
                            }
                        }
                    });
                    return tcs.Task;
                }
            }
        };

        #endregion Static Fields

        #region Private Fields

        /// <summary>
        /// The sibling list this fragment lives in. IsFirstClause and IsLastClause read it, and
        /// validation needs it to be set.
        /// </summary>
        private ObservableCollection<WhereClauseFragment> _parentCollection;
        private SqlOperator _booleanOperator;
        private SqlOperator _comparisonOperator;
        private List<Field> _targetColumns;
        private Field _targetColumn;
        private ICommand _removeCommand;
        /// <summary>
        /// Assigned on the queued worker after the constructor returns, so it can still be null
        /// while the first edits arrive. Every method that needs it checks for null first.
        /// </summary>
        private SQLSyntax _syntax;
        private string _openParenthesis;
        private string _whereClauseValueText;
        private WhereClauseValue _value;
        private string _closeParenthesis;
        /// <summary>
        /// Delimiter characters for identifiers, read from the syntax together with it.
        /// QuoteIdentifier uses them.
        /// </summary>
        private string _prefix;
        private string _suffix;
        private readonly Table _table;
        /// <summary>
        /// Allows one holder at a time. UpdateWhereClauseValueTextList uses it so that concurrent
        /// selection changes each write a complete joined list.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        private bool _showValue = true;
        /// <summary>
        /// True means the value is a literal taken from the column's data. False means the value
        /// names another column. This flag is passed as iv to every Expression delegate.
        /// </summary>
        private bool _expressionCompareValues = true;
        /// <summary>
        /// Cached result of the last BuildComparisonExpression run. Build reads it directly, so
        /// Build reflects the last finished rebuild rather than the current inputs.
        /// </summary>
        private string _comparisonExpression = string.Empty;

        #endregion Private Fields

        #region Public Constructors

        public WhereClauseFragment(Table table, List<Field> fields, ObservableCollection<WhereClauseFragment> parentCollection, ICommand removeCommand)
        {
            // Geometry fields are dropped here and cannot be chosen as a target. A null list stays
            // null, and validation then reports an empty target list.
            _targetColumns = fields?.Where(fld => fld.FieldType != FieldType.Geometry).ToList();
            _table = table;
            _parentCollection = parentCollection;
            _removeCommand = removeCommand;

            if (_table != null)
            {
                // This work is not awaited, so the constructor returns before the syntax and
                // delimiters are known. Any value read or expression build attempted before then
                // leaves Values unchanged or the expression empty.
                QueuedTask.Run(() =>
                {
                    _syntax = _table.GetDatastore().GetSQLSyntax();
                    _prefix = _syntax.GetSpecialCharacter(SQLSpecialCharacter.DelimitedIdentifierPrefix);
                    _suffix = _syntax.GetSpecialCharacter(SQLSpecialCharacter.DelimitedIdentifierSuffix);
                });
            }

            // If the collection already holds fragments and this one is not its first element,
            // which is also the case before it has been added, it defaults to the first connector,
            // And.
            if (!IsFirstClause)
            {
                BooleanOperator = _booleanOperators.First();
            }
        }

        #endregion Public Constructors

        #region Protected Methods

        /// <summary>
        /// An async void override, so callers cannot await it. The error for the operator can be
        /// added after the call has returned, because that check awaits the expression delegate.
        /// </summary>
        protected override async void PerformValidation()
        {
            // Without a parent list, validation records that error and still runs the remaining
            // checks.
            if (_parentCollection == null)
            {
                AddError(Resources.ErrorParentList, nameof(_parentCollection));
            }
            else if (TargetColumn == null && ComparisonOperator == null && Value == null && Equals(_parentCollection.LastOrDefault()))
            {
                // it's not valid, but they're the last fragment and didn't change anything, so don't bother them with errors
                return;
            }
            else if (IsLastClause && TargetColumn == null && ComparisonOperator == null 
                && string.IsNullOrEmpty(WhereClauseValueText))
            {
                // it's not valid, but they're the last fragment and didn't change anything, so don't bother them with errors
                return;
            }

            // Only fragments after the first need a connector, because Build omits it for the
            // first.
            if (!IsFirstClause && BooleanOperator == null)
            {
                AddError(Resources.ErrorBooleanOperator, nameof(BooleanOperator));
            }

            if (TargetColumns?.Any() != true)
            {
                AddError(Resources.ErrorTargetList, nameof(TargetColumns));
            }

            if (TargetColumn == null)
            {
                AddError(Resources.ErrorTargetList, nameof(TargetColumn));
            }

            // The operator counts as valid only if its delegate produces text for the current
            // field, value and mode. An unfilled value, a missing syntax, or a list operator in
            // column mode all fail here.
            if (ComparisonOperator == null || _syntax == null || string.IsNullOrEmpty(await ComparisonOperator.Expression(TargetColumn, _syntax, WhereClauseValueText, _expressionCompareValues)))
            {
                AddError(Resources.ErrorComparisonOperator, nameof(ComparisonOperator));
            }

            // Unary operators need no value. Every other operator reports a missing value, and a
            // null operator skips this check.
            if (string.IsNullOrEmpty(WhereClauseValueText))
            {
                if (ComparisonOperator?.IsUnary == false)
                {
                    AddError(Resources.ErrorValue, nameof(Value));
                }
            }

            // Column mode cannot feed a list operator, because its delegate returns nothing in
            // that mode.
            if (!_expressionCompareValues)
            {
                if (ComparisonOperator?.Predicate == SQLPredicate.In)
                {
                    AddError(Resources.ErrorFieldNamesInOperator, nameof(ExpressionCompareValues));
                }
            }

            // In column mode the selected value must name one of TargetColumns, ignoring case.
            // With columns POP and AREA, the value area passes and AREA2 fails.
            if (!_expressionCompareValues && (TargetColumns?.Any(tc => string.Equals(tc.Name, Value?.Value, StringComparison.OrdinalIgnoreCase)) != true))
            {
                AddError(string.Format(Resources.ErrorValueFieldName, Value?.Value), nameof(Value));
            }
        }

        #endregion Protected Methods

        #region Public Properties

        public List<SqlOperator> BooleanOperators { get => _booleanOperators; }

        public List<SqlOperator> ComparisonOperators { get => _comparisonOperators; }

        public List<Field> TargetColumns
        {
            get => _targetColumns;
            set => SetProperty(ref _targetColumns, value);
        }

        /// <summary>
        /// True when there is no list or it is empty, or when this instance is the list's first
        /// element by reference.
        /// </summary>
        public bool IsFirstClause => !(_parentCollection?.Count > 0) || ReferenceEquals(_parentCollection.First(), this);

        /// <summary>
        /// Also true when this instance is not in the list yet, so a fragment being built before
        /// insertion is treated as last.
        /// </summary>
        public bool IsLastClause => !(_parentCollection?.Count > 0) || _parentCollection.IndexOf(this) == -1 || ReferenceEquals(_parentCollection.Last(), this);

        public string OpenParenthesis
        {
            get => _openParenthesis;
            set
            {
                // GroupingLevel depends on the parenthesis text, so its change is announced as
                // well.
                if (SetProperty(ref _openParenthesis, value))
                {
                    OnPropertyChanged(nameof(GroupingLevel));
                }
            }
        }

        /// <summary>
        /// Surrounds the given string with the currently-active SQL
        /// delimiter, as determined by the Table associated with this
        /// instance.
        /// </summary>
        /// <param name="identifier">The string to quote</param>
        private string QuoteIdentifier(string identifier)
        {
            // Prefix and suffix are added only when the identifier neither starts with the prefix
            // nor ends with the suffix. With [ and ], NAME becomes [NAME], while [NAME] and null
            // are returned unchanged.
            return (!string.IsNullOrEmpty(identifier) &&
                !identifier.StartsWith(_prefix) &&
                !identifier.EndsWith(_suffix)) ?
                $"{_prefix}{identifier}{_suffix}" :
                identifier;
        }

        public Table Table { get => _table; }

        public Field TargetColumn
        {
            get => _targetColumn;
            set
            {
                // A new column reloads the choice list for the current mode before rebuilding the
                // expression. Data values are read from the table, and column names are listed
                // synchronously.
                if (SetProperty(ref _targetColumn, value))
                {
                    if (ExpressionCompareValues)
                    {
                        Task.Run(async () =>
                        {
                            await ReadColumnValues();
                            await BuildComparisonExpression();
                        });
                    }
                    else
                    {
                        ReadColumnNames();
                        Task.Run(async () =>
                        {
                            await BuildComparisonExpression();
                        });
                    }
                }
            }
        }

        public SqlOperator BooleanOperator
        {
            get => _booleanOperator;
            set => SetProperty(ref _booleanOperator, value);
        }

        public SqlOperator ComparisonOperator
        {
            get => _comparisonOperator;
            set
            {
                // Captured before the assignment, because the branches below depend on whether the
                // mode changes between list and single-value operators.
                var previousOperatorIsArrayOperator = _comparisonOperator?.IsArrayOperator == true;

                if (SetProperty(ref _comparisonOperator, value))
                {
                    // IS NULL and IS NOT NULL hide the value input. A null operator keeps it
                    // visible.
                    ShowValue = _comparisonOperator?.IsUnary != true;

                    // Moving from a list operator to a single-value one keeps only the first
                    // selected item. For example, the text A,B,C becomes A.
                    if (previousOperatorIsArrayOperator)
                    {
                        //if we are switching away from an array operator, we only want the first value and we need to recompute the expression and looked for values
                        // as the values will be quoted by us and not the user
                        if (_comparisonOperator?.IsArrayOperator != true)
                        {
                            Task.Run(async () =>
                            {
                                // The text is split before the reload, because ReadColumnValues
                                // clears Values and creates fresh unselected items.
                                var values = WhereClauseValueText?.Split(',');
                                if (ExpressionCompareValues)
                                {
                                    await ReadColumnValues();
                                }
                                await BuildComparisonExpression();
                                if (values?.Length > 0)
                                {
                                    // Setting the text looks the item up in the reloaded Values
                                    // and makes it Value. The loop below then clears any other
                                    // selection so that only one remains.
                                    WhereClauseValueText = values[0];

                                    // make sure only one value is selected
                                    foreach (var v in Values)
                                    {
                                        if (!v.Equals(Value))
                                        {
                                            v.IsSelected = false;
                                        }
                                    }
                                    // Value itself was changed through its field by the text
                                    // setter, so the binding is told explicitly.
                                    OnPropertyChanged(nameof(Value));
                                }
                            });
                        }
                    }
                    else
                    {
                        if (_comparisonOperator?.IsArrayOperator == true)
                        {
                            // we are switching to array mode from a non-array mode
                            var previousValue = Value?.Value;
                            // Moving into list mode reloads the values first. The continuation
                            // then selects the item matching the old single value, and in list
                            // mode selecting an item rebuilds the joined text.
                            Task.Run(async () =>
                            {
                                if (ExpressionCompareValues)
                                {
                                    await ReadColumnValues();
                                }
                            }).ContinueWith(async t =>
                            {
                                if (!string.IsNullOrEmpty(previousValue))
                                {
                                    // If no reloaded item matches, this passes null, and the
                                    // list-mode setter then selects nothing.
                                    Value = Values.FirstOrDefault(wcv => string.Equals(wcv.Value, previousValue));
                                    await BuildComparisonExpression();
                                }
                                else
                                {
                                    await BuildComparisonExpression();
                                }
                            });
                        }
                    }
                }
            }
        }

        public string WhereClauseValueText
        {
            get => _whereClauseValueText;
            set
            {
                // The value is ignored if it equals the item type's full name, which is what an
                // item's default ToString gives when no override is shown. This keeps that text
                // from ever becoming a value.
                if ((value != _whereClauseValueText) && (value != typeof(WhereClauseValue).FullName))
                {
                    // Clearing the text also clears the chosen item, without changing its
                    // IsSelected flag.
                    if (string.IsNullOrEmpty(value))
                    {
                        _whereClauseValueText = null;
                        _value = null;
                    }
                    else
                    {
                        // Text equal to an item's value adopts that item as Value by writing the
                        // field directly, which bypasses the Value setter's selection logic.
                        if (Values?.FirstOrDefault(v => v.Value == value) is WhereClauseValue v)
                        {
                            // we have a value from the list
                            _whereClauseValueText = value;
                            _value = v;
                        }
                        else
                        {
                            // secondary input, populating _value might lead to false positives
                            _whereClauseValueText = value;
                            _value = null;
                        }
                    }

                    OnPropertyChanged(nameof(WhereClauseValueText));

                    // The expression is rebuilt in the background, so Build can briefly see the
                    // previous expression.
                    Task.Run(async () =>
                    {
                        await BuildComparisonExpression();
                    });

                    // make sure the manual value gets trimmed (etc), fired from the other direction too
                    Application.Current.Dispatcher.BeginInvoke((Action)(() => { OnPropertyChanged(nameof(WhereClauseValueText)); }), DispatcherPriority.Background);
                }
            }
        }

        public WhereClauseValue Value
        {
            get => _value;
            set
            {
                // The old item is always deselected. In list mode this can rewrite the joined text
                // through the item's change handler.
                if ((_value != null))
                {
                    _value.IsSelected = false;
                }

                // In list mode the field is left as it is and the item is only marked selected.
                // Its IsSelected change then rebuilds WhereClauseValueText from all selected
                // items.
                if (_comparisonOperator?.IsArrayOperator == true)
                {
                    if (value?.IsSelected == false)
                    {
                        value.IsSelected = true;
                    }
                }
                else
                {
                    // In single-value mode the item is stored and marked selected only when it
                    // differs from the current one.
                    if (SetProperty(ref _value, value))
                    {
                        if (_value != null)
                        {
                            _value.IsSelected = true;
                        }
                    }
                }
            }
        }

        public string CloseParenthesis
        {
            get => _closeParenthesis;
            set
            {
                if (SetProperty(ref _closeParenthesis, value))
                {
                    OnPropertyChanged(nameof(GroupingLevel));
                }
            }
        }

        /// <summary>
        /// Counts the characters of the open text, or of the close text if the open text is null.
        /// With open (( the level is 2. With a null open and close ) it is 1.
        /// </summary>
        public int GroupingLevel => (OpenParenthesis ?? CloseParenthesis ?? string.Empty).Length;

        public ICommand RemoveCommand
        {
            get => _removeCommand;
            set => SetProperty(ref _removeCommand, value);
        }

        public bool ExpressionCompareValues
        {
            get => _expressionCompareValues;
            set
            {
                // Switching to column mode is refused while a list operator is chosen, because
                // list operators produce nothing in that mode. Switching back to value mode is
                // always allowed.
                if (((_comparisonOperator?.IsArrayOperator != true) || value) && SetProperty(ref _expressionCompareValues, value))
                {
                    // just switched
                    if (_expressionCompareValues)
                    {
                        Task.Run(async () =>
                        {
                            await ReadColumnValues();
                            await BuildComparisonExpression();
                        });
                    }
                    else
                    {
                        ReadColumnNames();
                        Task.Run(async () =>
                        {
                            await BuildComparisonExpression();
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Set only by the ComparisonOperator setter, so the view cannot change it.
        /// </summary>
        public bool ShowValue { get => _showValue; private set => SetProperty(ref _showValue, value); }

        #endregion Public Properties

        #region Public ObservableCollections

        /// <summary>
        /// Get-only, so bindings keep one collection. It is refilled in place by ReadColumnValues
        /// or ReadColumnNames.
        /// </summary>
        public ObservableCollection<WhereClauseValue> Values { get; } = new ObservableCollection<WhereClauseValue>();

        #endregion Public ObservableCollections

        #region Public Methods

        /// <summary>
        /// Returns an empty string while the fragment has errors, has no column, or if formatting
        /// throws.
        /// </summary>
        public string Build()
        {
            if (!HasErrors && TargetColumn != null)
            {
                try
                {
                    // Joins the connector (omitted for the first fragment), open text, column
                    // name, cached expression and close text, then trims. For example, Or, (, POP
                    // and < AREA give OR (POP < AREA.
                    return $"{(IsFirstClause ? string.Empty : BooleanOperator?.Operator + " ")}{OpenParenthesis}{TargetColumn.Name} {_comparisonExpression}{CloseParenthesis}".Trim();
                }
                catch (Exception) { /* ignore errors */ }
            }
            return string.Empty;
        }

        #endregion Public Methods

        #region Private Methods

        private async Task BuildComparisonExpression()
        {
            // All four inputs must be present. Otherwise the cache is emptied, which makes Build
            // emit just the column name.
            if ((ComparisonOperator != null) && (TargetColumn != null) && (_syntax != null) && !string.IsNullOrEmpty(WhereClauseValueText))
            {
                // The current mode flag decides whether the delegate quotes the value or treats it
                // as a column name.
                _comparisonExpression = await ComparisonOperator.Expression(TargetColumn, _syntax, WhereClauseValueText, _expressionCompareValues);
            }
            else
            {
                _comparisonExpression = string.Empty;
            }
        }

        /// <summary>
        /// Returns a completed task without touching Values when there is no column name, table or
        /// syntax yet. The existing items then stay in place.
        /// </summary>
        private Task ReadColumnValues()
        {
            if (!string.IsNullOrWhiteSpace(_targetColumn?.Name) && (_table != null) && (_syntax != null))
            {
                // Clearing runs synchronously on the UI thread, because Values is bound to the
                // view.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Values.Clear();
                });

                // The table query runs on the ArcGIS queued worker, and callers await the returned
                // task before rebuilding the expression.
                return QueuedTask.Run(() =>
                {
                    try
                    {
                        // add the DISTINCT prefix for those DBMS that support it
                        // also sort the data, the sort column must be in the list of queried columns.
                        var (Database, Owner, Table) = _syntax.ParseTableName(_table.GetName());
                        // Only the target column is fetched. The prefix clause is DISTINCT and the
                        // postfix clause is ORDER BY on that column, each added only when the
                        // syntax reports support for it.
                        var queryFilter = new QueryFilter
                        {
                            SubFields = _targetColumn.Name,
                        };

                        // our columns are fully qualified, so assemble that here in case the driver needs it.
                        var attributes = _syntax.QualifyColumnName(_table.GetName(), _targetColumn.Name);

                        var clauses = _syntax.GetSupportedClauses();
                        if (clauses.Contains(SQLClause.Distinct))
                        {
                            queryFilter.PrefixClause = "DISTINCT";
                        }
                        if (clauses.Contains(SQLClause.OrderBy))
                        {
                            queryFilter.PostfixClause = $"ORDER BY {_targetColumn.Name}";
                        }
                        // A target column missing from the cursor's fields leaves Values empty.
                        using (var rc = _table.Search(queryFilter))
                        {
                            var index = rc.FindField(_targetColumn.Name);
                            if (index != -1)
                            {
                                // The HashSet removes duplicate string forms even when DISTINCT is
                                // unsupported. Null and DBNull cells are skipped, so empty cells
                                // are never offered.
                                var values = new HashSet<string>();
                                while (rc.MoveNext())
                                {
                                    using var r = rc.Current;
                                    var o = r[index];
                                    if (!DBNull.Value.Equals(o) && (o != null))
                                    {
                                        values.Add(o.ToString());
                                    }
                                }

                                // only replace them if we read something
                                if (values.Count > 0)
                                {
                                    // Items are created and added on the UI thread. Each one is
                                    // subscribed so that selection changes flow back into the
                                    // value text.
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        foreach (var v in values)
                                        {
                                            var wcv = new WhereClauseValue(v, this);
                                            wcv.PropertyChanged += OnValuePropertyChanged;
                                            Values.Add(wcv);
                                        }
                                    });
                                }
                            }
                        }
                    }
                    catch (Exception) { /* ignore errors */ }
                });
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Only IsSelected changes matter, because they decide what is written to
        /// WhereClauseValueText.
        /// </summary>
        private void OnValuePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(WhereClauseValue.IsSelected):

                    UpdateWhereClauseValueTextList(sender as WhereClauseValue);

                    break;
            }
        }

        private void UpdateWhereClauseValueTextList(WhereClauseValue wcv)
        {
            if (Values != null)
            {
                try
                {
                    // Blocks rather than awaiting, so each selection change writes the joined text
                    // before the next one starts.
                    _semaphore.Wait();
                    // Rebuilds the text from every selected item in list order. With A and C
                    // selected out of A, B and C, the text becomes A,C.
                    WhereClauseValueText = string.Join(",",
                        Values.Where(v => v.IsSelected)
                            .Select(v => v.Value));
                }
                finally
                {
                    _semaphore.Release();
                }
            }
        }

        private void ReadColumnNames()
        {
            // Runs on the calling thread and fills the list with column names, so a chosen name
            // becomes the value that the expression compares against.
            Values.Clear();

            if (_targetColumns != null)
            {
                foreach (var tc in _targetColumns)
                {
                    // Geometry fields are skipped here as well, because TargetColumns can be
                    // replaced through its setter with a list that was never filtered.
                    if (tc.FieldType != FieldType.Geometry)
                    {
                        var wcv = new WhereClauseValue(tc.Name, this);
                        wcv.PropertyChanged += OnValuePropertyChanged;
                        Values.Add(wcv);
                    }
                }
            }
        }

        #endregion Private Methods
    }
}
