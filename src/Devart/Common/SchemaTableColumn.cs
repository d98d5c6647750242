using System;
using System.Runtime.InteropServices;

namespace Devart.Common
{
	/// <summary>
	/// Names of columns in a schema table, as returned by GetSchemaTable. The comment on each field
	/// gives the type of its cell values.
	/// </summary>
	[ComVisible(true)]
	public sealed class SchemaTableColumn
	{
    /// <summary>
    /// The private constructor stops instances from being created. Only the static names are meant
    /// to be used.
    /// </summary>
    private SchemaTableColumn() { }

		/// <summary>
		/// The AllowDBNull of the column.  The value is Boolean.
		/// </summary>
		public static readonly string AllowDBNull = "AllowDBNull";

		/// <summary>
		/// The BaseColumnName of the column. The value is String.
		/// </summary>
		public static readonly string BaseColumnName = "BaseColumnName";

		/// <summary>
		/// The BaseSchemaName of the column. The value is String.
		/// </summary>
		public static readonly string BaseSchemaName = "BaseSchemaName";

		/// <summary>
		/// The BaseTableName of the column. The value is String.
		/// </summary>
		public static readonly string BaseTableName = "BaseTableName";

		/// <summary>
		/// The ColumnName of the column. The value is String.
		/// </summary>
		public static readonly string ColumnName = "ColumnName";

		/// <summary>
		/// The ColumnOrdinal of the column.  The value is Int32.
		/// </summary>
		public static readonly string ColumnOrdinal = "ColumnOrdinal";

		/// <summary>
		/// The ColumnSize of the column. The value is Int32.
		/// </summary>
		public static readonly string ColumnSize = "ColumnSize";

		/// <summary>
		/// The DataType of the column. The value is Type.
		/// </summary>
		public static readonly string DataType = "DataType";

		/// <summary>
		/// If the column is alias. The value is Boolean.
		/// </summary>
		public static readonly string IsAliased = "IsAliased";

		/// <summary>
		/// If the column is expression. The value is Boolean.
		/// </summary>
		public static readonly string IsExpression = "IsExpression";

		/// <summary>
		/// If the column is a key. The value is Boolean.
		/// </summary>
		public static readonly string IsKey = "IsKey";

		/// <summary>
		/// If the column contains a lot bytes or characteres. The value is Boolean.
		/// </summary>
		public static readonly string IsLong = "IsLong";

		/// <summary>
		/// If the column is unique. The value is Boolean.
		/// </summary>
		public static readonly string IsUnique = "IsUnique";

		/// <summary>
		/// NumericPrecision of the column. The value is Int16.
		/// </summary>
		public static readonly string NumericPrecision = "NumericPrecision";

		/// <summary>
		/// NumericScale of the column. The value is Int16.
		/// </summary>
		public static readonly string NumericScale = "NumericScale";

		/// <summary>
		/// The ProviderType of the column. The value is Int32.
		/// </summary>
		public static readonly string ProviderType = "ProviderType";
	}
}
