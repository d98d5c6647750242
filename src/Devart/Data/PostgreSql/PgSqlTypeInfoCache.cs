namespace Devart.Data.PostgreSql
{
	#region PgSqlTypeInfoCache

	/// <summary>
	/// Per-connection type cache, created on first use of
	/// <see cref="PgSqlConnectionInternal.TypeCache"/>; callers only create it, so it holds nothing.
	/// </summary>
	internal class PgSqlTypeInfoCache
	{
		public PgSqlTypeInfoCache(PgSqlConnectionInternal connection)
		{
		}
	}

	#endregion
}
