namespace Devart.Data.PostgreSql
{
	#region LargeObjectManager

	/// <summary>
	/// Calls the server's large-object functions (lo_creat, lo_open, loread, lowrite, lo_lseek,
	/// lo_tell, lo_truncate, lo_close, lo_unlink) through fast-path function calls on one
	/// connection. The methods and the function lookup are in ProtocolV3Handler.cs.
	/// </summary>
	internal partial class LargeObjectManager
	{
		private PgSqlConnectionInternal connection;
	}

	#endregion
}
