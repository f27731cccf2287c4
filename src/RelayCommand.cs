/*
 * Adapts a pair of delegates to WPF's ICommand. Execute calls the action, and CanExecute calls the
 * predicate, or returns true when none was given.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;

namespace Seldanix.GISquirrel.Pro;

public class RelayCommand : ICommand {
	#region Construction
	public RelayCommand(Action<object> execute) : this(execute, null) { }

	public RelayCommand(Action<object> execute, Predicate<object> canExecute) {
		_execute = execute ?? throw new ArgumentNullException(nameof(execute));
		_canExecute = canExecute;
	}
	#endregion

	#region ICommand
	[DebuggerStepThrough]
	public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);
	/// <summary>
	/// Forwards subscriptions to CommandManager.RequerySuggested, so WPF re-queries CanExecute on
	/// its own input and focus events.
	/// </summary>
	public event EventHandler CanExecuteChanged {
		add => CommandManager.RequerySuggested += value;
		remove => CommandManager.RequerySuggested -= value;
	}
	public void Execute(object parameter) => _execute(parameter);
	#endregion

	#region Data
	private readonly Action<object> _execute;
	private readonly Predicate<object> _canExecute;
	#endregion
}
