using System;
using System.ComponentModel;
using System.Data;

namespace Devart.Common {

    /// <summary>
    /// A DataTable whose item properties are those of its default view; DataViewManagerBindingList
    /// describes it through DataViewManagerPropertyDescriptor.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class DbDataTable : DataTable {

        /// <summary>
        /// The properties of the rows of this table, or of the list reached from it through the
        /// given relation accessors.
        /// </summary>
        public PropertyDescriptorCollection GetItemProperties(PropertyDescriptor[] listAccessors) {
            return ((ITypedList)DefaultView).GetItemProperties(listAccessors);
        }
    }

    /// <summary>
    /// A DataSet that finds the DbDataTable a chain of list accessors leads to.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class DbDataSet : DataSet {

        /// <summary>
        /// Follows listAccessors from startIndex: the first one names a table of this set when
        /// table is null, each further one a child relation of the table reached so far. Returns the
        /// last table reached if it is a DbDataTable (index: the accessor that reached it), else null.
        /// </summary>
        internal DbDataTable FindDataTable(DbDataTable table, PropertyDescriptor[] listAccessors, int startIndex, out int index) {
            DataTable current = table;
            index = startIndex - 1;
            for (int i = startIndex; listAccessors != null && i < listAccessors.Length; i++) {
                DataTable next;
                if (current == null)
                    next = Tables.Contains(listAccessors[i].Name) ? Tables[listAccessors[i].Name] : null;
                else {
                    DataRelation relation = current.ChildRelations.Contains(listAccessors[i].Name) ? current.ChildRelations[listAccessors[i].Name] : null;
                    next = relation == null ? null : relation.ChildTable;
                }
                if (next == null)
                    break;
                current = next;
                index = i;
            }
            return current as DbDataTable;
        }
    }

    /// <summary>
    /// Describes a DbDataTable of a DataViewManager: the list property of the view manager.
    /// </summary>
    internal class DataViewManagerPropertyDescriptor : PropertyDescriptor {

        private readonly PropertyDescriptor descriptor;

        public DataViewManagerPropertyDescriptor(PropertyDescriptor descriptor, DbDataTable table)
            : base(descriptor) {
            this.descriptor = descriptor;
        }

        public override Type ComponentType {
            get { return descriptor.ComponentType; }
        }

        public override bool IsReadOnly {
            get { return descriptor.IsReadOnly; }
        }

        public override Type PropertyType {
            get { return descriptor.PropertyType; }
        }

        public override bool CanResetValue(object component) {
            return descriptor.CanResetValue(component);
        }

        public override object GetValue(object component) {
            return descriptor.GetValue(component);
        }

        public override void ResetValue(object component) {
            descriptor.ResetValue(component);
        }

        public override void SetValue(object component, object value) {
            descriptor.SetValue(component, value);
        }

        public override bool ShouldSerializeValue(object component) {
            return descriptor.ShouldSerializeValue(component);
        }
    }
}
