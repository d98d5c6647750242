/*
 * Keeps parameters in an ArrayList and implements the DbParameterCollection list operations over
 * it. The subclass supplies the item type check, the owning command and a change hook. Each
 * mutating call that takes an item first checks it through ValidateType. Each successful change of
 * the list is followed by OnChange, while reads and lookups do neither. Name lookups scan the list
 * in order and stop at the first exact match. CheckName turns a miss into an
 * IndexOutOfRangeException for the by-name accessors.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Data.Common;

namespace Devart.Common {

    /// <summary>
    /// Base parameter collection: the list itself, lookup by index and by name, type validation,
    /// and OnChange after every change of the list.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [ListBindable(false)]
    public abstract class DbParameterBaseCollection : System.Data.Common.DbParameterCollection {

        private readonly ArrayList items = new ArrayList();

        /// <summary>
        /// The type every item must have.
        /// </summary>
        protected abstract Type ItemType { get; }

        /// <summary>
        /// The command that owns the collection, if any.
        /// </summary>
        protected abstract DbCommandBase Parent { get; }

        /// <summary>
        /// Internal alias of Parent, so code in the assembly can reach the owning command without
        /// going through the protected member.
        /// </summary>
        internal DbCommandBase owner {
            get { return Parent; }
        }

        /// <summary>
        /// Called after every change of the list.
        /// </summary>
        protected abstract void OnChange();

        /// <summary>
        /// Throws when value is not an item of ItemType.
        /// </summary>
        protected abstract void ValidateType(object value);

        /// <summary>
        /// The index of the named parameter; throws when there is none.
        /// </summary>
        protected int CheckName(string parameterName) {
            // Resolves to the first parameter with this exact name, so a later duplicate can never
            // be reached by name.
            int index = IndexOf(parameterName);
            if (index < 0)
                throw new IndexOutOfRangeException(string.Format("Parameter '{0}' not found in the collection.", parameterName));
            return index;
        }

        public override int Count {
            get { return items.Count; }
        }

        public override object SyncRoot {
            get { return items.SyncRoot; }
        }

        public override int Add(object value) {
            ValidateType(value);
            int index = items.Add(value);
            OnChange();
            return index;
        }

        public override void AddRange(Array values) {
            // All items are validated before any is added, so one bad element leaves the list
            // unchanged. OnChange then runs once for the whole range, not once per item.
            foreach (object value in values)
                ValidateType(value);
            foreach (object value in values)
                items.Add(value);
            OnChange();
        }

        public override void Insert(int index, object value) {
            ValidateType(value);
            items.Insert(index, value);
            OnChange();
        }

        public override void Remove(object value) {
            // The type check comes first, so an item of the wrong type fails in ValidateType
            // rather than with the not-contained error below.
            ValidateType(value);
            int index = items.IndexOf(value);
            if (index < 0)
                throw new ArgumentException("The parameter is not contained by this collection.");
            items.RemoveAt(index);
            OnChange();
        }

        public override void RemoveAt(int index) {
            // There is no item to type-check here. An index out of range throws from ArrayList
            // before OnChange runs.
            items.RemoveAt(index);
            OnChange();
        }

        public override void Clear() {
            items.Clear();
            OnChange();
        }

        public override bool Contains(object value) {
            return items.Contains(value);
        }

        public override bool Contains(string value) {
            return IndexOf(value) >= 0;
        }

        public override int IndexOf(object value) {
            return items.IndexOf(value);
        }

        public override int IndexOf(string parameterName) {
            // String == is an ordinal, case-sensitive comparison: a search for "Id" does not find
            // a parameter named "id" or "@Id".
            for (int i = 0; i < items.Count; i++)
                if (((DbParameter)items[i]).ParameterName == parameterName)
                    return i;
            return -1;
        }

        public override void CopyTo(Array array, int index) {
            items.CopyTo(array, index);
        }

        public override IEnumerator GetEnumerator() {
            return items.GetEnumerator();
        }

        protected override DbParameter GetParameter(int index) {
            return (DbParameter)items[index];
        }

        protected override DbParameter GetParameter(string parameterName) {
            return (DbParameter)items[CheckName(parameterName)];
        }

        protected override void SetParameter(int index, DbParameter value) {
            ValidateType(value);
            // Replaces the item in place. The index must already exist, because the ArrayList
            // setter does not append.
            items[index] = value;
            OnChange();
        }

        protected override void SetParameter(string parameterName, DbParameter value) {
            // The name is resolved first, so a missing name throws before the new value is
            // type-checked.
            SetParameter(CheckName(parameterName), value);
        }
    }
}
