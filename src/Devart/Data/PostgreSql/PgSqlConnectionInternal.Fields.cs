#pragma warning disable 1591

using System;

namespace Devart.Data.PostgreSql
{
	sealed partial class PgSqlConnectionInternal
	{
		#region Fields

		private ProtocolBase protocol;
		/// <summary>
		/// The text of SELECT version().
		/// </summary>
		private string serverVersion;
		private bool integerDatetimes;
		/// <summary>
		/// Oid of the geometry type; -1 when the server has none.
		/// </summary>
		private int geometryOid = -1;
		private PgSqlTypeInfoCache typeCache;
		/// <summary>
		/// The last value sent with SET autocommit; the server starts with autocommit on.
		/// </summary>
		private bool autoCommit = true;
		/// <summary>
		/// Name of the prepared (two-phase) transaction; Guid.Empty when none is prepared.
		/// </summary>
		private Guid preparedTransactionId;
		/// <summary>
		/// Set when the enlisted transaction was committed or rolled back on the server.
		/// </summary>
		private bool transactionCompleted;

		#endregion

		/// <summary>
		/// Gives up a session whose stream state is unknown: it is marked broken, so it is never
		/// pooled again, and its network stream is closed.
		/// </summary>
		internal void Abort()
		{
			this.MarkAsBroken();
			if (this.Session != null)
			{
				this.Session.Close();
			}
		}

		/// <summary>
		/// Pool validation asks the server.
		/// </summary>
		protected internal override bool IsConnectionAlive()
		{
			return this.IsProtocolAlive();
		}
	}
}

#pragma warning restore 1591
