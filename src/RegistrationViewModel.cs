/*
 * Shows the current licence details and lets the user install a licence from a zip archive. Every
 * licence property reads straight from the shared Licence instance, so the view model keeps no
 * copy and only raises change notifications. The constructor reads the licence file and subscribes
 * to licence state changes so the view refreshes when the licence changes.
 */
using System;
using System.Windows.Input;
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core;
using Seldanix.GISquirrel.Pro.Db;
using Seldanix.GISquirrel.Pro.Db.Properties;

namespace Seldanix.GISquirrel.Pro;

internal class RegistrationViewModel : ViewModelBase {
	internal delegate void CloseWindowEventHandler();
	internal event CloseWindowEventHandler CloseWindowEvent;

	#region Construction
	public RegistrationViewModel() {
		//	Obtain values on initialization.
		OnPropertyChanged(nameof(LicenceNumber));
		OnPropertyChanged(nameof(Licensee));
		OnPropertyChanged(nameof(Seats));
		OnPropertyChanged(nameof(ExpirationDate));
		OnPropertyChanged(nameof(IsLicensed));
		Licence.Instance.ReadLicenceFile();
		Licence.Instance.LicenceStateChanged += OnLicenceStateChanged;
	}
	#endregion

	#region IViewModel
	public override string DisplayName {
		get => _displayName;
		protected set => SetProperty(ref _displayName, value, nameof(DisplayName));
	}
	public override string WindowTitle => DisplayName;

	protected override void PerformValidation() {}
	#endregion

	#region Properties
	public Guid LicenceNumber => Licence.Instance.LicenceNumber;
	public string Licensee => Licence.Instance.Licensee;
	public int Seats => Licence.Instance.Seats;
	public DateTime ExpirationDate => Licence.Instance.ExpirationDate.LocalDateTime;
	public bool IsLicensed => Licence.Instance.IsLicensed;
	public bool ShowInstructions {
		// The instructions show only while unlicensed. The toggle starts on when unlicensed and
		// keeps its value, so becoming licensed hides the instructions without resetting it.
		get => (!IsLicensed && _showInstructions);
		set => SetProperty(ref _showInstructions, value, nameof(ShowInstructions));
	}
	#endregion

	#region Commands
	public ICommand ToggleShowInstructionsCommand => new RelayCommand(
		param => ShowInstructions = !ShowInstructions);
	/// <summary>
	/// Enabled only while the licence reports that it can be updated. Each read of this property
	/// builds a new RelayCommand.
	/// </summary>
	public ICommand BrowseLicenceFileCommand => new RelayCommand(
		param => {
			BrowseProjectFilter bpFilter = new BrowseProjectFilter() {
				BrowsingFilesMode = true,
				FileExtension = ".zip"
			};
			// Builds a label made of the zip archive type name followed by " (*.zip)".
			bpFilter.Name = Resources.FileTypeZipArchive + " (*" + bpFilter.FileExtension + ")";
			var ofdDialog = new OpenItemDialog { Title = Resources.WindowTitleOpenLicenceZipFile, BrowseFilter = bpFilter, MultiSelect = false };
			if (ofdDialog.ShowDialog() == true) {
				// Only a single selected item is passed on, and the displayed details are
				// refreshed only when saving the licence files reports success.
				if (ofdDialog.Items?.Count == 1) {
					if (Licence.Instance.SaveLicenceFiles(ofdDialog.Items[0].Path)) {
						OnPropertyChanged(nameof(LicenceNumber));
						OnPropertyChanged(nameof(Licensee));
						OnPropertyChanged(nameof(Seats));
						OnPropertyChanged(nameof(ExpirationDate));
					}
				}
			}
		},
		param => Licence.Instance.CanUpdateLicence
		);
	public ICommand CloseCommand => new RelayCommand(
		param => CloseWindowEvent?.Invoke());
	#endregion

	#region Methods
	/// <summary>
	/// The isLicensed argument is not used; every property is re-announced so bindings read it
	/// again from the licence instance.
	/// </summary>
	private void OnLicenceStateChanged(bool isLicensed) {
		OnPropertyChanged(nameof(LicenceNumber));
		OnPropertyChanged(nameof(Licensee));
		OnPropertyChanged(nameof(Seats));
		OnPropertyChanged(nameof(ExpirationDate));
		OnPropertyChanged(nameof(IsLicensed));
	}
	#endregion

	#region Data
	private string _displayName = Resources.WindowTitleRegistration;
	private bool _showInstructions = !Licence.Instance.IsLicensed;
	#endregion
}
