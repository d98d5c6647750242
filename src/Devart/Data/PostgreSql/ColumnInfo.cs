namespace Devart.Data.PostgreSql
{
	#region ColumnInfo

	/// <summary>
	/// Describes one field of a RowDescription, or one parameter of a ParameterDescription.
	/// A reference type: the reader rewrites TypeOid in place and later readers of the same array
	/// see the change.
	/// </summary>
	internal class ColumnInfo
	{
		/// <summary>Field name.</summary>
		public string Name;

		/// <summary>OID of the table the field comes from, or 0.</summary>
		public int TableOid;

		/// <summary>Attribute number of the field in its table, or 0.</summary>
		public short ColumnId;

		/// <summary>The type OID as sent by the server (not resolved).</summary>
		public int ServerTypeOid;

		/// <summary>Type size (typlen); negative for variable-width types.</summary>
		public short TypeSize;

		/// <summary>Type modifier (typmod).</summary>
		public int Modifier;

		/// <summary>Format code: 0 text, 1 binary.</summary>
		public short FormatCode;

		/// <summary>The type OID resolved to a PgSqlType value.</summary>
		public int TypeOid;
	}

	#endregion
}
