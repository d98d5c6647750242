/*
 * Drives the version 3.0 frontend/backend message exchange for a PostgreSQL connection: it writes
 * tagged messages (startup, password, Parse, Describe, Bind, Execute, Close, Flush, Sync, function
 * call) to the shared Stream and decodes backend replies such as row and parameter descriptions,
 * data rows, notices and errors into CurrentResult. Preparing sends Parse plus Describe and then
 * Sync. Executing closes the portal, binds and executes, then either flushes and reads replies or,
 * when prefetching, syncs. FetchNext re-executes the same portal while the state stays Suspended.
 * Statement and portal names are built from the command's CursorName, and ReleaseStatement empties
 * CursorName once the statement is closed. LargeObjectManager looks up the server's large-object
 * function OIDs by name and invokes them as fast-path calls through the connection.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Data;
using System.Collections;
using System.Net.Sockets;
using Devart.Common;

namespace Devart.Data.PostgreSql
{
	#region ProtocolV3Handler

	internal class ProtocolV3Handler : ProtocolBase
	{
		public ProtocolV3Handler(PgSqlConnectionInternal connection) : base(connection)
		{
		}
		
		public override ProtocolVersion Version
		{
			get { return ProtocolVersion.Ver30; }
		}
		
		/// <summary>
		/// The state is set to Prepared only when Parse, Describe and Sync all succeed. On failure
		/// the statement is closed before the exception is passed on.
		/// </summary>
		public override void PrepareStatement(ResultSet command)
		{
			SetState(PgSqlStage.Preparing, command);
            try
			{
            	SendParse(StatementName(command.CursorName), command.CommandText);
				SendSync(true);
			}
			catch (Exception e)
			{
				ReleaseStatement(command);
				throw e;
			}
			SetState(PgSqlStage.Prepared, null);
		}
		
		public override void UnprepareStatement(ResultSet command)
		{
			// Under the simple Query protocol no named statement exists, so nothing is closed; any
			// error from closing is swallowed.
			try
			{
				if (!IsSimpleQuery)
				{
					ReleaseStatement(command);
				}
			}
			catch {}
		}

		public override void FetchNext(ResultSet command)
		{
			SetState(PgSqlStage.Executing, command);
			
			int limit = command.FetchedCount;
			
			// A FetchedCount of 0 becomes a 100-row batch, so Execute asks the portal for at most
			// 100 rows.
			if (limit == 0)
				limit = 100;
			
			SendExecute(PortalName(command.CursorName), limit);
			
			FlushAndProcess();
			// Any state other than Suspended ends the pending fetch. A ready command has its
			// statement closed; otherwise a Sync closes the exchange.
			if (State != PgSqlStage.Suspended)
			{	
				CurrentResult.PendingFetch = false;
				if (command.IsReady)
				{
					ReleaseStatement(command);
					return;
				}

				SendSync(true); 
			}
		}

		public override void ExecutePrepared(ResultSet command) 
		{
			SetState(PgSqlStage.Executing, command);
			
			// The portal of the same name is closed first so that the following Bind can create a
			// portal under that name again.
			SendClose(PortalName(command.CursorName));

			int limit = command.FetchedCount;
			byte[][] values = command.BinaryValues;
			// With Prefetch the limit stays FetchedCount as is, and 0 is sent; Execute treats 0 as
			// no row limit. Without prefetch a 0 becomes 100.
			if (!command.Prefetch && limit == 0)
				limit = 100;

			SendBind(command, values);

			SendExecute(PortalName(command.CursorName), limit);

			// Prefetch skips the Flush. Both branches end in SendSync(true), either directly or
			// through ReleaseStatement, and that call flushes the stream and reads the replies.
			if (command.Prefetch)
			{
				if (command.IsReady)
				{
					ReleaseStatement(command);
					return;
				}
				SendSync(true);
				return;
			}

			FlushAndProcess();
		}
		
		/// <summary>
		/// Returns true when the Sync succeeds. A failure is rethrown when throwError is set, and
		/// otherwise reported as false.
		/// </summary>
		public override bool ProcessResponse(bool async, bool throwError)
		{
			try
			{
				SendSync(async);
				return true;
			}
			catch
			{
				if (throwError)
					throw;
				return false;
			}
		}
		
		public override void Flush()
		{
			try
			{
				SendSync(true);
			}
			catch
			{
				// A failed Sync here aborts the connection instead of passing the exception to the
				// caller.
				if (Connection != null)
					Connection.Abort();
			}
		}
		
		public void SendSync(bool async)
		{
			SendSyncMessage();
			FlushStream();
			
			// Only the async form reads the backend replies through Sync(false); with false the
			// Sync is only sent and flushed.
			if (async)
				Sync(false);
		}
		
		public override void ExecuteQuery(ResultSet command)
		{
			base.ExecuteQuery(command);

			// Outside the simple Query no named statement is kept after execution, so it is closed at
			// once. Errors are ignored.
			if (!IsSimpleQuery)
			{
				try
				{
					ReleaseStatement(command);
				}
				catch {}
			}

			// The pending list is drained under its own lock, errors from each close are ignored,
			// and the list is then emptied.
			lock (statementsToClose)
			{
				IEnumerator enumerator = statementsToClose.GetEnumerator();
				while (enumerator.MoveNext())
				{
					_ = (string)enumerator.Current;
					try
					{
						ReleaseStatement(command);
					}
					catch {}
				}
				statementsToClose.Clear();
			}

			CurrentResult = null;
		}
		
		internal override int CallFunction(int functionId, byte[][] buf, int[] offset, int[] len, byte[] result, int resultOffset)
		{
			// FunctionCall layout: function id, then two shorts of 1 meaning one format code,
			// binary, for all arguments, then the argument count. Each argument follows as a
			// length plus bytes, or -1 for a null argument. The final short selects a binary
			// result.
			BeginMessage('F');
			Stream.Send(functionId);
			Stream.SendShort(1);
			Stream.SendShort(1);
			Stream.SendShort((short)buf.Length);

			for (int i = 0; i < buf.Length; i++)
			{
				if (buf[i] == null)
					Stream.Send(-1);
				else
				{
					int off = 0;
					int l = buf[i].Length;

					// The optional offset and len arrays pick a slice of each argument. For
					// example, LargeObjectManager.Write passes offsets {0, offset} and lengths {4,
					// len}.
					if (offset != null)
						off = offset[i];

					if (len != null)
						l = len[i];

					Stream.Send(l);
					Stream.Send(buf[i], off, l);
				}
			}

			Stream.SendShort(1);
			EndMessage();
			FlushAndProcess();

			// Skips one int, then reads the result length. Exactly that many bytes go into
			// result.
			Stream.RecvInt();
			int msgLengthSrv = Stream.RecvInt();

			// The result bytes land in result from resultOffset onward, so the caller's buffer
			// must have room for msgLengthSrv bytes there.
			Stream.RecvBytes(result, resultOffset, msgLengthSrv);

			Sync(true);
			
			return msgLengthSrv;
		}
		
		protected override void SendPassword(string password)
		{
			// The password goes as plain text in a 'p' message and is flushed at once.
			BeginMessage('p');

			Stream.Send(password);
			EndMessage();

            FlushStream();
		}

		protected override void SendCryptPassword(string password)
		{
			// The two salt bytes that follow the authentication request are read first and passed
			// to the hasher as an ASCII string.
			byte[] salt = new byte[2];
			salt[0] = (byte)Stream.RecvByteStrict();
			salt[1] = (byte)Stream.RecvByteStrict();
			BeginMessage('p');

			Stream.Send(Md5PasswordHasher.Crypt(System.Text.Encoding.ASCII.GetString(salt, 0, 2), password));
			EndMessage();

			FlushStream();
		}
		
		/// <summary>
		/// Send password to server
		/// </summary>
		protected override void SendMd5Password(string userName, string password)
		{
            // The four salt bytes are read from the stream one at a time and combined with the
            // user name and password by ComputeMd5Password.
            byte[] buf = new byte[4];
            buf[0] = (byte)Stream.RecvByteStrict();
            buf[1] = (byte)Stream.RecvByteStrict();
            buf[2] = (byte)Stream.RecvByteStrict();
            buf[3] = (byte)Stream.RecvByteStrict();
            byte[] hashedPassword = this.ComputeMd5Password(userName, password, buf);
            Stream.Send('p');
            Stream.Send(hashedPassword);
			
			FlushStream();
		}
		
		protected override void SendGssToken(byte[] data)
		{
			BeginMessage('p');

			Stream.Send(data);
			EndMessage();

			FlushStream();
		}

		protected override void BeginMessage(char b)
		{
			// The tag byte is written before Stream.BeginMessage, so it stays outside the message
			// body that begins there.
			Stream.Send(b);
			Stream.BeginMessage();
		}
		
		protected override void EndMessage()
		{
			Stream.EndMessage();
		}
		
		protected override void SendStartup(string dbName, string userName)
		{
			Stream.BeginMessage();
			// The startup packet has no tag byte. The value 196608 is 3 << 16, protocol major
			// version 3 and minor version 0. Name/value pairs follow, ended by a zero byte.
			Stream.Send(196608);

			Stream.Send("user");
			Stream.Send(userName);
			Stream.Send("database");
			Stream.Send(dbName);
			Stream.Send('\0');
			Stream.EndMessage();
			FlushStream();
		}

		protected override bool HandleMessage(char msg, bool throwError, bool synchronous)
		{
			switch (msg)
			{
				// These three replies carry only their length, which is read and discarded.
				case ProtocolCodes.ParseCompleteTag:
				case ProtocolCodes.BindCompleteTag:
				case ProtocolCodes.CloseCompleteTag:
				{
					Stream.RecvInt();
					return true;
				}
				case ProtocolCodes.CommandCompleteTag:
				{
					bool b = base.HandleMessage(msg, throwError, synchronous);
					if (IsSimpleQuery)
						return b;
					// Under the extended protocol without prefetch, CommandComplete resets the state
					// and returns false to stop reading.
					if (!CurrentResult.Prefetch)
					{
						SetState(PgSqlStage.Idle, CurrentResult);
						return false;
					}
					return b;
				}
				// The CopyInResponse body is consumed here before the base handler sees the tag.
				case ProtocolCodes.CopyInTag:
				{
					RecvCopyInResponse();
					return base.HandleMessage(msg, throwError, synchronous);
				}
				// EmptyQueryResponse
				case ProtocolCodes.EmptyQueryTag:
				case ProtocolCodes.BackendKeyDataTag:
				// ParameterStatus
				case ProtocolCodes.ParameterStatusTag:
				{
					Stream.RecvInt();
					return base.HandleMessage(msg, throwError, synchronous);
				}
				// PortalSuspended
				case ProtocolCodes.PortalSuspendedTag:
				{
					if (IsSimpleQuery)
						return base.HandleMessage(msg, throwError, synchronous);
					// Under the extended protocol, PortalSuspended is passed to the base handler but
					// still returns false to stop reading.
					base.HandleMessage(msg, throwError, synchronous);
					return false;
				}
				// ReadyForQuery
				case ProtocolCodes.ReadyForQueryTag:
				{
					// The length and the one-byte transaction status are consumed and discarded
					// before the base handler runs.
					Stream.RecvInt();
					Stream.RecvByteStrict();
					return base.HandleMessage(msg, throwError, synchronous);
				}
				case ProtocolCodes.ParameterDescriptionTag:
				{
					RecvParameterDescription();
					return true;
				}
			}
			return base.HandleMessage(msg, throwError, synchronous);
		}
		
		/// <summary>
		/// The value read is the four-byte length field, which counts itself.
		/// </summary>
		protected override int ReadMessageLength()
		{
			return Stream.RecvInt();
		}

		protected override void HandleNotification()
		{
			ReadMessageLength();
			// The body read here is an int severity followed by two strings, and all three are
			// passed to ReportNotice.
			int severity = Stream.RecvInt();

			string messageSeverity = Stream.RecvString();
			string messageText = Stream.RecvString();

			Connection.ReportNotice(severity, messageSeverity, messageText);
		}

		protected override void HandleDataRow(bool output)
		{
			// The length counts its own 4 bytes and the 2-byte column count, so subtracting 6
			// leaves the column data. For example, a length of 26 leaves 20 bytes.
			int length = ReadMessageLength() - 6;
			Stream.RecvShort();

			if (CurrentResult.HasPackedRows)
			{
				byte[] row = Stream.RecvBytes(length);
				CurrentResult.SplitBinaryRow(row, CurrentResult.ColumnCount, CurrentResult.Rows);
				return;
			}

			// Rows is a flat list with ColumnCount entries per row. A length of -1 adds a null
			// entry.
			for (int i = 0; i < CurrentResult.ColumnCount; i++)
			{
				int valueLength = Stream.RecvInt();
				byte[] value = null;
				if (valueLength == -1)
					CurrentResult.Rows.Add(value);
				else
				{
					value = Stream.RecvBytes(valueLength);
					CurrentResult.Rows.Add(value);
				}
			}
		}
		
		protected override void HandleRowDescription()
		{
			ReadMessageLength();

			CurrentResult.ColumnCount = Stream.RecvShort();
			CurrentResult.Fields = new ColumnInfo[CurrentResult.ColumnCount];
			// One bit per column, rounded up to whole bytes. For example, 10 columns give (10 + 7)
			// / 8 = 2 bytes.
			CurrentResult.RawBuffer = new byte[(CurrentResult.ColumnCount + 7) / 8];
			CurrentResult.Rows = new ArrayList();

			for (int i = 0; i < CurrentResult.ColumnCount; i++)
			{
				ColumnInfo field = new ColumnInfo();

				field.Name = Stream.RecvString();
				field.TableOid = Stream.RecvInt();
				field.ColumnId = Stream.RecvShort();
				field.ServerTypeOid = Stream.RecvInt();
				field.TypeSize = Stream.RecvShort();
				field.Modifier = Stream.RecvInt();
				field.FormatCode = Stream.RecvShort();
				
				// Columns of the connection's geometry type are read as ByteA. Every other type
				// goes through OidTypeMapper.
				if (Connection != null && Connection.GeometryOid == field.ServerTypeOid)
					field.TypeOid = (int)PgSqlType.ByteA;
				else 
					field.TypeOid = (int)OidTypeMapper.ResolveSqlType(field.ServerTypeOid, true);
				
				// The extended protocol sets FormatCode to 0 for plain types and 1 otherwise.
				// SendFormatCodes later sends these format codes.
				if (!IsSimpleQuery)
					field.FormatCode = (short)(OidTypeMapper.IsPlainType(field.TypeOid) ? 0 : 1);
			
				CurrentResult.Fields[i] = field;
			}
		}
		
		protected override void SendQuery(ResultSet command)
		{
			SetState(PgSqlStage.Executing, command);
			BeginMessage('Q');
			Stream.Send(command.CommandText);
			EndMessage();
			FlushStream();
		}
		
		protected override PgSqlError ReadError(char msgType)
		{
			string messageText = String.Empty;
			Severity severity = Severity.Error;

			int length = ReadMessageLength();

			// A length equal to this constant marks a plain-text error line. It is rebuilt with a
			// fixed prefix and split at the first colon: "FATA" + "L: bad" yields severity "FATAL"
			// and text "bad".
			if (length == 1178686529)
			{
				string s = "FATA" + Stream.RecvString();
				string[] ms = s.Split(new char[] { ':' }, 2);

				if (ms.Length == 2)
				{
					severity = PgSqlConverter.ParseSeverity(ms[0].Trim());
					messageText = ms[1].Trim();
				}
				else
					messageText = ms[0].Trim();

				return new PgSqlError(severity, messageText);
			}

			string errorCode = string.Empty;
			string detailMessage = string.Empty;
			string hint = string.Empty;
			int position = 0;
			string callStack = string.Empty;
			string fileName = string.Empty;
			int lineNumber = 0;
			string procedureName = string.Empty;

			// The fields run until a zero byte, and unrecognised field codes are skipped. 'P' and
			// 'L' go through int.Parse, which throws on non-numeric text.
			while (true)
			{
				char field = Stream.RecvByteStrict();
				if (field == 0)
					break;

				string value = Stream.RecvString();

				switch (field)
				{
					case 'S':
						severity = PgSqlConverter.ParseSeverity(value);
						break;
					case 'C':
						errorCode = value;
						break;
					case 'M':
						messageText = value;
						break;
					case 'D':
						detailMessage = value;
						break;
					case 'H':
						hint = value;
						break;
					case 'P':
						position = int.Parse(value);
						break;
					case 'W':
						callStack = value;
						break;
					case 'F':
						fileName = value;
						break;
					case 'L':
						lineNumber = int.Parse(value);
						break;
					case 'R':
						procedureName = value;
						break;
				}
			}

			return new PgSqlError(severity, errorCode, messageText, detailMessage, hint, position, callStack, fileName, lineNumber, procedureName);
		}
		
		private void FlushAndProcess()
		{
			// Flush asks the backend to send its pending output without ending the exchange the
			// way Sync does. Sync(false) then reads those replies.
			SendFlushMessage();
			FlushStream();
			Sync(false);
		}

		private void ReleaseStatement(ResultSet command)
		{
			// Clearing CursorName makes a repeat call do nothing.
			if (!string.IsNullOrEmpty(command.CursorName))
			{
				SendCloseStatement(StatementName(command.CursorName));
				SendSync(true);
				command.CursorName = string.Empty;
			}
		}

		private void SendFormatCodes(ColumnInfo[] values)
		{
			// When no code is 0, including a null or empty array, a single binary code of 1 is
			// sent for all columns. Otherwise every code is sent: {1, 0, 1} goes out as 3, 1, 0,
			// 1.
			bool allText = true;

			if (values != null)
				for (int i = 0; i < values.Length; i++)
				{
					if (values[i].FormatCode == 0)
					{
						allText = false;
						break;
					}
				}

			if (allText)
			{
				Stream.SendShort(1);
				Stream.SendShort(1);			
				return;
			}

			if (values == null)
				throw new PgSqlException("Error: SendFormatCodes");
			Stream.SendShort((short)values.Length);

			for (int i = 0; i < values.Length; i++)
				Stream.SendShort(values[i].FormatCode);
		}

		private void RecvCopyInResponse()
		{
			// The overall format byte, the column count and each column's format are read only to
			// consume the message.
			ReadMessageLength();
			Stream.RecvByteStrict();
			int columns = Stream.RecvShort();
			short[] res = new short[columns];
			for (int i = 0; i < columns; i++)
			{
				res[i] = Stream.RecvShort();
			}
		}
		
		private void RecvParameterDescription()
		{
			ReadMessageLength();
			CurrentResult.ParameterCount = Stream.RecvShort();
			
			CurrentResult.ParameterFields = new ColumnInfo[CurrentResult.ParameterCount];
			for (int n = 0; n < CurrentResult.ParameterCount; n++)
			{
				CurrentResult.ParameterFields[n] = new ColumnInfo();
				int typeId = Stream.RecvInt();
				if (Connection != null && Connection.GeometryOid == typeId)
					CurrentResult.ParameterFields[n].TypeOid = (int)PgSqlType.ByteA;
				else
					CurrentResult.ParameterFields[n].TypeOid = (int)OidTypeMapper.ResolveSqlType(typeId, true);

				// Parameter format codes follow the same plain-type rule as the result columns,
				// and SendBind sends them.
				if (!IsSimpleQuery)
					CurrentResult.ParameterFields[n].FormatCode = (short)(OidTypeMapper.IsPlainType(CurrentResult.ParameterFields[n].TypeOid) ? 0 : 1);
			}
		}

		private string PortalName(string shortStatementName)
		{
			// For example, a CursorName of "7" gives "PORTAL7"; an empty CursorName gives the
			// prefix alone.
			return "PORTAL" + shortStatementName;
		}

		private string StatementName(string shortStatementName)
		{
			return "PRSTMT" + shortStatementName;
		}

		private void SendFlushMessage()
		{
			// Flush and Sync have no body, so their length is just the 4 bytes of the length field
			// itself.
			Stream.Send('H');
			Stream.Send(4);
		}

		private void SendSyncMessage()
		{
			Stream.Send('S');
			Stream.Send(4);
		}

		private void SendClose(string portalName)
		{
			BeginMessage('C');
			// 'P' closes a portal, while SendCloseStatement sends 'S' to close a prepared
			// statement.
			Stream.Send('P');
			Stream.Send(portalName);
			EndMessage();
		}

		private void SendCloseStatement(string statementName)
		{
			BeginMessage('C');
			Stream.Send('S');
			Stream.Send(statementName);
			EndMessage();
		}

		private void SendParse(string statementName, string sqlQuery)
		{
			BeginMessage('P');
			Stream.Send(statementName);
			Stream.Send(sqlQuery);
			// Zero parameter types are declared, so the server infers them all. The Describe that
			// follows returns the ParameterDescription and RowDescription that SendBind later
			// relies on.
			Stream.SendShort(0);
			EndMessage();

			BeginMessage('D');
			Stream.Send('S');
			Stream.Send(statementName);
			EndMessage();
		}

		private void SendBind(ResultSet command, byte[][] values)
		{
			int valuesCount = values == null ? 0 : values.Length;

			BeginMessage('B');
			Stream.Send(PortalName(command.CursorName));
			Stream.Send(StatementName(command.CursorName));

			// Parameter formats come from the ParameterFields that Describe filled in, and result
			// formats from Fields, so Bind depends on a prior Describe for this CurrentResult.
			SendFormatCodes(CurrentResult.ParameterFields);

			Stream.SendShort((short)valuesCount);

			for (int i = 0; i < valuesCount; i++)
			{
				byte[] value = values[i];
				if (value != null)
				{
					Stream.Send(value.Length);
					Stream.Send(value);
				}
				else
				{
					Stream.Send(-1);
				}
			}

			SendFormatCodes(CurrentResult.Fields);
			EndMessage();
		}

		private void SendExecute(string portalName, int fetchSize)
		{
			BeginMessage('E');
			Stream.Send(portalName);
			Stream.Send(fetchSize);
			EndMessage();
		}
	}
	#endregion

	#region Helpers
	internal partial class LargeObjectManager
	{
		public LargeObjectManager(PgSqlConnectionInternal connection)
		{
			this.connection = connection;
			// Constructing the manager runs a catalog query on the connection at once.
			this.FillFunctions();
		}

		public int Create()
		{
			return connection.CallFunctionInt32(new int [] { loCreateFunctionOID, 0 });
		}

		public int Open(int loOID, int loMode)
		{
			return connection.CallFunctionInt32(new int [] { loOpenFunctionOID, loOID, loMode });
		}

		public int Seek(int loDesc, int offset, int offsetFrom)
		{
			return connection.CallFunctionInt32(new int[] { loSeekFunctionOID, loDesc, offset, offsetFrom });
		}

		public int Tell(int loDesc)
		{
			return connection.CallFunctionInt32(new int[] { loTellFunctionOID, loDesc });
		}

		public int Truncate(int loDesc, int offset)
		{
			return connection.CallFunctionInt32(new int[] { loTruncateFunctionOID, loDesc, offset });
		}

		public int Read(int loDesc, byte[] buf, int offset, int len)
		{
			byte[][] args = new byte[2][];
			// NetworkToHostOrder swaps the bytes exactly as HostToNetworkOrder does, so GetBytes
			// yields big-endian arguments. The bytes read land in buf at offset, and their count
			// is returned.
			args[0] = System.BitConverter.GetBytes(IPAddress.NetworkToHostOrder(loDesc));
			args[1] = System.BitConverter.GetBytes(IPAddress.NetworkToHostOrder(len));
			return connection.CallFunction(loReadFunctionOID, args, null, null, buf, offset);
		}

		public int Write(int loDesc, byte[] buf, int offset, int len)
		{
			byte[][] args = new byte[2][];
			args[0] = System.BitConverter.GetBytes(IPAddress.NetworkToHostOrder(loDesc));
			args[1] = buf;
			int[] offsets = new int[2];
			offsets[1] = offset;
			int[] lens = new int[2];
			lens[0] = 4;
			lens[1] = len;
			// The 4-byte big-endian result is converted back to host order before it is returned.
			byte[] resultBuf = new byte[4];

			connection.CallFunction(loWriteFunctionOID, args, offsets, lens, resultBuf, 0);

			return IPAddress.HostToNetworkOrder(System.BitConverter.ToInt32(resultBuf, 0));
		}

		public void Close(int loDesc)
		{
			connection.CallFunctionInt32(new int[] { loCloseFunctionOID, loDesc });
		}

		public void Unlink(int loOID)
		{
			connection.CallFunctionInt32(new int[] { loUnlinkFunctionOID, loOID });
		}

		#region Private Members
		private void FillFunctions()
		{
			// Only functions in the pg_catalog namespace match. A name that is not found leaves
			// its OID field at 0.
			string sql = @"SELECT proname, oid FROM pg_catalog.pg_proc WHERE 
        proname IN ('lo_open', 'lo_close', 'lo_creat', 'lo_unlink',
        'lo_lseek', 'lo_tell', 'loread', 'lowrite', 'lo_truncate') AND pronamespace = (
        SELECT oid FROM pg_catalog.pg_namespace WHERE nspname = 'pg_catalog')";
			using (ResultSet command = new ResultSet(connection.Protocol, sql, true, true))
			{
				PgSqlDataReader rdr = new PgSqlDataReader(connection, command);

				rdr.FetchInitialRows();

				while (rdr.Read())
				{
					switch (rdr.GetString(0))
					{
						case "lo_creat":
							loCreateFunctionOID = rdr.GetInt32(1);
							break;
						case "lo_open":
							loOpenFunctionOID = rdr.GetInt32(1);
							break;
						case "lo_lseek":
							loSeekFunctionOID = rdr.GetInt32(1);
							break;
						case "lo_tell":
							loTellFunctionOID = rdr.GetInt32(1);
							break;
						case "lo_truncate":
							loTruncateFunctionOID = rdr.GetInt32(1);
							break;
						case "lowrite":
							loWriteFunctionOID = rdr.GetInt32(1);
							break;
						case "loread":
							loReadFunctionOID = rdr.GetInt32(1);
							break;
						case "lo_close":
							loCloseFunctionOID = rdr.GetInt32(1);
							break;
						case "lo_unlink":
							loUnlinkFunctionOID = rdr.GetInt32(1);
							break;
					}
				}
			}
		}
		private int loCreateFunctionOID;
		private int loOpenFunctionOID;
		private int loSeekFunctionOID;
		private int loTellFunctionOID;
		private int loTruncateFunctionOID;
		private int loReadFunctionOID;
		private int loWriteFunctionOID;
		private int loCloseFunctionOID;
		private int loUnlinkFunctionOID;
		#endregion
    }
	#endregion
}
