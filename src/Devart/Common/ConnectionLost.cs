using System;

namespace Devart.Common
{
	/// <summary>
	/// What a component does after its connection was lost.
	/// </summary>
	public enum RetryMode
	{
		/// <summary>The error is passed to the caller.</summary>
		Raise,
		/// <summary>The connection is restored and the failed operation runs again.</summary>
		Reexecute
	}

	/// <summary>
	/// The operation during which the connection was lost.
	/// </summary>
	public enum ConnectionLostCause
	{
		/// <summary>Executing a command.</summary>
		Execute,
		/// <summary>Reading the rows of a result.</summary>
		Read,
		/// <summary>Starting a transaction.</summary>
		StartTransaction
	}

	/// <summary>
	/// Point in the connection life cycle where the connection was lost.
	/// </summary>
	public enum ConnectionLostContext
	{
		/// <summary>No transaction was open.</summary>
		None,
		/// <summary>A local transaction was open; its work is lost with the session.</summary>
		InTransaction
	}

	/// <summary>
	/// Handles the ConnectionLost event of a connection.
	/// </summary>
	public delegate void ConnectionLostEventHandler(object sender, ConnectionLostEventArgs e);

	/// <summary>
	/// Nested uses of the local failover of one connection; only the outermost use reacts to a lost
	/// connection.
	/// </summary>
	public interface ILocalFailoverManager : IDisposable
	{
		ILocalFailoverManager StartUse();

		ILocalFailoverManager StartUse(bool forceReconnect);

		RetryMode DoLocalFailoverEvent(object sender, ConnectionLostCause cause, RetryMode mode, Exception exception);
	}
}
