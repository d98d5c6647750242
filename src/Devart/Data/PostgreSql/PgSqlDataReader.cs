/*
 * Exposes a PostgreSQL result set as an ADO.NET data reader. FetchRows runs the result set, marks
 * the reader open and builds one value converter per column. Read walks the rows buffered in the
 * result set and asks for the next block when the buffer runs out. Each typed getter takes the raw
 * bytes of the current row's cell and decodes them through that column's converter. NextResult
 * moves to the next result set and rebuilds the converters. GetSchemaTable builds one schema table
 * per result set and caches it, querying the system catalogs for key columns when KeyInfo is
 * requested.
 */
namespace Devart.Data.PostgreSql
{
	using System;
	using System.Collections;
	using System.Data;
	using System.Runtime.InteropServices;
	using System.Text;

	using Devart.Common;

	[ComVisible(true)]
	public class PgSqlDataReader : DbDataReaderBase, IDataReader, IEnumerable
	{
		/// <summary>
		/// Schema rows use this to flag a column of this type as read-only and as a row version.
		/// </summary>
		const PgSqlType OidPgType = PgSqlType.Oid;
		/// <summary>
		/// Columns whose server type is the connection's geometry type are described as this type
		/// in the catalog-based schema rows.
		/// </summary>
		const int ByteAOid = (int)PgSqlType.ByteA;

		/// <summary>
		/// Null when the reader was built straight from an inner connection. Then Close closes that
		/// inner connection instead.
		/// </summary>
		PgSqlConnection	connection;
		PgSqlConnectionInternal innerConnection;
		ResultSet		resultSet;
		/// <summary>
		/// Cache of built schema tables, indexed by result set position. An entry is reused when
		/// the list already reaches the current result set's index.
		/// </summary>
		ArrayList		schemaTables;
		int				recordsAffected;
		/// <summary>
		/// Index of the current row within the block buffered in the result set. It is -1 before
		/// the first Read and is set to 0 whenever a new block is fetched.
		/// </summary>
		int				currentRow;
		/// <summary>
		/// Rows to ask for in each further fetch. Zero makes _Read fetch blocks that grow by 100
		/// rows at a time.
		/// </summary>
		int				fetchRowCount;
		string			fetchCommandText = null;
		CommandType		fetchCommandType;
		/// <summary>
		/// Per-result-set statement or table names, indexed by the result set's current index.
		/// Filled by splitting the command text, by ParseCommandStatements, or from the result
		/// set's cursor fetch statements.
		/// </summary>
		string[]		cursorCommands = null;
		WeakReference	weakPgSqlCommand = null;
		/// <summary>
		/// Converters aligned with the current result set's field order. Rebuilt by FetchRows and
		/// NextResult and cleared by Close.
		/// </summary>
		PgSqlValueConverter[] conversions = null;
		/// <summary>
		/// Number of growing fetches made since FetchRows. It drives the 100, 200, … 1000 block
		/// sizes.
		/// </summary>
		int				fetchCount;
		/// <summary>
		/// True once Read has returned false or the reader is closed. EndOfData reports it.
		/// </summary>
		bool			fetchingEnded = true;

		/// <summary>
		/// Copies the command's text, type and fetch size. This lets schema building and paging
		/// work from these copies rather than from the command.
		/// </summary>
		internal PgSqlDataReader(PgSqlCommand command, ResultSet rsSet, CommandBehavior behavior) : base(behavior)
		{
			fetchCommandText = command.CommandText;
			resultSet = rsSet;
			fetchCommandType = command.CommandType;
			fetchRowCount = command.FetchSize;
			connection = command.Connection;
			innerConnection = connection.GetInnerConnection();
			schemaTables = new ArrayList();
			currentRow = -1;
			weakPgSqlCommand = new WeakReference(command);
		}

		/// <summary>
		/// Used without a command or public connection. Paging falls back to blocks of 100 rows,
		/// and Close closes the inner connection itself.
		/// </summary>
		internal PgSqlDataReader(PgSqlConnectionInternal innerConnection, ResultSet rsSet) : base(CommandBehavior.Default)
		{
			resultSet = rsSet;
			fetchRowCount = 100;
			connection = null;
			this.innerConnection = innerConnection;
			schemaTables = new ArrayList();
			currentRow = -1;
		}

		~PgSqlDataReader()
		{
			Dispose(false);
		}

		void IDisposable.Dispose()
		{
			Dispose(true);
		}

		internal PgSqlConnection Connection
		{
			get { return connection; }
		}

		internal ResultSet ResultSet
		{
			get { return resultSet; }
		}

		/// <summary>
		/// Guards getters that need only column metadata: the reader must be open and the index
		/// must be below the column count. It does not need a current row.
		/// </summary>
		void assertValidColumnIndex(int i)
		{
			if (IsClosed)
				throw new InvalidOperationException(String.Format(ErrorMessages.GetString("DataReaderClosed"), "access column"));

			if (resultSet == null || i >= resultSet.ColumnCount)
				throw new IndexOutOfRangeException();
		}

		/// <summary>
		/// Guards getters that read cell data. Besides the open and range checks, the result set
		/// must be non-empty.
		/// </summary>
		void assertValidColumnOnValidRow(int i, string methodName)
		{
			if (IsClosed)
				throw new InvalidOperationException(String.Format(ErrorMessages.GetString("DataReaderClosed"), methodName));

			if (resultSet == null || i >= resultSet.ColumnCount)
				throw new IndexOutOfRangeException();

			if (resultSet == null || resultSet.IsEmpty())
				throw new InvalidOperationException(ErrorMessages.GetString("DataReaderNoData"));
		}

		internal void FetchInitialRows()
		{
			FetchRows(0);
		}

		/// <summary>
		/// Reads the result set in the internal resultset member.
		/// </summary>
		internal void FetchRows(int countForFetch)
		{
			// On any failure the protocol is recovered before the exception is rethrown, so the
			// connection can still be used for the next command.
			try
			{
				// Fetch size set-up applies only outside simple-query mode. In simple-query mode
				// fetchRowCount keeps its earlier value.
				if (!resultSet.UseSimpleQuery())
				{
					fetchCount = 0;

					// With prefetch the server sends everything at once, so no block size is used.
					if (resultSet.Prefetch)
						fetchRowCount = 0;
					else
						fetchRowCount = countForFetch;

					// SchemaOnly turns prefetch off and fetches a single row.
					if (IsCommandBehavior(CommandBehavior.SchemaOnly))
					{
						resultSet.Prefetch = false;
						fetchRowCount = 1;
						resultSet.FetchedCount = 1;
					}
				}

				resultSet.FetchedCount = fetchRowCount;
				resultSet.Execute();
			}
			catch (Exception)
			{
				resultSet.Protocol().Recover();
				throw;
			}

			// Converters and the affected count are taken only after Execute succeeds. Opening the
			// reader here is what lets the getters and Read pass their closed checks.
			conversions = GetConversions(resultSet.FieldList());
			recordsAffected = resultSet.CurrentRow();
			closed = false;
			fetchingEnded = false;
		}

		/// <summary>
		/// Builds one converter per field from the field's type, server type and format code;
		/// format code 0 is the protocol's text format. It returns null when there are no fields.
		/// </summary>
		PgSqlValueConverter[] GetConversions(ColumnInfo[] fields)
		{
			PgSqlValueConverter[] result = null;

			if (fields != null)
			{
				// Remapping needs a public connection whose normalized version sorts at or after
				// 08.01. Zero-padded parts make string order follow version order, so 07.04 sorts
				// before 08.01.
				bool remapTypes = connection != null && connection.InnerConnection.ServerVersion != null &&
					string.Compare(connection.InnerConnection.ServerVersionNormalized, "08.01") >= 0;

				result = new PgSqlValueConverter[fields.Length];

				for (int i = 0; i < fields.Length; i++)
				{
					// This rewrites the field's TypeOid in place. Later calls such as GetFieldType
					// and the schema rows see the remapped value, while ServerTypeOid keeps what
					// the server sent.
					if (remapTypes)
					{
						if (fields[i].TypeOid == 30 || fields[i].TypeOid == 1028)
							fields[i].TypeOid = 10001;
						else if (OidTypeMapper.GetSqlTypeForConnection(fields[i].TypeOid, connection) == PgSqlType.Interval)
							fields[i].TypeOid = 10000;
					}

					result[i] = PgSqlValueConverter.Create(connection, OidTypeMapper.GetSqlTypeForConnection(fields[i].TypeOid, connection),
						fields[i].ServerTypeOid, fields[i].FormatCode == 0, innerConnection);
				}
			}

			return result;
		}

		/// <summary>
		/// Clean up works to facilitate re-initialisation
		/// </summary>
		internal void ResetRowIndex()
		{
			currentRow = -1;
		}

		/// <summary>
		/// The cursor state is reset on every call. Disposing the result set and releasing or
		/// closing the connection happen only on the first call.
		/// </summary>
		public override void Close()
		{
			conversions = null;
			currentRow = -1;
			fetchingEnded = true;

			if (!closed)
			{
				closed = true;

				if (resultSet != null)
					resultSet.Dispose();

				if (connection != null)
				{
					connection.ReleaseReader(this);

					// With CloseConnection behavior the connection is closed only after the reader
					// has been released from it.
					if (IsCommandBehavior(CommandBehavior.CloseConnection))
						connection.Close();
				}
				else if (innerConnection != null)
				{
					innerConnection.Close();
				}
			}
		}

		/// <summary>
		/// When a public connection exists, the read runs inside the scope returned by StartUse.
		/// That scope is disposed whether _Read returns or throws.
		/// </summary>
		public override bool Read()
		{
			if (Connection != null)
			{
				using (Connection.LocalFailoverManager.StartUse())
				{
					return _Read();
				}
			}

			return _Read();
		}

		bool _Read()
		{
			bool result;

			try
			{
				base.Read();

				// An empty result set reads as false without touching the row index or
				// fetchingEnded.
				if (resultSet.IsEmpty())
					return false;

				// Rows still buffered are served first, by only moving the index.
				if (currentRow < resultSet.RowCount() - 1)
				{
					currentRow++;
					result = true;
				}
				else if (resultSet.Prefetch)
				{
					result = false;
				}
				else
				{
					int count = fetchRowCount;

					// A block size of 0 grows by 100 per fetch and is capped at 1000. Successive
					// fetches ask for 100, 200, … 900, then 1000 for every later fetch.
					if (count == 0)
					{
						fetchCount++;
						count = fetchCount * 100;
						if (count > 1000)
							count = 1000;
					}

					// The first row of the new block becomes current, so a true result from
					// FetchNext leaves a row positioned.
					currentRow = 0;
					resultSet.FetchedCount = count;
					result = resultSet.FetchNext();
				}
			}
			catch (Exception ex)
			{
				PgSqlException pgException = ex as PgSqlException;
				// Connection loss handling, the failover event and the error event all run before
				// the original exception is rethrown unchanged.
				innerConnection.HandleConnectionLoss(ex);

				if (Connection != null)
				{
					Connection.LocalFailoverManager.DoLocalFailoverEvent(this, ConnectionLostCause.Read, RetryMode.Raise, ex);

					if (pgException != null)
						connection.RaiseError(this, pgException.Error);
				}

				throw;
			}

			// Once false has been returned, EndOfData reports true.
			fetchingEnded = !result;
			return result;
		}

		public override bool NextResult()
		{
			if (Connection != null)
			{
				using (Connection.LocalFailoverManager.StartUse())
				{
					return _NextResult();
				}
			}

			return _NextResult();
		}

		/// <summary>
		/// The base class is called before the result set moves. On success the row index resets to
		/// before the first row and the converters are rebuilt for the new field list.
		/// </summary>
		bool _NextResult()
		{
			base.NextResult();

			try
			{
				bool result = resultSet.MoveNext();

				if (result)
				{
					fetchingEnded = false;
					currentRow = -1;
					conversions = GetConversions(resultSet.FieldList());
				}

				return result;
			}
			catch (Exception ex)
			{
				if (Connection != null)
				{
					Connection.LocalFailoverManager.DoLocalFailoverEvent(this, ConnectionLostCause.Read, RetryMode.Raise, ex);

					if (ex is PgSqlException)
						connection.RaiseError(this, ((PgSqlException)ex).Error);
				}

				throw;
			}
		}

		public override DataTable GetSchemaTable()
		{
			return BuildSchemaTable(true);
		}

		/// <summary>
		/// withDefaults controls whether catalog default expressions are checked against the column
		/// type. Code paths that return null do not add anything to the cache.
		/// </summary>
		internal DataTable BuildSchemaTable(bool withDefaults)
		{
			AssertReaderIsOpen("GetSchemaTable");

			if (schemaTables.Count > resultSet.CurrentIndex())
				return (DataTable)schemaTables[resultSet.CurrentIndex()];

			DataTable table = new DataTable("SchemaTable");
			DataColumnCollection columns = table.Columns;
			columns.Add(SchemaTableColumn.ColumnName, typeof(string));
			columns.Add(SchemaTableColumn.ColumnOrdinal, typeof(int));
			columns.Add(SchemaTableColumn.ColumnSize, typeof(int));
			columns.Add(SchemaTableColumn.NumericPrecision, typeof(short));
			columns.Add(SchemaTableColumn.NumericScale, typeof(short));
			columns.Add(SchemaTableColumn.DataType, typeof(object));
			columns.Add(SchemaTableColumn.ProviderType, typeof(int));
			columns.Add(SchemaTableColumn.IsLong, typeof(bool));
			columns.Add(SchemaTableColumn.AllowDBNull, typeof(bool));
			columns.Add(SchemaTableOptionalColumn.IsReadOnly, typeof(bool));
			columns.Add(SchemaTableOptionalColumn.IsRowVersion, typeof(bool));
			columns.Add(SchemaTableColumn.IsUnique, typeof(bool));
			columns.Add(SchemaTableColumn.IsKey, typeof(bool));
			columns.Add(SchemaTableOptionalColumn.IsAutoIncrement, typeof(bool));
			columns.Add(SchemaTableColumn.BaseSchemaName, typeof(string));
			columns.Add(SchemaTableOptionalColumn.BaseCatalogName, typeof(string));
			columns.Add(SchemaTableColumn.BaseTableName, typeof(string));
			columns.Add(SchemaTableColumn.BaseColumnName, typeof(string));
			columns.Add(SchemaTableColumn.IsExpression, typeof(bool));
			columns.Add(SchemaTableColumn.IsAliased, typeof(bool));
			columns.Add(SchemaTableOptionalColumn.DefaultValue, typeof(string));
			columns.Add(SchemaTableOptionalColumn.ProviderSpecificDataType, typeof(Type));

			PgSqlSelectStatement statement = new PgSqlSelectStatement();
			SelectTableCollection tables = null;
			SelectColumnCollection selectColumns = null;

			// Non-text commands use one qualified table name per result set, taken from the split
			// command text. Each is described as a select of "*" from that table.
			if (fetchCommandType != CommandType.Text)
			{
				if (cursorCommands == null)
					cursorCommands = fetchCommandText.Split(';');

				tables = new SelectTableCollection(statement, "from ");
				selectColumns = new SelectColumnCollection(statement, "select ", true);

				if (cursorCommands[resultSet.CurrentIndex()] == null)
					return null;

				string[] nameParts = cursorCommands[resultSet.CurrentIndex()].Split('.');
				SelectTable selectTable = new SelectTable(null, null, null);
				SelectColumn selectColumn = new SelectColumn(string.Empty, null, null, null, string.Empty, null, 0, 0);

				// Only the last two dotted parts are used: "s.t" gives schema s and table t, and
				// "a.b.c" gives schema b and table c.
				if (nameParts.Length == 1)
				{
					selectTable.Name = PgSqlConverter.UnquoteIdentifier(nameParts[0]);
				}
				else
				{
					selectTable.Schema = PgSqlConverter.UnquoteIdentifier(nameParts[nameParts.Length - 2]);
					selectTable.Name = PgSqlConverter.UnquoteIdentifier(nameParts[nameParts.Length - 1]);
					selectColumn.Schema = selectTable.Schema;
				}

				selectColumn.Table = selectTable.Name;
				selectColumn.Name = "*";
				tables.Add(selectTable);
				selectColumns.Add(selectColumn);
			}
			else
			{
				PgSqlSelectStatement parsed = null;

				// FETCH ALL FROM and WITH commands are not parsed. They get no table information
				// and fall through to rows built from field metadata.
				if (!fetchCommandText.StartsWith("FETCH ALL FROM ") && !fetchCommandText.TrimStart().StartsWith("WITH "))
				{
					if (cursorCommands == null)
						ParseCommandStatements();

					// If parsing found no SELECT statements, the cursor list stays null and the
					// whole command text is parsed.
					string commandText = cursorCommands == null ? fetchCommandText : cursorCommands[resultSet.CurrentIndex()];

					try
					{
						parsed = PgSqlSelectStatement.Parse(commandText, ParserBehavior.All);
					}
					catch
					{
						parsed = null;
					}
				}

				// Names are normalized the way the server folds identifiers, so they can match the
				// catalog's lowercase names.
				if (parsed != null)
				{
					tables = parsed.Tables;
					selectColumns = parsed.Columns;

					for (int i = 0; i < tables.Count; i++)
					{
						tables[i].Name = NormalizeIdentifier(tables[i].Name);
						tables[i].Schema = NormalizeIdentifier(tables[i].Schema);
						tables[i].Alias = NormalizeIdentifier(tables[i].Alias);
						tables[i].Database = NormalizeIdentifier(tables[i].Database);
					}

					for (int i = 0; i < selectColumns.Count; i++)
					{
						selectColumns[i].Name = NormalizeIdentifier(selectColumns[i].Name);
						selectColumns[i].Schema = NormalizeIdentifier(selectColumns[i].Schema);
						selectColumns[i].Alias = NormalizeIdentifier(selectColumns[i].Alias);
						selectColumns[i].Database = NormalizeIdentifier(selectColumns[i].Database);
					}

					// A statement without tables or without columns gives no base tables, which
					// also skips the key-info query below.
					if (parsed.Tables.Count == 0 || parsed.Columns.Count == 0)
					{
						tables = null;
						selectColumns = null;
					}
				}
			}

			// Catalog lookups need KeyInfo behavior, base tables, a server at 07.03 or later, and
			// a command that is not a stored procedure.
			if (IsCommandBehavior(CommandBehavior.KeyInfo) && tables != null &&
				innerConnection.ServerVersionNormalized.CompareTo("07.03") >= 0 && fetchCommandType != CommandType.StoredProcedure)
			{
				// The 07.03 query returns false for iskey and isunique and the raw type as
				// basetype. The index query further down fills the key flags in.
				string fieldsQuery73 = "SELECT DISTINCT a.attname as fieldname, a.attnum  as fieldordinal, a.atttypid as datatype, a.atttypmod as fieldmod,a.attnotnull as isnull, c.relname as tablename, n.nspname as schema,  false as iskey, false as isunique, d.adsrc  as defvalue, a.atttypid as basetype  FROM pg_namespace n inner join pg_class c  on c.relnamespace = n.oid inner join pg_attribute a on c.oid = a.attrelid left join pg_attrdef d on d.adrelid = a.attrelid and d.adnum =a.attnum  WHERE  a.attisdropped = false  AND c.relkind = 'r'  AND a.attnum > 0 AND ";
				string indexQuery = "SELECT c.relname, i.indkey, i.indisprimary, i.indisunique\nFROM pg_class c INNER JOIN pg_index i ON i.indrelid = c.oid\nWHERE ";
				// The 07.04 query works out the key and unique flags from primary and unique
				// constraints. For domain types it reports the domain's base type as basetype.
				string fieldsQuery74 = "SELECT a.attname as fieldname, a.attnum  as fieldordinal, a.atttypid as datatype, a.atttypmod as fieldmod, a.attnotnull as isnull, c.relname as tablename,n.nspname as schema, CASE WHEN exists(select null from pg_constraint c1 where c1.conrelid = c.oid and c1.contype = 'p' and a.attnum = ANY (c1.conkey)) THEN true ELSE false END as iskey, CASE WHEN exists(select null from pg_constraint c1 where c1.conrelid = c.oid and c1.contype = 'u' and a.attnum = ANY (c1.conkey)) THEN true ELSE false END as isunique, d.adsrc  as defvalue, CASE WHEN t.typtype = 'd' THEN t.typbasetype ELSE a.atttypid END as basetype FROM   pg_namespace n inner join pg_class c  on c.relnamespace = n.oid inner join pg_attribute a on c.oid = a.attrelid  left join pg_attrdef d on d.adrelid = a.attrelid and d.adnum =a.attnum  left join pg_type t on t.oid = a.atttypid  WHERE  a.attisdropped = false AND c.relkind = 'r'  AND a.attnum > 0 AND ";

				bool before74 = string.Compare(innerConnection.ServerVersionNormalized, "07.04") < 0;
				StringBuilder sql = new StringBuilder(before74 ? fieldsQuery73 : fieldsQuery74);

				string filter = string.Empty;
				for (int t = 0; t < tables.Count; t++)
				{
					SelectTable selectTable = tables[t];
					// Each table is matched by a :tableN parameter. Its schema uses a :schemaN
					// parameter when it is named and current_schema() when it is not.
					// AddTableParameters adds schema parameters only for named schemas, matching
					// this filter.
					string schema = Devart.Common.Utils.IsEmpty(selectTable.Schema) ? "current_schema()" : ":schema" + t;

					if (filter != string.Empty)
						filter += " OR ";

					filter += String.Format("(c.relname LIKE :table{0} AND n.nspname LIKE {1})", t, schema);
				}

				filter = "(" + filter + ") ORDER BY tablename, fieldordinal;";
				sql.Append(filter);

				PgSqlConnection schemaConnection = null;
				PgSqlDataAdapter adapter = null;
				PgSqlCommand command = null;
				DataTable fieldsTable = null;

				try
				{
					try
					{
						schemaConnection = connection;
						command = schemaConnection.CreateCommand();
						command.CommandText = sql.ToString();
						AddTableParameters(command, tables, true);
						adapter = new PgSqlDataAdapter(command);
						fieldsTable = new DataTable();
						command.Prepare();
						adapter.Fill(fieldsTable);
					}
					catch
					{
						// On a catalog query failure the rows come from the field metadata below.
						fieldsTable = null;
					}
				}
				finally
				{
					// Before 07.04 the command is kept open, unless the query failed, because the
					// index query reuses it below and disposes it there.
					if (!before74 || fieldsTable == null)
					{
						if (adapter != null)
							adapter.Dispose();
						if (command != null)
							command.Dispose();
					}
				}

				// Schema rows are ordered as the parsed select list. A "*" column adds one row per
				// catalog field of its table, or of all tables when it is unqualified.
				int ordinal = 0;
				Hashtable columnNumbers = new Hashtable();
				for (int c = 0; fieldsTable != null && c < selectColumns.Count; c++)
				{
					SelectColumn selectColumn = selectColumns[c];
					DataRow[] rows = null;

					if (selectColumn.Name == "*")
					{
						string condition = "";

						if (selectColumn.Table == "")
						{
							foreach (SelectTable selectTable in tables)
							{
								if (condition != "")
									condition += " OR ";
								condition += String.Format("tablename = '{0}'", selectTable.Name);
							}
						}
						else
						{
							foreach (SelectTable selectTable in tables)
							{
								// A qualifier matches a table's alias or name, ignoring case. The
								// first match wins.
								if (string.Compare(selectTable.Alias, selectColumn.Table, true) == 0 || string.Compare(selectTable.Name, selectColumn.Table, true) == 0)
								{
									condition = String.Format("tablename = '{0}'", selectTable.Name);
									break;
								}
							}
						}

						rows = fieldsTable.Select(condition.ToLowerInvariant());
					}
					else
					{
						string condition = String.Format("fieldname = '{0}'", selectColumn.Name.ToLowerInvariant());

						if (!Devart.Common.Utils.IsEmpty(selectColumn.Table))
						{
							foreach (SelectTable selectTable in tables)
							{
								if (string.Compare(selectTable.Alias, selectColumn.Table, true) == 0 || string.Compare(selectTable.Name, selectColumn.Table, true) == 0)
								{
									condition += String.Format(" and tablename = '{0}'", selectTable.Name.ToLowerInvariant());
									break;
								}
							}
						}

						rows = fieldsTable.Select(condition);
					}

					foreach (DataRow fieldRow in rows)
					{
						DataRow row = table.NewRow();
						// basetype, not datatype, drives size, CLR type and IsLong, so domain
						// columns are described by their base type. ProviderType still comes from
						// datatype.
						int typeOid = Convert.ToInt32(fieldRow["basetype"]);

						if (innerConnection != null && typeOid == innerConnection.GeometryOid)
							typeOid = ByteAOid;

						PgSqlType type = (PgSqlType)typeOid;
						int precision, scale, size;
						SizeAndPrecision(type, (int)fieldRow["fieldmod"], out precision, out scale, out size);

						// An alias replaces the catalog name in ColumnName, while BaseColumnName
						// keeps the catalog name.
						row[SchemaTableColumn.ColumnName] = selectColumn.Alias != string.Empty ? (object)selectColumn.Alias : fieldRow["fieldname"];
						row[SchemaTableColumn.ColumnOrdinal] = ordinal++;
						row[SchemaTableColumn.ColumnSize] = size;
						row[SchemaTableColumn.NumericPrecision] = precision;
						row[SchemaTableColumn.NumericScale] = scale;
						row[SchemaTableColumn.DataType] = PgSqlConverter.GetClrTypeByOid(typeOid);
						row[SchemaTableColumn.ProviderType] = (int)OidTypeMapper.ResolveSqlType(Convert.ToInt32(fieldRow["datatype"]), true);
						row[SchemaTableColumn.IsLong] = type == PgSqlType.ByteA;
						row[SchemaTableColumn.AllowDBNull] = !(bool)fieldRow["isnull"];
						// Columns are read-only when the statement joins more than one table.
						row[SchemaTableOptionalColumn.IsReadOnly] = type == OidPgType || tables.Count > 1;
						row[SchemaTableOptionalColumn.IsRowVersion] = type == OidPgType;
						row[SchemaTableColumn.IsUnique] = fieldRow["isunique"];
						row[SchemaTableColumn.IsKey] = fieldRow["iskey"];
						row[SchemaTableColumn.BaseSchemaName] = fieldRow["schema"];
						row[SchemaTableOptionalColumn.BaseCatalogName] = connection.Database;
						row[SchemaTableColumn.BaseTableName] = fieldRow["tablename"];
						row[SchemaTableColumn.BaseColumnName] = fieldRow["fieldname"];
						row[SchemaTableColumn.IsExpression] = selectColumn.Expression != null && selectColumn.Expression != string.Empty;
						row[SchemaTableColumn.IsAliased] = selectColumn.Alias != string.Empty;

						// With withDefaults, a default is kept only when IsString can read it as a
						// literal of the column type. For an int column "42" is kept, while a
						// function call turns into DBNull.
						if (withDefaults && fieldRow["defvalue"] != null && fieldRow["defvalue"] != DBNull.Value)
						{
							if (IsString(fieldRow["defvalue"].ToString(), type))
								row[SchemaTableOptionalColumn.DefaultValue] = fieldRow["defvalue"];
							else
								row[SchemaTableOptionalColumn.DefaultValue] = DBNull.Value;
						}
						else
						{
							row[SchemaTableOptionalColumn.DefaultValue] = fieldRow["defvalue"];
						}

						row[SchemaTableOptionalColumn.IsAutoIncrement] = false;
						row[SchemaTableOptionalColumn.ProviderSpecificDataType] = PgSqlConverter.GetPgSqlTypeByOid(typeOid);
						table.Rows.Add(row);
						// The table's own column number is kept for each schema row so that the
						// index keys below can be matched against it.
						columnNumbers[row] = Convert.ToInt32(fieldRow["fieldordinal"]);
					}
				}

				// Only before 07.04 are the key flags filled from pg_index. The command kept open
				// by the finally block above is reused here.
				if (before74 && fieldsTable != null)
				{
					try
					{
						try
						{
							string tableFilter = string.Empty;
							for (int t = 0; t < tables.Count; t++)
							{
								if (tableFilter != string.Empty)
									tableFilter += " OR ";
								tableFilter += String.Format("c.relname LIKE :table{0}", t);
							}

							tableFilter = "(" + tableFilter + ")";
							command.CommandText = indexQuery + tableFilter;
							command.Parameters.Clear();
							AddTableParameters(command, tables, false);
							adapter = new PgSqlDataAdapter(command);
							fieldsTable = new DataTable();
							adapter.Fill(fieldsTable);
						}
						catch
						{
							return null;
						}
					}
					finally
					{
						if (adapter != null)
							adapter.Dispose();
						if (command != null)
							command.Dispose();
					}

					foreach (DataRow indexRow in fieldsTable.Rows)
					{
						string tableName = (string)indexRow["relname"];
						// A primary-key index sets IsKey and clears IsUnique. A unique index that
						// is not primary sets both flags.
						bool isKey = (bool)indexRow["indisprimary"] || (bool)indexRow["indisunique"];
						bool isUnique = !(bool)indexRow["indisprimary"] && (bool)indexRow["indisunique"];

						// The indkey vector is widened to int so that Array.IndexOf can compare it
						// with the boxed int column numbers.
						short[] indexKeys = (short[])indexRow["indkey"];
						int[] keyColumns = new int[indexKeys.Length];
						for (int k = 0; k < indexKeys.Length; k++)
							keyColumns[k] = indexKeys[k];

						foreach (DataRow row in table.Rows)
						{
							// Index keys are the table's column numbers, kept for each row above.
							if ((string)row[SchemaTableColumn.BaseTableName] == tableName &&
								Array.IndexOf(keyColumns, (int)columnNumbers[row]) != -1)
							{
								row[SchemaTableColumn.IsUnique] = isUnique;
								row[SchemaTableColumn.IsKey] = isKey;
							}
						}
					}
				}
			}

			int unnamedCount = 1;

			// When the catalog gave fewer rows than the result has fields, the table is rebuilt in
			// field order. Catalog rows are matched to fields first, and the rest are built from
			// field metadata.
			if (table.Rows.Count < FieldCount && fetchCommandType != CommandType.StoredProcedure)
			{
				string baseTable = null;
				string baseSchema = null;
				string commandText;

				if (cursorCommands == null)
					commandText = fetchCommandText;
				else
					commandText = cursorCommands[resultSet.CurrentIndex()];

				if (fetchCommandType == CommandType.TableDirect)
					commandText = "SELECT * FROM " + fetchCommandText;

				PgSqlSelectStatement tableStatement;
				try
				{
					tableStatement = PgSqlSelectStatement.Parse(commandText, ParserBehavior.Tables);
				}
				catch
				{
					tableStatement = null;
				}

				// Base table names are used only for a single-table statement. An unqualified
				// table gets schema "public".
				if (tableStatement != null && tableStatement.Tables.Count == 1)
				{
					baseSchema = PgSqlConverter.UnquoteIdentifier(tableStatement.Tables[0].Schema);
					baseTable = PgSqlConverter.UnquoteIdentifier(tableStatement.Tables[0].Name);

					if (baseTable != string.Empty && baseTable != null && (baseSchema == null || baseSchema == string.Empty))
						baseSchema = "public";
				}
				else
				{
					baseSchema = "";
					baseTable = "";
				}

				// Each catalog row is held as a value array so the table can be cleared and
				// refilled in field order.
				ArrayList keyRows = new ArrayList();
				for (int r = 0; r < table.Rows.Count; r++)
					keyRows.Add(table.Rows[r].ItemArray);

				table.Rows.Clear();

				int nameIndex = table.Columns.IndexOf(SchemaTableColumn.ColumnName);
				int providerTypeIndex = table.Columns.IndexOf(SchemaTableColumn.ProviderType);
				int ordinalIndex = table.Columns.IndexOf(SchemaTableColumn.ColumnOrdinal);

				for (int f = 0; f < FieldCount; f++)
				{
					string name = GetName(f);
					int providerType = (int)OidTypeMapper.ResolveSqlType(resultSet.FieldAt(f).TypeOid, true);
					bool found = false;

					for (int k = 0; k < keyRows.Count; k++)
					{
						object[] values = (object[])keyRows[k];

						// A catalog row matches a field by case-insensitive name and equal
						// provider type. It is then given the field's ordinal and used at most
						// once; unmatched catalog rows are dropped.
						if (string.Compare((string)values[nameIndex], name, true) == 0 && (int)values[providerTypeIndex] == providerType)
						{
							values[ordinalIndex] = f;
							table.Rows.Add(values);
							keyRows.RemoveAt(k);
							found = true;
							break;
						}
					}

					if (!found)
						AddFieldSchemaRow(table, f, baseSchema, baseTable, true, ref unnamedCount);
				}
			}
			else if (table.Rows.Count < FieldCount)
			{
				for (int f = 0; f < FieldCount; f++)
					AddFieldSchemaRow(table, f, "", "", false, ref unnamedCount);
			}

			// The table is cached at the next list position, which is where later calls look for
			// the current result set.
			schemaTables.Add(table);
			return table;
		}

		/// <summary>
		/// Quoted names are unquoted as written. Unquoted names are lowercased, as the server folds
		/// them.
		/// </summary>
		static string NormalizeIdentifier(string name)
		{
			if (PgSqlConverter.IsQuoted(name) || name == null)
				return PgSqlConverter.UnquoteIdentifier(name);

			return name.ToLowerInvariant();
		}

		/// <summary>
		/// Parameter names follow the :tableN and :schemaN placeholders built into the catalog
		/// filters.
		/// </summary>
		static void AddTableParameters(PgSqlCommand command, SelectTableCollection tables, bool withSchemas)
		{
			for (int i = 0; i < tables.Count; i++)
			{
				command.Parameters.Add(new PgSqlParameter("table" + i, (object)tables[i].Name));

				if (withSchemas && !Devart.Common.Utils.IsEmpty(tables[i].Schema))
					command.Parameters.Add(new PgSqlParameter("schema" + i, (object)tables[i].Schema));
			}
		}

		/// <summary>
		/// Builds a schema row from the result field alone, without keys, defaults or null
		/// constraints. AllowDBNull is always true here.
		/// </summary>
		void AddFieldSchemaRow(DataTable table, int ordinal, string baseSchema, string baseTable, bool clearWithoutBaseTable, ref int unnamedCount)
		{
			string name = GetName(ordinal);
			ColumnInfo field = resultSet.FieldAt(ordinal);
			PgSqlType type = (PgSqlType)field.TypeOid;
			int providerType = (int)OidTypeMapper.ResolveSqlType(field.TypeOid, true);
			Type providerSpecificType = PgSqlConverter.GetPgSqlTypeByOid(field.TypeOid);

			int precision, scale, size;
			SizeAndPrecision(type, field.Modifier, out precision, out scale, out size);

			DataRow row = table.NewRow();
			row[SchemaTableColumn.ColumnName] = name;
			row[SchemaTableColumn.ColumnOrdinal] = ordinal;
			row[SchemaTableColumn.NumericPrecision] = precision;
			row[SchemaTableColumn.NumericScale] = scale;
			row[SchemaTableColumn.ColumnSize] = size;
			row[SchemaTableColumn.DataType] = GetFieldType(ordinal);
			row[SchemaTableColumn.ProviderType] = providerType;
			row[SchemaTableColumn.IsLong] = type == PgSqlType.ByteA;
			row[SchemaTableColumn.AllowDBNull] = true;
			row[SchemaTableOptionalColumn.IsReadOnly] = type == OidPgType;
			row[SchemaTableOptionalColumn.IsRowVersion] = type == OidPgType;
			row[SchemaTableColumn.IsUnique] = false;
			row[SchemaTableColumn.IsKey] = false;
			row[SchemaTableOptionalColumn.IsAutoIncrement] = false;
			row[SchemaTableOptionalColumn.BaseCatalogName] = connection.Database;
			row[SchemaTableColumn.BaseTableName] = baseTable;
			row[SchemaTableColumn.BaseSchemaName] = baseSchema;
			row[SchemaTableColumn.BaseColumnName] = name;
			row[SchemaTableColumn.IsExpression] = false;
			row[SchemaTableOptionalColumn.DefaultValue] = DBNull.Value;
			row[SchemaTableOptionalColumn.ProviderSpecificDataType] = providerSpecificType;

			// The base names are cleared and the row is marked read-only for an unnamed column,
			// for a field with TableOid 0 under a protocol other than 2.0, or for an empty base
			// when clearWithoutBaseTable is set.
			if (name.Trim() == "?column?" ||
				field.TableOid == 0 && innerConnection.NegotiatedVersion != ProtocolVersion.Ver20 ||
				clearWithoutBaseTable && baseSchema == string.Empty && baseTable == string.Empty)
			{
				// Unnamed columns are numbered in order: the first becomes "?column1?", the next
				// "?column2?".
				if (name.Trim() == "?column?")
				{
					row[SchemaTableColumn.ColumnName] = String.Format("?column{0}?", unnamedCount);
					unnamedCount++;
				}

				row[SchemaTableOptionalColumn.BaseCatalogName] = "";
				row[SchemaTableColumn.BaseTableName] = "";
				row[SchemaTableColumn.BaseSchemaName] = "";
				row[SchemaTableColumn.BaseColumnName] = "";
				row[SchemaTableOptionalColumn.IsReadOnly] = true;
			}

			table.Rows.Add(row);
		}
		
		/// <summary>
		/// Reports whether expr reads as a literal of the given type. String-like types always
		/// pass, types not listed fail, and any parse exception makes it false.
		/// </summary>
		bool IsString(string expr, PgSqlType type)
		{
			try
			{
				switch (type)
				{
					case PgSqlType.ByteA:
					case PgSqlType.Xml:
					case PgSqlType.Line:
					case PgSqlType.Char:
					case PgSqlType.VarChar:
						return true;

					case PgSqlType.Boolean:
						bool boolValue;
						return bool.TryParse(expr, out boolValue);

					case PgSqlType.BigInt:
						long longValue;
						return long.TryParse(expr, out longValue);

					case PgSqlType.SmallInt:
						short shortValue;
						return short.TryParse(expr, out shortValue);

					case PgSqlType.Int:
						int intValue;
						return int.TryParse(expr, out intValue);

					case PgSqlType.Bit:
					case PgSqlType.VarBit:
						PgSqlValueConverter.ParseBitString(expr);
						return true;

					case PgSqlType.Box:
						PgSqlBox.Parse(expr);
						return true;

					case PgSqlType.Circle:
						PgSqlCircle.Parse(expr);
						return true;

					case PgSqlType.Date:
					case PgSqlType.TimeStamp:
					case PgSqlType.TimeStampTZ:
						PgSqlConverter.ParseTimeStampText(expr, type);
						return true;

					case PgSqlType.Double:
					case PgSqlType.Money:
						Convert.ToDouble(expr);
						return true;

					case PgSqlType.Interval:
						PgSqlInterval.Parse(expr);
						return true;

					case PgSqlType.LSeg:
						PgSqlLSeg.Parse(expr);
						return true;

					case PgSqlType.Path:
						PgSqlPath.Parse(expr);
						return true;

					case PgSqlType.Point:
						PgSqlPoint.Parse(expr);
						return true;

					case PgSqlType.Polygon:
						PgSqlPolygon.Parse(expr);
						return true;

					case PgSqlType.Real:
						Convert.ToSingle(expr);
						return true;

					case PgSqlType.Time:
					case PgSqlType.TimeTZ:
						DateTime.Parse(expr);
						return true;

					case PgSqlType.Uuid:
						new Guid(expr);
						return true;

					case PgSqlType.Numeric:
						Convert.ToDecimal(expr);
						return true;

					default:
						return false;
				}
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Derives schema sizes from the type modifier, where -1 means no modifier. Types not
		/// listed get precision 0, scale 0 and size -1.
		/// </summary>
		void SizeAndPrecision(PgSqlType type, int typeMod, out int precision, out int scale, out int size)
		{
			precision = 0;
			scale = 0;
			size = -1;
				
			switch (type)
			{
				case PgSqlType.VarChar:
				case PgSqlType.Char:
				case PgSqlType.Text:
				case PgSqlType.Xml:
					// Character modifiers carry 4 extra: varchar(20) arrives as 24 and gives size
					// 20.
					if (typeMod > -1)
						size = typeMod - 4;
					return;
				
				case PgSqlType.Interval:
					if (typeMod > -1)
						precision = typeMod & 0xffff;
					return;
				
				case PgSqlType.Time:
				case PgSqlType.TimeTZ:
				case PgSqlType.TimeStamp:
				case PgSqlType.TimeStampTZ:
					if (typeMod > -1)
						precision = typeMod;
					return;
		
				case PgSqlType.Bit:
				case PgSqlType.VarBit:
					if (typeMod > -1)	
						size = typeMod;
					return;
					
				case PgSqlType.Numeric:
					if (typeMod > -1)
					{
						// numeric(10,2) arrives as (10<<16 | 2) + 4 = 655366. Subtracting 4 gives
						// 655362, which yields precision 10 in the high 16 bits and scale 2 in the
						// low 16 bits.
						precision = (((typeMod - 4) >> 16) & 0xffff);
						scale = ((typeMod - 4) & 0xffff);
					}
					return;
			}
			
			precision = 0;
			scale = 0;
			size = -1;
		}

		public override Type GetProviderSpecificFieldType(int i)
		{
			assertValidColumnIndex(i);
			return conversions[i].GetClrType();
		}

		/// <summary>
		/// Decodes the current cell into the provider's own type through the column's converter.
		/// </summary>
		public override object GetProviderSpecificValue(int i)
		{
			assertValidColumnOnValidRow(i, "GetProviderSpecificValue");
			int offset, length;
			byte[] buf = GetValue(i, out offset, out length);
			return conversions[i].ReadTypedValue(buf, offset, length);
		}

		/// <summary>
		/// Copies at most values.Length fields and returns how many were copied.
		/// </summary>
		public override int GetProviderSpecificValues(object[] values)
		{
			AssertReaderIsOpen("GetProviderSpecificValues");
			AssertReaderHasData();
			
			int length = FieldCount;
			
			if (values.Length < length)
				length = values.Length;
				
			for (int i = 0; i < length; i++)
				values[i] = GetProviderSpecificValue(i);

			return length;
		}
		
		public override string GetName(int i)
		{
			assertValidColumnIndex(i);
			return resultSet.FieldAt(i).Name;
		}
		
		/// <summary>
		/// This uses the possibly remapped TypeOid, so it can differ from the type that
		/// GetDataTypeName reports.
		/// </summary>
		public override Type GetFieldType(int i)
		{
			assertValidColumnIndex(i);
			return PgSqlConverter.GetClrTypeByOid(resultSet.FieldAt(i).TypeOid);
		}
		
		/// <summary>
		/// The type oid the server sent for the field (before it is resolved to a PgSqlType).
		/// </summary>
		internal int GetFieldTypeOid(int i)
		{
			assertValidColumnIndex(i);
			return resultSet.FieldAt(i).ServerTypeOid;
		}

		internal PgSqlType GetPgSqlType(int i)
		{
			assertValidColumnIndex(i);
			return OidTypeMapper.GetSqlType(resultSet.FieldAt(i).TypeOid);
		}
		
		/// <summary>
		/// Uses the server's oid. The geometry oid gives "GEOMETRY", an oid defined in PgSqlType
		/// gives that enum name in upper case, and any other oid goes to OidTypeMapper.
		/// </summary>
		public override string GetDataTypeName(int i)
		{
			assertValidColumnIndex(i);
			int typeOid = resultSet.FieldAt(i).ServerTypeOid;
			if (innerConnection != null && typeOid == innerConnection.GeometryOid)
				return "GEOMETRY";
			if (Enum.IsDefined(typeof(PgSqlType), typeOid))
				return ((PgSqlType)typeOid).ToString().ToUpperInvariant();
			return OidTypeMapper.GetTypeName(typeOid);
		}
		
        /// <summary>
        /// When the result set consists only of refcursors, its fetch statements become the
        /// per-result-set commands. BuildSchemaTable then parses those commands.
        /// </summary>
        public bool SetCursorFetchModeIfOnlyRefcursorsResultSet()
        {
            if (resultSet.BuildCursors())
            {
                this.cursorCommands = resultSet.FetchStatements();
                return true;
            }
           
            return false;
        }

		/// <summary>
		/// Returns the row buffer with the cell's offset and length for the current row. A length
		/// of -1 marks SQL NULL.
		/// </summary>
		byte[] GetValue(int ordinal, out int offset, out int length)
		{
			return resultSet.GetRawValue(currentRow, ordinal, out offset, out length);
		}

		internal int[] GetOidVector(int ordinal)
		{
			assertValidColumnOnValidRow(ordinal, "GetOidVector");

			int offset, length;
			byte[] buf = GetValue(ordinal, out offset, out length);

			if (length == -1)
				return null;
			else
				return conversions[ordinal].ReadInt32Array(buf, offset, length);
		}
		
		internal short[] GetInt2Vector(int ordinal)
		{
			assertValidColumnOnValidRow(ordinal, "GetInt2Vector");

			int offset, length;
			byte[] buf = GetValue(ordinal, out offset, out length);

			if (length == -1)
				return null;
			else
				return conversions[ordinal].ReadInt16Array(buf, offset, length);
		}
		
		public override string GetString(int ordinal)
		{
			assertValidColumnOnValidRow(ordinal, "GetString");

			int offset, length;
			byte[] buf = GetValue(ordinal, out offset, out length);

			// SQL NULL gives null, while a zero-length value still goes through ReadString.
			if( length == -1 || buf == null)
				return null;
			else
				return conversions[ordinal].ReadString(buf, offset, length);
		}

		public override Int16 GetInt16(int ordinal)
		{
			assertValidColumnOnValidRow(ordinal, "GetInt16");

			int offset, length;
			byte[] buf = GetValue(ordinal, out offset, out length);

			// The numeric, date and other value getters return the type's default for both SQL
			// NULL and a zero-length value.
			if (length == -1 || length == 0)
				return 0;
			else
				return conversions[ordinal].ReadInt16(buf, offset, length);
		}
		
		public override Int32 GetInt32(int ordinal)
		{
			assertValidColumnOnValidRow(ordinal, "GetInt32");

			int offset, length;
			byte[] buf = GetValue(ordinal, out offset, out length);

			if (length == -1 || length == 0)
				return 0;
			else
				return conversions[ordinal].ReadInt32(buf, offset, length);
		}
		
		public override Int64 GetInt64(int ordinal)
		{
			assertValidColumnOnValidRow(ordinal, "GetInt64");

			int offset, length;
			byte[] buf = GetValue(ordinal, out offset, out length);

			if (length == -1 || length == 0)
				return 0;
			else
				return conversions[ordinal].ReadInt64(buf, offset, length);
		}
		
		public override Double GetDouble(int ordinal)
		{
			assertValidColumnOnValidRow(ordinal, "GetDouble");

			int offset, length;
			byte[] buf = GetValue(ordinal, out offset, out length);

			if( length == -1 || length == 0)
				return 0;
			else
				return conversions[ordinal].ReadDouble(buf, offset, length);
		}
		
		public override Single GetFloat(int ordinal)
		{
			assertValidColumnOnValidRow(ordinal, "GetFloat");

			int offset, length;
			byte[] buf = GetValue(ordinal, out offset, out length);

			if (length == -1 || length == 0)
				return 0;
			else
				return conversions[ordinal].ReadFloat(buf, offset, length);
		}
		
		public override Decimal GetDecimal(int ordinal)
		{
			assertValidColumnOnValidRow(ordinal, "GetDecimal");

			int offset, length;
			byte[] buf = GetValue(ordinal, out offset, out length);

			if( length == -1 || length == 0)
				return 0;
			else
				return conversions[ordinal].ReadDecimal(buf, offset, length);
		}
		
		public override DateTime GetDateTime(int ordinal)
		{
			assertValidColumnOnValidRow(ordinal, "GetDateTime");

			int offset, length;
			byte[] buf = GetValue(ordinal, out offset, out length);

			if (length == -1 || length == 0)
				return DateTime.MinValue;
			else
				return conversions[ordinal].ReadDateTime(buf, offset, length);
		}

		public TimeSpan GetTimeSpan(int ordinal)
		{
			assertValidColumnOnValidRow(ordinal, "GetTimeSpan");

			int offset, length;
			byte[] buf = GetValue(ordinal, out offset, out length);

			if (length == -1 || length == 0)
				return TimeSpan.Zero;
			else
				return conversions[ordinal].ReadTimeSpan(buf, offset, length);
		}

		public TimeSpan GetTimeSpan(string name)
		{
			return GetTimeSpan(GetOrdinal(name));
		}

		public override Byte GetByte(int ordinal)
		{
			assertValidColumnOnValidRow(ordinal, "GetByte");

			int offset, length;
			byte[] buf = GetValue(ordinal, out offset, out length);

			if (length == -1 || length == 0)
				return 0;
			else
				return conversions[ordinal].ReadByteValue(buf, offset, length);
		}

		public override Char GetChar(int ordinal)
		{
			assertValidColumnOnValidRow(ordinal, "GetChar");

			int offset, length;
			byte[] buf = GetValue(ordinal, out offset, out length);

			if (length == -1 || length == 0)
				return '\0';
			else
				return conversions[ordinal].ReadCharValue(buf, offset, length);
		}
		
		public override Boolean GetBoolean(int ordinal)
		{
			assertValidColumnOnValidRow(ordinal, "GetBoolean");

			int offset, length;
			byte[] buf = GetValue(ordinal, out offset, out length);

			if (length == -1 || length == 0)
				return false;
			else
				return conversions[ordinal].ReadBoolean(buf, offset, length);
		}

		public override Guid GetGuid(int i)
		{
			assertValidColumnOnValidRow(i, "GetGuid");

			int offset, length;
			byte[] buf = GetValue(i, out offset, out length);

			if (length == -1 || length == 0)
				return Guid.Empty;
			else
				return conversions[i].ReadGuid(buf, offset, length);
		}

		public override DateTimeOffset GetDateTimeOffset(int i)
		{
			assertValidColumnOnValidRow(i, "GetDateTimeOffset");

			// The offset is the local zone's offset at the moment of the call. It is not taken
			// from the value.
			return new DateTimeOffset(GetDateTime(i), TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now));
		}

		public override long GetBytes(int ordinal, long fieldOffset, byte[] buffer, int bufferOffset, int length)
		{
			assertValidColumnOnValidRow(ordinal, "GetBytes");

			int actualOffset, actualLength;
			byte[] buf = GetValue(ordinal, out actualOffset, out actualLength);

			// Both paths return the full length when length is 0 or less or buffer is null.
			// Otherwise they trim the request to the value: with 10 bytes, fieldOffset 4 and
			// length 8, 6 bytes are copied. If the target lacks room, 0 is returned and nothing is
			// copied.
			if (actualLength == -1 || actualLength == 0)
				return 0;

			// In simple Query mode the raw value is decoded first, so offsets and lengths
			// refer to the decoded bytes.
			if (resultSet.UseSimpleQuery())
			{
				byte[] actual = conversions[ordinal].ReadBytes(buf, actualOffset, actualLength);
				int realLen = actual.Length;

				if (length <= 0)
					return realLen;

				if (buffer == null)
					return realLen;

				if (fieldOffset + length > realLen)
					length = realLen - (int)fieldOffset;

				if ((buffer.Length - bufferOffset) < length)
					return 0;

				System.Buffer.BlockCopy(actual, (int)fieldOffset, buffer, bufferOffset, length);
			}
			else
			{
				int realLen = actualLength;

				if (length <= 0)
					return realLen;

				if (buffer == null)
					return realLen;

				if (fieldOffset + length > realLen)
					length = realLen - (int)fieldOffset;

				if ((buffer.Length - bufferOffset) < length)
					return 0;

				conversions[ordinal].CopyBytes(buf, actualOffset + (int)fieldOffset, buffer, bufferOffset, length);
			}

			return length;
		}

		public override long GetChars(int ordinal, long fieldOffset, char[] buffer, int bufferOffset, int length)
		{
			assertValidColumnOnValidRow(ordinal, "GetChars");

			int offset, len;
			byte[] buf = GetValue(ordinal, out offset, out len);

			// The whole value is decoded with the session encoding before slicing, so fieldOffset
			// and length count characters.
			buf = conversions[ordinal].ReadBytes(buf, offset, len);	// get the memory we want

			int actual = innerConnection.Session.Encoding.GetCharCount(buf);

			if (buffer == null || length <= 0)
				return actual;
			
			if (fieldOffset + length > actual)
				length = actual - (int)fieldOffset;

			Array.Copy(innerConnection.Session.Encoding.GetChars(buf), (int)fieldOffset, buffer, bufferOffset, length);
			
			return length;
		}

		public PgSqlRowType GetPgSqlRowType(int ordinal)
		{
			assertValidColumnIndex(ordinal);
			
			// Loads the row type described by the column's TypeOid through the connection. This
			// needs no current row.
			return PgSqlRowType.LoadRowType(resultSet.FieldAt(ordinal).TypeOid, connection);
		}
		
		public PgSqlRowType GetPgSqlRowType(string name)
		{
			return GetPgSqlRowType(GetOrdinal(name));
		}

		public PgSqlBlob GetPgSqlBlob(int ordinal)
		{
			assertValidColumnOnValidRow(ordinal, "GetPgSqlBlob");

			int offset, length;
			byte[] buf = GetValue(ordinal, out offset, out length);

			if (length == -1 || length == 0)
				return null;
			else
				return new PgSqlBlob(conversions[ordinal].ReadBytes(buf, offset, length));
		}

		public PgSqlBlob GetPgSqlBlob(string name)
		{
			return GetPgSqlBlob(GetOrdinal(name));
		}

		public PgSqlText GetPgSqlText(int ordinal)
		{
			assertValidColumnOnValidRow(ordinal, "GetPgSqlText");

			int offset, length;
			byte[] buf = GetValue(ordinal, out offset, out length);

			if (length == -1 || length == 0)
				return null;
			else
				return new PgSqlText(conversions[ordinal].ReadString(buf, offset, length));
		}

		public PgSqlText GetPgSqlText(string name)
		{
			return GetPgSqlText(GetOrdinal(name));
		}

		public PgSqlBox GetPgSqlBox(int ordinal)
		{
			assertValidColumnOnValidRow(ordinal, "GetPgSqlBox");

			int offset, length;
			byte[] buf = GetValue(ordinal, out offset, out length);

			if (length == -1 || length == 0)
				return PgSqlBox.Null;
			else
				return conversions[ordinal].ReadBox(buf, offset, length);
		}
		
		public PgSqlBox GetPgSqlBox(string name)
		{
			return GetPgSqlBox(GetOrdinal(name));
		}

		public PgSqlCircle GetPgSqlCircle(int ordinal)
		{
			assertValidColumnOnValidRow(ordinal, "GetPgSqlCircle");

			int offset, length;
			byte[] buf = GetValue(ordinal, out offset, out length);

			if (length == -1 || length == 0)
				return PgSqlCircle.Null;
			else
				return conversions[ordinal].ReadCircle(buf, offset, length);
		}
		
		public PgSqlCircle GetPgSqlCircle(string name)
		{
			return GetPgSqlCircle(GetOrdinal(name));
		}

		public PgSqlInterval GetPgSqlInterval(int ordinal)
		{
			assertValidColumnOnValidRow(ordinal, "GetPgSqlInterval");

			int offset, length;
			byte[] buf = GetValue(ordinal, out offset, out length);

			if (length == -1 || length == 0)
				return PgSqlInterval.Null;
			else
				return conversions[ordinal].ReadInterval(buf, offset, length);
		}
		
		public PgSqlInterval GetPgSqlInterval(string name)
		{
			return GetPgSqlInterval(GetOrdinal(name));
		}

		public PgSqlTimeStamp GetPgSqlTimeStamp(int ordinal)
		{
			assertValidColumnOnValidRow(ordinal, "GetPgSqlTimeStamp");

			int offset, length;
			byte[] buf = GetValue(ordinal, out offset, out length);

			if (length == -1 || length == 0)
				return PgSqlTimeStamp.Null;
			else
				return conversions[ordinal].ReadTimeStamp(buf, offset, length);
		}
		
		public PgSqlTimeStamp GetPgSqlTimeStamp(string name)
		{
			return GetPgSqlTimeStamp(GetOrdinal(name));
		}
		
		public PgSqlLSeg GetPgSqlLSeg(int ordinal)
		{
			assertValidColumnOnValidRow(ordinal, "GetPgSqlLSeg");

			int offset, length;
			byte[] buf = GetValue(ordinal, out offset, out length);

			if (length == -1 || length == 0)
				return PgSqlLSeg.Null;
			else
				return conversions[ordinal].ReadLSeg(buf, offset, length);
		}
		
		public PgSqlLSeg GetPgSqlLSeg(string name)
		{
			return GetPgSqlLSeg(GetOrdinal(name));
		}
		
		public System.Collections.BitArray GetBitArray(int ordinal)
		{
			assertValidColumnOnValidRow(ordinal, "GetBitArray");

			int offset, length;
			byte[] buf = GetValue(ordinal, out offset, out length);

			if (length == -1 || length == 0)
				return null;
			else
				return conversions[ordinal].ReadBitArray(buf, offset, length);
		}
		
		public System.Collections.BitArray GetBitArray(string name)
		{
			return GetBitArray(GetOrdinal(name));
		}
		
		public PgSqlPath GetPgSqlPath(int ordinal)
		{
			assertValidColumnOnValidRow(ordinal, "GetPgSqlPath");

			int offset, length;
			byte[] buf = GetValue(ordinal, out offset, out length);

			if (length == -1 || length == 0)
				return PgSqlPath.Null;
			else
				return conversions[ordinal].ReadPath(buf, offset, length);
		}
		
		public PgSqlPath GetPgSqlPath(string name)
		{
			return GetPgSqlPath(GetOrdinal(name));
		}
		
		public PgSqlRow GetPgSqlRow(int ordinal)
		{
			assertValidColumnOnValidRow(ordinal, "GetPgSqlRow");

			int offset, length;
			byte[] buf = GetValue(ordinal, out offset, out length);

			if (length == -1 || length == 0)
				return null;
			else
				return conversions[ordinal].ReadRow(buf, offset, length);
		}
		
		public PgSqlRow GetPgSqlRow(string name)
		{
			return GetPgSqlRow(GetOrdinal(name));
		}

		public PgSqlCursor GetPgSqlCursor(int ordinal)
		{
			assertValidColumnOnValidRow(ordinal, "GetPgSqlCursor");

			int offset, length;
			byte[] buf = GetValue(ordinal, out offset, out length);

			if (length == -1 || length == 0)
				return null;
			else
				return new PgSqlCursor(conversions[ordinal].ReadString(buf, offset, length), connection);
		}
		
		public PgSqlCursor GetPgSqlCursor(string name)
		{
			return GetPgSqlCursor(GetOrdinal(name));
		}
			
		public PgSqlPoint GetPgSqlPoint(int ordinal)
		{
			assertValidColumnOnValidRow(ordinal, "GetPgSqlPoint");

			int offset, length;
			byte[] buf = GetValue(ordinal, out offset, out length);

			if (length == -1 || length == 0)
				return PgSqlPoint.Null;
			else
				return conversions[ordinal].ReadPoint(buf, offset, length);
		}

		public PgSqlPoint GetPgSqlPoint(string name)
		{
			return GetPgSqlPoint(GetOrdinal(name));
		}
		
		public PgSqlPolygon GetPgSqlPolygon(int ordinal)
		{
			assertValidColumnOnValidRow(ordinal, "GetPgSqlPolygon");

			int offset, length;
			byte[] buf = GetValue(ordinal, out offset, out length);

			if (length == -1 || length == 0)
				return PgSqlPolygon.Null;
			else
				return conversions[ordinal].ReadPolygon(buf, offset, length);
		}
		
		public PgSqlPolygon GetPgSqlPolygon(string name)
		{
			return GetPgSqlPolygon(GetOrdinal(name));
		}

		public PgSqlArray GetPgSqlArray(int ordinal)
		{
			assertValidColumnOnValidRow(ordinal, "GetPgSqlArray");

			int offset, length;
			byte[] buf = GetValue(ordinal, out offset, out length);

			if (length == -1 || length == 0)
				return PgSqlArray.Null;
			else
				return conversions[ordinal].ReadArray(buf, offset, length);
		}

		public PgSqlArray GetPgSqlArray(string name)
		{
			return GetPgSqlArray(GetOrdinal(name));
		}

		public PgSqlLargeObject GetPgSqlLargeObject(int ordinal)
		{
			assertValidColumnOnValidRow(ordinal, "GetPgSqlLargeObject");

			int offset, length;
			byte[] buf = GetValue(ordinal, out offset, out length);

			// The column's 32-bit integer value is passed with the connection to build the large
			// object.
			if (length == -1 || length == 0)
				return PgSqlLargeObject.Null;
			else
				return new PgSqlLargeObject(connection, conversions[ordinal].ReadInt32(buf, offset, length));
		}

		public PgSqlLargeObject GetPgSqlLargeObject(string name)
		{
			return GetPgSqlLargeObject(GetOrdinal(name));
		}

		public override Object GetValue(int ordinal)
		{
			assertValidColumnOnValidRow(ordinal, "GetValue");

			// A reader without converters, as before FetchRows, cannot decode values.
			if (conversions == null || conversions.Length == 0)
				throw new PgSqlException(ErrorMessages.GetString("CannotConvert"));

			int offset, length;
			byte[] buf = GetValue(ordinal, out offset, out length);

			// SQL NULL, a missing buffer and a converter that returns null all give DBNull.
			if (length == -1 || buf == null)
				return System.DBNull.Value;

			object val = conversions[ordinal].ReadValue(buf, offset, length);

			if (val == null)
				return System.DBNull.Value;

			return val;
		}

		public override int GetValues(object[] values)
		{
			AssertReaderIsOpen("GetValues");
			AssertReaderHasData();

			int length = FieldCount;

			if (values.Length < length)
				length = values.Length;

			for (int i = 0; i < length; i++)
				values[i] = GetValue(i);

			return length;
		}
		// end of Accessors

		// Accessors
		protected override bool IsValidRow
		{
			get { return !resultSet.IsEmpty(); }
		}

		public override int RecordsAffected
		{
			get { return recordsAffected; }
		}
		
		public override bool HasRows
		{
			get { return !resultSet.IsEmpty(); }
		}
		
		public override bool EndOfData
		{
			// The data counts as ended when the reader is closed, nothing is buffered, or Read has
			// returned false.
			get { return IsClosed || resultSet.RowCount() == 0 || fetchingEnded; }
		}
		
		public override int FieldCount
		{
			get
			{
				AssertReaderIsOpen("FieldCount");
				return resultSet.ColumnCount;
			}
		}
		// end of Accessors

		/// <summary>
		/// Detect if the client uses Hand-Made cursor scheme.
		/// </summary>
		internal void ParseCommandStatements()
		{
			// Collects every SELECT statement in the command text, each ended by a semicolon or the
			// end of text, as one cursor command per result set.
			Lexer lexer = new Lexer(this.fetchCommandText, TokenCodes.KeywordCodes, TokenCodes.SymbolCodes, LexerBehavior.OmitComment | LexerBehavior.QuotedIdent);

			string fetch = string.Empty;
			ArrayList statements = new ArrayList();

			bool curstat = false;
			Token token;
			do
			{
				token = lexer.GetNextToken();

				if(token.Id == TokenCodes.Semicolon)
				{
					curstat = false;

					if(fetch != string.Empty)
					{
						statements.Add(fetch);
						fetch = string.Empty;
					}
				}
				// Tokens are appended without separators, so the stored SELECT text is rebuilt from
				// token values only.
				if (token.Id == TokenCodes.Select)
				{
					curstat = true;
					fetch += token.Value;
				}
				else if(curstat)
				{
					fetch += token.Value;
				}
			}while(token.Type != TokenType.End);

			// Text after the last SELECT with no closing semicolon still counts as a statement.
			// "SELECT a FROM t; UPDATE x; SELECT b FROM u" gives two entries.
			bool has_additional = ( fetch != string.Empty );
			// The list is set only when at least one SELECT was found, leaving it null otherwise.
			if (statements.Count >= 1 || has_additional)
			{
				if( fetch != string.Empty)
					statements.Add(fetch);

				this.cursorCommands = new string[statements.Count];
				statements.CopyTo(this.cursorCommands, 0);
			}
		}
	}
}
