/*
 * Models a PostgreSQL command parameter: its name, type, size, direction, composite row type and a
 * cached value converted to the target type. The type is either set explicitly in dbType or, when
 * that is 0, inferred from the CLR type of Value. RowType and RowTypeName keep dbType, typeOid and
 * a matching PgSqlRow value consistent with each other. Setting PgSqlType recomputes CoercedValue,
 * and GetCoercedValue converts lazily when the cache is empty. PgSqlParameterConverter lets
 * designer serialization describe a parameter as a constructor call, choosing a shorter overload
 * the more properties are left at their defaults.
 */
using Devart.Common;
using Devart.Data.PostgreSql;
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Reflection;
namespace Devart.Data.PostgreSql
{
  internal class PgSqlParameterConverter : ExpandableObjectConverter {
    /// <summary>
    /// InstanceDescriptor is added to the base converter's targets, so code generators can rebuild
    /// a parameter from a constructor call.
    /// </summary>
    public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) {
      if (destinationType == typeof(InstanceDescriptor))
        return true;
      return base.CanConvertTo(context, destinationType);
    }

    public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) {
      // A null destination type is rejected before any other check.
      if (destinationType == null) {
        throw new ArgumentException(ErrorMessages.GetString("Invalid_Dest_Type"));
      }

      if (destinationType == typeof(InstanceDescriptor) && value is PgSqlParameter) {
        PgSqlParameter p = (PgSqlParameter)value;

        // The branches are tried from the most specific constructor to the least. If reflection
        // finds no matching constructor, control drops to base.ConvertTo at the end.
        if (p.RowTypeName != null) {
          Type[] constructor = new Type[] {
            typeof(string), typeof(string), typeof(ParameterDirection), typeof(bool), typeof(string), typeof(DataRowVersion), typeof(object)
          };

          ConstructorInfo ctor = typeof(PgSqlParameter).GetConstructor(constructor);
          if (ctor != null) {
            // For Output and ReturnValue parameters the value argument is emitted as null, so the
            // generated call does not carry the current value.
            object[] args = new object[] {
              p.ParameterName, p.RowTypeName, p.Direction, p.IsNullable,
              p.SourceColumn, p.SourceVersion,
              (p.Direction == ParameterDirection.Output || p.Direction == ParameterDirection.ReturnValue) ? null : p.Value
            };
            return new InstanceDescriptor(ctor, args);
          }
        } else if (p.SourceColumnNullMapping) {
          Type[] constructor = new Type[] {
            typeof(string), typeof(PgSqlType), typeof(int), typeof(ParameterDirection), typeof(bool), typeof(byte), typeof(byte),
            typeof(string), typeof(DataRowVersion), typeof(bool), typeof(object)
          };

          ConstructorInfo ctor = typeof(PgSqlParameter).GetConstructor(constructor);
          if (ctor != null) {
            object[] args = new object[] {
              p.ParameterName, p.PgSqlType, p.Size, p.Direction, p.IsNullable, p.Precision, p.Scale,
              p.SourceColumn, p.SourceVersion, p.SourceColumnNullMapping,
              (p.Direction == ParameterDirection.Output || p.Direction == ParameterDirection.ReturnValue) ? null : p.Value
            };
            return new InstanceDescriptor(ctor, args);
          }
        } else if (p.SourceVersion != DataRowVersion.Current
          || p.Scale != 0
          || p.Precision != 0
          || !p.IsNullable
          || p.Direction != ParameterDirection.Input
          || (p.Value != null && p.PgSqlType != PgSqlType.VarChar)
          || (p.SourceColumn != string.Empty && p.Value != null)
          || (p.Size != 0 && p.Value != null)
          ) {
          Type[] constructor = new Type[] {
            typeof(string), typeof(PgSqlType), typeof(int), typeof(ParameterDirection), typeof(bool), typeof(byte), typeof(byte),
            typeof(string), typeof(DataRowVersion), typeof(object)
          };

          ConstructorInfo ctor = typeof(PgSqlParameter).GetConstructor(constructor);
          if (ctor != null) {
            object[] args = new object[] {
              p.ParameterName, p.PgSqlType, p.Size, p.Direction, p.IsNullable, p.Precision, p.Scale,
              p.SourceColumn, p.SourceVersion,
              (p.Direction == ParameterDirection.Output || p.Direction == ParameterDirection.ReturnValue) ? null : p.Value
            };
            return new InstanceDescriptor(ctor, args);
          }
        } else if (p.SourceColumn != string.Empty) {
          Type[] constructor = new Type[] {
            typeof(string), typeof(PgSqlType), typeof(int), typeof(string)
          };

          ConstructorInfo ctor = typeof(PgSqlParameter).GetConstructor(constructor);
          if (ctor != null) {
            object[] args = new object[] {
              p.ParameterName, p.PgSqlType, p.Size, p.SourceColumn
            };
            return new InstanceDescriptor(ctor, args);
          }
        } else if (p.Size != 0) {
          Type[] constructor = new Type[] {
            typeof(string), typeof(PgSqlType), typeof(int)
          };

          ConstructorInfo ctor = typeof(PgSqlParameter).GetConstructor(constructor);
          if (ctor != null) {
            object[] args = new object[] {
              p.ParameterName, p.PgSqlType, p.Size
            };
            return new InstanceDescriptor(ctor, args);
          }
        } else if (p.PgSqlType != PgSqlType.VarChar) {
          Type[] constructor = new Type[] {
            typeof(string), typeof(PgSqlType)
          };

          ConstructorInfo ctor = typeof(PgSqlParameter).GetConstructor(constructor);
          if (ctor != null) {
            object[] args = new object[] {
              p.ParameterName, p.PgSqlType
            };
            return new InstanceDescriptor(ctor, args);
          }
        } else {
          // The type is VarChar here, whether explicit or inferred, and a null Value is emitted as
          // string.Empty.
          Type[] constructor = new Type[] {
            typeof(string), typeof(object)
          };

          ConstructorInfo ctor = typeof(PgSqlParameter).GetConstructor(constructor);
          if (ctor != null) {
            object[] args = new object[] {
              p.ParameterName, (p.Value == null) ? string.Empty : p.Value
            };
            return new InstanceDescriptor(ctor, args);
          }
        }
      }

      // Other destination types, and values that are not PgSqlParameter, go to the base converter.
      return base.ConvertTo(context, culture, value, destinationType);
    }
  }

  [TypeConverter(typeof(PgSqlParameterConverter))]
  [System.Runtime.InteropServices.ComVisible(true)]
  public class PgSqlParameter : DbParameterBase, IDbDataParameter, ICloneable {
    public PgSqlParameter()
      : base() {
    }

    public PgSqlParameter(string parameterName, PgSqlType dbType)
      : this() {
      this.ParameterName = parameterName;
      this.PgSqlType = dbType;
    }

    public PgSqlParameter(string parameterName, object value)
      : this() {
      this.ParameterName = parameterName;
      this.Value = value;
    }

    public PgSqlParameter(string parameterName, PgSqlType dbType, int size)
      : this() {
      this.ParameterName = parameterName;
      this.PgSqlType = dbType;
      this.Size = size;
    }

    public PgSqlParameter(string parameterName, string rowTypeName)
      : this() {
      this.ParameterName = parameterName;
      // The RowTypeName setter sets dbType to Row again for a non-empty name and resolves the
      // cached row type by that name.
      this.PgSqlType = PgSqlType.Row;
      this.RowTypeName = rowTypeName;
    }

    public PgSqlParameter(string parameterName, PgSqlRowType rowType)
      : this() {
      this.ParameterName = parameterName;
      // The RowType setter derives dbType, typeOid and rowTypeName from the given object.
      this.RowType = rowType;
    }

    public PgSqlParameter(string parameterName, PgSqlType dbType, int size, string sourceColumn)
      : this() {
      this.ParameterName = parameterName;
      this.PgSqlType = dbType;
      this.Size = size;
      this.SourceColumn = sourceColumn;
    }

    /// <summary>
    /// The dbType field is assigned directly, so the OidTypeMapper normalization and the
    /// CoercedValue recomputation in the PgSqlType setter do not run here.
    /// </summary>
    public PgSqlParameter(string parameterName, PgSqlType dbType, int size, ParameterDirection direction, bool isNullable,
      byte precision, byte scale, string sourceColumn, DataRowVersion sourceVersion, object value) {
      this.ParameterName = parameterName;
      this.dbType = dbType;
      this.Size = size;
      this.Direction = direction;
      this.IsNullable = isNullable;
      this.Precision = precision;
      this.Scale = scale;
      this.SourceColumn = sourceColumn;
      this.SourceVersion = sourceVersion;
      this.Value = value;
    }

    public PgSqlParameter(string parameterName, PgSqlType dbType, int size, ParameterDirection direction, bool isNullable,
      byte precision, byte scale, string sourceColumn, DataRowVersion sourceVersion, bool sourceColumnNullMapping, object value) {
      this.ParameterName = parameterName;
      this.dbType = dbType;
      this.Size = size;
      this.Direction = direction;
      this.IsNullable = isNullable;
      this.Precision = precision;
      this.Scale = scale;
      this.SourceColumn = sourceColumn;
      this.SourceVersion = sourceVersion;
      this.SourceColumnNullMapping = sourceColumnNullMapping;
      this.Value = value;
    }

    public PgSqlParameter(string parameterName, string rowTypeName, ParameterDirection direction, bool isNullable,
      string sourceColumn, DataRowVersion sourceVersion, object value) {
      this.ParameterName = parameterName;
      this.PgSqlType = PgSqlType.Row;
      this.Direction = direction;
      this.IsNullable = isNullable;
      this.SourceColumn = sourceColumn;
      this.SourceVersion = sourceVersion;
      this.Value = value;
      // The rowTypeName field is written directly and last, so no cached lookup happens now; the
      // RowType getter resolves the name lazily.
      this.rowTypeName = rowTypeName;
    }

    public override string ToString() {
      return this.ParameterName;
    }

    /// <summary>
    /// Properties are copied through their setters, so the PgSqlType and RowTypeName side effects
    /// run on the copy. Value is assigned before RowTypeName, and that setter keeps a PgSqlRow
    /// value only when its row type name is equal.
    /// </summary>
    public object Clone() {
      PgSqlParameter p = new PgSqlParameter();

      p.ParameterName = this.ParameterName;
      p.PgSqlType = this.PgSqlType;
      p.Size = this.Size;
      p.Direction = this.Direction;
      p.Value = this.Value;
      p.SourceColumn = this.SourceColumn;
      p.SourceVersion = this.SourceVersion;
      p.RowTypeName = this.RowTypeName;
      p.SourceColumnNullMapping = this.SourceColumnNullMapping;

      return p;
    }

    public override void ResetDbType() {
      // Setting dbType to 0 makes the PgSqlType getter infer the type from Value again.
      this.dbType = 0;
      this.typeOid = 0;
    }

    /// <summary>
    /// Besides resetting the type, the resolved row type is dropped while rowTypeName stays, so the
    /// RowType getter looks the row type up again on next access.
    /// </summary>
    internal void ResetState() {
      this.dbType = 0;
      this.rowType = null;
      this.typeOid = 0;
    }

    internal PgSqlParameterCollection Parent {
      set { this.parent = value; }
    }

    [DefaultValue(DbType.String)]
    [Devart.Common.DescriptionAttribute("DbDataParameter_DbType")]
    [Browsable(false)]
    public override DbType DbType {
      get {
        // DbType is stored nowhere of its own; both accessors translate to and from PgSqlType
        // through PgSqlConverter.
        return PgSqlConverter.ToDbType(this.PgSqlType);
      }
      set {
        this.PgSqlType = PgSqlConverter.FromDbType(value);
      }
    }

    [Browsable(false)]
    public PgSqlRowType RowType {
      get {
        // The row type is resolved from rowTypeName only on first access, and only when the name
        // is non-empty.
        if (this.rowType == null && !Utils.IsEmpty(this.rowTypeName)) {
          this.rowType = PgSqlRowType.GetCachedRowTypeByName(this.rowTypeName);
        }
        return this.rowType;
      }
      set {
        this.rowType = value;
        if (value != null) {
          this.dbType = PgSqlType.Row;

          // A PgSqlRow value whose RowType is a different object from the new one is discarded;
          // the check compares references, not names.
          if (this.Value != null && this.Value is PgSqlRow && ((PgSqlRow)this.Value).RowType != value)
            this.Value = null;

          this.typeOid = this.rowType.TypeOid;
          this.rowTypeName = this.rowType.Name;
        }
      }
    }

    [Devart.Common.DescriptionAttribute("DbDataParameter_RowTypeName")]
    [Browsable(true)]
    [DefaultValue(DbType.String)]
    public string RowTypeName {
      get {
        return this.rowTypeName;
      }
      set {
        // typeOid is cleared because it belongs to the previous row type; RowType is the path that
        // fills it.
        this.typeOid = 0;
        this.rowTypeName = value;
        if (!Utils.IsEmpty(value)) {
          this.dbType = PgSqlType.Row;

          // string.Compare here is case-sensitive, so a PgSqlRow whose type name differs only in
          // case is also discarded.
          if (this.Value != null && this.Value is PgSqlRow && string.Compare(((PgSqlRow)this.Value).RowType.Name, value) != 0)
            this.Value = null;

          this.rowType = PgSqlRowType.GetCachedRowTypeByName(this.rowTypeName);
        } else {
          this.typeOid = 0;
          this.rowType = null;
        }
      }
    }

    internal int TypeOid {
      get { return this.typeOid; }
      set { this.typeOid = value; }
    }

    [Category("Data")]
    [DefaultValue(PgSqlType.VarChar)]
    [DbProviderSpecificTypeProperty(true)]
    [Devart.Common.DescriptionAttribute("")]
    [RefreshPropertiesAttribute(RefreshProperties.Repaint)]
    public PgSqlType PgSqlType {
      get {
        // A dbType of 0 means unset. The getter falls back to the CLR type of a non-null Value,
        // and then to VarChar.
        if (this.dbType != 0)
          return this.dbType;
        else if (!Utils.IsNull(this.Value))
          return PgSqlConverter.GetPgSqlTypeFromClr(this.Value.GetType());
        else
          return PgSqlType.VarChar;
      }

      set {
        // The enum value is passed through OidTypeMapper.GetRowOrSqlType as an int. Only a real
        // change recomputes CoercedValue. A failed conversion leaves CoercedValue null, so
        // GetCoercedValue retries the conversion later and throws InvalidCastException when the
        // value is used.
        PgSqlType newValue = OidTypeMapper.GetRowOrSqlType((int)value);
        if (newValue != this.dbType) {
          this.dbType = newValue;
          try {
            CoercedValue = PgSqlConverter.ConvertValue(Value, this.dbType);
          } catch {
            CoercedValue = null;
          }
        }
      }
    }

    [Browsable(false)]
    public object PgSqlValue {
      get {
        // A null Value is returned as is, without consulting the coerced cache.
        if (this.Value == null)
          return this.Value;
        return GetCoercedValue();
      }
      set {
        if (CoercedValue != value) {
          CoercedValue = value;
        }
      }
    }

    [Browsable(false)]
    [Devart.Common.DescriptionAttribute("DbDataParameter_Precision")]
    public byte Precision {
      get {
        return 0;
      }
      set {
      }
    }

    [DefaultValue(0)]
    [Category("Data")]
    [Devart.Common.DescriptionAttribute("DbDataParameter_Scale")]
    public byte Scale {
      get {
        return this.scale;
      }
      set {
        this.scale = value;
      }
    }

    [Category("Data")]
    [RefreshPropertiesAttribute(RefreshProperties.All)]
    [Devart.Common.DescriptionAttribute("DataParameterdirection")]
    public override ParameterDirection Direction {
      get {
        return base.Direction;
      }
      set {
        // Only the four standard directions are accepted; any other value throws
        // NotSupportedException. The owning collection's owner is notified only when the direction
        // actually changes and the parameter is attached.
        if (value == ParameterDirection.Input || value == ParameterDirection.Output
          || value == ParameterDirection.InputOutput || value == ParameterDirection.ReturnValue) {
          ParameterDirection oldValue = base.Direction;
          base.Direction = value;
          if (oldValue != value && parent != null && parent.owner != null) {
            parent.owner.NotifyDataContainerChanged();
          }
        } else
          throw new NotSupportedException();
      }
    }

    internal object GetCoercedValue() {
      // CoercedValue acts as a cache: it is computed only while it is null. With dbType unset, the
      // raw Value is cached as it is.
      object val = CoercedValue;
      if (val == null) {
        if (dbType == 0)
          val = Value;
        else {
          try {
            val = PgSqlConverter.ConvertValue(Value, dbType);
          } catch {
            throw new InvalidCastException(string.Format("Cannot convert parameter value of type '{0}' to PostgreSQL type '{1}.{2}'.",
              Value.GetType(), this.dbType.GetType().Name, this.dbType));
          }
        }
        CoercedValue = val;
      }
      return val;
    }

    /// <summary>
    /// A value of 0 means no explicit type; the PgSqlType getter then infers one.
    /// </summary>
    PgSqlType dbType;
    byte scale;
    /// <summary>
    /// The parent is assigned through the Parent setter and is read by the Direction setter for
    /// change notification.
    /// </summary>
    PgSqlParameterCollection parent = null;
    /// <summary>
    /// Holds the row type's OID. It is 0 while unknown, is set from RowType and is cleared by
    /// RowTypeName, ResetDbType and ResetState.
    /// </summary>
    int typeOid;
    PgSqlRowType rowType = null;
    string rowTypeName;
    internal bool isDirty;
    internal ArrayList relatedItems = new ArrayList();
  }
}
