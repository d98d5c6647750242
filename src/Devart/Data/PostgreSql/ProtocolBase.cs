using System;
using System.Collections;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Devart.Common;

namespace Devart.Data.PostgreSql
{
	#region PgSqlStage

	/// <summary>
	/// Where the protocol is in an exchange with the server.
	/// </summary>
	internal enum PgSqlStage
	{
		/// <summary>Idle: ReadyForQuery was received, or the last batch ended.</summary>
		Idle,
		/// <summary>Startup and authentication are in progress.</summary>
		Connecting,
		/// <summary>A statement has been parsed and described.</summary>
		Prepared,
		/// <summary>Parse and Describe are being sent.</summary>
		Preparing,
		/// <summary>A query or a portal is executing.</summary>
		Executing,
		/// <summary>The portal is suspended; more rows can be fetched.</summary>
		Suspended
	}

	#endregion

	#region ProtocolBase

	/// <summary>
	/// The protocol engine shared by the version 2 and version 3 handlers. It owns the stream, the
	/// startup and authentication exchange, the receive loop and the cancel request. Message
	/// layouts that differ between the versions are left to the handlers' hooks.
	/// </summary>
	internal abstract class ProtocolBase
	{
		private PgSqlConnectionInternal connection;
		private PgSqlStream stream;
		private PgSqlStage state;
		private ResultSet currentResult;
		private int processId;
		private int secretKey;
		private string userName;
		private string password;

		/// <summary>
		/// Names of statements to close after the next query.
		/// </summary>
		protected readonly ArrayList statementsToClose = new ArrayList();

		#region Constructors

		protected ProtocolBase(PgSqlConnectionInternal connection)
		{
			this.connection = connection;
			this.state = PgSqlStage.Idle;
		}

		#endregion

		#region Properties

		public abstract ProtocolVersion Version { get; }

		public PgSqlStream Stream
		{
			get { return stream; }
		}

		public PgSqlConnectionInternal Connection
		{
			get { return connection; }
		}

		public PgSqlStage State
		{
			get { return state; }
		}

		public ResultSet CurrentResult
		{
			get { return currentResult; }
			set { currentResult = value; }
		}

		/// <summary>
		/// True when the current result runs as a simple Query with the parameters inlined; false
		/// when it uses Parse, Bind and Execute.
		/// </summary>
		public bool IsSimpleQuery
		{
			get { return currentResult != null && currentResult.UseSimpleQuery(); }
		}

		#endregion

		#region Abstract members

		public abstract void PrepareStatement(ResultSet result);

		public abstract void UnprepareStatement(ResultSet result);

		public abstract void FetchNext(ResultSet result);

		public abstract void ExecutePrepared(ResultSet result);

		public abstract bool ProcessResponse(bool async, bool throwError);

		internal abstract int CallFunction(int functionId, byte[][] arguments, int[] offsets, int[] lengths, byte[] result, int resultOffset);

		protected abstract void SendPassword(string password);

		protected abstract void SendCryptPassword(string password);

		protected abstract void SendMd5Password(string userName, string password);

		protected abstract void SendGssToken(byte[] data);

		protected abstract void SendStartup(string database, string userName);

		/// <summary>
		/// Reads the length word of a message: the version 3 length, or 0 in version 2, which has
		/// none.
		/// </summary>
		protected abstract int ReadMessageLength();

		protected abstract void HandleNotification();

		protected abstract void HandleDataRow(bool useRowBuffer);

		protected abstract void HandleRowDescription();

		protected abstract void SendQuery(ResultSet result);

		protected abstract PgSqlError ReadError(char messageType);

		#endregion

		#region Connect and disconnect

		/// <summary>
		/// Opens the stream and runs startup and authentication up to the first ReadyForQuery. On
		/// failure the stream is closed before the exception leaves.
		/// </summary>
		public void Connect(string host, int port, int timeout, string database, string userName, string password)
		{
			stream = new PgSqlStream(host, port, timeout);
			this.userName = userName;
			this.password = password;
			try
			{
				SetState(PgSqlStage.Connecting, null);
				SendStartup(database, userName);
				Sync(true);
			}
			catch
			{
				stream.Close();
				throw;
			}
		}

		/// <summary>
		/// Sends Terminate and closes the stream.
		/// </summary>
		public void Disconnect()
		{
			try
			{
				BeginMessage('X');
				EndMessage();
				FlushStream();
			}
			finally
			{
				stream.Close();
				SetState(PgSqlStage.Idle, null);
			}
		}

		/// <summary>
		/// Checks that the server still answers. With throwError false a failure gives false.
		/// </summary>
		public bool ProcessUntil(bool throwError)
		{
			return ProcessResponse(true, throwError);
		}

		/// <summary>
		/// Asks the server to cancel the running query. The request goes over a second connection
		/// to the same server and carries the key from BackendKeyData.
		/// </summary>
		public void SendCancelRequest()
		{
			IPEndPoint endPoint = stream.EndPoint;
			PgSqlStream cancelStream = new PgSqlStream(endPoint.Address.ToString(), endPoint.Port, stream.Timeout / 1000);
			try
			{
				cancelStream.Send(16);
				cancelStream.Send(80877102);
				cancelStream.Send(processId);
				cancelStream.Send(secretKey);
				cancelStream.FlushBuffer();
			}
			finally
			{
				cancelStream.Close();
			}
		}

		/// <summary>
		/// The timeout is in seconds; 0 waits without limit.
		/// </summary>
		public void SetCommandTimeout(int seconds)
		{
			stream.Timeout = seconds * 1000;
		}

		/// <summary>
		/// Brings the protocol back to idle after a failed execute. Nothing is sent when the
		/// exchange already ended, so errors read up to ReadyForQuery cost no round trip.
		/// </summary>
		public void Recover()
		{
			if (state != PgSqlStage.Idle && stream != null && !stream.IsClosed)
			{
				try
				{
					ProcessResponse(true, false);
				}
				catch
				{
				}
			}
			SetState(PgSqlStage.Idle, null);
		}

		#endregion

		#region Execution

		public virtual void Flush()
		{
			FlushStream();
		}

		/// <summary>
		/// Runs the result as a simple Query and reads the whole reply.
		/// </summary>
		public virtual void ExecuteQuery(ResultSet result)
		{
			SetState(PgSqlStage.Executing, result);
			SendQuery(result);
			Sync(true);
		}

		/// <summary>
		/// Runs the result if execute is set. Unless keepResult is set, the protocol forgets it
		/// afterwards; with dispose it is disposed.
		/// </summary>
		protected void FinishResult(ResultSet result, bool execute, bool keepResult, bool dispose)
		{
			try
			{
				if (execute)
					ExecuteQuery(result);
			}
			finally
			{
				if (!keepResult && CurrentResult == result)
					CurrentResult = null;
				if (dispose)
					result.Dispose();
			}
		}

		protected void SetState(PgSqlStage state, ResultSet result)
		{
			this.state = state;
			this.currentResult = result;
		}

		protected void FlushStream()
		{
			stream.FlushBuffer();
		}

		/// <summary>
		/// Reads and dispatches messages until a handler returns false: at ReadyForQuery, at a
		/// function result, or where a handler ends a batch.
		/// </summary>
		protected void Sync(bool synchronous)
		{
			while (HandleMessage(Receive(), true, synchronous))
			{
			}
		}

		/// <summary>
		/// Reads the type byte of the next message. When the command timeout (the read timeout)
		/// expires after startup, the command is cancelled on the server, a Sync ends a flushed
		/// Execute, and the server's reply is drained, so the session stays usable; the timeout
		/// reaches the caller without the connection-failure code.
		/// </summary>
		private char Receive()
		{
			try
			{
				return stream.RecvByteStrict();
			}
			catch (PgSqlException e)
			{
				if (!(e.InnerException is TimeoutException) || state == PgSqlStage.Connecting)
					throw;
				SendCancelRequest();
				if (Version == ProtocolVersion.Ver30)
					ProcessResponse(false, false);
				stream.DrainInput();
				SetState(PgSqlStage.Idle, null);
				throw new PgSqlException(e.Message, e.InnerException);
			}
		}

		/// <summary>
		/// Writes the type byte of a message. Version 3 adds the length word.
		/// </summary>
		protected virtual void BeginMessage(char type)
		{
			stream.Send(type);
		}

		/// <summary>
		/// Ends a message. Version 3 writes its length here.
		/// </summary>
		protected virtual void EndMessage()
		{
		}

		/// <summary>
		/// Handles one message whose type byte was read. Returns false to end the receive loop.
		/// A server error is read up to ReadyForQuery and then thrown; with throwError false it is
		/// reported to the connection instead.
		/// </summary>
		protected virtual bool HandleMessage(char type, bool throwError, bool synchronous)
		{
			switch (type)
			{
				case ProtocolCodes.AuthenticationTag:
					ReadMessageLength();
					Authenticate(stream.RecvInt());
					return true;
				case ProtocolCodes.ParameterStatusTag:
					stream.RecvString();
					stream.RecvString();
					return true;
				case ProtocolCodes.BackendKeyDataTag:
					processId = stream.RecvInt();
					secretKey = stream.RecvInt();
					return true;
				case ProtocolCodes.ReadyForQueryTag:
					SetState(PgSqlStage.Idle, currentResult);
					return false;
				case ProtocolCodes.RowDescriptionTag:
					HandleRowDescription();
					return true;
				case ProtocolCodes.DataRowTag:
					HandleDataRow(false);
					return true;
				case ProtocolCodes.CommandCompleteTag:
					ReadMessageLength();
					HandleCommandComplete(stream.RecvString());
					return true;
				case ProtocolCodes.EmptyQueryTag:
					return true;
				case ProtocolCodes.NoDataTag:
					ReadMessageLength();
					return true;
				case ProtocolCodes.PortalSuspendedTag:
					ReadMessageLength();
					SetState(PgSqlStage.Suspended, currentResult);
					return false;
				case ProtocolCodes.FunctionResultTag:
					return false;
				case ProtocolCodes.NotificationTag:
					HandleNotification();
					return true;
				case ProtocolCodes.NoticeTag:
				{
					PgSqlErrorCollection errors = new PgSqlErrorCollection();
					errors.Add(ReadError(type));
					connection.ReportErrors(errors);
					return true;
				}
				case ProtocolCodes.ErrorResponseTag:
				{
					PgSqlError error = ReadError(type);
					if (state != PgSqlStage.Connecting)
						EndFailedExchange();
					if (!throwError)
					{
						PgSqlErrorCollection errors = new PgSqlErrorCollection();
						errors.Add(error);
						connection.ReportErrors(errors);
						return false;
					}
					throw new PgSqlException(error);
				}
				default:
					throw new PgSqlException(ErrorMessages.GetString("Unexpected_Server_Response"));
			}
		}

		/// <summary>
		/// After an error the server skips to the next Sync. When the Execute was only flushed, a
		/// Sync is sent first; then everything up to ReadyForQuery is read.
		/// </summary>
		private void EndFailedExchange()
		{
			if (Version == ProtocolVersion.Ver30 && state == PgSqlStage.Executing && currentResult != null
				&& !IsSimpleQuery && !currentResult.Prefetch)
			{
				ProcessResponse(true, true);
				return;
			}
			while (HandleMessage(stream.RecvByteStrict(), false, false))
			{
			}
		}

		/// <summary>
		/// Reads the tag of CommandComplete: "INSERT oid rows", "UPDATE rows", "SELECT rows" and
		/// so on. The count is the last word; INSERT also carries the new row's OID.
		/// </summary>
		private void HandleCommandComplete(string tag)
		{
			if (currentResult == null)
				return;
			string[] words = tag.Split(' ');
			int rows;
			long oid = 0;
			if (words.Length < 2 || !int.TryParse(words[words.Length - 1], out rows))
				rows = -1;
			if (words[0] == "INSERT" && words.Length > 2)
				long.TryParse(words[1], out oid);
			currentResult.CommandComplete(words[0], rows, oid);
		}

		#endregion

		#region Authentication

		private void Authenticate(int method)
		{
			switch (method)
			{
				case 0:
					break;
				case 3:
					SendPassword(password);
					break;
				case 4:
					SendCryptPassword(password);
					break;
				case 5:
					SendMd5Password(userName, password);
					break;
				default:
					throw new PgSqlException(String.Format("Authentication method {0} is not supported.", method));
			}
		}

		/// <summary>
		/// Builds the md5 password message body: the length word, then "md5" followed by the hex
		/// md5 of (hex md5 of password + user) + salt, then a zero byte.
		/// </summary>
		protected byte[] ComputeMd5Password(string userName, string password, byte[] salt)
		{
			using (MD5 md5 = MD5.Create())
			{
				string inner = Convert.ToHexStringLower(md5.ComputeHash(Encoding.UTF8.GetBytes(password + userName)));
				byte[] innerBytes = Encoding.ASCII.GetBytes(inner);
				byte[] salted = new byte[innerBytes.Length + salt.Length];
				innerBytes.CopyTo(salted, 0);
				salt.CopyTo(salted, innerBytes.Length);
				byte[] text = Encoding.ASCII.GetBytes("md5" + Convert.ToHexStringLower(md5.ComputeHash(salted)));

				byte[] result = new byte[4 + text.Length + 1];
				BitConverter.GetBytes(IPAddress.HostToNetworkOrder(result.Length)).CopyTo(result, 0);
				text.CopyTo(result, 4);
				return result;
			}
		}

		#endregion
	}

	#endregion

	#region Md5PasswordHasher

	/// <summary>
	/// Stand-in for the old crypt(3) login (authentication code 4), which no supported server
	/// offers any more: it only refuses.
	/// </summary>
	internal static class Md5PasswordHasher
	{
		public static string Crypt(string salt, string password)
		{
			throw new PgSqlException("crypt authentication is not supported.");
		}
	}

	#endregion
}
