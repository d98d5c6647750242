/*
 * Provides the common state of a provider parameter: backing fields for the standard DbParameter
 * properties, plus a cached copy of the value already converted to the provider type. Any
 * assignment to Value discards that cached copy, so a conversion made for an earlier value is not
 * kept. The string properties turn null into an empty string. CopyTo clones a parameter by
 * reflection, writing the instance fields of each class level from the runtime type down to just
 * above DbParameter into a destination of a matching kind.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Reflection;

namespace Devart.Common {

    /// <summary>
    /// Base parameter: stores the standard parameter properties and the value converted to the
    /// provider type (CoercedValue), which a new Value clears.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public abstract class DbParameterBase : System.Data.Common.DbParameter {

        /// <summary>
        /// Never null: the setter stores an empty string instead.
        /// </summary>
        private string parameterName = string.Empty;
        private object value;
        private object coercedValue;
        private int size;
        private bool isNullable;
        private string sourceColumn = string.Empty;
        private DataRowVersion sourceVersion = DataRowVersion.Current;
        private bool sourceColumnNullMapping;
        private ParameterDirection direction = ParameterDirection.Input;

        [DefaultValue("")]
        [Category("Data")]
        public override string ParameterName {
            get { return parameterName; }
            set { parameterName = value == null ? string.Empty : value; }
        }

        [DefaultValue(null)]
        [Category("Data")]
        [RefreshProperties(RefreshProperties.All)]
        [TypeConverter(typeof(StringConverter))]
        public override object Value {
            get { return value; }
            set {
                this.value = value;
                // Clearing here means the new value is converted afresh rather than reusing the
                // result computed for the previous one.
                coercedValue = null;
            }
        }

        /// <summary>
        /// The value converted to the provider type; null when not yet converted.
        /// </summary>
        internal object CoercedValue {
            get { return coercedValue; }
            set { coercedValue = value; }
        }

        [DefaultValue(0)]
        [Category("Data")]
        public override int Size {
            get { return size; }
            set { size = value; }
        }

        [Browsable(false)]
        [DefaultValue(false)]
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        [DesignOnly(true)]
        public override bool IsNullable {
            get { return isNullable; }
            set { isNullable = value; }
        }

        [DefaultValue("")]
        [Category("Data")]
        public override string SourceColumn {
            get { return sourceColumn; }
            set { sourceColumn = value == null ? string.Empty : value; }
        }

        [DefaultValue(DataRowVersion.Current)]
        [Category("Data")]
        public override DataRowVersion SourceVersion {
            get { return sourceVersion; }
            set { sourceVersion = value; }
        }

        [DefaultValue(false)]
        [Category("Data")]
        public override bool SourceColumnNullMapping {
            get { return sourceColumnNullMapping; }
            set { sourceColumnNullMapping = value; }
        }

        [DefaultValue(ParameterDirection.Input)]
        [Category("Data")]
        public override ParameterDirection Direction {
            get { return direction; }
            set { direction = value; }
        }

        /// <summary>
        /// Copies every setting of this parameter (name and value included) into a parameter of the
        /// same kind.
        /// </summary>
        public void CopyTo(DbParameter destination) {
            // Walks from the runtime type up the hierarchy and stops before DbParameter, so fields
            // declared by DbParameter itself are not copied. For a class D derived from
            // DbParameterBase, D's fields are copied first and then DbParameterBase's.
            for (Type type = GetType(); type != typeof(System.Data.Common.DbParameter); type = type.BaseType) {
                // A level is skipped when the destination is not of that type. A destination of a
                // sibling type gets only the levels both share, and one not derived from
                // DbParameterBase gets nothing.
                if (!type.IsInstanceOfType(destination))
                    continue;
                // DeclaredOnly limits each pass to the fields of that level, so no field is
                // written twice. Private fields are included, which copies the cached coercedValue
                // along with value.
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    field.SetValue(destination, field.GetValue(this));
            }
        }
    }
}
