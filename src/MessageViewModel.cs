/*
 * Holds the header and text for a simple message window and raises CloseWindow when OK is pressed.
 * The window title combines the application name with the header and is rebuilt whenever the
 * header changes.
 */
using System;
using System.Windows.Input;
using Seldanix.GISquirrel.Pro.Db.Properties;

namespace Seldanix.GISquirrel.Pro;

internal class MessageViewModel : ViewModelBase {
	#region Construction
	public MessageViewModel() :
	this(null, null) {}

	public MessageViewModel(string header, string message) {
		MessageHeader = header;
		MessageText = message;
	}
	#endregion

	public event EventHandler CloseWindow;

	#region IViewModel
	public override string DisplayName {
		get {
			if (string.IsNullOrEmpty(_displayName)) {
				// The title is cached until the cache is cleared. For example, a header of "Error"
				// gives the application name followed by ": Error".
				_displayName = Resources.ApplicationName + ": " + _messageHeader;
			}
			return _displayName;
		}
		protected set {
			_displayName = value;
		}
	}
	public override string WindowTitle => DisplayName;

	protected override void PerformValidation() {}
	#endregion

	#region Properties
	public string MessageHeader {
		get => _messageHeader;
		set {
			if (SetProperty(ref _messageHeader, value, nameof(MessageHeader))) {
				// Clearing the cache makes the next read rebuild the title, and both title
				// properties are announced so the window updates.
				_displayName = null;
				OnPropertyChanged(nameof(DisplayName));
				OnPropertyChanged(nameof(WindowTitle));
			}
		}
	}
	public string MessageText {
		get => _messageText;
		set => SetProperty(ref _messageText, value, nameof(MessageText));
	}
	#endregion

	#region Commands
	public ICommand OkCommand => new RelayCommand(param => CloseWindow?.Invoke(this, EventArgs.Empty));
	#endregion

	#region Data
	private string _displayName;
	private string _messageHeader;
	private string _messageText;
	#endregion
}
