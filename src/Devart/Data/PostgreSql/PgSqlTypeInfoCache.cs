using System;

namespace Devart.Data.PostgreSql
{
	#region PgSqlTypeInfoCache

	/// <summary>
	/// Per-connection cache of type information, created on first use of
	/// <see cref="PgSqlConnectionInternal.TypeCache"/>.
	/// </summary>
	internal class PgSqlTypeInfoCache
	{
		private PgSqlConnectionInternal connection;

		public PgSqlTypeInfoCache(PgSqlConnectionInternal connection)
		{
			this.connection = connection;
		}
	}

	#endregion
}
