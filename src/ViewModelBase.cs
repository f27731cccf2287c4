using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Seldanix.GISquirrel.Pro.Db;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// Base of the view models of the GISquirrel windows.
    /// </summary>
    internal abstract class ViewModelBase : ObservableObject, IDisposable
    {
        #region Protected Fields

        /// <summary>
        /// The work a view model starts on construction and doesn't await.
        /// </summary>
        protected Task _initialization;

        protected Window _window;

        #endregion Protected Fields

        #region Public Properties

        public abstract string DisplayName { get; protected set; }

        public abstract string WindowTitle { get; }

        /// <summary>
        /// The window showing this view model; set by the window.
        /// </summary>
        public Window Window
        {
            get => _window;
            set
            {
                if (_window != null)
                {
                    _window.ContentRendered -= OnWindowContentRendered;
                    _window.Closed -= OnWindowClosed;
                }
                _window = value;
                if (_window != null)
                {
                    _window.ContentRendered += OnWindowContentRendered;
                    _window.Closed += OnWindowClosed;
                }
            }
        }

        /// <summary>
        /// The cursor of the window; may be set from any thread.
        /// </summary>
        public Cursor WindowCursor
        {
            get => _window?.Dispatcher.Invoke(() => _window.Cursor);
            set => _window?.Dispatcher.Invoke(() => _window.Cursor = value);
        }

        #endregion Public Properties

        #region Public Methods

        public virtual void Dispose()
        {
            Window = null;
        }

        #endregion Public Methods

        #region Protected Methods

        protected void ShowWaitCursor()
        {
            WindowCursor = Cursors.Wait;
        }

        protected void RestoreCursor()
        {
            WindowCursor = null;
        }

        protected virtual void OnWindowContentRendered(object sender, EventArgs e)
        {
        }

        #endregion Protected Methods

        #region Private Methods

        private void OnWindowClosed(object sender, EventArgs e)
        {
            Window = null;
        }

        #endregion Private Methods
    }
}
