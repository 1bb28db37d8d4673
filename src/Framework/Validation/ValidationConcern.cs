/*
 * Holds an entity's validation rules and its current broken rules. Validation methods are
 * registered under keys made from the class name and the method name. TriggerRules clears the
 * broken rules, asks the transaction manager's validation service to evaluate every rule against
 * Parent, refills the observable collection and raises PropertyChanged for IsValid. Every property
 * change re-runs every rule, whichever property changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Zalsabex.ObjectLounge.Framework.BaseConcerns;
using Zalsabex.ObjectLounge.Framework.MetaModel;
using Zalsabex.ObjectLounge.Framework.Proxy;
using Zalsabex.ObjectLounge.Framework.Transactions;

namespace Zalsabex.ObjectLounge.Framework.Validation
{
    public class ValidationConcern : ConcernBase<IValidationConcern, IUnitOfWorkConcern>, IValidated, INotifyPropertyChanged
    {
        private readonly TransactionManager _transactionManager;
        private readonly List<Rule> _rules = new List<Rule>();

        /// <summary>
        /// Observable so that bound views see each clear and add; BrokenRules returns this same
        /// instance.
        /// </summary>
        private readonly ObservableCollection<BrokenRule> _brokenRules = new ObservableCollection<BrokenRule>();
        private readonly Type _classType;

        internal ValidationConcern(Type classType, TransactionManager transactionManager)
        {
            _transactionManager = transactionManager;
            _classType = classType;
        }

        public IEnumerable<BrokenRule> BrokenRules
        {
            get
            {
                return _brokenRules;
            }
        }

        public bool IsValid
        {
            get
            {
                return _brokenRules.Count == 0;
            }
        }

        internal void RegisterValidationMethod(string validationMethodName, Func<ValidationResult> validationMethod)
        {
            // Example: a method CheckName on class Person gives the key Person.CheckName, and
            // registering the same name twice adds two rules with that key.
            var ruleKey = _classType.Name + "." + validationMethodName;
            var rule = new Rule(ruleKey, validationMethod);
            _rules.Add(rule);
        }

        private void TriggerRules(string propertyName)
        {
            TriggerRules();
        }

        internal void TriggerRules()
        {
            // Cleared before evaluation, so the collection is empty while the service runs and
            // stays empty if it throws.
            _brokenRules.Clear();
            var brokenRules = _transactionManager.ValidationTransactionService.Trigger(Parent, _rules);
            foreach (var item in brokenRules)
            {
                _brokenRules.Add(item);
            }
            // Raised after every run, even when validity did not change.
            OnPropertyChanged("IsValid");
        }

        internal void OnPropertyChanging(string propertyName, object newValue, object oldValue)
        {

        }

        internal void OnPropertyChanged(string propertyName, object newValue, object oldValue)
        {
            TriggerRules(propertyName);
        }

        #region INotifyPropertyChanged
        [method: MethodImpl(MethodImplOptions.Synchronized)]
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
