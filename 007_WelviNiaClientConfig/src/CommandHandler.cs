/*
 * Adapts a pair of delegates to ICommand: Execute and CanExecute hand their parameter straight to
 * the stored action and predicate. CanExecuteChanged fires only when UpdateCanExecute is called,
 * so callers must call it after any state the predicate reads has changed.
 */
using System;
using System.Windows.Input;

namespace WelviNia.ClientConfig
{
    public class CommandHandler : ICommand
    {
         public Action<object> ActionDelegate { get; private set; }

         public Func<object, bool> CanExecuteFunc { get; private set; }

         public CommandHandler(Action<object> actionDelegate, Func<object, bool> canExecuteFunc)
         {
              ActionDelegate = actionDelegate;
              CanExecuteFunc = canExecuteFunc;
         }

         public bool CanExecute(object parameter)
         {
              return CanExecuteFunc(parameter);
         }

         public event EventHandler CanExecuteChanged;

         public void Execute(object parameter)
         {
              ActionDelegate(parameter);
         }

        public void UpdateCanExecute()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
