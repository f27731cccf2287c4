/*
 * Supplies the About window's bindings: texts come from GISquirrelModule's static values, and OK
 * raises CloseWindowEvent so the window can close itself.
 */
using System.Windows.Input;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// View model of the About window: product name, version, build time and copyright.
    /// </summary>
    internal class AboutViewModel : ViewModelBase
    {
        #region Members

        /// <summary>
        /// The resource is a format string whose {0} receives the product name.
        /// </summary>
        private string _displayName = string.Format(Db.Properties.Resources.WindowTitleAbout, GISquirrelModule.ProductName);

        #endregion

        #region Event Handlers

        public event EventHandler? CloseWindowEvent;

        #endregion

        #region Properties

        public override string DisplayName
        {
            get => _displayName;
            protected set => SetProperty(ref _displayName, value);
        }

        public override string WindowTitle => DisplayName;

        protected override void PerformValidation()
        {
        }

        public string ProductName => GISquirrelModule.ProductName;

        public string Version => GISquirrelModule.Version;

        public string BuildTime => GISquirrelModule.BuildTime;

        public string Copyright => GISquirrelModule.Copyright;

        /// <summary>
        /// A new command is built on each read; with no subscriber, clicking OK does nothing.
        /// </summary>
        public ICommand OkCommand => new RelayCommand(param => CloseWindowEvent?.Invoke(this, EventArgs.Empty));

        #endregion
    }
}
