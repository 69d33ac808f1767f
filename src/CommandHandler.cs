using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace SdaWindowsClient
{
    /// <summary>
    /// ICommand with two modes. Either a parameterless action guarded by a predicate and refreshed
    /// on named property changes, or a parameter action that can always execute.
    /// </summary>
    public class CommandHandler : ICommand
    {
        private Action _action;
        private Action<object> _actionWithParam;
        private readonly IEnumerable<string> _propertiesAffectingCanExecute;
        private Func<bool> _canExecute;

        /// <summary>
        /// Creates instance of the command handler
        /// </summary>
        /// <param name="action">Action to be executed by the command</param>
        /// <param name="canExecute">A bool property to tell if the command can execute</param>
        /// <param name="source">Element which implements INotifyPropertyChanged to subscribe to for updates on property specified in CanExecute</param>
        /// <param name="propertiesAffectingCanExecute">properties by name affecting the canExecute state</param>
        public CommandHandler(Action action, Func<bool> canExecute, System.ComponentModel.INotifyPropertyChanged source = null, IEnumerable<string> propertiesAffectingCanExecute = null)
        {
            // Subscribing ties this handler's lifetime to source's, because source holds a
            // reference to it through the event.
            _action = action;
            _canExecute = canExecute;
            _propertiesAffectingCanExecute = propertiesAffectingCanExecute;
            if (source != null)
            {
                source.PropertyChanged += SourceOnPropertyChanged;
            }
        }

        public CommandHandler(Action<object> action)
        {
            _actionWithParam = action;
        }

        /// <summary>
        /// Only names listed in propertiesAffectingCanExecute raise CanExecuteChanged. With a null
        /// list, changes on source never refresh the command.
        /// </summary>
        private void SourceOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // only update if the property name matches
            if (CanExecuteChanged != null && _propertiesAffectingCanExecute != null && _propertiesAffectingCanExecute.Contains(propertyChangedEventArgs.PropertyName))
            {
                CanExecuteChanged(sender, new System.ComponentModel.PropertyChangedEventArgs("CanExecute"));
            }
        }


        #region ICommand Members
        /// <summary>
        /// No predicate, as with the parameter-only constructor, means always executable.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return (_canExecute == null || _canExecute());
        }

        /// <summary>
        /// Raised when CanExecute is changed
        /// </summary>
        public event System.EventHandler CanExecuteChanged;

        /// <summary>
        /// The parameterless action wins when set, and the parameter is then ignored.
        /// </summary>
        public void Execute(object parameter)
        {
            if (_action != null)
            {
                _action();
            }
            else
            {
                _actionWithParam(parameter);
            }
        }
        #endregion
    }
}
