/*
 * Keeps a growable list of entries, each pairing an integer tag with a weak-reference holder, and
 * lets callers add, remove, enumerate and broadcast a message to the held objects. Add reuses the
 * first slot whose target reads as null before appending, and Remove blanks the slot holding the
 * same object by reference identity. Notify walks every slot and hands each matching entry to
 * NotifyItem, whose default disposes the object and returns false; a false result clears that
 * entry. Enumeration skips slots that have no reference holder.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Devart.Common
{
	internal class DbReferenceCollection : IEnumerable
	{
		internal const int MessageKindOne = 1;
		internal const int MessageKindTwo = 2;

		public DbReferenceCollection()
		{
			// The capacity of 100 is only a starting size, and the list grows past it as entries
			// are appended.
			_items = new List<WeakEntry>(100);
		}

		internal struct WeakEntry
		{
			private int _tag;
			private WeakReference _ref;

			public WeakEntry(object obj, int tag)
			{
				_tag = tag;
				_ref = null;
				SetTarget(obj);
			}

			/// <summary>
			/// A caller tag of 0 matches every entry; any other tag matches only entries with the
			/// same tag. Returns true only for an entry that already had no holder. When NotifyItem
			/// returns false, both tag and reference are cleared, so IsAlive turns false.
			/// </summary>
			public bool Notify(int message, int tag, object connectionInternal, DbReferenceCollection parent)
			{
				if (!IsAlive)
					return true;
				else if (tag == 0 || tag == _tag)
				{
					object target = GetTarget();
					if (target != null && !parent.NotifyItem(message, target, _tag, connectionInternal))
					{
						_tag = 0;
						_ref = null;
					}
				}
				return false;
			}

			#region Accessors
			/// <summary>
			/// This tests only that a holder exists, not that its target is still reachable, so a
			/// live entry can still yield a null target.
			/// </summary>
			public bool IsAlive
			{
				get { return _ref != null; }
			}

			public int GetTag()
			{
				return _tag;
			}

			public void SetTag(int value)
			{
				_tag = value;
			}

			public object GetTarget()
			{
				return Utils.GetWeakTarget(_ref);
			}

			public void SetTarget(object value)
			{
				Utils.SetWeakTarget(ref _ref, value);
			}
			#endregion
		}

		#region IEnumerable Members

		public IEnumerator GetEnumerator()
		{
			return new WeakEntryEnumerator(_items);
		}

		#endregion

		public void Add(object value)
		{
			Add(value, 0);
		}

		public virtual void Add(object value, int tag)
		{
			AddItem(value, tag);
		}

		/// <summary>
		/// The first slot whose target is null is overwritten. For example, with slots [A,
		/// collected, B] a new value lands in slot 1 and Count stays 3.
		/// </summary>
		protected void AddItem(object value, int tag)
		{
			for (int i = 0; i < _items.Count; i++)
			{
				if (_items[i].GetTarget() == null)
				{
					_items[i] = new WeakEntry(value, tag);
					return;
				}
			}

			_items.Add(new WeakEntry(value, tag));
		}

		private sealed class WeakEntryEnumerator : IEnumerator
		{
			private int _position = -1;
			private readonly List<WeakEntry> _items;

			internal WeakEntryEnumerator(List<WeakEntry> items)
			{
				_items = items;
				_position = -1;
			}

			#region IEnumerator Members

			bool IEnumerator.MoveNext()
			{
				// Each slot visited is stored in _position, so after a false return the position
				// rests on the last index checked.
				for (int i = _position + 1; i < _items.Count; i++)
				{
					_position = i;
					if (_items[i].IsAlive)
						return true;
				}

				return false;
			}

			void IEnumerator.Reset()
			{
				_position = -1;
			}

			object IEnumerator.Current
			{
				// This can be null when the holder exists but its target has been collected.
				get { return _items[_position].GetTarget(); }
			}

			#endregion
		}

		public void Notify(int message, int tag, object connectionInternal)
		{
			for (int i = 0; i < _items.Count; i++)
			{
				// WeakEntry is a struct, so Notify changes only this copy. The copy is written
				// back only once the entry is no longer alive.
				WeakEntry item = _items[i];
				item.Notify(message, tag, connectionInternal, this);
				if (!item.IsAlive)
					_items[i] = item;
			}
		}

		/// <summary>
		/// Entries are dropped without NotifyItem being called for any of them.
		/// </summary>
		public void Purge()
		{
			_items.Clear();
		}

		public virtual void Remove(object value)
		{
			RemoveItem(value);
		}

		protected void RemoveItem(object value)
		{
			for (int i = 0; i < _items.Count; i++)
			{
				// we are using ReferenceEquals to get around c# == operator
				// implementation on several objects
				if (Object.ReferenceEquals(value, _items[i].GetTarget()))
				{
					// A default WeakEntry has tag 0 and no holder, so Notify and the enumerator
					// pass over this slot.
					_items[i] = new WeakEntry();
					return;
				}
			}
		}

		/// <summary>
		/// The cast throws InvalidCastException for objects that do not implement IDisposable.
		/// Returning false makes WeakEntry.Notify clear the entry afterwards.
		/// </summary>
		protected virtual bool NotifyItem(int message, object value, int tag, object connectionInternal)
		{
			((IDisposable)value).Dispose();
			return false;
		}

		#region Fields

		private List<WeakEntry> _items;

		#endregion
	}
}
