#pragma warning disable 1591

using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Runtime.InteropServices;
using System.Security;
using Devart.Common;

namespace Devart.Data.PostgreSql
{

/// <include file='Doc/PgSqlDataAdapter.xml' path='docs/class[@name="PgSqlDataAdapter"]/doc/*' />
	[DefaultEvent("RowUpdated")]
	[DesignTimeVisible(true)]
	[ToolboxItem(true)]
	[ResourceKey("DbDataAdapter_Description")]
	[ComVisible(true)]
	public class PgSqlDataAdapter : Devart.Common.DbDataAdapter, IDbDataAdapter, ICloneable
	{
		private PgSqlCommand selectCommand;
		private PgSqlCommand insertCommand;
		private PgSqlCommand updateCommand;
		private PgSqlCommand deleteCommand;

		private static readonly object	EVENT_ROWUPDATED = new object();
		private static readonly object	EVENT_ROWUPDATING = new object();
		
		private ArrayList			   batch;

		private DataColumn			   oidColumn;

		/// <include file='Doc/PgSqlDataAdapter.xml' path='docs/event[@name="RowUpdating"]/doc/*' />
		[ResourceKey("DbDataAdapter_RowUpdating")]
		public event PgSqlRowUpdatingEventHandler RowUpdating
		{
			add    { Events.AddHandler(EVENT_ROWUPDATING, value); }
			remove { Events.RemoveHandler(EVENT_ROWUPDATING, value); }
		}

		/// <include file='Doc/PgSqlDataAdapter.xml' path='docs/event[@name="RowUpdated"]/doc/*' />
		[ResourceKey("DbDataAdapter_RowUpdated")]
		public event PgSqlRowUpdatedEventHandler RowUpdated
		{
			add    { Events.AddHandler(EVENT_ROWUPDATED, value); }
			remove { Events.RemoveHandler(EVENT_ROWUPDATED, value); }
		}

		/// <summary>
		/// Defaults to 1. The setter stores any value without a range check.
		/// </summary>
		private int updateBatchSize = 1;

/// <include file='Doc/PgSqlDataAdapter.xml' path='docs/property[@name="UpdateBatchSize"]/doc/*' />
		[Browsable(true)]
		public override int UpdateBatchSize
		{
			get { return updateBatchSize; }
			set { updateBatchSize = value; }
		}

		/// <summary>
		/// Returns the first command connection that is not null, trying select, insert, update and
		/// delete in that order. Returns null when no command has a connection.
		/// </summary>
		private PgSqlConnection GetConnection()
		{
			if (selectCommand != null && selectCommand.Connection != null)
				return selectCommand.Connection;
			if (insertCommand != null && insertCommand.Connection != null)
				return insertCommand.Connection;
			if (updateCommand != null && updateCommand.Connection != null)
				return updateCommand.Connection;
			if (deleteCommand != null && deleteCommand.Connection != null)
				return deleteCommand.Connection;
			return null;
		}

#region IDbDataAdapter implementation
		IDbCommand IDbDataAdapter.SelectCommand {
			get {
				return SelectCommand;
			}
			set {
				SelectCommand = (PgSqlCommand)value;
			}
		}
		/// <summary>
		/// Gets or sets the PgSqlCommand for selecting records in the database.
		/// </summary>
		[ResourceKey("DbDataAdapter_SelectCommand")]
		[MergableProperty(false)]
		[Category("Fill")]
		/// <include file='Doc/PgSqlDataAdapter.xml' path='docs/property[@name="SelectCommand1"]/doc/*' />
		public PgSqlCommand SelectCommand
		{
			get { return selectCommand; }
			set { selectCommand = value; }
		}

		[Browsable(false)]
		[MergableProperty(false)]
		/// <include file='Doc/PgSqlDataAdapter.xml' path='docs/property[@name="TableMappings1"]/doc/*' />
		public new DataTableMappingCollection TableMappings
		{
			get { return base.TableMappings; }
		}

		/// <summary>
		/// Is true if tableMappings collection not null or empty
		/// </summary>
		private bool IsTableMappingsFilled()
		{
			return (TableMappings != null && TableMappings.Count > 0);
		}

		IDbCommand IDbDataAdapter.InsertCommand {
			get {
				return InsertCommand;
			}
			set {
				InsertCommand = (PgSqlCommand)value;
			}
		}
		/// <include file='Doc/PgSqlDataAdapter.xml' path='docs/property[@name="InsertCommand"]/doc/*' />
		[MergableProperty(false)]
		[ResourceKey("DbDataAdapter_InsertCommand")]
		[Category("Update")]
		public PgSqlCommand InsertCommand
		{
			get { return insertCommand; }
			set { insertCommand = value; }
		}
		IDbCommand IDbDataAdapter.UpdateCommand {
			get {
				return UpdateCommand;
			}
			set {
				UpdateCommand = (PgSqlCommand)value;
			}
		}
		/// <summary>
		/// Gets or sets a PgSqlCommand for updating records in the database.
		/// </summary>
		[MergableProperty(false)]
		[Category("Update")]
		[ResourceKey("DbDataAdapter_UpdateCommand")]
		/// <include file='Doc/PgSqlDataAdapter.xml' path='docs/property[@name="UpdateCommand"]/doc/*' />
		public PgSqlCommand UpdateCommand
		{
			get { return updateCommand; }
			set { updateCommand = value; }
		}
		IDbCommand IDbDataAdapter.DeleteCommand {
			get {
				return DeleteCommand;
			}
			set {
				DeleteCommand = (PgSqlCommand)value;
			}
		}
		/// <include file='Doc/PgSqlDataAdapter.xml' path='docs/property[@name="DeleteCommand"]/doc/*' />
		[MergableProperty(false)]
		[Category("Update")]
		[ResourceKey("DbDataAdapter_DeleteCommand")]
		public PgSqlCommand DeleteCommand
		{
			get { return deleteCommand; }
			set { deleteCommand = value; }
		}

#endregion IDbDataAdapter implementation

/// <include file='Doc/PgSqlDataAdapter.xml' path='docs/method[@name="PgSqlDataAdapter"]/doc/*' />
		public PgSqlDataAdapter() : base()
		{
		}

		private bool insertCommandAssigned = false;
		private bool updateCommandAssigned = false;
		private bool deleteCommandAssigned = false;
		private bool selectCommandAssigned = false;

		private bool IsSelectCommandAssigned()
		{
			return selectCommandAssigned || (SelectCommand != null);
		}

		private bool IsUpdateCommandAssigned()
		{
			return updateCommandAssigned || (UpdateCommand != null);
		}

		private bool IsInsertCommandAssigned()
		{
			return insertCommandAssigned || (InsertCommand != null);
		}

		private bool IsDeleteCommandAssigned()
		{
			return deleteCommandAssigned || (DeleteCommand != null);
		}

/// <include file='Doc/PgSqlDataAdapter.xml' path='docs/method[@name="PgSqlDataAdapter(PgSqlCommand)"]/doc/*' />
		public PgSqlDataAdapter(PgSqlCommand selectCommand) : this()
		{
			this.SelectCommand = selectCommand;
		}

/// <include file='Doc/PgSqlDataAdapter.xml' path='docs/method[@name="PgSqlDataAdapter(String,String)"]/doc/*' />
		public PgSqlDataAdapter(string selectCommandText, string selectConnectionString) : this()
		{
			this.SelectCommand = new PgSqlCommand(selectCommandText, new PgSqlConnection(selectConnectionString));
		}

/// <include file='Doc/PgSqlDataAdapter.xml' path='docs/method[@name="PgSqlDataAdapter(String,PgSqlConnection)"]/doc/*' />
		public PgSqlDataAdapter(string selectCommandText, PgSqlConnection selectConnection) : this()
		{
			this.SelectCommand = new PgSqlCommand(selectCommandText, selectConnection);
		}
		#region IDisposable members

		/// <summary>
		/// Releases the unmanaged resources used by the PgSqlDataAdapter.
		/// </summary>			
		/// <include file='Doc/PgSqlDataAdapter.xml' path='docs/method[@name="Dispose"]/doc/*'/>
		protected override void Dispose(bool disposing)
		{
			// Command references are dropped, not disposed. The commands and their connections
			// stay with whoever created them.
			if (disposing)
			{
				selectCommand = null;
				insertCommand = null;
				updateCommand = null;
				deleteCommand = null;
			}			

			base.Dispose(disposing);
		}
		#endregion

		internal int FillFromReader(DataTable table, IDataReader reader)
		{
			// The reader must derive from DbDataReader, or the cast throws InvalidCastException.
			return FillTableBase(table, (IDataReader)(DbDataReader)reader);
		}

		/// <include file='Doc/PgSqlDataAdapter.xml' path='docs/method[@name="CreateRowUpdatingEvent"]/doc/*' />
		override protected RowUpdatingEventArgs
			CreateRowUpdatingEvent(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
		{
			return new PgSqlRowUpdatingEventArgs(dataRow, command, statementType, tableMapping);
		}

		/// <include file='Doc/PgSqlDataAdapter.xml' path='docs/method[@name="CreateRowUpdatedEvent"]/doc/*' />
		override protected RowUpdatedEventArgs
			CreateRowUpdatedEvent(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
		{
			return new PgSqlRowUpdatedEventArgs(dataRow, command, statementType, tableMapping);
		}

		/// <summary>
		/// The name is returned unchanged when there is no table mapping for srcTable or no column
		/// mapping for srcColumn.
		/// </summary>
		internal string MapColumnName(string srcColumn, string srcTable)
		{
			if (srcTable != null && TableMappings.Contains(srcTable))
			{
				DataTableMapping dataTableMapping = TableMappings[srcTable];
				if(dataTableMapping.ColumnMappings.Contains(srcColumn))
				{
					return dataTableMapping.ColumnMappings[srcColumn].DataSetColumn;
				}
			}
			return srcColumn;
		}

		/// <summary>
		/// Raises the RowUpdating event.
		/// </summary>
		/// <param name="value">A PgSqlRowUpdatingEventArgs event data.</param>
		/// <include file='Doc/PgSqlDataAdapter.xml' path='docs/method[@name="OnRowUpdating"]/doc/*' />
		override protected void OnRowUpdating(RowUpdatingEventArgs value)
		{
			PgSqlRowUpdatingEventHandler handler = (PgSqlRowUpdatingEventHandler)Events[EVENT_ROWUPDATING];
			// Handlers are only called with the PostgreSQL-specific arguments.
			// CreateRowUpdatingEvent always creates that type.
			if ((handler != null) && (value is PgSqlRowUpdatingEventArgs)) 
				handler(this, (PgSqlRowUpdatingEventArgs)value);
		}

		/// <summary>
		/// Raises the RowUpdated event.
		/// </summary>
		/// <param name="value">A PgSqlRowUpdatedEventArgs event data.</param>
		/// <include file='Doc/PgSqlDataAdapter.xml' path='docs/method[@name="OnRowUpdated"]/doc/*' />
		override protected void OnRowUpdated(RowUpdatedEventArgs value)
		{
			PgSqlRowUpdatedEventHandler handler = (PgSqlRowUpdatedEventHandler)Events[EVENT_ROWUPDATED];
			if ((handler != null) && (value is PgSqlRowUpdatedEventArgs)) 
				handler(this, (PgSqlRowUpdatedEventArgs)value);
		
			DataRow row = value.Row;
			// After each insert that succeeded, the command's InsertOid is stored in
			// the remembered oid column. AcceptChanges then stops that write from leaving the row
			// Added. This runs after the RowUpdated handlers, so handlers see the row before
			// the oid is set. A batch event of several rows has no single row.
			if (row != null && value.StatementType == StatementType.Insert && value.Errors == null)
			{
				// The check makes sure the remembered column belongs to this row's table, because
				// it may come from a different fill.
				if (row.Table.Columns.IndexOf(oidColumn) >= 0)
				{
					row[oidColumn] = ((PgSqlCommand)value.Command).InsertOid;
					row.AcceptChanges();
				}
			}
		}

		internal int FillTableBase(DataTable table, IDataReader dataReader)
		{
			return Fill(table, dataReader);
		}

		private string GetOidColumn(PgSqlDataReader dR, string srcTable)
		{
			for (int i = 0; i < dR.FieldCount; i++)
			{
				// The raw type oid: the resolved type of an oid field is Int.
				PgSqlType type = (PgSqlType)dR.GetFieldTypeOid(i);
				if (type == PgSqlType.ObjectId)
				{
					return MapColumnName(dR.GetName(i), srcTable);
				}
			}
			return null;
		}

		/// <summary>
		/// Adds or refreshes rows in the DataSet inside the range, starting at the 
		/// specified record and ending at maxRecords, to match those in the 
		/// data source.
		/// </summary>
		/// <param name="dataSet">A DataSet to fill with records and, if necessary, schema.</param>
		/// <param name="srcTable">The name of the source table to use for table mapping.</param>
		/// <param name="dataReader">The DataReader to use to fill the DataSet.</param>
		/// <param name="startRecord">The first record to retrieve.</param>
		/// <param name="maxRecords">The maximum number of records to retrieve.</param>
		/// <returns>Number of rows successfully added to or refreshed in the DataSet.</returns>
		/// <include file='Doc/PgSqlDataAdapter.xml' path='docs/method[@name="ExecuteFill"]/doc/*' />
		protected override int Fill(DataSet dataSet, string srcTable, IDataReader dataReader, int startRecord, int maxRecords)
		{
			// The object id column is found from field metadata alone, before FillDataSet reads
			// the rows. The name returned has already passed through the column mapping.
			string resultOidColumn = GetOidColumn((PgSqlDataReader)dataReader, srcTable);
			int ret = FillDataSet(dataSet, srcTable, dataReader, startRecord, maxRecords);
			// oidColumn belongs to the adapter, and the last Fill overwrites it. It is set to null
			// when the result has no ObjectId field, so later updates write no oid.
			if (resultOidColumn != null)
			{
				DataTable table;
				// Without a mapping for srcTable, the table and column are found by their source
				// names. Otherwise the mapping's DataSetTable and column mapping are used.
				if (srcTable != null && (TableMappings == null ||
                    TableMappings.Count == 0 || !TableMappings.Contains(srcTable)))
                {
					table = dataSet.Tables[srcTable];
					oidColumn = table.Columns[resultOidColumn];
				}
				else
				{
					DataTableMapping tableMapping = TableMappings[srcTable];
					DataTable dataTable = dataSet.Tables[tableMapping.DataSetTable];
					if (tableMapping.ColumnMappings.Contains(resultOidColumn))
						oidColumn = dataTable.Columns[tableMapping.ColumnMappings[resultOidColumn].DataSetColumn];
					else
						oidColumn = dataTable.Columns[resultOidColumn];
				}
			}
			else
				oidColumn = null;
			return ret;
		}

		private int FillDataSet(DataSet dataSet, string srcTable, IDataReader dataReader, int startRecord, int maxRecords)
		{
			if (dataReader is PgSqlDataReader)
			{
				string dstTable = srcTable;
				if (srcTable != null)
				{
					if (TableMappings.Contains(srcTable))
						dstTable = TableMappings[srcTable].DataSetTable;
				}
				DataTable table = dataSet.Tables[dstTable];
				if (table == null)
					table = dataSet.Tables.Add(dstTable);
				return FillFromPgSqlReader(table, (PgSqlDataReader)dataReader, dataSet, srcTable, startRecord, maxRecords);
			}
            return base.Fill(dataSet, srcTable, dataReader, startRecord, maxRecords);
		}

		/// <summary>
		/// Adds or refreshes rows in a specified range in the DataSet to match 
		/// those in the data source using the DataSet and DataTable names.
		/// </summary>
		/// <param name="table">A DataTable to fill with records and, if necessary, schema.</param>
		/// <param name="dataReader">The DataReader to use to fill the DataSet.</param>
		/// <include file='Doc/PgSqlDataAdapter.xml' path='docs/method[@name="Fill2"]/doc/*' />
		protected override int Fill(DataTable table, IDataReader dataReader)
		{
			// A table filled directly uses DefaultSourceTableName as the source table when mapping
			// the object id column name.
			string resultOidColumn = GetOidColumn((PgSqlDataReader)dataReader, DefaultSourceTableName);
			int ret = FillTable(table, dataReader);

			if (resultOidColumn != null)
			{
				if (table.TableName != null && (TableMappings == null ||
                    TableMappings.Count == 0 || !TableMappings.Contains(table.TableName)))
                {
					oidColumn = table.Columns[resultOidColumn];
				}
				else
				{
					// Here only the DataTable is known, so the mapping is found through its
					// DataSetTable name.
					DataTableMapping tableMapping = TableMappings.GetByDataSetTable(table.TableName);
					if (tableMapping.ColumnMappings.Contains(resultOidColumn))
						oidColumn = table.Columns[tableMapping.ColumnMappings[resultOidColumn].DataSetColumn];
					else
						oidColumn = table.Columns[resultOidColumn];
				}
			}
			else
				oidColumn = null;
			return ret;
		}

		private int FillTable(DataTable table, IDataReader dataReader)
		{
			if (dataReader is PgSqlDataReader)
				return FillFromPgSqlReader(table, (PgSqlDataReader)dataReader, null, null, 0, 0);
			return base.Fill(table, dataReader);
		}

		private int FillFromPgSqlReader(DataTable table, PgSqlDataReader reader, DataSet dataSet, string srcTable, int startRecord, int maxRecords)
		{
			int result = 0;
			DataTable	  dataTable		  = null;
			DataTableMapping tableMapping = null;

			// With no source table name, the first table mapping, if any, applies.
			if (srcTable == null && TableMappings.Count > 0)
				tableMapping = TableMappings[0];
			if (tableMapping == null && srcTable != null && TableMappings.Contains(srcTable))
				tableMapping = TableMappings[srcTable];

			dataTable = table;

			Hashtable columnTypeMapping = null;
			bool tableConfigured = false;
			Hashtable inverseColumnMapping = null;

			// Columns are created before the rows are loaded. This way the base fill finds them by
			// name and the composite sub-columns exist when values are copied into them.
			AddReaderColumns(table, reader, tableMapping, ReturnProviderSpecificTypes, inverseColumnMapping, out columnTypeMapping);

			if(dataSet != null)
				result = base.Fill(dataSet, srcTable, reader, startRecord, maxRecords);
			else
				result = base.Fill(table, reader);

			// Load mode is held while sub-column values are written. EndLoadData sits in finally
			// so the table leaves load mode even if a value fails to convert.
			table.BeginLoadData();
			try
			{
				for (int i = 0; i < table.Columns.Count; i++)
				{
					DataColumn col = table.Columns[i];
					// Only top-level composite columns (names without a dot) start an expansion.
					// Nested levels are reached through the recursion in InitializeRowTypeColumns.
					if(columnTypeMapping[col.ColumnName] != null && col.ColumnName.IndexOf('.') < 0)
					{
						string colName = col.ColumnName;
						PgSqlRowType rowType = (PgSqlRowType)columnTypeMapping[colName];
						InitializeRowTypeColumns(colName + ".", col, table, rowType.Attributes, tableConfigured);
					}
				}
			}
			finally
			{
				table.EndLoadData();
			}
			return result;
		}

		/// <summary>
		/// Adds the reader's columns to the data table using the table mapping.
		/// </summary>
		internal static void AddReaderColumns(DataTable table, PgSqlDataReader reader, DataTableMapping tableMapping, bool returnProviderSpecificTypes,
			Hashtable columnMapping, out Hashtable columnTypeMapping)
		{
			bool tableConfigured = false;

			// columnMapping, when given, maps each reader field index to a table column index. It
			// is cleared first so earlier entries do not survive.
			if (columnMapping != null) columnMapping.Clear();

			bool containsUnnamedColumns = false;
			columnTypeMapping = new Hashtable();
			int numOriginalColumns = reader.FieldCount;
			ArrayList adjustedColumnNames = new ArrayList();
			ArrayList adjustedColumnNamesCopy = new ArrayList();

			for (int sourceColumnIndex = 0; sourceColumnIndex < numOriginalColumns; sourceColumnIndex++)
			{
				// generate a unique name in case we need it
				string adjustedColumnName = reader.GetName(sourceColumnIndex);
				// Duplicate detection ignores case because every accepted name is also stored
				// upper-cased in adjustedColumnNamesCopy. The original spelling is kept in
				// adjustedColumnNames, and that spelling becomes the column name. Both lists stay
				// index-aligned with the reader's fields.
				int index = adjustedColumnNamesCopy.IndexOf(adjustedColumnName.ToUpper());
				if(index >= 0)
				{
					// This loop has no upper bound. It ends because only a finite number of names
					// can be taken, so some suffix is always free.
					for(int duplicateID = 1;; duplicateID++)
					{
						string tmp = adjustedColumnName + duplicateID.ToString();
						bool b = false;
						// A candidate name is rejected if it is an existing table column, an
						// earlier adjusted name (case-insensitive) or any reader field name (exact
						// match), including fields not yet processed. The last check stops a
						// rename from taking a name a later field needs. For example, fields
						// "name", "name", "name1" give "name", "name2", "name1".
						if(table.Columns[tmp] != null ||
							adjustedColumnNamesCopy.IndexOf(tmp.ToUpper()) >= 0)
							b = true;
						else
							for(int i = 0; i < numOriginalColumns; ++i)
								if(reader.GetName(i) == tmp)
								{
									b = true;
									break;
								}
						if(!b)
						{
							adjustedColumnName = tmp;
							break;
						}
					}
				}
				adjustedColumnNames.Add(adjustedColumnName);
				adjustedColumnNamesCopy.Add(adjustedColumnName.ToUpper());
			}
			for(int sourceColumnIndex = 0; sourceColumnIndex < numOriginalColumns; sourceColumnIndex++)
			{
				PgSqlType pgSqlType = reader.GetPgSqlType(sourceColumnIndex);

				// look up the corresponding column name in the datatable by checking for a mapping first
				string dataColumnName = (string)adjustedColumnNames[sourceColumnIndex];
				// The mapping is looked up by the adjusted name, so a renamed duplicate such as
				// "name1" can be mapped on its own.
				if (tableMapping != null && (tableMapping.ColumnMappings.Contains(dataColumnName)))
				{
					dataColumnName = tableMapping.ColumnMappings[dataColumnName].DataSetColumn;
				}
				bool mappedColumn = false;

				// possible for table mapping to be inconsistent with actual schema, so we have to check
				int dataColumnIndex = table.Columns.IndexOf(dataColumnName);
				// An existing column with the target name is reused as it is. Its type is not
				// changed, and a composite field that lands on it is not expanded into
				// sub-columns.
				if (dataColumnIndex >= 0)
				{
					// found mapped column, just update the column mapping hashtable
					mappedColumn = true;
					if (columnMapping != null)
					{
						columnMapping[sourceColumnIndex] = dataColumnIndex;
					}
				}

				if (!mappedColumn)
				{
					// couldn't find a mapped column
					if(pgSqlType == PgSqlType.Row)
					{
						// A composite field becomes one column for the whole value plus dotted
						// sub-columns, built recursively. For example, "addr" with attributes
						// "city" and "zip" adds "addr", "addr.city" and "addr.zip".
						// columnTypeMapping records the row type under each composite column name,
						// and the expansion after the fill reads it from there.
						PgSqlRowType rowType = reader.GetPgSqlRowType(sourceColumnIndex);
						columnTypeMapping[dataColumnName] = rowType;
						if (!returnProviderSpecificTypes)
							table.Columns.Add(dataColumnName, PgSqlConverter.GetClrTypeByOid((int)pgSqlType));
						else
							table.Columns.Add(dataColumnName, PgSqlConverter.GetPgSqlTypeByOid((int)pgSqlType));
						if (columnMapping != null)
						{
							columnMapping[sourceColumnIndex] = table.Columns.Count - 1;
						}
						// tableConfigured is false in this method, so expansion happens whenever
						// the reader supplies a row type.
						if (rowType != null && (!tableConfigured || containsUnnamedColumns))
						{
							InitializeRowTypeColumns(dataColumnName + ".", table.Columns, rowType.Attributes, tableConfigured, columnTypeMapping, returnProviderSpecificTypes);
						}
					}
					else
					{
						if (!returnProviderSpecificTypes)
							table.Columns.Add(dataColumnName, PgSqlConverter.GetClrTypeByOid((int)pgSqlType));
						else
							table.Columns.Add(dataColumnName, PgSqlConverter.GetPgSqlTypeByOid((int)pgSqlType));
						if (columnMapping != null)
						{
							columnMapping[sourceColumnIndex] = table.Columns.Count - 1;
						}
					}
				}
			}
		}

		private void InitializeRowTypeColumns(string prefix, DataColumn col, DataTable table, PgSqlAttributeCollection columns, bool tableConfigured)
		{
			for (int i = 0; i < columns.Count; i++)
			{
				PgSqlAttribute attribute = columns[i];
				string name = prefix + attribute.attributeName;
				DataColumn rowTypeColumn = table.Columns[name];

				// Values are copied for scalar attributes and for composite attributes. A
				// composite attribute is then expanded further below.
				if (attribute.RowType == null || attribute.dbType == PgSqlType.Row)
				{
					foreach(DataRow r in table.Rows)
					{
						// Rows whose composite value is DBNull are skipped, so their sub-columns
						// keep their default value. A row left unchanged by the fill stays so.
						if (r[col] != DBNull.Value)
						{
							bool unchanged = r.RowState == DataRowState.Unchanged;
							PgSqlRow row = (PgSqlRow)r[col];
							if (!ReturnProviderSpecificTypes)
								r[rowTypeColumn] = row[attribute];
							else
								r[rowTypeColumn] = row.GetPgSqlValue(attribute);
							if (unchanged)
								r.AcceptChanges();
						}
					}
				}
				if (attribute.RowType != null)
				{
					PgSqlType pgSqlType = attribute.dbType;
					if(pgSqlType == PgSqlType.Row)
						InitializeRowTypeColumns(name + ".", rowTypeColumn, table, attribute.RowType.Attributes, tableConfigured);
				}
			}
			// When tableConfigured is set, the composite column is cleared after expansion, so
			// only the sub-columns carry the data.
			if (tableConfigured)
			{
				foreach(DataRow r in table.Rows)
				{
					if (r[col] != DBNull.Value)
					{
						r[col] = DBNull.Value;
					}
				}
			}
		}

		private static void InitializeRowTypeColumns(string prefix, DataColumnCollection columns,
			PgSqlAttributeCollection rowColumns, bool tableConfigured, Hashtable columnTypeMapping, bool returnProviderSpecificTypes)
		{
			for (int j = 0; j < rowColumns.Count; j++)
			{
				PgSqlAttribute attribute = rowColumns[j];
				// Sub-columns that already exist are kept, so filling the same table again does
				// not add them twice.
				if (columns[prefix + attribute.attributeName] == null)
				{
					if (!returnProviderSpecificTypes)
						columns.Add(prefix + attribute.attributeName, PgSqlConverter.GetClrTypeByOid((int)attribute.DbType));
					else
						columns.Add(prefix + attribute.attributeName, PgSqlConverter.GetPgSqlTypeByOid((int)attribute.DbType));
				}
				// A nested composite is recorded and expanded only when its row type is known. Its
				// sub-columns get the prefix "outer.inner.".
				if (attribute.dbType == PgSqlType.Row && attribute.RowType != null)
				{
					columnTypeMapping[prefix + attribute.attributeName] = attribute.RowType;
					InitializeRowTypeColumns(prefix + attribute.attributeName + ".", columns, attribute.RowType.Attributes, tableConfigured, columnTypeMapping, returnProviderSpecificTypes);
				}
			}
		}

		/// <summary>
		/// Adds command to batch command collection.
		/// </summary>
		/// <param name="command">A command to add to the batch.</param>
		/// <returns>position in the list of the sql statement</returns>
		override protected int AddToBatch(IDbCommand command)
		{
			// AddToBatch, ExecuteBatch and GetBatchedParameter need InitializeBatching to have
			// run. TerminateBatching sets the list back to null.
			if (batch == null)
				throw new ArgumentNullException("batch");

			// Each queued command is a clone, so setting parameters for the next row does not
			// change commands already in the batch.
			return batch.Add(((ICloneable)command).Clone());
		}

		/// <summary>
		/// Clears the batch.
		/// </summary>
		override protected void ClearBatch()
		{
			if (batch != null)
				batch.Clear();
		}

		/// <summary>
		/// Exceutes the batch command
		/// </summary>
		/// <returns>number of rows successfully updated from the batch</returns>
		override protected int ExecuteBatch()
		{
			if (batch == null)
				throw new ArgumentNullException("batch");

			// An empty batch returns 0 without needing a connection.
			if (batch.Count == 0)
				return 0;

			// The connection is taken from the select, insert, update and delete commands, in that
			// order.
			PgSqlConnection conn = GetConnection();

			if (conn == null)
				throw new ArgumentNullException("connection");

			// With protocol 3.0, or when the protocol is undefined, queued commands run one at a
			// time in queued order. The first failure stops the rest.
			if (conn.ProtocolVersion == ProtocolVersion.Ver30 || conn.ProtocolVersion == ProtocolVersion.Undefined)
			{
				int res = 0;
				foreach (IDbCommand command in batch)
				{
					try
					{
						res += command.ExecuteNonQuery();
					}
					catch (Exception exc)
					{
						// Before rethrowing, the inner connection is passed the exception so it
						// can handle a lost connection.
						PgSqlConnectionInternal inner = conn.GetInnerConnection();
						inner.HandleConnectionLoss(exc);
						throw exc;
					}
				}
				return res;
			}

			// Otherwise every command's SQL, with its parameter markers rewritten, is joined with
			// ";" into one text and sent in a single call. For example, two commands "A" and "B"
			// become "A;B".
			PgSqlCommand sqlit = new PgSqlCommand("", conn);
			string sql = "";

			for (int i = 0; i < batch.Count; i++)
			{
				if(i > 0)
					sql += ";";

                // A TableDirect command has no statement text to join. It is rejected before
                // anything is sent.
                if (((PgSqlCommand)batch[i]).CommandType == CommandType.TableDirect)
                    throw new NotSupportedException("TableDirect mode is not supported in ExecuteBatch");

                ((PgSqlCommand)batch[i]).RefreshParameterLists();
                sql += ((PgSqlCommand)batch[i]).RewriteParameterMarkers(((PgSqlCommand)batch[i]).BuildSql(), true);
			}

			sqlit.CommandText = sql;
			try
			{
				return sqlit.ExecuteNonQuery();
			}
			catch(Exception exc)
			{
				PgSqlConnectionInternal inner = conn.GetInnerConnection();
				inner.HandleConnectionLoss(exc);
				throw exc;
			}
		}

		/// <summary>
		/// Retrieves a parameter at the specified index for a command from the
		/// configured Batch.
		/// </summary>
		/// <param name="commandIdentifier">The index of the command from the initialized batch to retrieve the parameter from.</param>
		/// <param name="parameterIndex">The index of the parameter within the command.</param>
		/// <returns>An IDataParameter object.</returns>
		override protected IDataParameter GetBatchedParameter(int commandIdentifier, int parameterIndex)
		{
			if (batch == null)
				throw new ArgumentNullException("batch");

			// commandIdentifier is the position returned by AddToBatch.
			IDbCommand command = (IDbCommand)batch[commandIdentifier];
			return (IDataParameter)command.Parameters[parameterIndex];
		}

		/// <summary>
		/// Terminates the batching process.
		/// </summary>
		override protected void TerminateBatching()
		{
			batch = null;
		}

		/// <summary>
		/// Initializes the batching process.
		/// </summary>
		override protected void InitializeBatching()
		{
			batch = new ArrayList();
		}
	}

	/// <include file='Doc/PgSqlRowUpdatingEventArgs.xml' path='docs/class[@name="PgSqlRowUpdatingEventArgs"]/doc/*'/>
	[ComVisible(true)]
	public class PgSqlRowUpdatingEventArgs : RowUpdatingEventArgs
	{
		/// <include file='Doc/PgSqlRowUpdatingEventArgs.xml' path='docs/event[@name="PgSqlRowUpdatingEventArgs"]/doc/*'/>
		public PgSqlRowUpdatingEventArgs(DataRow row, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
			: base(row, command, statementType, tableMapping)
		{
		}

		/// <include file='Doc/PgSqlRowUpdatingEventArgs.xml' path='docs/property[@name="Command"]/doc/*'/>
		public new PgSqlCommand Command
		{
			get { return (PgSqlCommand)base.Command; }
			set { base.Command = value; }
		}
	}
	/// <include file='Doc/PgSqlRowUpdatedEventArgs.xml' path='docs/class[@name="PgSqlRowUpdatedEventArgs"]/doc/*'/>
	[ComVisible(true)]
	public class PgSqlRowUpdatedEventArgs : RowUpdatedEventArgs
	{
		/// <include file='Doc/PgSqlRowUpdatedEventArgs.xml' path='docs/event[@name="PgSqlRowUpdatedEventArgs"]/doc/*'/>
		public PgSqlRowUpdatedEventArgs(DataRow row, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
			: base(row, command, statementType, tableMapping)
		{
		}

		/// <include file='Doc/PgSqlRowUpdatedEventArgs.xml' path='docs/property[@name="Command"]/doc/*'/>
		public new PgSqlCommand Command
		{
			get { return (PgSqlCommand)base.Command; }
		}
	}
}
#pragma warning restore 1591
