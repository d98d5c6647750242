/*
 * Keeps PgSqlError items in an ArrayList in the order Add receives them. Only code in the same
 * assembly can add, while other callers can count, index, enumerate, copy or clear.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Devart.Data.PostgreSql {

[Serializable, ComVisible(true)]
public sealed class PgSqlErrorCollection : ICollection {
	private ArrayList errors;
	#region Ctors

	internal PgSqlErrorCollection() {
		errors = new ArrayList();
	}

	#endregion Ctors

	#region Methods

	internal void Add(PgSqlError error) {
		errors.Add(error);
	}

	public void CopyTo(Array array, int i) {
		errors.CopyTo(array, i);
	}

	public void CopyTo(PgSqlError[] array, int i) {
		errors.CopyTo(array, i);
	}

	public void Clear() {
		errors.Clear();
	}

	public IEnumerator GetEnumerator() {
		return errors.GetEnumerator();
	}

	#endregion Methods

	#region Properties

	public int Count {
		get { return errors.Count; }
	}

	public PgSqlError this[int i] {
		// Casts back from object, and an index outside 0..Count-1 throws from the ArrayList.
		get { return (PgSqlError)errors[i]; }
	}

	#region ICollection Members

	bool ICollection.IsSynchronized {
		get { return false; }
	}

	object ICollection.SyncRoot {
		// Locking goes on the collection itself, and IsSynchronized reports false.
		get { return this; }
	}

	#endregion
	#endregion Properties
}//PgSqlErrorCollection

}//namespace Devart.Data.PostgreSql
