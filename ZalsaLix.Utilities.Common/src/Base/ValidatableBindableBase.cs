/*
 * Keeps a list of messages per property name for views bound through INotifyDataErrorInfo.
 * AddError and RemoveErrors are the only writers, and each raises ErrorsChanged only when the
 * stored errors change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Prism.Mvvm;

namespace ZalsaLix.Utilities.Common.Base
{
    /// <summary>
    /// BindableBase that also keeps validation errors per property, for binding through
    /// INotifyDataErrorInfo.
    /// </summary>
    public abstract class ValidatableBindableBase : BindableBase, INotifyDataErrorInfo
    {
        /// <summary>
        /// A property's list is created with its first message and dropped whole by RemoveErrors,
        /// so no empty list remains and HasErrors is true exactly while some property has a
        /// message.
        /// </summary>
        private readonly Dictionary<string, List<string>> _errors = new Dictionary<string, List<string>>();

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public bool HasErrors => _errors.Any();

        public IEnumerable GetErrors(string propertyName)
        {
            // A null name, which asks for object-level errors, always gets an empty sequence.
            if (propertyName != null && _errors.TryGetValue(propertyName, out var errors))
            {
                return errors;
            }
            return Enumerable.Empty<string>();
        }

        protected void AddError(string message, string propertyName)
        {
            if (!_errors.TryGetValue(propertyName, out var errors))
            {
                errors = new List<string>();
                _errors[propertyName] = errors;
            }

            if (!errors.Contains(message))
            {
                errors.Add(message);
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            }
        }

        protected void RemoveErrors(string propertyName)
        {
            if (_errors.Remove(propertyName))
            {
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            }
        }
    }
}
