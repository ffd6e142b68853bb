using System;
using System.Windows.Input;

namespace TorsaLio.UI;

/// <summary>An always-enabled command; a failing action is reported through <see cref="Failed"/>.</summary>
public sealed class Cmd : ICommand
{
  /// <summary>
  /// Static, so one handler receives failures from every Cmd; with no handler the exception is
  /// dropped.
  /// </summary>
  readonly Action _a;

  public Cmd(Action a) { _a = a; }

  public bool CanExecute(object parameter) => true;

  public void Execute(object parameter)
  {
    try { _a(); }
    catch (Exception ex) { Failed?.Invoke(ex); }
  }

  public event EventHandler CanExecuteChanged { add { } remove { } }

  public static event Action<Exception> Failed;
}
