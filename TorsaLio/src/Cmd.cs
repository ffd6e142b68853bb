using System;
using System.Windows.Input;

namespace TorsaLio.UI;

/// <summary>An always-enabled command; a failing action is reported through <see cref="Failed"/>.</summary>
public sealed class Cmd : ICommand
{
  readonly Action _execute;

  public Cmd(Action a) { _execute = a; }

  public bool CanExecute(object parameter) => true;

  public void Execute(object parameter)
  {
    try { _execute(); }
    catch (Exception ex) { Failed?.Invoke(ex); }
  }

  public event EventHandler CanExecuteChanged { add { } remove { } }

  /// <summary>
  /// Static, so one handler receives failures from every Cmd; with no handler the exception is
  /// dropped.
  /// </summary>
  public static event Action<Exception> Failed;
}
