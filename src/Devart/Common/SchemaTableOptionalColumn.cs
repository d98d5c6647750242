using System;
using System.Runtime.InteropServices;

namespace Devart.Common
{
	/// <summary>
	/// Names of the optional columns of a schema table, as returned by GetSchemaTable. The comment
	/// on each field gives the type of its cell values.
	/// </summary>
	[ComVisible(true)]
	public sealed class SchemaTableOptionalColumn
	{
		private SchemaTableOptionalColumn() { }

		/// <summary>
		/// The BaseCatalogName of the column. The value is String.
		/// </summary>
		public static readonly string BaseCatalogName = "BaseCatalogName";

		/// <summary>
		/// The DefaultValue of the column. The value is Object.
		/// </summary>
		public static readonly string DefaultValue = "DefaultValue";

		/// <summary>
		/// The IsAutoIncrement of the column. The value is Boolean.
		/// </summary>
		public static readonly string IsAutoIncrement = "IsAutoIncrement";

		/// <summary>
		/// The IsReadOnly of the column. The value is Boolean.
		/// </summary>
		public static readonly string IsReadOnly = "IsReadOnly";

		/// <summary>
		/// The IsRowVersion of the column. The value is Boolean.
		/// </summary>
		public static readonly string IsRowVersion = "IsRowVersion";

		/// <summary>
		/// The ProviderSpecificDataType of the column. The value is Type.
		/// </summary>
		public static readonly string ProviderSpecificDataType = "ProviderSpecificDataType";
	}
}
