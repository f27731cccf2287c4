/*
 * Edits the add-in's stored options. The five values are copied from the application settings when
 * the view model is created and held locally while the user edits them. OK writes all five back,
 * saves the settings and calls CloseWindow with true; Cancel calls it with false and leaves the
 * settings untouched.
 */
using System.Windows.Input;
using Seldanix.GISquirrel.Pro.Db.Properties;

namespace Seldanix.GISquirrel.Pro;

using Settings = Seldanix.GISquirrel.Pro.Db.Properties.Settings;

internal class OptionsViewModel : ViewModelBase {
	internal delegate void CloseWindowHandler(bool save);
	/// <summary>
	/// Called with true after a save and false on cancel, so the owner can tell whether the
	/// settings changed.
	/// </summary>
	internal CloseWindowHandler CloseWindow;
	#region IViewModel
	public override string DisplayName {
		get => _displayName;
		protected set => SetProperty(ref _displayName, value, nameof(DisplayName));
	}
	public override string WindowTitle => DisplayName;

	protected override void PerformValidation() { }
#endregion

	#region Properties
	public bool MaintainOgcMetadata {
		get => _maintainOgcMetadata;
		set => SetProperty(ref _maintainOgcMetadata, value, nameof(MaintainOgcMetadata));
	}
	public bool AllowComputedViewKeys {
		get => _allowComputedViewKeys;
		set => SetProperty(ref _allowComputedViewKeys, value, nameof(AllowComputedViewKeys));
	}
	public bool IdColumnNameDefaultToDb {
		get => _idColumnNameDefaultToDb;
		set => SetProperty(ref _idColumnNameDefaultToDb, value, nameof(IdColumnNameDefaultToDb));
	}
	public bool PreserveIdentifierCase {
		get => _preserveIdentifierCase;
		set => SetProperty(ref _preserveIdentifierCase, value, nameof(PreserveIdentifierCase));
	}
	public int CommandTimeout {
		get => _commandTimeout;
		set => SetProperty(ref _commandTimeout, value, nameof(CommandTimeout));
	}
	#endregion

	#region Commands
	public ICommand OkCommand => new RelayCommand(
		param => {
			Settings.Default.MaintainOgcMetadata = _maintainOgcMetadata;
			Settings.Default.AllowComputedViewKeys = _allowComputedViewKeys;
			Settings.Default.IdColumnNameDefaultToDb = _idColumnNameDefaultToDb;
			Settings.Default.PreserveIdentifierCase = _preserveIdentifierCase;
			Settings.Default.CommandTimeout = _commandTimeout;
			// Saving happens only after every field has been copied, so a single Save call stores
			// all the edits at once.
			Settings.Default.Save();
			CloseWindow?.Invoke(true);
		});
	public ICommand CancelCommand => new RelayCommand(
		param => {
			CloseWindow?.Invoke(false);
		});
	#endregion

	#region Data
	private string _displayName = Resources.WindowTitleOptions;
	/// <summary>
	/// Field initializers read the settings once per instance. Reopening the window therefore shows
	/// the last saved values, and edits from a cancelled window are lost.
	/// </summary>
	private bool _maintainOgcMetadata = Settings.Default.MaintainOgcMetadata;
	private bool _allowComputedViewKeys = Settings.Default.AllowComputedViewKeys;
	private bool _idColumnNameDefaultToDb = Settings.Default.IdColumnNameDefaultToDb;
	private bool _preserveIdentifierCase = Settings.Default.PreserveIdentifierCase;
	private int _commandTimeout = Settings.Default.CommandTimeout;
	#endregion
}
