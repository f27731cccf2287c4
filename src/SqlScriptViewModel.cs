/*
 * Backs a window where the user enters a SQL query, checks it against the database and saves it as
 * a view in a chosen schema, then points the given feature class at that view. Both the verify and
 * OK commands run the query check first, and a failed check or a failed view creation shows a
 * message box over the window and leaves it open. The window closes through CloseWindowEvent,
 * which passes the updated feature class after OK or null after cancel.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Seldanix.GISquirrel.Pro.Db;
using Seldanix.GISquirrel.Pro.Db.Properties;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// View model of the SQL script window: a query, verified against the database and saved as a view that becomes the feature class's data source.
    /// </summary>
    internal class SqlScriptViewModel : ViewModelBase
    {
        #region Private Fields

        private readonly IDatabase _db;

        private readonly GISquirrelTableInfo _tableInfo;

        private string _displayName = Resources.WindowTitleSqlView;

        private List<string> _schemas;

        private string _sql;

        private string _schema;

        private string _viewName;

        #endregion Private Fields

        #region Public Constructors

        /// <param name="db">The database the view is created in.</param>
        /// <param name="tableInfo">The feature class whose data source becomes the view.</param>
        public SqlScriptViewModel(IDatabase db, GISquirrelTableInfo tableInfo)
        {
            _db = db;
            _tableInfo = tableInfo;
            // The schema starts as the feature class's current data source schema, falling back to
            // the database user's default schema; with neither a feature class nor a database it
            // stays null, and OK stays disabled until one is chosen.
            _schema = string.IsNullOrEmpty(tableInfo?.DataSourceSchema) ? db?.UserDefaultSchema : tableInfo.DataSourceSchema;
        }

        #endregion Public Constructors

        #region Public Events

        /// <param name="tableInfo">The feature class with the view as its data source, or null if cancelled.</param>
        public delegate void CloseWindowEventHandler(GISquirrelTableInfo tableInfo);

        public event CloseWindowEventHandler CloseWindowEvent;

        #endregion Public Events

        #region Public Properties

        public override string DisplayName
        {
            get => _displayName;
            protected set => SetProperty(ref _displayName, value, nameof(DisplayName));
        }

        public override string WindowTitle => DisplayName;

        /// <summary>
        /// Whether OK created a new view rather than replaced one.
        /// </summary>
        public bool IsNewView { get; private set; }

        public string Sql
        {
            get => _sql;
            set => SetProperty(ref _sql, value, nameof(Sql));
        }

        /// <summary>
        /// Schemas are fetched from the database on first read and cached; while the result is
        /// null, for example with no database, every read asks again.
        /// </summary>
        public List<string> Schemas => _schemas ??= _db?.GetSchemas();

        public string Schema
        {
            get => _schema;
            set => SetProperty(ref _schema, value, nameof(Schema));
        }

        public string ViewName
        {
            get => _viewName;
            set => SetProperty(ref _viewName, value, nameof(ViewName));
        }

        /// <summary>
        /// A new command is built on each read; it is enabled only with a database and a query that
        /// is not blank.
        /// </summary>
        public ICommand VerifyCommand => new RelayCommand(param =>
        {
            if (Verify())
            {
                ShowMessage(Resources.MessageQueryValid, false);
            }
        }, param => _db != null && !string.IsNullOrWhiteSpace(_sql));

        public ICommand OkCommand => new RelayCommand(param =>
        {
            if (Verify())
            {
                try
                {
                    // The trimmed name is formatted once here, so the existence check, the view
                    // and the feature class's data source all use the same name.
                    string name = _db.FormatTableName(_viewName.Trim(), true);
                    // This must run before CreateView, because afterwards an object of that name
                    // always exists and IsNewView would always be false.
                    IsNewView = !_db.ObjectExists(ObjectTypes.Table, _schema, name);
                    // Surrounding whitespace and then trailing semicolons are removed, so "
                    // SELECT * FROM t;; " becomes "SELECT * FROM t".
                    _db.CreateView(_schema, name, _sql.Trim().TrimEnd(';'));
                    // The feature class is changed only after CreateView returns; if it throws,
                    // the catch shows the message and the feature class keeps its old data source.
                    _tableInfo.DataSourceSchema = _schema;
                    _tableInfo.DataSource = name;
                    CloseWindowEvent?.Invoke(_tableInfo);
                }
                catch (Exception ex)
                {
                    ShowMessage(ex.Message, true);
                }
            }
        }, param => _db != null && _tableInfo != null && !string.IsNullOrWhiteSpace(_sql) && !string.IsNullOrEmpty(_schema) && !string.IsNullOrWhiteSpace(_viewName));

        /// <summary>
        /// A null feature class tells the window's listener that nothing was created.
        /// </summary>
        public ICommand CancelCommand => new RelayCommand(param => CloseWindowEvent?.Invoke(null));

        #endregion Public Properties

        #region Protected Methods

        /// <summary>
        /// These checks give per-field errors for the conditions OK's enabling rule requires: the
        /// schema only needs to be non-empty, while the query and the view name must also not be
        /// whitespace.
        /// </summary>
        protected override void PerformValidation()
        {
            if (string.IsNullOrWhiteSpace(_sql))
            {
                AddError(Resources.ErrorNoQuery, nameof(Sql));
            }

            if (string.IsNullOrEmpty(_schema))
            {
                AddError(Resources.ErrorDataSourceSchema, nameof(Schema));
            }

            if (string.IsNullOrWhiteSpace(_viewName))
            {
                AddError(Resources.ErrorTableName, nameof(ViewName));
            }
        }

        #endregion Protected Methods

        #region Private Methods

        /// <summary>
        /// Verifies the query and shows why it fails.
        /// </summary>
        private bool Verify()
        {
            // Any failure is shown with the message from the database, so both callers only need
            // the result.
            if (_db.VerifyQuery(_sql, out string message))
            {
                return true;
            }

            ShowMessage(message, true);
            return false;
        }

        /// <summary>
        /// Shows a message over the window (kept apart: it names WPF types).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ShowMessage(string message, bool error)
        {
            message.ShowMessageBox(null, MessageBoxButton.OK, error ? MessageBoxImage.Error : MessageBoxImage.Information, MessageBoxResult.None, Window);
        }

        #endregion Private Methods
    }
}
