using System;
using System.Collections;
using System.Text;
using System.Threading;
using Devart.Common;

namespace Devart.Data.PostgreSql
{
	#region ResultSet

	/// <summary>
	/// One statement and its execution: SQL text, server statement/portal name, fetch size,
	/// buffered rows (a flat list, ColumnCount entries per row, null for SQL NULL), the result sets
	/// of a multi-statement query, rows affected and the OID of an inserted row.
	/// </summary>
	/// <remarks>
	/// The mode flag is set by SetSimpleQuery and read by UseSimpleQuery (and by the protocol as
	/// IsSimpleQuery). True means the simple Query message: literals are
	/// inlined, values come back as text, the whole reply is buffered and several statements may
	/// run in one text. False means Parse/Bind/Execute on the named statement "PRSTMT"+CursorName
	/// and portal "PORTAL"+CursorName, with binary values and batches of FetchedCount rows.
	/// Protocol 2.0 has only the simple Query, so it always runs in the first mode.
	/// The protocol reports each CommandComplete through CommandComplete.
	/// </remarks>
	internal class ResultSet : IDisposable
	{
		#region Fields

		private static int cursorCounter;

		private ProtocolBase protocol;
		private string commandText;
		private string cursorName = string.Empty;
		private bool prefetch;
		private bool simpleQuery;
		private bool isReady;
		private int fetchedCount;
		private byte[][] binaryValues;
		private bool pendingFetch;

		private int columnCount;
		private ColumnInfo[] fields;
		private ArrayList rows;
		private byte[] rawBuffer;
		private ColumnInfo[] parameterFields;
		private int parameterCount;

		private bool described;
		private ArrayList results = new ArrayList();
		private int currentIndex;
		private int rowsAffected = -1;
		private long insertedId;
		private string[] cursorStatements;

		#endregion

		#region Constructors

		public ResultSet(ProtocolBase protocol, string commandText, bool prefetch)
			: this(protocol, commandText, prefetch, false)
		{
		}

		/// <summary>
		/// simpleQuery true runs the text as a simple Query (see the class remarks).
		/// </summary>
		public ResultSet(ProtocolBase protocol, string commandText, bool prefetch, bool simpleQuery)
		{
			this.protocol = protocol;
			this.commandText = commandText;
			this.prefetch = prefetch;
			this.simpleQuery = simpleQuery;
		}

		#endregion

		#region Protocol side

		public string CursorName
		{
			get { return cursorName; }
			set { cursorName = value; }
		}

		public string CommandText
		{
			get { return commandText; }
			set { commandText = value; }
		}

		/// <summary>
		/// Rows per Execute; 0 means all rows with prefetch, else 100.
		/// </summary>
		public int FetchedCount
		{
			get { return fetchedCount; }
			set { fetchedCount = value; }
		}

		/// <summary>
		/// Read every row at once (the command's FetchAll).
		/// </summary>
		public bool Prefetch
		{
			get { return prefetch; }
			set { prefetch = value; }
		}

		/// <summary>
		/// The statement was prepared implicitly for one execution and is closed once its rows are
		/// read.
		/// </summary>
		public bool IsReady
		{
			get { return isReady; }
			set { isReady = value; }
		}

		/// <summary>
		/// Bind values, one per parameter, null for SQL NULL.
		/// </summary>
		public byte[][] BinaryValues
		{
			get { return binaryValues; }
			set { binaryValues = value; }
		}

		/// <summary>
		/// True while the portal was executed and no Sync has closed the exchange yet.
		/// </summary>
		public bool PendingFetch
		{
			get { return pendingFetch; }
			set { pendingFetch = value; }
		}

		/// <summary>
		/// No mode packs rows, so DataRow values are always read one by one.
		/// </summary>
		public bool HasPackedRows
		{
			get { return false; }
		}

		public int ColumnCount
		{
			get { return columnCount; }
			set { columnCount = value; }
		}

		public ArrayList Rows
		{
			get { return rows; }
			set { rows = value; }
		}

		public ColumnInfo[] Fields
		{
			get { return fields; }
			set
			{
				fields = value;
				described = true;
			}
		}

		public byte[] RawBuffer
		{
			get { return rawBuffer; }
			set { rawBuffer = value; }
		}

		/// <summary>
		/// Parameter descriptions of the prepared statement.
		/// </summary>
		public ColumnInfo[] ParameterFields
		{
			get { return parameterFields; }
			set { parameterFields = value; }
		}

		public int ParameterCount
		{
			get { return parameterCount; }
			set { parameterCount = value; }
		}

		/// <summary>
		/// Splits a DataRow body (Int32 length or -1, then the bytes, per column) into rows.
		/// </summary>
		public void SplitBinaryRow(byte[] row, int columnCount, ArrayList rows)
		{
			int pos = 0;
			for (int i = 0; i < columnCount; i++)
			{
				int len = (row[pos] << 24) | (row[pos + 1] << 16) | (row[pos + 2] << 8) | row[pos + 3];
				pos += 4;
				if (len == -1)
				{
					rows.Add(null);
					continue;
				}
				byte[] value = new byte[len];
				Buffer.BlockCopy(row, pos, value, 0, len);
				pos += len;
				rows.Add(value);
			}
		}

		/// <summary>
		/// Called by the protocol for each CommandComplete with the tag's command word, its row
		/// count (-1 if none) and, for INSERT, the new row's OID. Counts rows affected by INSERT,
		/// UPDATE and DELETE; in simple Query mode it also closes the result set of a statement that
		/// returned rows.
		/// </summary>
		public void CommandComplete(string command, int rowCount, long oid)
		{
			if (command == "INSERT" || command == "UPDATE" || command == "DELETE")
			{
				if (rowCount >= 0)
					rowsAffected = (rowsAffected < 0 ? 0 : rowsAffected) + rowCount;
				if (command == "INSERT")
					insertedId = oid;
			}

			// Only a statement that described rows gives a result set (the reader maps result set
			// i to the i-th SELECT of the text).
			if (!UseSimpleQuery() || !described)
				return;

			results.Add(Current());
			described = false;
		}

		#endregion

		#region Command and reader side

		public ProtocolBase Protocol()
		{
			return protocol;
		}

		/// <summary>
		/// Sets the mode flag; true selects the simple Query (see the class remarks). A text of
		/// several statements always runs as a simple Query, since one named statement holds only
		/// one; each statement then gives its own result set.
		/// </summary>
		public void SetSimpleQuery(bool value)
		{
			simpleQuery = value || HasSeveralStatements(commandText);
		}

		/// <summary>
		/// True when a ';' outside quotes and comments is followed by another token.
		/// </summary>
		internal static bool HasSeveralStatements(string text)
		{
			if (text == null || text.IndexOf(';') < 0)
				return false;

			Lexer lexer = new Lexer(text, TokenCodes.KeywordCodes, TokenCodes.SymbolCodes, LexerBehavior.OmitBlank | LexerBehavior.OmitComment);
			bool separated = false;
			for (Token token = lexer.GetNextToken(); token.Type != TokenType.End; token = lexer.GetNextToken())
			{
				if (token.Id == TokenCodes.Semicolon)
					separated = true;
				else if (separated)
					return true;
			}
			return false;
		}

		/// <summary>
		/// True when the statement runs as a simple Query (see the class remarks).
		/// </summary>
		public bool UseSimpleQuery()
		{
			return simpleQuery || protocol.Version == ProtocolVersion.Ver20;
		}

		/// <summary>
		/// Names the statement and prepares it on the server (Parse and Describe).
		/// </summary>
		public void AssignCursorName()
		{
			CursorName = Interlocked.Increment(ref cursorCounter).ToString();
			protocol.PrepareStatement(this);
		}

		public ColumnInfo[] GetParameterFields()
		{
			return ParameterFields;
		}

		/// <summary>
		/// Runs the statement and reads the first batch of rows, or in simple Query mode every
		/// result set.
		/// </summary>
		public void Execute()
		{
			results.Clear();
			currentIndex = 0;
			rowsAffected = -1;
			insertedId = 0;
			cursorStatements = null;

			if (UseSimpleQuery())
			{
				fields = null;
				columnCount = 0;
				rows = null;
				described = false;
				protocol.ExecuteQuery(this);
				if (results.Count > 0)
					Load((ResultData)results[0]);
			}
			else
			{
				rows = new ArrayList();
				pendingFetch = !prefetch;
				protocol.ExecutePrepared(this);
			}
		}

		/// <summary>
		/// Replaces the buffered rows with the next batch; false when no rows came.
		/// </summary>
		public bool FetchNext()
		{
			rows = new ArrayList();
			if (UseSimpleQuery() || !pendingFetch)
				return false;

			protocol.FetchNext(this);
			return rows.Count > 0;
		}

		/// <summary>
		/// Moves to the next result set.
		/// </summary>
		public bool MoveNext()
		{
			if (currentIndex + 1 >= results.Count)
				return false;

			currentIndex++;
			Load((ResultData)results[currentIndex]);
			return true;
		}

		public int CurrentIndex()
		{
			return currentIndex;
		}

		/// <summary>
		/// Rows affected by INSERT, UPDATE and DELETE, or -1 when there were none.
		/// </summary>
		public int CurrentRow()
		{
			return rowsAffected;
		}

		public long InsertedId()
		{
			return insertedId;
		}

		public int FieldSetCount()
		{
			if (results.Count > 0)
				return results.Count;
			return fields != null ? 1 : 0;
		}

		public ColumnInfo[] FieldList()
		{
			return fields;
		}

		public ColumnInfo FieldAt(int index)
		{
			return fields[index];
		}

		public int RowCount()
		{
			if (rows == null || columnCount == 0)
				return 0;
			return rows.Count / columnCount;
		}

		public bool IsEmpty()
		{
			return RowCount() == 0;
		}

		/// <summary>
		/// Raw value of a buffered row; length is -1 for SQL NULL.
		/// </summary>
		public byte[] GetRawValue(int row, int column, out int offset, out int length)
		{
			byte[] value = (byte[])rows[row * columnCount + column];
			offset = 0;
			length = value == null ? -1 : value.Length;
			return value;
		}

		/// <summary>
		/// When every column of every result set is a refcursor, fetches all the cursors (one
		/// result set each, in column and row order) and puts them in place of the results; the
		/// next MoveNext goes to the first cursor.
		/// </summary>
		public bool BuildCursors()
		{
			ArrayList names = new ArrayList();
			int count = FieldSetCount();
			for (int i = 0; i < count; i++)
			{
				ResultData data = results.Count > 0 ? (ResultData)results[i] : Current();
				if (data.Fields == null || data.ColumnCount == 0)
					return false;
				for (int c = 0; c < data.ColumnCount; c++)
					if (data.Fields[c].ServerTypeOid != OidTypeMapper.CursorTypeId)
						return false;
				Encoding encoding = protocol.Stream.Encoding;
				foreach (byte[] value in data.Rows)
					if (value != null)
						names.Add(encoding.GetString(value));
			}

			if (names.Count == 0)
				return false;

			FinishPending();

			string[] statements = new string[names.Count];
			for (int i = 0; i < names.Count; i++)
				statements[i] = string.Format("FETCH ALL FROM \"{0}\"", ((string)names[i]).Replace("\"", "\"\""));

			using (ResultSet fetch = new ResultSet(protocol, string.Join(";", statements), true, true))
			{
				fetch.Execute();
				results = fetch.results;
			}
			cursorStatements = statements;
			currentIndex = -1;
			return true;
		}

		/// <summary>
		/// The FETCH statements of the cursors, one per result set.
		/// </summary>
		public string[] FetchStatements()
		{
			return cursorStatements;
		}

		/// <summary>
		/// Closes the server statement (unprepare).
		/// </summary>
		public void ReleaseResources()
		{
			if (!UseSimpleQuery() && !string.IsNullOrEmpty(CursorName))
				protocol.UnprepareStatement(this);
			pendingFetch = false;
		}

		/// <summary>
		/// Ends the execution: a one-shot statement is closed, a pending portal is synced.
		/// </summary>
		public void Dispose()
		{
			FinishPending();
		}

		#endregion

		#region Private Members

		private void FinishPending()
		{
			if (UseSimpleQuery())
				return;

			if (isReady)
				ReleaseResources();
			else if (pendingFetch)
			{
				pendingFetch = false;
				protocol.ProcessResponse(true, false);
			}
		}

		private ResultData Current()
		{
			ResultData data = new ResultData();
			data.Fields = fields;
			data.ColumnCount = columnCount;
			data.Rows = rows == null ? new ArrayList() : rows;
			data.RawBuffer = rawBuffer;
			return data;
		}

		private void Load(ResultData data)
		{
			fields = data.Fields;
			columnCount = data.ColumnCount;
			rows = data.Rows;
			rawBuffer = data.RawBuffer;
		}

		private class ResultData
		{
			public ColumnInfo[] Fields;
			public int ColumnCount;
			public ArrayList Rows;
			public byte[] RawBuffer;
		}

		#endregion
	}

	#endregion
}
