/*
 * Wraps an action and an optional predicate as a WPF command. Execute runs the action, and a null
 * action makes it do nothing. CanExecute asks the predicate, or returns true when there is none.
 * WPF requery signals and manual RaiseCanExecuteChanged calls both reach bound controls as
 * CanExecuteChanged.
 */
using System;
using System.Windows.Input;

namespace ELDADEXRealTimeResponseConsole.Command;

public class DelegateCommand : ICommand
{
  public DelegateCommand(Action<object> action, Predicate<object> canExecute = null)
  {
    _action       = action;
    _canExecute   = canExecute;
    // Each WPF requery is passed on as CanExecuteChanged, so bound controls ask CanExecute again
    // without explicit calls.
    CommandManager.RequerySuggested += OnCommandManagerRequerySuggested;
  }

  public event EventHandler CanExecuteChanged;

  public bool CanExecute(object parameter)
  {
    if (_canExecute == null)
    {
      return true;
    }

    return _canExecute(parameter);
  }

  public void Execute(object parameter)
  {
    if (_action != null)
    {
      _action(parameter);
    }
  }

  private Action<object> _action;

  private Predicate<object> _canExecute;

  protected virtual void OnCommandManagerRequerySuggested(object sender, EventArgs e)
  {
    CanExecuteChanged?.Invoke(this, EventArgs.Empty);
  }

  public void RaiseCanExecuteChanged()
  {
    OnCommandManagerRequerySuggested(this, EventArgs.Empty);
  }

}
