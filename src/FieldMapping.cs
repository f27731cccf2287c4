/*
 * Represents one row in a list that pairs a target field with an input field. The choices come
 * from two field lists with geometry fields removed. Every row shares a parent
 * ObservableCollection with its siblings. Through sibling PropertyChanged events and collection
 * changes, each row keeps exclude sets so that a field picked in one row drops out of the choices
 * the other rows offer. Setting TargetField or InputField updates the siblings' exclude sets
 * directly and raises change notices. A deferred dispatcher callback appends a fresh blank row
 * when a row starts to be filled in. Validation lets that trailing blank row pass.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Catalog;
using Seldanix.GISquirrel.Pro.Db;

namespace Seldanix.GISquirrel.Pro
{
    class FieldMapping : ObservableObject
    {
        /// <summary>
        /// Shared with every sibling row; when null, no sibling bookkeeping happens and validation
        /// reports an error.
        /// </summary>
        private ObservableCollection<FieldMapping> _parentCollection;

        /// <summary>
        /// Full candidate lists before exclusions; the constructor filters out geometry, while the
        /// property setters store whatever list they are given.
        /// </summary>
        private List<Field> _targetFields;
        private List<Field> _inputFields;
        private Field _targetField;
        private Field _inputField;

        /// <summary>
        /// Fields currently chosen by other rows; a HashSet, so adding the same field twice has no
        /// further effect.
        /// </summary>
        private readonly HashSet<Field> _targetFieldsExclude = [];
        private readonly HashSet<Field> _inputFieldsExclude = [];

        internal FieldMapping(List<Field> targetFields, List<Field> inputFields, ObservableCollection<FieldMapping> parentCollection, ICommand removeCommand)
        {
            // Builds new lists rather than keeping the caller's list instances.
            _targetFields = [.. targetFields.Where(fld => fld.FieldType != FieldType.Geometry)];
            _inputFields = [.. inputFields.Where(fld => fld.FieldType != FieldType.Geometry)];
            _parentCollection = parentCollection;
            RemoveCommand = removeCommand;

            if (_parentCollection != null)
            {
                // Subscribes to the collection before this row is added, so this row's own Add
                // event reaches it and it then subscribes to its own PropertyChanged too.
                _parentCollection.CollectionChanged += OnParentCollectionChanged;

                foreach (FieldMapping mapping in _parentCollection)
                {
                    mapping.PropertyChanged += OnParentCollectionItemPropertyChanged;

                    // Skips this row if it is already present, so its own choices are never
                    // excluded from its lists.
                    if (!Equals(mapping))
                    {
                        if (mapping.TargetField != null)
                        {
                            _targetFieldsExclude.Add(mapping.TargetField);
                        }
                        if (mapping.InputField != null)
                        {
                            _inputFieldsExclude.Add(mapping.InputField);
                        }
                    }
                }

                // Raised so that bindings re-read the lists with the new exclusions applied.
                OnPropertyChanged("TargetFields");
                OnPropertyChanged("InputFields");
            }
        }

        private void OnParentCollectionItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the extended args carry old and new values; plain PropertyChanged events are
            // ignored here.
            if (e is PropertyChangedExtendedEventArgs ee)
            {
                switch (e.PropertyName)
                {
                    case "TargetField":
                        // The sibling's previous field becomes available again to this row.
                        if (ee.OldValue is Field fldTargetOld && _targetFieldsExclude.Contains(fldTargetOld))
                        {
                            _targetFieldsExclude.Remove(fldTargetOld);
                        }

                        // This check matters when the event comes from this row itself: its own
                        // current field must stay in its own list.
                        if (ee.NewValue is Field fldTargetNew && !Equals(_targetField, fldTargetNew))
                        {
                            _targetFieldsExclude.Add(fldTargetNew);
                        }

                        OnPropertyChanged("TargetFields");
                        // Deferred at Background priority so that the row is added after the
                        // current change and its binding updates finish, not during the
                        // notification.
                        Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                        {
                            // Acts only when a row goes from no target to a target while its input
                            // side is still empty, meaning the row has just started to be filled.
                            if (ee.NewValue != null && ee.OldValue == null)
                            {
                                if (sender is FieldMapping mp && mp.InputField == null)
                                {
                                    // Every row's handler queues this callback. After the first
                                    // callback appends a blank row, Last().IsEmpty is true and the
                                    // rest skip. A row is added only if the last row still has
                                    // another target to offer: with TargetFields [A, B] it adds,
                                    // but with [A] and A already chosen it does not.
                                    if (_parentCollection.Count == 0 || (!_parentCollection.Last().IsEmpty && (_parentCollection.Last().TargetFields?.Count > 1 || (_parentCollection.Last().TargetFields?.Count == 1 && _parentCollection.Last().TargetFields[0] != _parentCollection.Last().TargetField))))
                                    {
                                        // The new row gets this row's full, unexcluded lists and
                                        // the same remove command.
                                        _parentCollection.Add(new FieldMapping(_targetFields, _inputFields, _parentCollection, RemoveCommand));
                                    }
                                }
                            }
                        }), System.Windows.Threading.DispatcherPriority.Background, []);
                        break;
                    case "InputField":
                        if (ee.OldValue is Field fldInputOld && _inputFieldsExclude.Contains(fldInputOld))
                        {
                            _inputFieldsExclude.Remove(fldInputOld);
                        }

                        if (ee.NewValue is Field fldInputNew && !Equals(_inputField, fldInputNew))
                        {
                            _inputFieldsExclude.Add(fldInputNew);
                        }

                        OnPropertyChanged("InputFields");
                        Application.Current?.Dispatcher.BeginInvoke(new System.Action(() =>
                        {
                            if (ee.NewValue != null && ee.OldValue == null)
                            {
                                if (sender is FieldMapping mp && mp.TargetField == null)
                                {
                                    // Mirrors the target case; for example, last row InputFields
                                    // [X] with InputField X means no input field is left, so no
                                    // row is added.
                                    if (_parentCollection.Count == 0 || (!_parentCollection.Last().IsEmpty && (_parentCollection.Last().InputFields?.Count > 1 || (_parentCollection.Last().InputFields?.Count == 1 && _parentCollection.Last().InputFields[0] != _parentCollection.Last().InputField))))
                                    {
                                        _parentCollection.Add(new FieldMapping(_targetFields, _inputFields, _parentCollection, RemoveCommand));
                                    }
                                }
                            }
                        }), System.Windows.Threading.DispatcherPriority.Background, []);
                        break;
                }
            }
        }

        /// <summary>
        /// Keeps the per-item subscriptions in step with the collection's membership.
        /// </summary>
        private void OnParentCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (var newItem in e.NewItems)
                    {
                        if (newItem is FieldMapping itemAdded)
                        {
                            itemAdded.PropertyChanged += OnParentCollectionItemPropertyChanged;
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (var oldItem in e.OldItems)
                    {
                        if (oldItem is FieldMapping itemRemoved)
                        {
                            itemRemoved.PropertyChanged -= OnParentCollectionItemPropertyChanged;
                            // When this row itself is removed, it detaches from the collection and
                            // from every sibling so that it stops reacting to them.
                            if (Equals(itemRemoved))
                            {
                                _parentCollection.CollectionChanged -= OnParentCollectionChanged;
                                foreach (FieldMapping item in _parentCollection)
                                {
                                    item.PropertyChanged -= OnParentCollectionItemPropertyChanged;
                                }
                            }

                            // Frees the removed row's fields so they reappear in this row's lists.
                            if (itemRemoved.TargetField != null && _targetFieldsExclude.Contains(itemRemoved.TargetField))
                            {
                                _targetFieldsExclude.Remove(itemRemoved.TargetField);
                            }
                            if (itemRemoved.InputField != null && _inputFieldsExclude.Contains(itemRemoved.InputField))
                            {
                                _inputFieldsExclude.Remove(itemRemoved.InputField);
                            }
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Reset:
                    // A Reset detaches this row from the collection and from the items still
                    // enumerable in it; the exclude sets are left as they are.
                    _parentCollection.CollectionChanged -= OnParentCollectionChanged;
                    foreach (FieldMapping itemReset in _parentCollection)
                    {
                        itemReset.PropertyChanged -= OnParentCollectionItemPropertyChanged;
                    }
                    break;
            }
        }

        public List<Field> TargetFields
        {
            get
            {
                // Candidate targets minus those other rows hold, narrowed to the fields the chosen
                // input can be inserted into. For example, fields [A, B, C] with B held elsewhere
                // and an input that fits only C give [C]. It returns a new list on each call, or
                // null if there is no base list.
                return (InputField != null ? _targetFields?.Except(_targetFieldsExclude).Where(fld => InputField.CanInsertInto(fld)) : _targetFields?.Except(_targetFieldsExclude))?.ToList();
            }
            set
            {
                SetProperty(ref _targetFields, value, "TargetFields");
            }
        }
        public List<Field> InputFields
        {
            get
            {
                // Mirror of TargetFields: inputs not held elsewhere, narrowed to those insertable
                // into the chosen target.
                return (TargetField != null ? _inputFields?.Except(_inputFieldsExclude).Where(fld => fld.CanInsertInto(TargetField)) : _inputFields?.Except(_inputFieldsExclude))?.ToList();
            }
            set
            {
                SetProperty(ref _inputFields, value, "InputFields");
            }
        }

        public Field TargetField
        {
            get
            {
                return _targetField;
            }
            set
            {
                // Kept so that the old choice can be released from the siblings' exclusions after
                // the change.
                var currentValue = _targetField;

                // An incompatible target is silently rejected; the field and its notifications
                // stay unchanged.
                if (value != null && InputField != null && !InputField.CanInsertInto(value))
                {
                    return;
                }

                // The sibling updates below run only when the stored value actually changes.
                if (SetProperty(ref _targetField, value, "TargetField"))
                {
                    if (_parentCollection != null)
                    {
                        // Updates siblings directly; the sibling handlers may repeat the same add
                        // or remove, which the sets absorb.
                        foreach (FieldMapping mapping in _parentCollection)
                        {
                            if (!Equals(mapping))
                            {
                                if (currentValue != null && mapping._targetFieldsExclude.Contains(currentValue))
                                {
                                    mapping._targetFieldsExclude.Remove(currentValue);
                                }
                                if (_targetField != null)
                                {
                                    mapping._targetFieldsExclude?.Add(_targetField);
                                }
                            }
                        }
                    }

                    // Both lists are refreshed because each depends on the other side's choice
                    // through CanInsertInto.
                    OnPropertyChanged("TargetFields");
                    OnPropertyChanged("InputFields");
                    OnPropertyChanged("IsEmpty");
                }
            }
        }
        public Field InputField
        {
            get
            {
                return _inputField;
            }
            set
            {
                var currentValue = _inputField;

                // Same rule as the target setter, checked from the input side.
                if (value != null && TargetField != null && !value.CanInsertInto(TargetField))
                {
                    return;
                }

                if (SetProperty(ref _inputField, value, "InputField"))
                {
                    if (_parentCollection != null)
                    {
                        foreach (FieldMapping mapping in _parentCollection)
                        {
                            if (!Equals(mapping))
                            {
                                if (currentValue != null && mapping._inputFieldsExclude.Contains(currentValue))
                                {
                                    mapping._inputFieldsExclude.Remove(currentValue);
                                }
                                if (_inputField != null)
                                {
                                    mapping._inputFieldsExclude?.Add(_inputField);
                                }
                            }
                        }
                    }

                    OnPropertyChanged("TargetFields");
                    OnPropertyChanged("InputFields");
                    OnPropertyChanged("IsEmpty");
                }
            }
        }
        /// <summary>
        /// True only when neither side is chosen; used by the auto-append check and by validation.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return TargetField == null && InputField == null;
            }
        }
        public ICommand RemoveCommand { get; private set; }

        /// <summary>
        /// A missing parent is recorded, but checks continue. The last row, when blank, is exempt
        /// so that the placeholder row does not show errors; a blank row anywhere else reports both
        /// fields as missing.
        /// </summary>
        protected override void PerformValidation()
        {
            if (_parentCollection == null)
            {
                AddError(Db.Properties.Resources.ErrorParentList, "_parentCollection");
            }
            else if (TargetField == null && InputField == null && Equals(_parentCollection.LastOrDefault()))
            {
                return;
            }

            if (TargetFields == null)
            {
                AddError(Db.Properties.Resources.ErrorFieldMappingTargetFields, nameof(TargetFields));
            }
            if (InputFields == null)
            {
                AddError(Db.Properties.Resources.ErrorFieldMappingInputFields, nameof(InputFields));
            }

            if (TargetField == null)
            {
                AddError(Db.Properties.Resources.ErrorFieldMappingTargetField, nameof(TargetField));
            }
            if (InputField == null)
            {
                AddError(Db.Properties.Resources.ErrorFieldMappingInputField, nameof(InputField));
            }
            else
            {
                // The type check runs only when both sides are set, because a missing side is
                // already reported above.
                if (TargetField != null && !InputField.CanInsertInto(TargetField))
                {
                    AddError(Db.Properties.Resources.ErrorFieldMappingInputFieldTypeMismatch, nameof(InputField));
                }
            }
        }
    }
}
