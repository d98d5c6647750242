/*
 * Builds PostgreSQL insert, update, delete and refresh commands on top of the common command
 * builder. When quoting is on, identifiers are quoted with double quotes part by part. Parameters
 * are named p1, p2 and so on, with a ':' placeholder. When a data adapter raises RowUpdating and
 * the handler generates the command, a RETURNING clause is appended for inserts or updates if
 * RefreshMode asks for it, so refreshed values come back with the statement. Parameter types come
 * from schema rows, and geometric, bytea and row-type columns are marked long in the schema table.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.ComponentModel;
using System.Runtime.InteropServices;

using Devart.Common;

namespace Devart.Data.PostgreSql
{
	[ResourceKey("DbCommandBuilder_Description")]
	[ComVisible(true)]
	public class PgSqlCommandBuilder : Devart.Common.DbCommandBuilder
	{
        public PgSqlCommandBuilder()
		{
			QuotePrefix = "\"";
			QuoteSuffix = "\"";

			UseCatalog = false;
        }

		/// <summary>
		/// Goes through the DataAdapter setter below, so the RowUpdating hookup is handled there.
		/// </summary>
		public PgSqlCommandBuilder(PgSqlDataAdapter adapter) : this()
		{
			this.DataAdapter = adapter;
        }

		#region Protected

		private void HandleRowUpdating(object sender, PgSqlRowUpdatingEventArgs e)
		{
			// Only a command the base handler creates in this call gets the RETURNING clause; a
			// command the caller supplied is left alone.
			bool autoCommand = (e.Command == null);

			RowUpdatingHandler(sender, e);

			if (autoCommand && e.Command != null)
			{
				// Example: an update with RefreshMode holding AfterUpdate but not AfterInsert is
				// refreshed, while an insert is not.
				if (e.StatementType == StatementType.Update && (RefreshMode & RefreshRowMode.AfterUpdate) != 0 ||
					e.StatementType == StatementType.Insert && (RefreshMode & RefreshRowMode.AfterInsert) != 0)
				{
					AddRefreshSql(e.Command, e.StatementType);
				}
			}
		}

		protected override void AddRefreshSql(IDbCommand command, string[] fields, bool useColumnsForParameterNames, StatementType statementType)
		{
			// A known, nonempty server version whose normalized string compares below 08.02 gets
			// no clause; an unknown version is not filtered out.
			if (command != null && command.Connection != null && ((PgSqlConnection)command.Connection).ServerVersion != null && 
				((PgSqlConnection)command.Connection).ServerVersion != string.Empty && PgSqlConverter.NormalizeVersion(((PgSqlConnection)command.Connection).ServerVersion).CompareTo("08.02") < 0)
				return;			
			StringBuilder sb = new StringBuilder();
			ArrayList refList = new ArrayList();
			int count = 0;
			
			// Without schema rows, no clause is added at all.
			BuildSchema(true);
			if (this.schemaRows == null)
				return;
			
			sb.Append(" RETURNING ");
			
			// Explicit refreshing fields win. Blank entries are skipped and only counted entries
			// get a comma, so a, blank, b gives RETURNING a, b.
			if (this.refreshingFieldsList != null && this.refreshingFieldsList.Length > 0)
			{
				for (int i = 0; i < this.refreshingFieldsList.Length; i++)
				{
					if (this.refreshingFieldsList[i].Trim() == string.Empty)
						continue;

					if (count > 0)
						sb.Append(", ");

					if (this.Quoted)
						sb.Append(this.QuoteIdentifier(this.refreshingFieldsList[i]));
					else
						sb.Append(this.refreshingFieldsList[i]);

					count++;
				}
			}
			else
			{
				// Otherwise every schema column with a base column is listed by ColumnName; with
				// none, the clause is RETURNING *.
				for (int i = 0; i < this.schemaRows.Length; i++)
				{
					DataRow datarow = this.schemaRows[i];
					if (datarow != null && Convert.ToString(datarow["BaseColumnName"]) != "")
						refList.Add(datarow);
				}

				if (refList.Count == 0)
					sb.Append("*");
				else
				{
					for (int i = 0; i < refList.Count; i++)
					{
						DataRow datarow = (DataRow)refList[i];
						string name = (string)datarow["ColumnName"];

						if (i > 0)
							sb.Append(", ");

						if (this.Quoted)
							sb.Append(this.QuoteIdentifier(name));
						else
							sb.Append(name);
					}
				}
			}
			
			// Appended to the end of the command text already built.
			command.CommandText += sb.ToString();
		}


		protected override void AddRefreshSql(IDbCommand command, bool useColumnsForParameterNames, StatementType statementType)
		{
			this.AddRefreshSql(command, null, useColumnsForParameterNames, statementType);
		}

		protected override void AddRefreshSql(IDbCommand command, StatementType statementType)
		{
			this.AddRefreshSql(command, null, false, statementType);
		}

		protected override void SetRowUpdatingHandler(System.Data.Common.DbDataAdapter adapter)
		{
			// Toggles the hookup: the current adapter is unhooked and any other adapter is hooked.
			// This is why the DataAdapter setter calls it before changing the adapter.
			if (adapter != null)
			{
				if (adapter == this.DataAdapter)
					((PgSqlDataAdapter)adapter).RowUpdating -= new PgSqlRowUpdatingEventHandler(HandleRowUpdating);
				else
					((PgSqlDataAdapter)adapter).RowUpdating += new PgSqlRowUpdatingEventHandler(HandleRowUpdating);
			}
		}

		protected override void ApplyParameterInfo(DbParameter parameter, DataRow datarow, StatementType statementType, bool whereClause)
		{
			var p = (PgSqlParameter)parameter; 

			Object providerType = datarow["ProviderType", DataRowVersion.Default];
			// On Mono with null mapping, the provider type is replaced by a fixed oid.
			if (Utils.MonoDetected && parameter.SourceColumnNullMapping)
				providerType = 23;
			if (providerType is int) 
			{
				int iPgType = (int)providerType;
				PgSqlType pgType;

				// Unknown oids fall back to VarChar, and a row type also needs its cached row
				// type. This path returns without setting Scale.
				if (OidTypeMapper.IsKnownType(iPgType))
					pgType = OidTypeMapper.GetSqlType(iPgType);
				else
					pgType = PgSqlType.VarChar;

				p.PgSqlType = pgType;

				if (pgType == PgSqlType.Row)
					p.RowType = PgSqlRowType.GetCachedRowTypeByOid(iPgType);
				return;
			}
			else
			{
				// Without an integer provider type, the CLR DataType is mapped instead; on any
				// failure the parameter is reset.
				try {
					providerType = datarow["DataType", DataRowVersion.Default];
					p.PgSqlType = PgSqlConverter.GetPgSqlTypeFromClr((Type)providerType);
				}
				catch {
					p.ResetState();
				}
			}
			p.Scale = (byte)Convert.ToInt32(datarow["NumericScale"]);
		}

		#endregion

        #region НК методы

		public static void DeriveParameters(PgSqlCommand command)
		{
			// A null command throws; otherwise the parameters are cleared only when ParameterCheck
			// is off, and are kept as they are when it is on.
			if (command == null)
				throw new ArgumentNullException();

			// clear parameters first
			if (!command.ParameterCheck)
			{
				command.Parameters.Clear();
				command.ResetParameters();
			}
		}
        protected override bool IsValidQuote(string quote, bool prefix)
		{
			// Only a double quote is accepted, as prefix or suffix.
			return quote == "\"";
		}

		/// <summary>
		/// Example: ordinal 3 gives p3 and the placeholder :p3.
		/// </summary>
		protected override string GetParameterName(int parameterOrdinal)
		{
			return "p" + parameterOrdinal.ToString(CultureInfo.CurrentCulture);
		}

		protected override string GetParameterName(string parameterName)
		{
			return parameterName;
		}

		protected override string GetParameterPlaceholder(int parameterOrdinal)
		{
			return ":" + GetParameterName(parameterOrdinal);
		}

		public override string QuoteIdentifier(string unquotedIdentifier)
		{
			Utils.CheckArgumentNull(unquotedIdentifier, "unquotedIdentifier");

			// With no quote characters or an empty identifier, the input comes back unchanged.
			if (Utils.IsEmpty(this.QuotePrefix) || Utils.IsEmpty(this.QuoteSuffix) || Utils.IsEmpty(unquotedIdentifier))
				return unquotedIdentifier;
			StringBuilder builder = new StringBuilder();

			// Each dot-separated part is handled on its own. With Quoted set, schema.tbl becomes
			// "schema"."tbl" and a"b becomes "a""b"; with Quoted off, the parts are joined back
			// unchanged.
			string[] parts = unquotedIdentifier.Split('.');

			for (int i = 0; i < parts.Length; i++)
			{
				string part = parts[i];
				
				// A part that is already fully quoted is appended as it is; an empty part or a
				// lone quote is quoted like any other.
				if (i > 0)
					builder.Append(".");
				if (part.Length < 2 || part[0] != this.QuotePrefix[0] || part[part.Length - 1] != this.QuoteSuffix[0])
				{
					if (this.Quoted)
						builder.Append(this.QuotePrefix + parts[i].Replace("\"", "\"\"") + this.QuoteSuffix);
					else
						builder.Append(parts[i]);
				}
				else
					builder.Append(part);
			}

			return builder.ToString();
		}

		public override string UnquoteIdentifier(string quotedIdentifier)
		{
			Utils.CheckArgumentNull(quotedIdentifier, "quotedIdentifier");

			if (this.Quoted)
			{
				// When Quoted is set, the input must start and end with the quotes or
				// ArgumentException is thrown. One pair is stripped and doubled quotes collapse,
				// so "a""b" gives a"b.
				if (quotedIdentifier.Length < 2 || 
					!quotedIdentifier.StartsWith(this.QuotePrefix) ||
					!quotedIdentifier.EndsWith(this.QuoteSuffix))
					throw new ArgumentException(ErrorMessages.GetString("IdentifierIsNotQuoted"));

				string trimmed = quotedIdentifier.Substring(this.QuotePrefix.Length, quotedIdentifier.Length - this.QuotePrefix.Length - this.QuoteSuffix.Length);

				return trimmed.Replace("\"\"", "\"");
			}
			else
				return quotedIdentifier;
		}		

		#endregion

		#region Base collection methods

		/// <summary>
		/// The typed Get...Command members only cast what the base builder returns.
		/// </summary>
		public new PgSqlCommand GetInsertCommand()
		{
			return (PgSqlCommand)base.GetInsertCommand();
		}

		public new PgSqlCommand GetInsertCommand(bool useColumnsForParameterNames)
		{
			return (PgSqlCommand)base.GetInsertCommand(useColumnsForParameterNames);
		}
		
		public new PgSqlCommand GetInsertCommand(string[] fields, bool useColumnsForParameterNames)
		{
			return (PgSqlCommand)base.GetInsertCommand(fields, useColumnsForParameterNames);
		}

		public new PgSqlCommand GetRefreshCommand()
		{
			return (PgSqlCommand)base.GetRefreshCommand();
		}

		public new PgSqlCommand GetRefreshCommand(bool useColumnsForParameterNames)
		{
			return (PgSqlCommand)base.GetRefreshCommand(useColumnsForParameterNames);
		}
		
		public new PgSqlCommand GetRefreshCommand(string[] fields, bool useColumnsForParameterNames)
		{
			return (PgSqlCommand)base.GetRefreshCommand(fields, useColumnsForParameterNames);
		}
		
		public new PgSqlCommand GetUpdateCommand()
		{
			return (PgSqlCommand)base.GetUpdateCommand();
		}

		public new PgSqlCommand GetUpdateCommand(bool useColumnsForParameterNames)
		{
			return (PgSqlCommand)base.GetUpdateCommand(useColumnsForParameterNames);
		}
		
		public new PgSqlCommand GetUpdateCommand(string[] fields, bool useColumnsForParameterNames)
		{
			return (PgSqlCommand)base.GetUpdateCommand(fields, useColumnsForParameterNames);
		}

		public new PgSqlCommand GetDeleteCommand()
		{
			return (PgSqlCommand)base.GetDeleteCommand();
		}

		public new PgSqlCommand GetDeleteCommand(bool useColumnsForParameterNames)
		{
			return (PgSqlCommand)base.GetDeleteCommand(useColumnsForParameterNames);
		}
		
		#endregion

		protected override DataTable GetSchemaTable(DbCommand srcCommand)
		{
			DataTable schemaTable = base.GetSchemaTable(srcCommand);

			// ProviderType values not named in PgSqlType are taken as oids, and a row with a
			// cached row type for that oid is marked long; other rows keep their IsLong.
			foreach (DataRow row in schemaTable.Rows)
			{
				var type = (PgSqlType)row["ProviderType"];
				if (Enum.IsDefined(typeof(PgSqlType), type))
				{
					row["IsLong"] = 
						type == PgSqlType.Path || 
						type == PgSqlType.Point || 
						type == PgSqlType.Polygon || 
						type == PgSqlType.Circle || 
						type == PgSqlType.Box || 
						type == PgSqlType.LSeg || 
						type == PgSqlType.Line || 
						type == PgSqlType.ByteA;
				}
				else if (PgSqlRowType.GetCachedRowTypeByOid((int)type) != null)
				{
					row["IsLong"] = true;
				}
			}
			
			return schemaTable;
		}

		[DefaultValue(null)]
		[ResourceKey("DbCommandBuilder_DataAdapter")]
		public new PgSqlDataAdapter DataAdapter
		{
			get { return (PgSqlDataAdapter)base.DataAdapter; }
			set
			{
				// On Mono the handler swap is done here. The old adapter is unhooked while still
				// current and then cleared, and the new one is hooked before it is assigned, so
				// SetRowUpdatingHandler subscribes it.
				if (Utils.MonoDetected)
				{
					if (this.DataAdapter != value)
					{
						this.RefreshSchema();

						if (base.DataAdapter != null)
						{
							SetRowUpdatingHandler(base.DataAdapter);
							base.DataAdapter = null;
						}

						if (value != null)
						{
							SetRowUpdatingHandler(value);
							base.DataAdapter = value;
						}
					}
				}
				else
				{
					base.DataAdapter = value;
				}
			}
		}

		public new string KeyFields
		{
			get { return base.KeyFields; }
			set { base.KeyFields = value; }
		}

		public new string UpdatingTable
		{
			get { return base.UpdatingTable; }
			set { base.UpdatingTable = value; }
		}

		[Category("Update")]
		[ResourceKey("DbCommandBuilder_UpdatingFields")]
		[MergableProperty(false)]
		public override string UpdatingFields
		{
			get
			{
				if (updatingFieldsList == null)
					return string.Empty;

				// Fields are kept as a list and shown joined with semicolons.
				return string.Join(";", updatingFieldsList);
			}
			set
			{
				// Only a real change is applied. An empty value clears the list; otherwise the
				// value is split with double quotes respected, and the schema is refreshed.
				if (this.UpdatingFields != value)
				{
					if (Utils.IsEmpty(value))
						updatingFieldsList = null;
					else
						updatingFieldsList = Utils.SplitItems(value, this.QuoteSymbols);

					RefreshSchema();
				}
			}
		}

		protected override char[] QuoteSymbols
		{
			get
			{
				// A new array is made on each call, so changing it affects no other caller.
				return new char[] { '\"' };
			}
		}

		[ResourceKey("DbCommandBuilder_RefreshingFields")]
		[MergableProperty(false)]
		[Category("Update")]
		public override string RefreshingFields
		{
			get { return base.RefreshingFields; }
			set { base.RefreshingFields = value; }
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		[Browsable(false)]
		[DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden)]
		public override string CatalogSeparator
		{
			get { return base.CatalogSeparator; }
			set { base.CatalogSeparator = value; }
		}

		[DefaultValue(false)]
		public override bool UseCatalog 
		{
			get { return base.UseCatalog; }
			set { base.UseCatalog = value; }
		}
    }
}
