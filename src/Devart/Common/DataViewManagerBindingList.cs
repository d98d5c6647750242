/*
 * Wraps a DataViewManager so that data-binding code sees it as an IBindingList and ITypedList.
 * Almost every collection, list and binding member is passed straight to the wrapped manager
 * through an explicit interface cast. Item-property lookup works differently. For a top-level
 * request, the descriptors are built once and cached, and each table that is a DbDataTable gets a
 * DataViewManagerPropertyDescriptor wrapped around the manager's own descriptor. For a nested
 * request, the lookup goes to the table that the data set finds along the accessor path.
 * ListChanged keeps its own subscribers, and OnListChanged clears the cache and notifies them;
 * nothing in this class calls it, so the owner must.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.ComponentModel;

namespace Devart.Common {
  internal class DataViewManagerBindingList : IBindingList, ITypedList {
    
    /// <summary>
    /// Every forwarded member reads this field at call time; apart from it, the wrapper holds only
    /// the event subscribers and the descriptor cache.
    /// </summary>
    internal DataViewManager ViewManager;

    public DataViewManagerBindingList(DataViewManager source) {
      ViewManager = source;
    }

    #region ICollection implementation

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
      return ((System.Collections.IEnumerable)ViewManager).GetEnumerator();
    }

    void System.Collections.ICollection.CopyTo(Array array, int index) {
      ((System.Collections.ICollection)ViewManager).CopyTo(array, index);
    }

    int System.Collections.ICollection.Count {
      get { return ((System.Collections.ICollection)ViewManager).Count; }
    }

    bool System.Collections.ICollection.IsSynchronized {
      get { return ((System.Collections.ICollection)ViewManager).IsSynchronized; }
    }

    object System.Collections.ICollection.SyncRoot {
      get { return ((System.Collections.ICollection)ViewManager).SyncRoot; }
    }

    #endregion

    #region IList implementation

    int System.Collections.IList.Add(object value) {
      return ((System.Collections.IList)ViewManager).Add(value);
    }

    void System.Collections.IList.Clear() {
      ((System.Collections.IList)ViewManager).Clear();
    }

    bool System.Collections.IList.Contains(object value) {
      return ((System.Collections.IList)ViewManager).Contains(value);
    }

    int System.Collections.IList.IndexOf(object value) {
      return ((System.Collections.IList)ViewManager).IndexOf(value);
    }

    void System.Collections.IList.Insert(int index, object value) {
      ((System.Collections.IList)ViewManager).Insert(index, value);
    }

    void System.Collections.IList.Remove(object value) {
      ((System.Collections.IList)ViewManager).Remove(value);
    }

    void System.Collections.IList.RemoveAt(int index) {
      ((System.Collections.IList)ViewManager).RemoveAt(index);
    }

    bool System.Collections.IList.IsFixedSize {
      get { return ((System.Collections.IList)ViewManager).IsFixedSize; }
    }

    bool System.Collections.IList.IsReadOnly {
      get { return ((System.Collections.IList)ViewManager).IsReadOnly; }
    }

    object System.Collections.IList.this[int index] {
      get { return ((System.Collections.IList)ViewManager)[index]; }
      set { ((System.Collections.IList)ViewManager)[index] = value; }
    }

    #endregion

    #region IBindingList implementation

    bool System.ComponentModel.IBindingList.AllowEdit {
      get { return ((System.ComponentModel.IBindingList)ViewManager).AllowEdit; }
    }

    bool System.ComponentModel.IBindingList.AllowNew {
      get { return ((System.ComponentModel.IBindingList)ViewManager).AllowNew; }
    }

    bool System.ComponentModel.IBindingList.AllowRemove {
      get { return ((System.ComponentModel.IBindingList)ViewManager).AllowRemove; }
    }

    bool System.ComponentModel.IBindingList.IsSorted {
      get { return ((System.ComponentModel.IBindingList)ViewManager).IsSorted; }
    }

    System.ComponentModel.ListSortDirection System.ComponentModel.IBindingList.SortDirection {
      get { return ((System.ComponentModel.IBindingList)ViewManager).SortDirection; }
    }

    System.ComponentModel.PropertyDescriptor System.ComponentModel.IBindingList.SortProperty {
      get { return ((System.ComponentModel.IBindingList)ViewManager).SortProperty; }
    }

    bool System.ComponentModel.IBindingList.SupportsChangeNotification {
      get { return ((System.ComponentModel.IBindingList)ViewManager).SupportsChangeNotification; }
    }

    bool System.ComponentModel.IBindingList.SupportsSearching {
      get { return ((System.ComponentModel.IBindingList)ViewManager).SupportsSearching; }
    }

    bool System.ComponentModel.IBindingList.SupportsSorting {
      get { return ((System.ComponentModel.IBindingList)ViewManager).SupportsSorting; }
    }

    void System.ComponentModel.IBindingList.AddIndex(System.ComponentModel.PropertyDescriptor property) {
      ((System.ComponentModel.IBindingList)ViewManager).AddIndex(property);
    }

    object System.ComponentModel.IBindingList.AddNew() {
      return ((System.ComponentModel.IBindingList)ViewManager).AddNew();
    }

    void System.ComponentModel.IBindingList.ApplySort(System.ComponentModel.PropertyDescriptor property, System.ComponentModel.ListSortDirection direction) {
      ((System.ComponentModel.IBindingList)ViewManager).ApplySort(property, direction);
    }

    int System.ComponentModel.IBindingList.Find(System.ComponentModel.PropertyDescriptor property, object key) {
      return ((System.ComponentModel.IBindingList)ViewManager).Find(property, key);
    }

    void System.ComponentModel.IBindingList.RemoveIndex(System.ComponentModel.PropertyDescriptor property) {
      ((System.ComponentModel.IBindingList)ViewManager).RemoveIndex(property);
    }

    void System.ComponentModel.IBindingList.RemoveSort() {
      ((System.ComponentModel.IBindingList)ViewManager).RemoveSort();
    }

    private ListChangedEventHandler ListChangedInternal;

    /// <summary>
    /// Handlers are stored here rather than attached to the wrapped manager's event, so they hear
    /// about changes only when OnListChanged is called.
    /// </summary>
    event ListChangedEventHandler System.ComponentModel.IBindingList.ListChanged {
      add { ListChangedInternal += value; }
      remove { ListChangedInternal -= value; }
    }

    internal void OnListChanged(object sender, ListChangedEventArgs args) {
      // The cache is cleared before the subscriber check, so the next top-level GetItemProperties
      // call rebuilds the descriptors even when nobody is listening.
      localPropertyDescriptors = null;
      
      if (ListChangedInternal == null)
        return;
      // Exceptions from subscribers are caught and discarded so they never reach the caller, but a
      // handler that throws still keeps the later handlers in the invocation list from running.
      try {
        ListChangedInternal(sender, args);
      } catch { 
      }
    }

    /// <summary>
    /// Cache for top-level GetItemProperties calls; null means it has not been built since the last
    /// list change.
    /// </summary>
    PropertyDescriptorCollection localPropertyDescriptors;

    PropertyDescriptorCollection System.ComponentModel.ITypedList.GetItemProperties(PropertyDescriptor[] listAccessors) {
      PropertyDescriptorCollection internalDescriptorCollection;
      // A null or empty accessor array asks for the descriptors of the data set's tables
      // themselves.
      if (listAccessors == null || listAccessors.Length == 0) {
        if (localPropertyDescriptors == null) {
          internalDescriptorCollection = ((System.ComponentModel.ITypedList)ViewManager).GetItemProperties(listAccessors);
          localPropertyDescriptors = new PropertyDescriptorCollection(null);
          for (int i = 0; i < internalDescriptorCollection.Count; i++) {
            // Descriptor i is paired with Tables[i], so this relies on the manager returning one
            // descriptor per table in table order. For example, with three tables where only the
            // second is a DbDataTable, the cache holds original, wrapped, original.
            DbDataTable dataTable = ViewManager.DataSet.Tables[i] as DbDataTable;
            if (dataTable == null) {
              localPropertyDescriptors.Add(internalDescriptorCollection[i]);
              continue;
            }
            PropertyDescriptor descriptor = new DataViewManagerPropertyDescriptor(internalDescriptorCollection[i], dataTable);
            localPropertyDescriptors.Add(descriptor);
          }
        }
        return localPropertyDescriptors;
      }
      
      // The manager's own result is worked out first but is returned only when no DbDataTable is
      // found for the accessor path.
      internalDescriptorCollection = ((System.ComponentModel.ITypedList)ViewManager).GetItemProperties(listAccessors);
      int index;
      // The cast requires the managed data set to be a DbDataSet, otherwise it throws. The index
      // that comes back is used as the position of the accessor that resolved to dt.
      DbDataTable dt = ((DbDataSet)ViewManager.DataSet).FindDataTable(null, listAccessors, 0, out index);
      if (dt != null) {
        PropertyDescriptor[] tmpListAccessors;
        // Only the accessors after index are passed on to the table. For example, with four
        // accessors and index 1 the copy has length 2 and holds accessors 2 and 3. When index is
        // the last position, the table receives null, as for a top-level request.
        if (index < listAccessors.Length - 1) {
          tmpListAccessors = new PropertyDescriptor[listAccessors.Length - 1 - index];
          for (int i = index + 1; i < listAccessors.Length; i++)
            tmpListAccessors[i - index - 1] = listAccessors[i];
        } else 
          tmpListAccessors = null;
        // The table answers for the rest of the path itself, so this result is never cached and
        // never wrapped.
        return dt.GetItemProperties(tmpListAccessors);
      }

      return internalDescriptorCollection;
    }

    string System.ComponentModel.ITypedList.GetListName(PropertyDescriptor[] listAccessors) {
      // List names are not adjusted and come straight from the wrapped manager.
      return ((System.ComponentModel.ITypedList)ViewManager).GetListName(listAccessors);
    }

    #endregion

  }
}
