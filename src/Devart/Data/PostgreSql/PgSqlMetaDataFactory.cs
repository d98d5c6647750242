/*
 * Answers GetSchema requests for PostgreSQL metadata by turning a collection name plus positional
 * restriction strings into a DataTable. GetSchema lower-cases the name and dispatches on it: a few
 * collections are built in memory or read from embedded XML resources, while most run one catalog
 * query through ExecMetaData, which fills the numbered {n} placeholders in the SQL from the
 * restrictions array and falls back to per-collection defaults such as '%' or current_schema().
 * ForeignKeyColumns, IndexColumns and Arguments instead read a first result through the Execute
 * helpers and issue follow-up queries per row, and AggregateFunctions patches its rows with extra
 * type-name lookups. Several queries pick catalog columns or functions by comparing the server
 * version string. The Restrictions and MetaDataCollections tables describe the same placeholder
 * positions and counts that the queries use, so they have to change together.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Devart.Common;
using Devart.Data.PostgreSql;

namespace Devart.Data.PostgreSql
{
  /// <summary>
  /// Overrides GetSchema so every collection name is resolved by the switch in this class; the base
  /// constructor receives the metadata resource stream and both server version strings.
  /// </summary>
  internal class PgSqlMetaDataFactory : DbMetaDataFactory
  {
    /// <summary>
    /// Looks up the resource by its full manifest name in this assembly; GetManifestResourceStream
    /// returns null when no resource has that name, and whatever it returns goes straight to the
    /// base constructor.
    /// </summary>
    private static System.IO.Stream GetMetaDataStream() {
      return System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Devart.Data.PostgreSql.MetaData.xml");
    }

    /// <summary>
    /// The stream is opened before the base constructor runs, because the static helper is
    /// evaluated as a constructor argument; the two version strings pass through unchanged.
    /// </summary>
    public PgSqlMetaDataFactory(string serverVersion, string normalizedServerVersion)
      : base(GetMetaDataStream(), serverVersion, normalizedServerVersion)
    {
    }

    /// <summary>
    /// Receives the connection, an internal connection object that this method does not read, the
    /// collection name and an optional array of restrictions, and returns a new table built for
    /// this call.
    /// </summary>
    public override DataTable GetSchema(System.Data.Common.DbConnection connection, DbConnectionInternal connectionInternal, string collectionName, string[] restrictions)
    {
      // A null or empty name is treated as a request for the list of collections, the same result
      // as passing "MetaDataCollections"; the restrictions are passed along, but that builder does
      // not read them.
      if (Utils.IsEmpty(collectionName))
        return GetMetaDataCollections(connection, restrictions);

      // Invariant lower-casing makes the lookup case-insensitive, so "Tables", "TABLES" and
      // "tables" reach the same branch; each case label below must therefore be written in lower
      // case.
      switch (collectionName.ToLowerInvariant())
      {
        case "compositetypeattributes":
          return GetCompositeTypeAttributesCollection(connection, restrictions);
        case "metadatacollections":
          return GetMetaDataCollections(connection, restrictions);
        case "reservedwords":
          return GetReservedWordsCollection((DbConnectionBase)connection, restrictions);
        case "users":
          return GetUsersCollection(connection, restrictions);
        case "userprivileges":
          return GetUserPrivilegesCollection(connection, restrictions);
        case "groups":
          return GetGroupsCollection(connection, restrictions);
        case "datasourceinformation":
          return GetDataSourceInformationCollection(connection);
        case "databases":
          return GetDataBasesCollection(connection, restrictions);
        case "schemas":
          return GetSchemasCollection(connection, restrictions);
        case "tables":
          return GetTablesCollection(connection, restrictions);
        // The two ssis names are accepted here, as are procedures, datatypes and conversions, but
        // none of them appears in the MetaDataCollections list, so clients that enumerate
        // collections will not discover them.
        case "ssistables":
          return GetSSISTablesCollection(connection, restrictions);
        case "columns":
          return GetColumnsCollection(connection, restrictions);
        case "ssiscolumns":
          return GetSSISColumnsCollection(connection, restrictions);
        case "uniquekeys":
          return GetUniqueKeysCollection(connection, restrictions);
        case "primarykeys":
          return GetPrimaryKeysCollection(connection, restrictions);
        case "foreignkeys":
          return GetForeignKeysCollection(connection, restrictions);
        case "foreignkeycolumns":
          return GetForeignKeyColumnsCollection(connection, restrictions);
        case "views":
          return GetViewsCollection(connection, restrictions);
        case "indexes":
          return GetIndexesCollection(connection, restrictions);
        case "indexcolumns":
          return GetIndexColumnsCollection(connection, restrictions);
        case "procedures":
          return GetProceduresCollection(connection, restrictions);
        case "functions":
          return GetFunctionsCollection(connection, restrictions);
        case "aggregatefunctions":
          return GetAggregatesCollection(connection, restrictions);
        case "arguments":
          return GetArgumentsCollection(connection, restrictions);
        case "sequences":
          return GetSequences(connection, restrictions);
        case "triggers":
          return GetTriggersCollection(connection, restrictions);
        // DataTypes takes neither the connection nor the restrictions; it comes entirely from an
        // embedded XML resource.
        case "datatypes":
          return GetDataTypesCollection();
        case "types":
          return GetTypesCollection(connection, restrictions);
        case "nestedtables":
          return GetNestedTablesCollection(connection, restrictions);
        case "operators":
          return GetOperatorsCollection(connection, restrictions);
        case "operatorclasses":
          return GetOperatorClassesCollection(connection, restrictions);
        // Conversions is matched here, so it ends in NotSupportedException rather than in the
        // ArgumentException that an unknown name gets.
        case "conversions":
          return GetConversionsCollection(connection, restrictions);
        case "casts":
          return GetCastsCollection(connection, restrictions);
        case "domains":
          return GetDomainsCollection(connection, restrictions);
        case "languages":
          return GetLanguagesCollection(connection, restrictions);
        case "rules":
          return GetRulesCollection(connection, restrictions);
        case "restrictions":
          return GetRestrictions();
        // Any name not matched above, such as a misspelt one, raises ArgumentException with the
        // localized RequestedCollectionNotDefined text, which contains the name as the caller gave
        // it, before lower-casing.
        default:
          throw new ArgumentException(ErrorMessages.GetString("RequestedCollectionNotDefined", collectionName));
      }
    }

    /// <summary>
    /// Builds the Restrictions collection in memory. Each row names one restriction slot of a
    /// collection, gives its default as SQL text and gives its position. No query runs, so the
    /// table does not depend on the connection.
    /// </summary>
    private DataTable GetRestrictions()
    {
      DataTable dataTable = new DataTable("Restrictions");
      dataTable.Columns.Add("CollectionName", typeof(string));
      dataTable.Columns.Add("RestrictionName", typeof(string));
      dataTable.Columns.Add("RestrictionDefault", typeof(string));
      // RestrictionNumber is the index into the restrictions array passed to GetSchema, and the
      // collection's query fills placeholder {n} from that index; for Tables, number 0
      // (SchemaName) fills {0}, which is compared with ns.nspname, and number 2 (UserName) fills
      // {2}, which is compared with the owner name.
      dataTable.Columns.Add("RestrictionNumber", typeof(int));
      // RestrictionDefault repeats, as SQL text, the value that the collection method uses when
      // the slot is null. "'%'" is a quoted LIKE pattern that matches anything, while
      // "current_schema()" is spliced in unquoted, so the query compares against the server's
      // current schema. Keep these strings in step with the defaultValues arrays in the methods
      // below.
      dataTable.Rows.Add(new object[] { "CompositeTypeAttributes", "TypeName", "'%'", 0 });
      dataTable.Rows.Add(new object[] { "CompositeTypeAttributes", "Schema", "current_schema()", 1 });
      dataTable.Rows.Add(new object[] { "CompositeTypeAttributes", "TypeOid", "'%'", 2 });
      dataTable.Rows.Add(new object[] { "CompositeTypeAttributes", "AttributeName", "'%'", 3 });
      dataTable.Rows.Add(new object[] { "Users", "UserName", "'%'", 0 });
      dataTable.Rows.Add(new object[] { "UserPrivileges", "UserName", "'%'", 0 });
      dataTable.Rows.Add(new object[] { "Groups", "GroupName", "'%'", 0 });
      dataTable.Rows.Add(new object[] { "Databases", "UserName", "'%'", 0 });
      dataTable.Rows.Add(new object[] { "Databases", "Encoding", "'%'", 1 });
      dataTable.Rows.Add(new object[] { "Databases", "DatabaseName", "'%'", 2 });
      dataTable.Rows.Add(new object[] { "Schemas", "SchemaName", "'%'", 0 });
      dataTable.Rows.Add(new object[] { "Schemas", "UserName", "'%'", 1 });
      // Collections with a SchemaName slot default to current_schema(), so a call without
      // restrictions returns only objects of the session's current schema, not objects of all
      // schemas.
      dataTable.Rows.Add(new object[] { "Tables", "SchemaName", "current_schema()", 0 });
      dataTable.Rows.Add(new object[] { "Tables", "TableName", "'%'", 1 });
      dataTable.Rows.Add(new object[] { "Tables", "UserName", "'%'", 2 });
      dataTable.Rows.Add(new object[] { "Columns", "SchemaName", "current_schema()", 0 });
      dataTable.Rows.Add(new object[] { "Columns", "TableName", "'%'", 1 });
      dataTable.Rows.Add(new object[] { "Columns", "ColumnName", "'%'", 2 });
      dataTable.Rows.Add(new object[] { "UniqueKeys", "KeyName", "'%'", 0 });
      dataTable.Rows.Add(new object[] { "UniqueKeys", "SchemaName", "current_schema()", 1 });
      dataTable.Rows.Add(new object[] { "UniqueKeys", "TableName", "'%'", 2 });
      dataTable.Rows.Add(new object[] { "UniqueKeys", "Oid", "'%'", 3 });
      dataTable.Rows.Add(new object[] { "PrimaryKeys", "SchemaName", "current_schema()", 0 });
      dataTable.Rows.Add(new object[] { "PrimaryKeys", "TableName", "'%'", 1 });
      dataTable.Rows.Add(new object[] { "PrimaryKeys", "KeyName", "'%'", 2 });
      dataTable.Rows.Add(new object[] { "PrimaryKeys", "Oid", "'%'", 3 });
      dataTable.Rows.Add(new object[] { "ForeignKeys", "SchemaName", "current_schema()", 0 });
      dataTable.Rows.Add(new object[] { "ForeignKeys", "TableName", "'%'", 1 });
      dataTable.Rows.Add(new object[] { "ForeignKeys", "KeyName", "'%'", 2 });
      dataTable.Rows.Add(new object[] { "ForeignKeys", "Oid", "'%'", 3 });
      dataTable.Rows.Add(new object[] { "ForeignKeyColumns", "SchemaName", "current_schema()", 0 });
      dataTable.Rows.Add(new object[] { "ForeignKeyColumns", "TableName", "'%'", 1 });
      dataTable.Rows.Add(new object[] { "ForeignKeyColumns", "KeyName", "'%'", 2 });
      dataTable.Rows.Add(new object[] { "Views", "SchemaName", "current_schema()", 0 });
      dataTable.Rows.Add(new object[] { "Views", "ViewName", "'%'", 1 });
      dataTable.Rows.Add(new object[] { "Views", "UserName", "'%'", 2 });
      dataTable.Rows.Add(new object[] { "Indexes", "SchemaName", "current_schema()", 0 });
      dataTable.Rows.Add(new object[] { "Indexes", "TableName", "'%'", 1 });
      dataTable.Rows.Add(new object[] { "Indexes", "Index", "'%'", 2 });
      dataTable.Rows.Add(new object[] { "Indexes", "Oid", "'%'", 3 });
      dataTable.Rows.Add(new object[] { "IndexColumns", "SchemaName", "current_schema()", 0 });
      dataTable.Rows.Add(new object[] { "IndexColumns", "TableName", "'%'", 1 });
      dataTable.Rows.Add(new object[] { "IndexColumns", "Index", "'%'", 2 });
      dataTable.Rows.Add(new object[] { "Functions", "SchemaName", "current_schema()", 0 });
      dataTable.Rows.Add(new object[] { "Functions", "FunctionName", "'%'", 1 });
      dataTable.Rows.Add(new object[] { "Functions", "UserName", "'%'", 2 });
      dataTable.Rows.Add(new object[] { "Functions", "LanguageName", "'%'", 3 });
      dataTable.Rows.Add(new object[] { "Functions", "ArgumentName", "'%'", 4 });
      dataTable.Rows.Add(new object[] { "Functions", "ReturnTypeOid", "'%'", 5 });
      dataTable.Rows.Add(new object[] { "Functions", "ReturnType", "'%'", 6 });
      dataTable.Rows.Add(new object[] { "Functions", "FunctionOid", "'%'", 7 });
      dataTable.Rows.Add(new object[] { "AggregateFunctions", "FunctionName", "'%'", 0 });
      dataTable.Rows.Add(new object[] { "AggregateFunctions", "UserName", "'%'", 1 });
      dataTable.Rows.Add(new object[] { "Arguments", "SchemaName", "current_schema()", 0 });
      dataTable.Rows.Add(new object[] { "Arguments", "FunctionName", "'%'", 1 });
      dataTable.Rows.Add(new object[] { "Arguments", "UserName", "'%'", 2 });
      dataTable.Rows.Add(new object[] { "Arguments", "Type", "'%'", 3 });
      dataTable.Rows.Add(new object[] { "Arguments", "FunctionOid", "'%'", 4 });
      dataTable.Rows.Add(new object[] { "Sequences", "SchemaName", "current_schema()", 0 });
      dataTable.Rows.Add(new object[] { "Sequences", "SequenceName", "'%'", 1 });
      dataTable.Rows.Add(new object[] { "Sequences", "UserName", "'%'", 2 });
      dataTable.Rows.Add(new object[] { "Sequences", "Oid", "'%'", 3 });
      // Triggers lists FunctionName before SchemaName, matching GetTriggersCollection, where {0}
      // is the function name and {1} the schema; the slot order differs from Functions, so callers
      // have to follow each collection's own numbering.
      dataTable.Rows.Add(new object[] { "Triggers", "FunctionName", "'%'", 0 });
      dataTable.Rows.Add(new object[] { "Triggers", "SchemaName", "current_schema()", 1 });
      dataTable.Rows.Add(new object[] { "Triggers", "UserName", "'%'", 2 });
      dataTable.Rows.Add(new object[] { "Triggers", "Language", "'%'", 3 });
      dataTable.Rows.Add(new object[] { "Triggers", "ArgumentCount", "'%'", 4 });
      dataTable.Rows.Add(new object[] { "Triggers", "Oid", "'%'", 5 });
      dataTable.Rows.Add(new object[] { "Types", "SchemaName", "current_schema()", 0 });
      dataTable.Rows.Add(new object[] { "Types", "TypeName", "'%'", 1 });
      dataTable.Rows.Add(new object[] { "Types", "UserName", "'%'", 2 });
      dataTable.Rows.Add(new object[] { "Types", "TypeOfTypeRecord", "'%'", 3 });
      dataTable.Rows.Add(new object[] { "Types", "Oid", "'%'", 4 });
      dataTable.Rows.Add(new object[] { "NestedTables", "NestedTableName", "'%'", 0 });
      dataTable.Rows.Add(new object[] { "NestedTables", "SchemaName", "current_schema()", 1 });
      dataTable.Rows.Add(new object[] { "NestedTables", "ParentTable", "'%'", 2 });
      dataTable.Rows.Add(new object[] { "NestedTables", "ParentSchema", "'%'", 3 });
      dataTable.Rows.Add(new object[] { "NestedTables", "NestedCount", "'%'", 4 });
      dataTable.Rows.Add(new object[] { "NestedTables", "Oid", "'%'", 5 });
      dataTable.Rows.Add(new object[] { "Operators", "OperatorName", "'%'", 0 });
      dataTable.Rows.Add(new object[] { "Operators", "Oid", "'%'", 1 });
      dataTable.Rows.Add(new object[] { "OperatorClasses", "SchemaName", "current_schema()", 0 });
      dataTable.Rows.Add(new object[] { "OperatorClasses", "UserName", "'%'", 1 });
      dataTable.Rows.Add(new object[] { "OperatorClasses", "InTypeName", "'%'", 2 });
      dataTable.Rows.Add(new object[] { "OperatorClasses", "KeyTypeName", "'%'", 3 });
      dataTable.Rows.Add(new object[] { "OperatorClasses", "AccessMethod", "'%'", 4 });
      dataTable.Rows.Add(new object[] { "OperatorClasses", "Oid", "'%'", 5 });
      dataTable.Rows.Add(new object[] { "Casts", "SourceType", "'%'", 0 });
      dataTable.Rows.Add(new object[] { "Casts", "TargetType", "'%'", 1 });
      dataTable.Rows.Add(new object[] { "Casts", "SchemaName", "current_schema()", 2 });
      dataTable.Rows.Add(new object[] { "Domains", "SchemaName", "current_schema()", 0 });
      dataTable.Rows.Add(new object[] { "Domains", "DomainName", "'%'", 1 });
      dataTable.Rows.Add(new object[] { "Domains", "UserName", "'%'", 2 });
      dataTable.Rows.Add(new object[] { "Domains", "BaseTypeOid", "'%'", 3 });
      dataTable.Rows.Add(new object[] { "Domains", "BaseType", "'%'", 4 });
      dataTable.Rows.Add(new object[] { "Domains", "TypeLength", "'%'", 5 });
      dataTable.Rows.Add(new object[] { "Domains", "TypeMode", "'%'", 6 });
      dataTable.Rows.Add(new object[] { "Domains", "DimensionNumber", "'%'", 7 });
      dataTable.Rows.Add(new object[] { "Domains", "TypeOid", "'%'", 8 });
      dataTable.Rows.Add(new object[] { "Languages", "LanguageName", "'%'", 0 });
      dataTable.Rows.Add(new object[] { "Languages", "Oid", "'%'", 1 });
      dataTable.Rows.Add(new object[] { "Rules", "RuleName", "'%'", 0 });
      dataTable.Rows.Add(new object[] { "Rules", "TableName", "'%'", 1 });
      dataTable.Rows.Add(new object[] { "Rules", "SchemaName", "current_schema()", 2 });
      dataTable.Rows.Add(new object[] { "Rules", "Oid", "'%'", 3 });

      return dataTable;
    }

    /// <summary>
    /// Lists the collections advertised to clients. NumberOfRestrictions matches how many
    /// restriction slots the collection's query reads: Domains has 9 because its query uses {0}
    /// through {8}, and Functions has 8 for {0} through {7}. NumberOfIdentifierParts is 0 on each
    /// row, and the restrictions argument is not read.
    /// </summary>
    private DataTable GetMetaDataCollections(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      DataTable dataTable = new DataTable("MetaDataCollections");
      dataTable.Columns.Add("CollectionName", typeof(string));
      dataTable.Columns.Add("NumberOfRestrictions", typeof(int));
      dataTable.Columns.Add("NumberOfIdentifierParts", typeof(int));
      dataTable.Rows.Add(new object[] { "MetaDataCollections", 0, 0 });
      dataTable.Rows.Add(new object[] { "ReservedWords", 0, 0 });
      dataTable.Rows.Add(new object[] { "AggregateFunctions", 2, 0 });
      dataTable.Rows.Add(new object[] { "Arguments", 5, 0 });
      dataTable.Rows.Add(new object[] { "Casts", 3, 0 });
      dataTable.Rows.Add(new object[] { "CompositeTypeAttributes", 4, 0 });
      dataTable.Rows.Add(new object[] { "Columns", 3, 0 });
      dataTable.Rows.Add(new object[] { "DataSourceInformation", 0, 0 });
      dataTable.Rows.Add(new object[] { "Databases", 3, 0 });
      dataTable.Rows.Add(new object[] { "Domains", 9, 0 });
      dataTable.Rows.Add(new object[] { "ForeignKeys", 4, 0 });
      dataTable.Rows.Add(new object[] { "ForeignKeyColumns", 3, 0 });
      dataTable.Rows.Add(new object[] { "Functions", 8, 0 });
      dataTable.Rows.Add(new object[] { "Groups", 1, 0 });
      dataTable.Rows.Add(new object[] { "Indexes", 4, 0 });
      // The mixed-case "Indexcolumns" still resolves, because GetSchema lower-cases the name
      // before matching.
      dataTable.Rows.Add(new object[] { "Indexcolumns", 3, 0 });
      dataTable.Rows.Add(new object[] { "Languages", 2, 0 });
      dataTable.Rows.Add(new object[] { "NestedTables", 6, 0 });
      dataTable.Rows.Add(new object[] { "Operators", 2, 0 });
      dataTable.Rows.Add(new object[] { "OperatorClasses", 6, 0 });
      dataTable.Rows.Add(new object[] { "PrimaryKeys", 4, 0 });
      dataTable.Rows.Add(new object[] { "Rules", 4, 0 });
      dataTable.Rows.Add(new object[] { "Schemas", 2, 0 });
      dataTable.Rows.Add(new object[] { "Sequences", 4, 0 });
      dataTable.Rows.Add(new object[] { "Tables", 3, 0 });
      dataTable.Rows.Add(new object[] { "Triggers", 6, 0 });
      dataTable.Rows.Add(new object[] { "Types", 5, 0 });
      dataTable.Rows.Add(new object[] { "Users", 1, 0 });
      dataTable.Rows.Add(new object[] { "UserPrivileges", 1, 0 });
      dataTable.Rows.Add(new object[] { "UniqueKeys", 4, 0 });
      dataTable.Rows.Add(new object[] { "Views", 3, 0 });
      // The rows of Restrictions come from GetRestrictions, not from a catalog query.
      dataTable.Rows.Add(new object[] { "Restrictions", 0, 0 });

      return dataTable;
    }

    /// <summary>
    /// Returns one column of keywords whose name depends on the connection: "ReservedWord" when its
    /// IsNHibernate flag is set, otherwise "Name". GetSchema casts the connection to
    /// DbConnectionBase for this call, so any other connection type fails there with
    /// InvalidCastException. The restrictions are ignored.
    /// </summary>
    private DataTable GetReservedWordsCollection(DbConnectionBase connection, string[] restrictions)
    {
      DataTable dataTable = new DataTable("ReservedWords");
      if (connection.IsNHibernate)
        dataTable.Columns.Add("ReservedWord", typeof(string));
      else
        dataTable.Columns.Add("Name", typeof(string));

      // Adds one row per key of ReservedWordCatalog.ReservedKeywords, in the order that dictionary
      // enumerates its keys; the dictionary's values are not used.
      foreach (string word in ReservedWordCatalog.ReservedKeywords.Keys)
        dataTable.Rows.Add(new object[] { word });

      return dataTable;
    }

    /// <summary>
    /// Lists database users, and reads their passwords only when the session is allowed to.
    /// </summary>
    private DataTable GetUsersCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      PgSqlCommand cmd = (PgSqlCommand)connection.CreateCommand();
      // has_table_privilege asks whether the current user may SELECT from pg_shadow, the view that
      // holds passwd. Asking first picks the source, so the metadata query itself does not fail on
      // permissions.
      cmd.CommandText = "SELECT has_table_privilege('pg_shadow', 'SELECT')";

      bool allow = Convert.ToBoolean(cmd.ExecuteScalar());

      // The privileged branch returns pg_shadow's passwd in the Password column. The single
      // UserName restriction fills {0} and is matched with LIKE against usename cast to varchar;
      // it defaults to '%'.
      if (allow)
        return ExecMetaData(
          connection,
          "Users",
          "select usename as Name,-- User name\r\n" +
          "          usesysid as Id,--int4 User id (arbitrary number used to reference this user) \r\n" +
          "          valuntil as ExpiredTime,\r\n" +
          "          passwd as Password\r\n" +
          "          from pg_shadow where usename::varchar like {0} ORDER BY 1",
          restrictions,
          new string[] { "'%'" }
        );

      // The fallback keeps the same four columns as the pg_shadow branch, with Password as NULL,
      // so callers get one table shape whichever branch runs.
      return ExecMetaData(
        connection,
        "Users",
        "select\r\n" +
        "          usename as Name,-- User name\r\n" +
        "          usesysid as Id,--int4 User id (arbitrary number used to reference this user) \r\n" +
        "          valuntil as ExpiredTime,\r\n" +
        "          NULL as Password\r\n" +
        "          from pg_user where usename::varchar like {0} ORDER BY 1",
        restrictions,
        new string[] { "'%'" }
      );

    }

    /// <summary>
    /// Returns one row per user from pg_user with the three capability flags. The single UserName
    /// restriction fills {0} with a LIKE pattern and is '%' when absent; rows come back sorted by
    /// name.
    /// </summary>
    private DataTable GetUserPrivilegesCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      return ExecMetaData(
        connection,
        "UserPrivileges",
          "select\r\n" +
          "          usename as Name,\r\n" +
          "          usecreatedb as AllowCreateDatabases,-- bool User may create databases \r\n" +
          "          usesuper as IsSuperUser, --bool User is a superuser \r\n" +
          "          usecatupd as AllowUpdateCatalogs -- bool User may update system catalogs. (Even a superuser may not do this unless this column is true.)  \r\n" +
          "          from pg_user WHERE usename::varchar Like {0} ORDER BY 1",
        restrictions,
        new string[] { "'%'" }
      );
    }

    /// <summary>
    /// Returns one row per group from pg_group with its id and member list. The GroupName
    /// restriction fills {0} and defaults to '%', so every group is returned without restrictions.
    /// </summary>
    private DataTable GetGroupsCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      return ExecMetaData(
        connection,
        "Groups",
        "select \r\n" +
        "          groname as Name,\r\n" +
        "          grosysId as Id, \r\n" +
        "          grolist as Members \r\n" +
        "        from pg_group where groname::varchar like {0} ORDER BY 1",
        restrictions,
        new string[] { "'%'" }
      );
    }

    /// <summary>
    /// Builds the DataTypes collection only from the embedded PgSqlDataTypes.xml resource.
    /// DataTable.ReadXml does not infer a schema, so that resource has to carry its own schema;
    /// changing the columns or rows means editing the resource, not this method.
    /// </summary>
    private DataTable GetDataTypesCollection()
    {
      DataTable dataTable = new DataTable("DataTypes");
      dataTable.ReadXml(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Devart.Data.PostgreSql.PgSqlDataTypes.xml"));
      return dataTable;
    }

    /// <summary>
    /// Builds the single-row DataSourceInformation collection from constants plus the connection's
    /// version strings; nothing is queried.
    /// </summary>
    private DataTable GetDataSourceInformationCollection(System.Data.Common.DbConnection connection)
    {
      DataTable dataTable = new DataTable(DbMetaDataCollectionNames.DataSourceInformation);

      dataTable.Columns.Add(DbMetaDataColumnNames.CompositeIdentifierSeparatorPattern, typeof(System.String));
      dataTable.Columns.Add(DbMetaDataColumnNames.DataSourceProductName, typeof(System.String));
      dataTable.Columns.Add(DbMetaDataColumnNames.DataSourceProductVersion, typeof(System.String));
      dataTable.Columns.Add(DbMetaDataColumnNames.DataSourceProductVersionNormalized, typeof(System.String));
      dataTable.Columns.Add(DbMetaDataColumnNames.GroupByBehavior, typeof(GroupByBehavior));
      dataTable.Columns.Add(DbMetaDataColumnNames.IdentifierPattern, typeof(System.String));
      dataTable.Columns.Add(DbMetaDataColumnNames.IdentifierCase, typeof(IdentifierCase));
      dataTable.Columns.Add(DbMetaDataColumnNames.OrderByColumnsInSelect, typeof(System.Boolean));
      dataTable.Columns.Add(DbMetaDataColumnNames.ParameterMarkerFormat, typeof(System.String));
      dataTable.Columns.Add(DbMetaDataColumnNames.ParameterMarkerPattern, typeof(System.String));
      dataTable.Columns.Add(DbMetaDataColumnNames.ParameterNameMaxLength, typeof(System.Int32));
      dataTable.Columns.Add(DbMetaDataColumnNames.ParameterNamePattern, typeof(System.String));
      dataTable.Columns.Add(DbMetaDataColumnNames.QuotedIdentifierPattern, typeof(System.String));
      dataTable.Columns.Add(DbMetaDataColumnNames.QuotedIdentifierCase, typeof(IdentifierCase));
      dataTable.Columns.Add(DbMetaDataColumnNames.StatementSeparatorPattern, typeof(System.String));
      dataTable.Columns.Add(DbMetaDataColumnNames.StringLiteralPattern, typeof(System.String));
      dataTable.Columns.Add(DbMetaDataColumnNames.SupportedJoinOperators, typeof(SupportedJoinOperators));

      // A row of nulls sized to the column count is added first and then filled by column name, so
      // a column added above only needs a matching assignment below, in any order.
      object[] values = new object[dataTable.Columns.Count];
      DataRow row = dataTable.Rows.Add(values);

      row["CompositeIdentifierSeparatorPattern"] = @"\.";
      row["DataSourceProductName"] = "PostgreSQL Server";
      row["DataSourceProductVersion"] = connection.ServerVersion;
      // The raw version comes from the connection, and the normalized form comes from its inner
      // connection; the cast to PgSqlConnection throws InvalidCastException for any other
      // connection type.
      row["DataSourceProductVersionNormalized"] = ((PgSqlConnection)connection).GetInnerConnection().ServerVersionNormalized;
      row["GroupByBehavior"] = GroupByBehavior.Unrelated;
      row["IdentifierPattern"] = @"(^\`\p{Lo}\p{Lu}\p{Ll}_@#][\p{Lo}\p{Lu}\p{Ll}\p{Nd}@$#_]*$)|(^\`[^\`\0]|\`\`+\`$)|(^\"" + [^\""\0]|\""\""+\""$)";
      row["IdentifierCase"] = IdentifierCase.Insensitive;
      row["OrderByColumnsInSelect"] = false;
      // Markers are formatted with a leading colon, so a parameter named id is written as :id,
      // while the marker pattern matches names that begin with '@'.
      row["ParameterMarkerFormat"] = ":{0}";
      row["ParameterMarkerPattern"] = @"@[\p{Lo}\p{Lu}\p{Ll}\p{Lm}_@#][\p{Lo}\p{Lu}\p{Ll}\p{Lm}\p{Nd}\uff3f_@#\$]*(?=\s+|$)";
      // The column is Int32 but is given the string "128"; DataRow converts the value to the
      // column type on assignment.
      row["ParameterNameMaxLength"] = @"128";
      row["ParameterNamePattern"] = @"^[\p{Lo}\p{Lu}\p{Ll}\p{Lm}_@#][\p{Lo}\p{Lu}\p{Ll}\p{Lm}\p{Nd}\uff3f_@#\$]*(?=\s+|$)";
      // Captures the text between double quotes, where a doubled quote stands for one quote
      // character; QuotedIdentifierCase makes such names case-sensitive, unlike unquoted names.
      row["QuotedIdentifierPattern"] = @"(([^""]|"""")*)";
      row["QuotedIdentifierCase"] = IdentifierCase.Sensitive;
      row["StatementSeparatorPattern"] = ";";
      // Literals are single-quoted, with a doubled quote as the escape, so 'it''s' is read as one
      // literal.
      row["StringLiteralPattern"] = @"'(([^']|'')*)'";
      row["SupportedJoinOperators"] = SupportedJoinOperators.Inner | SupportedJoinOperators.LeftOuter | SupportedJoinOperators.RightOuter | SupportedJoinOperators.FullOuter;

      return dataTable;
    }

    /// <summary>
    /// Lists databases with owner, encoding name, flags and description. The restriction slots do
    /// not follow the column order: {0} is the owner name, {1} the encoding and {2} the database
    /// name, each defaulting to '%'. The encoding slot is compared with the numeric encoding column
    /// cast to varchar, not with the name shown in the encoding column, so the restriction has to
    /// be the encoding's number written as text.
    /// </summary>
    private DataTable GetDataBasesCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      return ExecMetaData(
        connection,
        "DataBases",
        "SELECT \r\n" +
        "          datname as Name, \r\n" +
        "          pg_get_userbyid(datdba) AS Definer,\r\n" +
        "          pg_encoding_to_char(encoding) AS encoding, \r\n" +
        "          db.oid as OID,\r\n" +
        "          datallowconn as AllowConnections,\r\n" +
        "          datacl as ACL,\r\n" +
        "          datlastsysoid as LastOID,\r\n" +
        "          has_database_privilege(db.oid, 'CREATE') as cancreate,\r\n" +
        "          description\r\n" +
        "        FROM pg_database db LEFT OUTER JOIN pg_description des ON des.objoid = db.oid  \r\n" +
        "        WHERE datname::varchar like {2} \r\n" +
        "          AND  pg_get_userbyid(datdba)::varchar like {0} \r\n" +
        "          AND encoding::varchar like {1} ORDER BY 1",
          restrictions,
          new string[] { "'%'", "'%'", "'%'" }
      );
    }

    /// <summary>
    /// Runs the same query as GetTablesCollection, except that views (relkind 'v') are included and
    /// labelled 'View' in TableType. System schemas are excluded in the same way, and the same
    /// three restriction slots apply.
    /// </summary>
    private DataTable GetSSISTablesCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      return ExecMetaData(connection,
        "Tables",
        "SELECT '" + EscapeLiteral(connection.Database) + "' as Database, \r\n" +
        "            ns.nspname as Schema,\r\n" +
        "            relname as Name,\r\n" +
        "            CASE WHEN ns.nspname Like " + PgSqlConverter.FormatLikeLiteral("pg_catalog", connection) + " then 'Catalog' When ns.nspname Like " + PgSqlConverter.FormatLikeLiteral("information_schema", connection) + " then 'Information' When relkind = 'v' then 'View'\r\n"
        + "             ELSE 'User' END as TableType,\r\n"
        + "            pg_get_userbyid(relowner) AS definer,\r\n"
        + "            rel.oid as Oid,\r\n"
        + "            relacl as ACL,\r\n"
        + "            relhasoids as HasOids,\r\n"
        + "            relhassubclass as HasSubtables,\r\n"
        + "            reltuples as RowNumber, \r\n"
        + "            description as Comment, \r\n"
        + "            relnatts as ColumnNumber,\r\n"
        + "            " + ((string.Compare(((PgSqlConnection)connection).InnerConnection.ServerVersionNormalized, "08.04") >= 0) ? " relhastriggers as TriggersNumber, " : " reltriggers as TriggersNumber, ")
        + "\r\n"
        + "            conname as Constraint,\r\n"
        + "            conkey as ColumnConstrainsIndexes\r\n"
        + "          FROM pg_class rel\r\n"
        + "            INNER JOIN pg_namespace ns ON relnamespace = ns.oid\r\n"
        + "            LEFT OUTER JOIN pg_description des ON des.objoid=rel.oid AND des.objsubid=0\r\n"
        + "            LEFT OUTER JOIN pg_constraint c ON c.conrelid=rel.oid AND c.contype='p'\r\n"
        + "          WHERE ((relkind = 'r') OR (relkind = 's') OR (relkind = 'v'))  \r\n"
        + "            AND NOT ns.nspname LIKE " + PgSqlConverter.FormatLikeLiteral("pg_temp_%%", connection)
        + "\r\n"
        + "            AND NOT ns.nspname like " + PgSqlConverter.FormatLikeLiteral("pg_%", connection)
        + "\r\n"
        + "            AND NOT ns.nspname like " + PgSqlConverter.FormatLikeLiteral("information_schema", connection)
        + "\r\n"
        + "            AND ns.nspname::varchar like {0} \r\n"
        + "            AND relname::varchar like {1} \r\n"
        + "            AND pg_get_userbyid(relowner)::varchar like {2}\r\n"
        + "          ORDER BY relname", restrictions, new string[] { "current_schema()", "'%'", "'%'" });
    }

    /// <summary>
    /// Lists ordinary tables (relkind 'r' or 's') outside schemas matching pg_temp_%%, pg_% and
    /// information_schema; those three patterns pass through FormatLikeLiteral before they are
    /// spliced in. Restriction {0} is the schema (current_schema() by default), {1} the table name
    /// and {2} the owner, each tested with LIKE. The outer join to pg_constraint with contype 'p'
    /// adds the primary key name and its column numbers; a table has at most one primary key, so
    /// the join does not multiply rows.
    /// </summary>
    private DataTable GetTablesCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      // The database name is embedded as a quoted literal after EscapeLiteral doubles its quotes,
      // so o'db becomes 'o''db'. The triggers column is relhastriggers when
      // ServerVersionNormalized compares at or above "08.04" as a string, and reltriggers
      // otherwise, both aliased TriggersNumber; the string comparison relies on the normalized
      // form sorting the same way as the literal it is compared with.
      return ExecMetaData(connection,
        "Tables",
        "SELECT '" + EscapeLiteral(connection.Database) + "' as Database, \r\n" +
        "            ns.nspname as Schema,\r\n" +
        "            relname as Name,\r\n" +
        "            CASE WHEN ns.nspname Like " + PgSqlConverter.FormatLikeLiteral("pg_catalog", connection) + " then 'Catalog' When ns.nspname Like " + PgSqlConverter.FormatLikeLiteral("information_schema", connection) + " then 'Information' \r\n"
        + "             ELSE 'User' END as TableType,\r\n"
        + "            pg_get_userbyid(relowner) AS definer,\r\n"
        + "            rel.oid as Oid,\r\n"
        + "            relacl as ACL,\r\n"
        + "            relhasoids as HasOids,\r\n"
        + "            relhassubclass as HasSubtables,\r\n"
        + "            reltuples as RowNumber, \r\n"
        + "            description as Comment, \r\n"
        + "            relnatts as ColumnNumber,\r\n"
        + "            " + ((string.Compare(((PgSqlConnection)connection).InnerConnection.ServerVersionNormalized, "08.04") >= 0) ? " relhastriggers as TriggersNumber, " : " reltriggers as TriggersNumber, ")
        + "\r\n"
        + "            conname as Constraint,\r\n"
        + "            conkey as ColumnConstrainsIndexes\r\n"
        + "          FROM pg_class rel\r\n"
        + "            INNER JOIN pg_namespace ns ON relnamespace = ns.oid\r\n"
        + "            LEFT OUTER JOIN pg_description des ON des.objoid=rel.oid AND des.objsubid=0\r\n"
        + "            LEFT OUTER JOIN pg_constraint c ON c.conrelid=rel.oid AND c.contype='p'\r\n"
        + "          WHERE ((relkind = 'r') OR (relkind = 's') )  \r\n"
        + "            AND NOT ns.nspname LIKE " + PgSqlConverter.FormatLikeLiteral("pg_temp_%%", connection)
        + "\r\n"
        + "            AND NOT ns.nspname like " + PgSqlConverter.FormatLikeLiteral("pg_%", connection)
        + "\r\n"
        + "            AND NOT ns.nspname like " + PgSqlConverter.FormatLikeLiteral("information_schema", connection)
        + "\r\n"
        + "            AND ns.nspname::varchar like {0} \r\n"
        + "            AND relname::varchar like {1} \r\n"
        + "            AND pg_get_userbyid(relowner)::varchar like {2}\r\n"
        + "          ORDER BY relname", restrictions, new string[] { "current_schema()", "'%'", "'%'" });
    }

    /// <summary>
    /// A variant of GetColumnsCollection with two differences. Nullable is the integer 1 or 0
    /// instead of the text 'true' or 'false'. pg_class is joined without a relkind filter, so
    /// matching attributes of any relation kind are returned. The slots and the Precision formula
    /// are the same.
    /// </summary>
    private DataTable GetSSISColumnsCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      return ExecMetaData(
        connection,
        "Columns",
        "SELECT \r\n" +
        "          na.nspname as Schema, \r\n" +
        "          cl.relname as Table,\r\n" +
        "          att.attname AS Name,\r\n" +
        "          att.attlen as Length,\r\n" +
        "          CASE WHEN ty.typname Like 'bit' or ty.typname Like 'interval' and att.atttypmod > 0 THEN att.atttypmod \r\n" +
        "               WHEN att.atttypmod > 0 THEN att.atttypmod - 4 ELSE att.atttypmod END as Precision,\r\n" +
        "          att.attnum as Position,\r\n" +
        "          CASE WHEN att.attnotnull = 'f' THEN 1 ELSE 0 END as Nullable,\r\n" +
        "--          att.attnotnull as IsNotNull,\r\n" +
        "          CASE WHEN att.attnotnull = 'f' THEN 'false' ELSE 'true' END as IsUnique,\r\n" +
        "          0 as Scale,\r\n" +
        "          att.atthasdef as HasDefaultValue,\r\n" +
        "          att.attisdropped as IsDropped,\r\n" +
        "          att.attinhcount as ancestorCount,\r\n" +
        "          att.attndims as Dimension,\r\n" +
        "          CASE WHEN attndims > 0 THEN true ELSE false END AS isarray, \r\n" +
        "          CASE WHEN ty.typname = 'bpchar' THEN 'char' \r\n" +
        "               WHEN ty.typname = '_bpchar' THEN '_char' ELSE ty.typname END as TypeName,\r\n" +
        "          tn.nspname as TypeSchema, \r\n" +
        "          et.typname as elementaltypename,\r\n" +
        "          description as Commment, \r\n" +
        "          cs.relname AS sername, \r\n" +
        "          ns.nspname AS serschema,\r\n" +
        "          def.adsrc as DefaultValue,\r\n" +
        "          (SELECT count(1) FROM pg_type t2 WHERE t2.typname=ty.typname) > 1 AS isdup\r\n" +
        "            FROM pg_attribute att\r\n" +
        "            JOIN pg_type ty ON ty.oid=atttypid\r\n" +
        "            JOIN pg_namespace tn ON tn.oid=ty.typnamespace\r\n" +
        "            JOIN pg_class cl ON cl.oid=attrelid\r\n" +
        "            JOIN pg_namespace na ON na.oid=cl.relnamespace\r\n" +
        "            LEFT OUTER JOIN pg_type et ON et.oid=ty.typelem\r\n" +
        "            LEFT OUTER JOIN pg_attrdef def ON adrelid=attrelid AND adnum=attnum\r\n" +
        "            LEFT OUTER JOIN pg_description des ON des.objoid=attrelid AND des.objsubid=attnum\r\n" +
        "            LEFT OUTER JOIN (pg_depend JOIN pg_class cs ON objid=cs.oid AND cs.relkind='S') ON refobjid=attrelid AND refobjsubid=attnum\r\n" +
        "            LEFT OUTER JOIN pg_namespace ns ON ns.oid=cs.relnamespace\r\n" +
        "          WHERE attnum > 0 \r\n" +
        "           AND attisdropped IS FALSE\r\n" +
        "           AND cl.relname like {1} \r\n" +
        "           AND na.nspname like {0} \r\n" +
        "           AND att.attname like {2}\r\n" +
        "          ORDER BY attnum",
          restrictions,
          new string[] { "current_schema()", "'%'", "'%'" }
      );
    }

    /// <summary>
    /// Lists the user columns of tables, special relations and views: attnum &gt; 0 drops system
    /// columns, and attisdropped IS FALSE drops dropped ones. {0} is the schema (current_schema()
    /// by default), {1} the table and {2} the column, each tested with LIKE. Rows are ordered by
    /// attnum only, so when several tables match, their columns interleave by position.
    /// </summary>
    private DataTable GetColumnsCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      // Precision reads atttypmod. For bit, or for interval with a positive modifier, the modifier
      // is taken as is; any other positive modifier loses 4, so varchar(20), stored as 24, reports
      // 20; a modifier of -1 (none) stays -1. Because AND binds tighter than OR, 'bit' takes the
      // first branch even when its modifier is not positive. bpchar is reported as char and
      // _bpchar as _char. sername and serschema name a sequence (relkind 'S') that has a pg_depend
      // row pointing at the column, and are null when there is none. isdup is true when another
      // pg_type row shares the type name.
      return ExecMetaData(
        connection,
        "Columns",
        "SELECT \r\n" +
        "          na.nspname as Schema, \r\n" +
        "          cl.relname as Table,\r\n" +
        "          att.attname AS Name,\r\n" +
        "          att.attlen as Length,\r\n" +
        "          CASE WHEN ty.typname Like 'bit' or ty.typname Like 'interval' and att.atttypmod > 0 THEN att.atttypmod \r\n" +
        "               WHEN att.atttypmod > 0 THEN att.atttypmod - 4 ELSE att.atttypmod END as Precision,\r\n" +
        "          att.attnum as Position,\r\n" +
        "          CASE WHEN att.attnotnull = 'f' THEN 'true' ELSE 'false' END as Nullable,\r\n" +
        "--          att.attnotnull as IsNotNull,\r\n" +
        "          CASE WHEN att.attnotnull = 'f' THEN 'false' ELSE 'true' END as IsUnique,\r\n" +
        "          0 as Scale,\r\n" +
        "          att.atthasdef as HasDefaultValue,\r\n" +
        "          att.attisdropped as IsDropped,\r\n" +
        "          att.attinhcount as ancestorCount,\r\n" +
        "          att.attndims as Dimension,\r\n" +
        "          CASE WHEN attndims > 0 THEN true ELSE false END AS isarray, \r\n" +
        "          CASE WHEN ty.typname = 'bpchar' THEN 'char' \r\n" +
        "               WHEN ty.typname = '_bpchar' THEN '_char' ELSE ty.typname END as TypeName,\r\n" +
        "          tn.nspname as TypeSchema, \r\n" +
        "          et.typname as elementaltypename,\r\n" +
        "          description as Commment, \r\n" +
        "          cs.relname AS sername, \r\n" +
        "          ns.nspname AS serschema,\r\n" +
        "          def.adsrc as DefaultValue,\r\n" +
        "          (SELECT count(1) FROM pg_type t2 WHERE t2.typname=ty.typname) > 1 AS isdup\r\n" +
        "            FROM pg_attribute att\r\n" +
        "            JOIN pg_type ty ON ty.oid=atttypid\r\n" +
        "            JOIN pg_namespace tn ON tn.oid=ty.typnamespace\r\n" +
        "            JOIN pg_class cl ON cl.oid=attrelid AND ((cl.relkind = 'r') OR (cl.relkind = 's') OR (cl.relkind = 'v'))\r\n" +
        "            JOIN pg_namespace na ON na.oid=cl.relnamespace\r\n" +
        "            LEFT OUTER JOIN pg_type et ON et.oid=ty.typelem\r\n" +
        "            LEFT OUTER JOIN pg_attrdef def ON adrelid=attrelid AND adnum=attnum\r\n" +
        "            LEFT OUTER JOIN pg_description des ON des.objoid=attrelid AND des.objsubid=attnum\r\n" +
        "            LEFT OUTER JOIN (pg_depend JOIN pg_class cs ON objid=cs.oid AND cs.relkind='S') ON refobjid=attrelid AND refobjsubid=attnum\r\n" +
        "            LEFT OUTER JOIN pg_namespace ns ON ns.oid=cs.relnamespace\r\n" +
        "          WHERE attnum > 0 \r\n" +
        "           AND attisdropped IS FALSE\r\n" +
        "           AND cl.relname like {1} \r\n" +
        "           AND na.nspname like {0} \r\n" +
        "           AND att.attname like {2}\r\n" +
        "          ORDER BY attnum", restrictions, new string[] { "current_schema()", "'%'", "'%'" });
    }

    /// <summary>
    /// Lists the attributes of composite types. pg_type t is the composite, its typrelid gives the
    /// relation whose pg_attribute rows are the fields, and childType is each field's own type;
    /// attnum &gt; -1 drops the negative-numbered system columns. The slots are {0} type name, {1}
    /// schema (current_schema() by default), {2} type oid and {3} attribute name. ColumnLength uses
    /// the same modifier arithmetic as Columns, and TypeType maps typtype b, c and d to names,
    /// reporting any other letter as 'pseudo-type'.
    /// </summary>
    private DataTable GetCompositeTypeAttributesCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      return ExecMetaData(
        connection,
          "CompositeTypeAttributes",
          "SELECT\r\n" +
          "          att.attname AS Name,\r\n" +
          "          childType.typname,\r\n" +
          "          childType.oid,\r\n" +
          "          att.attlen as TypeLength,\r\n" +
          "          CASE WHEN t.typname Like 'bit' or t.typname Like 'interval' and att.atttypmod > 0 then att.atttypmod When att.atttypmod > 0 then att.atttypmod - 4 else att.atttypmod end as ColumnLength,\r\n" +
          "          att.attnum as ColumnPosition,\r\n" +
          "          att.attndims as Dimension,\r\n" +
          "          CASE WHEN attndims > 0 THEN true ELSE false END AS isarray, \r\n" +
          "          CASE WHEN childType.typtype Like 'b' Then 'base' When childType.typtype Like 'c' Then 'composite' When childType.typtype Like 'd' Then 'domain' Else 'pseudo-type' end as TypeType,\r\n" +
          "          n.nspname as Schema\r\n" +
          "          FROM pg_type childType inner join pg_attribute att on childType.oid=att.atttypid \r\n" +
          "          inner join pg_type t on att.attrelid=t.typrelid  LEFT OUTER JOIN pg_description des ON des.objoid=t.oid, pg_namespace n \r\n" +
          "          WHERE t.typnamespace = n.oid and att.attnum > -1 and\r\n" +
          "                t.typname like {0} and\r\n" +
          "                n.nspname  like {1} and\r\n" +
          "                t.oid::varchar like {2} and\r\n" +
          "                att.attname  like {3}\r\n" +
          "                order by ColumnPosition \r\n",
            restrictions,
            new string[] { "'%'", "current_schema()", "'%'", "'%'" }
        );
    }

    /// <summary>
    /// Lists indexes with their key columns (indkey), flags, operator classes, description and
    /// partial-index predicate. The slots are {0} schema (current_schema() by default), {1} table,
    /// {2} index name and {3} index oid as text. The query is assembled in pieces because two
    /// fragments depend on the server version.
    /// </summary>
    private DataTable GetIndexesCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      string query =
     "SELECT\r\n" +
      "            n.nspname as Schema,\r\n" +
      "            tab.relname as Table,\r\n" +
      "            cls.relname as IndexName,\r\n" +
      "            cls.oid as oid,\r\n" +
      "            indkey as Columns,\r\n" +
      "            indisclustered as IsClustered,\r\n" +
      "            indisunique as IsUnique,\r\n" +
      "            indisprimary as IsPrimary,";

      // Servers whose normalized version compares above "08.00" read the column count from
      // indnatts; otherwise relnatts of the index relation is used. The comparison is strict, so a
      // version of exactly "08.00" takes the older fragment.
      if (PgSqlConverter.NormalizeVersion(connection.ServerVersion).CompareTo("08.00") > 0)
        query += " indnatts as ColumnCount,";
      else
        query += " cls.relnatts as ColumnCount,";

      query +=
        " indclass as ClassOperators,\r\n" +
        "            CASE contype WHEN 'p' THEN desp.description ELSE des.description END AS description,";

      if (PgSqlConverter.NormalizeVersion(connection.ServerVersion).CompareTo("08.00") > 0)
        query += " pg_get_expr(indpred, indrelid, true) as indconstraint";
      else
        query += " pg_get_expr(indpred, indrelid) as indconstraint";

      // pg_depend is joined on the table (objid = tab.oid) and, from there, to pg_constraint;
      // WHERE conname IS NULL keeps only rows where that chain found no constraint. The
      // description comes from the constraint when its contype is 'p', and from the index itself
      // otherwise.
      query +=
        " FROM pg_index idx\r\n" +
        "            JOIN pg_class cls ON cls.oid=indexrelid\r\n" +
        "            JOIN pg_class tab ON tab.oid=indrelid\r\n" +
        "            JOIN pg_namespace n ON n.oid=tab.relnamespace\r\n" +
        "            LEFT JOIN pg_depend dep ON (dep.classid = tab.tableoid AND dep.objid = tab.oid AND dep.refobjsubid = '0')\r\n" +
        "            LEFT OUTER JOIN pg_constraint con ON (con.tableoid = dep.refclassid AND con.oid = dep.refobjid)\r\n" +
        "            LEFT OUTER JOIN pg_description des ON des.objoid=cls.oid\r\n" +
        "            LEFT OUTER JOIN pg_description desp ON (desp.objoid=con.oid AND desp.objsubid = 0)\r\n" +
        "          WHERE conname IS NULL\r\n" +
        "            AND cls.oid::varchar like {3}\r\n" +
        "            AND cls.relname like {2}\r\n" +
        "            AND n.nspname like {0}\r\n" +
        "            AND tab.relname like {1}\r\n" +
        "          ORDER BY cls.relname";

      return ExecMetaData(
        connection,
        "Indexes",
        query,
        restrictions,
        new string[] { "current_schema()", "'%'", "'%'", "'%'" }
      );
    }

    /// <summary>
    /// Returns the Procedures column layout with no rows; nothing is queried, and neither the
    /// connection nor the restrictions are read.
    /// </summary>
    private DataTable GetProceduresCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      DataTable dataTable = new DataTable("Procedures");

      dataTable.Columns.Add("Database", typeof(string));
      dataTable.Columns.Add("name", typeof(string));
      dataTable.Columns.Add("Schema", typeof(string));
      dataTable.Columns.Add("Definer", typeof(string));
      dataTable.Columns.Add("Language", typeof(string));
      dataTable.Columns.Add("ArgumentCount", typeof(int));
      dataTable.Columns.Add("ReturnTypeOid", typeof(int));
      dataTable.Columns.Add("OID", typeof(int));
      dataTable.Columns.Add("ArgumentTypes", typeof(string));
      dataTable.Columns.Add("Body", typeof(string));
      dataTable.Columns.Add("BinInf", typeof(string));
      dataTable.Columns.Add("ACL", typeof(string));
      dataTable.Columns.Add("IssecurityDefiner", typeof(string));
      dataTable.Columns.Add("IsStrict", typeof(bool));
      dataTable.Columns.Add("IsReturnSet", typeof(bool));
      dataTable.Columns.Add("Volatile", typeof(bool));
      dataTable.Columns.Add("Comment", typeof(string));

      return dataTable;
    }

    /// <summary>
    /// Lists non-aggregate functions outside system schemas with owner, language, return type,
    /// argument type oids, body and flags. The slots are {0} schema (current_schema() by default),
    /// {1} name, {2} owner, {3} language, {4} argument count as text, {5} return type oid as text,
    /// {6} return type name and {7} function oid.
    /// </summary>
    private DataTable GetFunctionsCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      // {7} is compared with = rather than LIKE. Its default "pr.oid" turns the test into pr.oid =
      // pr.oid, which holds for every row, so an absent oid restriction filters nothing. The other
      // slots are LIKE tests that default to '%'. Rows sort by name, schema and oid, so overloads
      // of one name stay together.
      return ExecMetaData(
        connection, "Functions",
          "SELECT '" + EscapeLiteral(connection.Database) + "' as Database, pr.proname as name,\r\n" +
          "                      TYPNS.nspname AS Schema, \r\n" +
          "                      pg_get_userbyid(proowner) as Definer,\r\n" +
          "                      lanname as Language,\r\n" +
          "                      pronargs as ArgumentCount,\r\n" +
          "                      prorettype as ReturnTypeOid,\r\n" +
          "                      TYP.typname as ReturnType, \r\n" +
          "                      pr.oid as OID,\r\n" +
          "                      proargtypes as ArgumentTypes,\r\n" +
          "                      prosrc as Body,\r\n" +
          "                      probin as BinInf,\r\n" +
          "                      proacl as ACL,\r\n" +
          "                      prosecdef as IssecurityDefiner,\r\n" +
          "                      proisstrict as IsStrict,\r\n" +
          "                      proretset as IsReturnSet,\r\n" +
          "                      provolatile as Volatile,\r\n" +
          "                      description as Comment\r\n" +
          "                    FROM pg_proc pr\r\n" +
          "                      JOIN pg_namespace TYPNS ON TYPNS.oid = pr.pronamespace\r\n" +
          "                      JOIN pg_language LNG ON LNG.oid = prolang\r\n" +
          "                      LEFT OUTER JOIN pg_description des ON des.objoid = pr.oid\r\n" +
          "                      LEFT OUTER JOIN pg_type TYP ON TYP.oid = prorettype\r\n" +
          "                    WHERE proisagg = FALSE \r\n" +
          "                     AND NOT TYPNS.nspname LIKE " + PgSqlConverter.FormatLikeLiteral("pg_temp_%%", connection)
          + "\r\n" +
          "                     AND NOT TYPNS.nspname like " + PgSqlConverter.FormatLikeLiteral("pg_%", connection)
          + "\r\n" +
          "                     AND NOT TYPNS.nspname like " + PgSqlConverter.FormatLikeLiteral("information_schema", connection)
          + "\r\n" +
          "                      AND TYPNS.nspname like {0} \r\n" +
          "                      AND pr.proname  like {1} \r\n" +
          "                      AND pg_get_userbyid(proowner)::varchar like {2} \r\n" +
          "                      AND pr.oid = {7} \r\n" +
          "                      AND lanname::varchar  like {3} \r\n" +
          "                      AND pronargs::varchar like {4} \r\n" +
          "                      AND prorettype::varchar like {5} \r\n" +
          "                      AND TYP.typname like {6}\r\n" +
          "                    ORDER BY proname, schema, OID;",
          restrictions,
          new string[] { "current_schema()", "'%'", "'%'", "'%'", "'%'", "'%'", "'%'", "pr.oid" }
      );
    }

    /// <summary>
    /// Lists aggregates with their transition and final functions, their types, initial value, sort
    /// operator and comment, then rewrites inputTypeName for aggregates that take several
    /// arguments. The slots are {0} aggregate name and {1} owner, both defaulting to '%'.
    /// </summary>
    private DataTable GetAggregatesCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      // Array types are shown with []: when typlen is -1 and typelem is non-zero, the element
      // type's name plus '[]' is used, so an array of int4 shows as int4[]. The input type is
      // joined from proargtypes[0] only, so this query names just the first argument; aggregates
      // without arguments keep a null input name through the outer join.
      string query = "SELECT \r\n" +
      "        proname AS Function, \r\n" +
      "        pg_get_userbyid(proowner) AS Definer, \r\n" +
      "        aggfnoid::oid as OID, \r\n" +
      "        aggtransfn as TransitionFunction,\r\n" +
      "        aggfinalfn as FinalFunction, \r\n" +
      "        proargtypes AS BaseTypeOID, \r\n" +
      "        CASE WHEN (ti.typlen = -1 AND ti.typelem != 0) THEN \r\n" +
      "        (SELECT at.typname FROM pg_type at WHERE at.oid = ti.typelem) || '[]'  ELSE ti.typname END as inputTypeName,\r\n" +
      "        aggtranstype as TransitionTypeOID ,\r\n" +
      "        CASE WHEN (tt.typlen = -1 AND tt.typelem != 0) THEN (SELECT at.typname FROM pg_type at WHERE at.oid = tt.typelem) || '[]' \r\n" +
      "        ELSE tt.typname END as transname, prorettype AS aggfinaltype, \r\n" +
      "        CASE WHEN (tf.typlen = -1 AND tf.typelem != 0) THEN (SELECT at.typname FROM pg_type at WHERE at.oid = tf.typelem) || '[]' ELSE tf.typname END as FinalTypeName,\r\n" +
      "        agginitval as InitValues, \r\n" +
      "        description as Comment,\r\n" +
      "        op.oprname as sortop\r\n" +
      "        FROM pg_aggregate ag JOIN pg_proc pr ON pr.oid = ag.aggfnoid\r\n" +
      "        LEFT OUTER JOIN pg_type ti on ti.oid=proargtypes[0]\r\n" +
      "        JOIN pg_type tt on tt.oid=aggtranstype\r\n" +
      "        JOIN pg_type tf on tf.oid=prorettype\r\n" +
      "        LEFT OUTER JOIN pg_operator op on op.oid=aggsortop\r\n" +
      "        LEFT OUTER JOIN pg_description des ON des.objoid=aggfnoid::oid\r\n" +
      "        WHERE \r\n" +
      "        proname like {0} and\r\n" +
      "        pg_get_userbyid(proowner)::varchar like {1}\r\n" +
      "        ORDER BY Function, Definer";
      // Per-oid lookup used for aggregates with more than one argument. It applies the same array
      // naming rule as the main query, with {0} replaced by the oid.
      string paramTypeQuery =
        "SELECT CASE WHEN (t.typlen = -1 AND t.typelem != 0) THEN \r\n" +
        "(SELECT at.typname FROM pg_type at WHERE at.oid = t.typelem) || '[]'  ELSE t.typname END as TypeName\r\n" +
        "FROM pg_type t  \r\n" +
        "WHERE t.oid = {0}";

      // Runs the main query; the name passed here becomes the TableName of the returned table.
      DataTable dataTable = ExecMetaData( connection, "Aggreagate", query, restrictions, new string[] { "'%'", "'%'" });

      // Caches type names by oid for this call, so each distinct argument type is looked up at
      // most once across all rows.
      Dictionary<int, string> nameTypes = new Dictionary<int, string> ();
      foreach (DataRow row in dataTable.Rows)
      {
        // BaseTypeOID holds proargtypes. The as-cast yields null when the value is not an int[],
        // and such rows keep the value the query produced.
        int[] BaseTypeOid = row["BaseTypeOID"] as int[];
        // Only aggregates with two or more arguments are rewritten; with one argument, the
        // first-argument name from the query is already complete.
        if(BaseTypeOid != null && BaseTypeOid.Length > 1)
        {
          string inputTypeName = string.Empty;
          foreach (int oid in BaseTypeOid)
          {
            // The oid is recorded with an empty name before the query runs, so a type that pg_type
            // does not return is not queried again and is left out of the list.
            if (!nameTypes.ContainsKey(oid))
            {
              // The int oid is formatted directly into the query text, giving one command per
              // distinct oid on the same connection.
              nameTypes.Add(oid, string.Empty);
              PgSqlCommand cmd = new PgSqlCommand(string.Format(paramTypeQuery, oid), (PgSqlConnection)connection);

              using (PgSqlDataReader dr = cmd.ExecuteReader())
              {
                if (dr.Read())
                {
                  nameTypes[oid] = dr.GetString(0);
                }
              }
            }
            // Names are appended with a trailing comma each: for BaseTypeOID {A, B} whose types
            // are int4 and text, the loop builds "int4,text,". Empty names are skipped, so an
            // unknown type disappears instead of leaving ",,".
            if(!string.IsNullOrEmpty(nameTypes[oid]))
              inputTypeName += nameTypes[oid] + ",";
          }
          // TrimEnd removes the comma left after the last name; if no name was found, the column
          // becomes the empty string.
          inputTypeName = inputTypeName.TrimEnd(new char[] { ',' });
          row["inputTypeName"] = inputTypeName;
        }
      }
      return dataTable;
    }

    /// <summary>
    /// Lists schemas, except information_schema, with owner, oid, ACL, the current user's CREATE
    /// privilege and comment. nsptyp classifies each schema; the pg_temp_%% test comes first
    /// because those names would also match pg_%, so temp schemas get 1, other pg_ schemas get 0
    /// and the rest get 2. ORDER BY 1 puts system schemas first, then temp schemas, then user
    /// schemas, each group by name. The slots are {0} schema name and {1} owner, both '%' by
    /// default, so unlike most collections all schemas are listed when no restrictions are given.
    /// </summary>
    private DataTable GetSchemasCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      return ExecMetaData(
        connection,
        "Schemas",
        "\r\n" +
        "        SELECT \r\n" +
        "          CASE \r\n" +
        "          WHEN nspname LIKE " + PgSqlConverter.FormatLikeLiteral("pg_temp_%%", connection) + " THEN 1\r\n" +
        "          WHEN nspname like " + PgSqlConverter.FormatLikeLiteral("pg_%", connection) + " THEN 0\r\n" +
        "          ELSE 2  END AS nsptyp,\r\n" +
        "          nsp.nspname as Name,\r\n" +
        "          pg_get_userbyid(nspowner) AS Definer, \r\n" +
        "          nsp.oid as OID,\r\n" +
        "          nspacl as ACL, \r\n" +
        "          has_schema_privilege(nsp.oid, 'CREATE') as cancreate,\r\n" +
        "          description as Comment\r\n" +
        "        FROM pg_namespace nsp\r\n" +
        "        LEFT OUTER JOIN pg_description des ON des.objoid=nsp.oid\r\n" +
        "        WHERE (\r\n" +
        "          nsp.nspname LIKE {0} \r\n" +
        "          AND nsp.nspname NOT IN ('information_schema') \r\n" +
        "          AND  pg_get_userbyid(nspowner)::varchar  like {1}) \r\n" +
        "        ORDER BY 1, nspname;",
          restrictions,
          new string[] { "'%'", "'%'" }
      );
    }

    /// <summary>
    /// Lists unique constraints (contype 'u') with their column numbers from conkey. The slot order
    /// puts the key name first: {0} key name, {1} schema (current_schema() by default), {2} table
    /// and {3} constraint oid as text.
    /// </summary>
    private DataTable GetUniqueKeysCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      return ExecMetaData(
        connection,
        "UniqueKeys",
        "select \r\n" +
        "        conname as Name,\r\n" +
        "        nspname as Schema,\r\n" +
        "        relname as Table, \r\n" +
        "        pg_constraint.oid as oid,\r\n" +
        "        conkey as ColumnIndexes\r\n" +
        "\r\n" +
        "        from pg_constraint \r\n" +
        "        inner join pg_namespace on connamespace= pg_namespace.oid\r\n" +
        "        inner join pg_class on conrelid = pg_class.oid\r\n" +
        "\r\n" +
        "        where contype = 'u' and \r\n" +
        "        conname like {0} and\r\n" +
        "        nspname like {1} and\r\n" +
        "        relname like {2} and \r\n" +
        "        pg_constraint.oid::varchar like {3} order by 1 \r\n",
          restrictions,
          new string[] { "'%'", "current_schema()", "'%'", "'%'" }
        );
    }

    /// <summary>
    /// Lists primary key constraints (contype 'p'). Unlike UniqueKeys, the slots start with the
    /// schema: {0} schema (current_schema() by default), {1} table, {2} key name and {3} oid as
    /// text. The schema test applies to the constraint's namespace.
    /// </summary>
    private DataTable GetPrimaryKeysCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      return ExecMetaData(
        connection,
        "PrimaryKeys",
        "SELECT\r\n" +
        "          conname as Name,\r\n" +
        "          nspname as Schema,\r\n" +
        "          relname as Table, \r\n" +
        "          pg_constraint.oid as oid,\r\n" +
        "          conkey as ColumnIndexes\r\n" +
        "\r\n" +
        "        FROM pg_constraint \r\n" +
        "          INNER JOIN pg_namespace ON connamespace = pg_namespace.oid\r\n" +
        "          INNER JOIN pg_class ON conrelid = pg_class.oid\r\n" +
        "\r\n" +
        "        WHERE contype = 'p' \r\n" +
        "          AND conname like {2} \r\n" +
        "          AND nspname like {0} \r\n" +
        "          AND relname like {1} \r\n" +
        "          AND pg_constraint.oid::varchar like {3} \r\n" +
        "        ORDER BY 1 ",
          restrictions,
          new string[] { "current_schema()", "'%'", "'%'", "'%'" }
        );
    }

    /// <summary>
    /// Lists foreign keys (a) with the referenced table and the name of the key they point at. b is
    /// the primary or unique constraint on the referenced table whose conkey equals a's confkey;
    /// because that join is inner, a foreign key whose referenced columns match no such constraint
    /// is not listed. The update and delete actions and the match type come back as pg_constraint's
    /// one-letter codes. The slots are {0} schema (current_schema() by default), {1} table, {2} key
    /// name and {3} key oid as text.
    /// </summary>
    private DataTable GetForeignKeysCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      return ExecMetaData(
        connection,
        "ForeignKeys",
        "SELECT\r\n" +
        "          a.conname as Name,\r\n" +
        "          ns.nspname as Schema,\r\n" +
        "          mycl.relname as Table, \r\n" +
        "          b.conname as ReferencedKey,\r\n" +
        "          frns.nspname as ReferencedSchema,\r\n" +
        "          frcl.relname as ReferencedTable,\r\n" +
        "          a.oid as Oid,\r\n" +
        "          a.conkey as ColumnIndexes,\r\n" +
        "          a.confkey as ForeignColumnIndexes,\r\n" +
        "          a.confupdtype as UpdateActionCode,\r\n" +
        "          a.confdeltype as DeleteActionCode, \r\n" +
        "          a.confmatchtype as ForeignKeyMatchType,\r\n" +
        "          a.condeferrable as IsDeferrable,\r\n" +
        "          a.condeferred as Iscondeferred \r\n" +
        "          FROM pg_constraint a\r\n" +
        "          inner join pg_constraint b on (a.confrelid = b.conrelid AND a.confkey = b.conkey)\r\n" +
        "          INNER JOIN pg_namespace ns ON a.connamespace= ns.oid\r\n" +
        "          INNER JOIN pg_class mycl ON a.conrelid = mycl.oid\r\n" +
        "          LEFT OUTER JOIN pg_class frcl ON a.confrelid = frcl.oid \r\n" +
        "          INNER JOIN pg_namespace frns ON frcl.relnamespace= frns.oid\r\n" +
        "        WHERE a.contype = 'f' \r\n" +
        "          AND (b.contype = 'p' OR b.contype = 'u')\r\n" +
        "          AND a.oid::varchar like {3} \r\n" +
        "          AND a.conname like {2} \r\n" +
        "          AND ns.nspname like {0} \r\n" +
        "          AND mycl.relname like {1} \r\n" +
        "        ORDER BY 1",
          restrictions,
          new string[] { "current_schema()", "'%'", "'%'", "'%'" }
      );
    }

    /// <summary>
    /// Produces one row per column pair of each foreign key, pairing the referencing and referenced
    /// column names in key order. A first query lists the matching foreign keys; for each one, two
    /// more queries resolve column numbers to names on each side. Restrictions go through Execute,
    /// so a non-empty value becomes an exact quoted literal rather than a LIKE-formatted one,
    /// though it is still compared with LIKE. The slots are {0} schema (current_schema() by
    /// default), {1} table and {2} key name.
    /// </summary>
    private DataTable GetForeignKeyColumnsCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      DataTable dataTable = new DataTable("IndexColumns");
      dataTable.Columns.Add("Schema", typeof(string));
      dataTable.Columns.Add("Table", typeof(string));
      dataTable.Columns.Add("ForeignKey", typeof(string));
      dataTable.Columns.Add("Name", typeof(string));
      dataTable.Columns.Add("RefColumn", typeof(string));
      dataTable.Columns.Add("Position", typeof(Int16));

      using (IDataReader fkeyTables = Execute(
                                          connection, 
                                          "SELECT\r\n" +
                                          "          nspname as Schema,\r\n" +
                                          "          cl.relname as Table, \r\n" +
                                          "          clr.relname as RefTableName, \r\n" +
                                          "          conname as Name,\r\n" +
                                          "          conkey as ColumnIndexes,\r\n" +
                                          "          confkey as ColumnRefIndexes,\r\n" +
                                          "          conrelid, confrelid\r\n" +
                                          "        FROM pg_constraint\r\n" +
                                          "          INNER JOIN pg_namespace ON connamespace = pg_namespace.oid\r\n" +
                                          "          INNER JOIN pg_class cl ON conrelid = cl.oid\r\n" +
                                          "          INNER JOIN pg_class clr ON confrelid = clr.oid\r\n" +
                                          "        WHERE contype = 'f' \r\n" +
                                          "          AND conname like {2} \r\n" +
                                          "          AND nspname like {0}\r\n" +
                                          "          AND cl.relname like {1}\r\n" +
                                          "        order by 1 ",
                                          restrictions,
                                          new string[] { "current_schema()", "'%'", "'%'" }))
      {
        while (fkeyTables.Read())
        {
          // conkey comes back as array text such as {3,1}; dropping the first and last characters
          // and wrapping the rest gives (3,1), a list that can follow IN.
          string tableColumns = fkeyTables.GetString(4);
          tableColumns = string.Format("({0})", tableColumns.Substring(1, tableColumns.Length - 2));
          // The same conversion applied to confkey, the column numbers on the referenced side.
          string refColumns = fkeyTables.GetString(5);
          refColumns = string.Format("({0})", refColumns.Substring(1, refColumns.Length - 2));
          // Reads the columns of the referencing table (conrelid, column 6). The third argument
          // turns (3,1) into ,3,1, and strpos of ',' || attnum || ',' in it gives each column's
          // place in the key: attnum 3 is found at 1 and attnum 1 at 3, so ORDER BY keypos returns
          // 3 then 1, key order rather than table order. The surrounding commas keep attnum 1 from
          // matching inside 11.
          using (IDataReader parentColumns = Execute(
                  connection,
                  string.Format(
                    "SELECT DISTINCT attname AS Name, attnum, strpos('{2}', ',' || attnum || ',') AS keypos\r\n" +
                    "              FROM pg_attribute JOIN pg_class  ON oid = attrelid\r\n" +
                    "              WHERE attnum > 0\r\n" +
                    "                AND attisdropped IS FALSE\r\n" +
                    "                AND attrelid = {0}\r\n" +
                    "                AND attnum in {1}\r\n" +
                    "              ORDER BY keypos", fkeyTables.GetValue(6), tableColumns, tableColumns.Replace('(', ',').Replace(')', ','))))
          {
            // The same lookup against the referenced table (confrelid, column 7) with the confkey
            // list, so both readers yield columns in matching key order.
            using (IDataReader refColumnsNames = Execute(
                      connection,
                      string.Format(
                        "SELECT DISTINCT attname AS Name, attnum, strpos('{2}', ',' || attnum || ',') AS keypos\r\n" +
                        "              FROM pg_attribute JOIN pg_class  ON oid = attrelid\r\n" +
                        "              WHERE attnum > 0\r\n" +
                        "                AND attisdropped IS FALSE\r\n" +
                        "                AND attrelid = {0}\r\n" +
                        "                AND attnum in {1}\r\n" +
                        "              ORDER BY keypos", fkeyTables.GetValue(7), refColumns, refColumns.Replace('(', ',').Replace(')', ','))))
            {
              try
              {
                // Position starts at 0 for each foreign key, because it is declared inside the
                // per-key loop.
                short position = 0;
                // Both column lists are ordered by their place in the key and zipped. The shorter
                // list ends the loop.
                while (parentColumns.Read() && refColumnsNames.Read())
                {
                  DataRow row = dataTable.NewRow();
                  row["Schema"] = fkeyTables.GetString(0);
                  row["Table"] = fkeyTables.GetString(1);
                  row["ForeignKey"] = fkeyTables.GetString(3);
                  row["Name"] = parentColumns.GetString(0);
                  row["RefColumn"] = refColumnsNames.GetString(0);
                  row["Position"] = position;

                  dataTable.Rows.Add(row);
                  position++;
                }
              }
              finally
              {
                parentColumns.Close();
                refColumnsNames.Close();
              }
            }
          }
        }
      }

      return dataTable;
    }

    /// <summary>
    /// Lists views (relkind 'v') outside system schemas, with the same columns as Tables apart from
    /// TableType. The trigger column's name changes with the server version: HasTriggers from
    /// relhastriggers when the normalized version compares at or above "08.04", and TriggersNumber
    /// from reltriggers otherwise, so consumers have to look for either name. The slots are {0}
    /// schema (current_schema() by default), {1} view name and {2} owner.
    /// </summary>
    private DataTable GetViewsCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      return ExecMetaData(
        connection,
        "Views",
        "SELECT '" + EscapeLiteral(connection.Database) + "' as Database, relname as Name,\r\n"
        + "            ns.nspname as Schema,\r\n"
        + "            pg_get_userbyid(relowner) AS definer,\r\n"
        + "            rel.oid as Oid,\r\n"
        + "            relacl as ACL,\r\n"
        + "            relhasoids as HasOids,\r\n"
        + "            relhassubclass as HasSubtables,\r\n"
        + "            reltuples as RowNumber, \r\n"
        + "            description as Comment, \r\n"
        + "            relnatts as ColumnNumber,\r\n"
        + "            " + ((string.Compare(((PgSqlConnection)connection).InnerConnection.ServerVersionNormalized, "08.04") >= 0) ? " relhastriggers as HasTriggers, " : " reltriggers as TriggersNumber, ")
        + "\r\n"
        + "            conname as Constraint,\r\n"
        + "            conkey as ColumnConstrainsIndexes\r\n"
        + "          FROM pg_class rel\r\n"
        + "            inner join pg_namespace ns on relnamespace = ns.oid\r\n"
        + "            LEFT OUTER JOIN pg_description des ON des.objoid=rel.oid AND des.objsubid=0\r\n"
        + "            LEFT OUTER JOIN pg_constraint c ON c.conrelid=rel.oid AND c.contype='p'\r\n"
        + "          WHERE relkind = 'v'  \r\n"
        + "            AND NOT ns.nspname LIKE " + PgSqlConverter.FormatLikeLiteral("pg_temp_%%", connection)
        + "\r\n"
        + "            AND NOT ns.nspname like " + PgSqlConverter.FormatLikeLiteral("pg_%", connection)
        + "\r\n"
        + "            AND NOT ns.nspname like " + PgSqlConverter.FormatLikeLiteral("information_schema", connection)
        + "\r\n"
        + "            and ns.nspname like {0} \r\n"
        + "            and relname like {1} \r\n"
        + "            and pg_get_userbyid(relowner)::varchar like {2}\r\n"
        + "            ORDER BY relname",
        restrictions,
          new string[] { "current_schema()", "'%'", "'%'" }
      );
    }

    /// <summary>
    /// Lists inheritance links from pg_inherits: the child table (mycl) with its schema, and each
    /// parent (c) with its schema, plus inhseqno, the parent's position among the child's parents.
    /// A child with two parents yields two rows. The slots are {0} child name, {1} child schema
    /// (current_schema() by default), {2} parent name, {3} parent schema, {4} inhseqno as text and
    /// {5} child oid as text.
    /// </summary>
    private DataTable GetNestedTablesCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      return ExecMetaData(
        connection,
        "NestedTables",
        "SELECT \r\n" +
        "          mycl.relname as name,\r\n" +
        "          myns.nspname as Schema,\r\n" +
        "          c.relname as ParentTable,\r\n" +
        "          n.nspname as ParentSchema,\r\n" +
        "          mycl.oid as oid,\r\n" +
        "          inhseqno as NestedCount\r\n" +
        "            FROM pg_inherits i\r\n" +
        "            JOIN pg_class c ON c.oid = i.inhparent\r\n" +
        "            JOIN pg_namespace n ON n.oid=c.relnamespace\r\n" +
        "                    join pg_class mycl on inhrelid = mycl.oid\r\n" +
        "            JOIN pg_namespace myns ON myns.oid= mycl.relnamespace\r\n" +
        "         where  mycl.relname like {0} and\r\n" +
        "          myns.nspname like {1} and\r\n" +
        "          c.relname like {2} and\r\n" +
        "          n.nspname like {3} and\r\n" +
        "          inhseqno::varchar like {4}  and \r\n" +
        "          mycl.oid::varchar like {5}  \r\n" +
        "          ORDER BY inhseqno\r\n  ",
          restrictions,
          new string[] { "'%'", "current_schema()", "'%'", "'%'", "'%'", "'%'" }
        );
    }

    /// <summary>
    /// Lists rewrite rules with their relation, relation kind, event and stored trees. The relkind
    /// letters r, i, S, v, c and s map to readable kinds, and any other letter is reported as
    /// 'TOAST table'. ev_type 1, 2 and 3 map to SELECT, UPDATE and INSERT, and any other value is
    /// reported as DELETE. The definition is requested from pg_get_ruledef only when the connection
    /// uses ProtocolVersion.Ver30; otherwise the column is null. The slots are {0} rule name, {1}
    /// table, {2} schema (current_schema() by default) and {3} rule oid as text.
    /// </summary>
    private DataTable GetRulesCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      return ExecMetaData(
        connection,
          "Rules",
          "SELECT \r\n" +
          "          rulename as Name, \r\n" +
          "          cl.relname as Table, \r\n" +
          "          nspname as Schema,\r\n" +
          "          rw.oid as Oid,\r\n" +
          "          case when relkind='r' then 'ordinary table'\r\n" +
          "          when relkind='i' then 'index'\r\n" +
          "          when relkind='S' then 'sequence'\r\n" +
          "          when relkind='v' then 'view'\r\n" +
          "          when relkind='c' then 'composite type'\r\n" +
          "          when relkind='s' then 'special'\r\n" +
          "          else 'TOAST table' end as tableType,\r\n\r\n" +
          "          " + (((PgSqlConnection)connection).ProtocolVersion == ProtocolVersion.Ver30 ? " pg_get_ruledef(rw.oid, true) AS definition, " : " null AS definition, ") + "\r\n" +
          "          is_instead as IsInstead,\r\n" +
          "          case when ev_type=1::char then 'SELECT'\r\n" +
          "          when ev_type=2::char then 'UPDATE'\r\n" +
          "          when ev_type=3::char then 'INSERT'\r\n" +
          "          else 'DELETE' end  as EventType, \r\n" +
          "          ev_action as ActionQueryTree, \r\n" +
          "          ev_qual as ExpressionTree,\r\n" +
          "          description as Comment\r\n" +
          "          FROM pg_rewrite rw\r\n" +
          "          JOIN pg_class cl ON cl.oid=rw.ev_class\r\n" +
          "          JOIN pg_namespace nsp ON nsp.oid=cl.relnamespace\r\n" +
          "          LEFT OUTER JOIN pg_description des ON des.objoid=rw.oid\r\n" +
          "          where rw.oid::varchar like {3} and\r\n" +
          "          rulename like {0} and\r\n" +
          "          cl.relname like {1} and\r\n" +
          "          nspname like {2}\r\n" +
          "          ORDER BY rulename",
          restrictions,
          new string[] { "'%'", "'%'", "current_schema()", "'%'" }
        );
    }

    /// <summary>
    /// Lists sequences (relkind 'S'). The schema is found through the sequence's normal pg_depend
    /// row (deptype 'n'), whose referenced object is joined as a namespace, so a sequence lacking
    /// such a row is omitted. The slots are {0} schema (current_schema() by default), {1} name, {2}
    /// owner and {3} oid as text.
    /// </summary>
    private DataTable GetSequences(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      return ExecMetaData(
        connection,
        "Sequences",
        "SELECT\r\n" +
        "            ns.nspname as Schema,\r\n" +
        "            relname as Name,\r\n" +
        "            cl.oid as OID,\r\n" +
        "            pg_get_userbyid(relowner) AS Definer,\r\n" +
        "            relacl as ACL,\r\n" +
        "            description as Comment\r\n" +
        "          FROM pg_class cl\r\n" +
        "            JOIN pg_depend dep on dep.objid = cl.oid\r\n" +
        "            JOIN pg_namespace ns ON ns.oid=dep.refobjid\t\r\n" +
        "            LEFT OUTER JOIN pg_description des ON des.objoid=cl.oid\r\n" +
        "          WHERE relkind = 'S' \r\n" +
        "            and dep.deptype = 'n' \r\n" +
        "            and ns.nspname like {0}\r\n" +
        "            and relname like {1}\r\n" +
        "            and cl.oid::varchar like {3} \r\n" +
        "            and pg_get_userbyid(relowner)::varchar like {2}\r\n" +
        "          ORDER BY relname",
          restrictions,
          new string[] { "current_schema()", "'%'", "'%'", "'%'" }
        );
    }

    /// <summary>
    /// Lists trigger functions, meaning non-aggregate functions whose return type is named
    /// 'trigger'. The Schema column and the {1} schema slot come from the namespace of the return
    /// type, joined through TYP.typnamespace, not from pr.pronamespace as in Functions. The slots
    /// are {0} function name, {1} that schema (current_schema() by default), {2} owner, {3}
    /// language, {4} argument count as text and {5} oid as text.
    /// </summary>
    private DataTable GetTriggersCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      return ExecMetaData(
        connection,
        "Triggers",
          "SELECT \r\n" +
          "                      pr.proname as name,\r\n" +
          "                      TYPNS.nspname AS Schema, \r\n" +
          "                      pg_get_userbyid(proowner) as Definer,\r\n" +
          "                      lanname as Language,\r\n" +
          "                      pronargs as ArgumentCount,\r\n" +
          "                      pr.oid as OID,\r\n" +
          "                      proargtypes as ArgumentTypes,\r\n" +
          "                      --proargnames as Arguments,\r\n" +
          "                      prosrc as Body,\r\n" +
          "                      probin as BinInf,\r\n" +
          "                      proacl as ACL,\r\n" +
          "                      prosecdef as IssecurityDefiner,\r\n" +
          "                      proisstrict as IsStrict,\r\n" +
          "                      proretset as IsReturnSet,\r\n" +
          "                      provolatile as Volatile,\r\n" +
          "                      description as Comment\r\n" +
          "                      FROM pg_proc pr\r\n" +
          "                      JOIN pg_type TYP ON TYP.oid=prorettype\r\n" +
          "                      JOIN pg_namespace TYPNS ON TYPNS.oid=TYP.typnamespace\r\n" +
          "                      JOIN pg_language LNG ON LNG.oid=prolang\r\n" +
          "                      LEFT OUTER JOIN pg_description des ON des.objoid=pr.oid\r\n" +
          "                      WHERE proisagg = FALSE   AND typname = 'trigger' and\r\n" +
          "                      pr.oid::varchar like {5} and\r\n" +
          "                      pr.proname  like {0} and\r\n" +
          "                      TYPNS.nspname like {1} and\r\n" +
          "                      pg_get_userbyid(proowner)::varchar like {2} and\r\n" +
          "                      lanname::varchar like {3} and\r\n" +
          "                      pronargs::varchar like {4} \r\n" +
          "                      ORDER BY proname, schema;",
        restrictions,
        new string[] { "'%'", "current_schema()", "'%'", "'%'", "'%'", "'%'" });
    }

    /// <summary>
    /// Lists types with owner, length, kind, alignment, storage and default value. typtype b, d, c
    /// and p map to names, and any other letter gives null because that CASE has no ELSE; typalign
    /// and typstorage fall through to 'double' and 'secondary or compressed inline'. The {3} slot
    /// is compared with the raw one-letter typtype, not the mapped name, so 'c' selects composites.
    /// The slots are {0} schema (current_schema() by default), {1} name, {2} owner, {3} typtype and
    /// {4} oid as text.
    /// </summary>
    private DataTable GetTypesCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      return ExecMetaData(
        connection,
        "Types",
          "SELECT \r\n" +
          "            typname as name,\r\n" +
          "            n.nspname as Schema,\r\n" +
          "            pg_get_userbyid(typowner) as Definer,\r\n" +
          "            typlen as Length,\r\n" +
          "            t.oid as oid,\r\n" +
          "            typbyval as IsReferenceType,\r\n" +
          "            case when typtype = 'b' then 'base'\r\n" +
          "              when typtype = 'd' then 'domain'\r\n" +
          "              when typtype = 'c' then 'composite'\r\n" +
          "              when typtype = 'p' then 'pseudo'\r\n" +
          "            end as Type,\r\n" +
          "            case when typalign = 'c' then 'char' \r\n" +
          "              when typalign = 's' then 'short' \r\n" +
          "              when typalign = 'i' then 'int' \r\n" +
          "              else 'double'\r\n" +
          "            end as alignment,\r\n" +
          "            case when typstorage = 'p' then 'plain' \r\n" +
          "              when typstorage = 'e' then 'secondary' \r\n" +
          "              when typstorage = 'm' then 'compressed inline' \r\n" +
          "              else 'secondary or compressed inline'\r\n" +
          "            end as ValueStorage,\r\n" +
          "            typdefault as DefaultValue,\r\n" +
          "            description as comment\r\n" +
          "          FROM pg_type t  LEFT OUTER JOIN pg_description des ON des.objoid = t.oid, pg_namespace n \r\n" +
          "          WHERE t.typnamespace = n.oid \r\n" +
          "            and t.oid::varchar like {4} \r\n" +
          "            and typname like {1} \r\n" +
          "            and n.nspname like {0} \r\n" +
          "            and pg_get_userbyid(typowner)::varchar like {2} \r\n" +
          "            and typtype::varchar like {3}\r\n" +
          "          ORDER BY name\r\n        ",
        restrictions,
        new string[] { "current_schema()", "'%'", "'%'", "'%'", "'%'" });
    }

    /// <summary>
    /// Lists operators with operand and result type names, commutator, negator, implementing
    /// functions and comment. The operand types are outer-joined because a unary operator has no
    /// type on one side. The query text depends on the server version: the older form adds four
    /// joins for the sort and comparison operator columns, so the result shape differs by version.
    /// The slots are {0} operator name and {1} oid as text, both '%' by default.
    /// </summary>
    private DataTable GetOperatorsCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      string order = "";
      // Servers whose normalized version compares at or above "08.03" get the query without
      // oprlsortop, oprrsortop, oprltcmpop and oprgtcmpop; older servers get the form that
      // includes them.
      if (string.Compare(((PgSqlConnection)connection).InnerConnection.ServerVersionNormalized, "08.03") >= 0)
      {
        order = "SELECT \r\n" +
                        "                        op.oprname as Name,\r\n" +
                        "                        op.oid as OID,\r\n" +
                        "                        pg_get_userbyid(op.oprowner) as Definer,\r\n" +
                        "                        case when op.oprkind = 'b' then 'both'\r\n" +
                        "                        when op.oprkind = 'l' then 'left'\r\n" +
                        "                        else 'right'\r\n" +
                        "                        end as Kind,\r\n" +
                        "                        op.oprcanhash as IsSupportHasJoin,\r\n" +
                        "                        op.oprleft as LeftTypeOID,\r\n" +
                        "                        op.oprright as RightTypeOID,\r\n" +
                        "                        lt.typname as lefttype, \r\n" +
                        "                        rt.typname as righttype, \r\n" +
                        "                        et.typname as resulttype,\r\n" +
                        "                        co.oprname as commonoperator,\r\n" +
                        "                        ne.oprname as negativegoperator,\r\n" +
                        "                        op.oprcode as operFunction, \r\n" +
                        "                        op.oprjoin as joinFunction, \r\n" +
                        "                        op.oprrest as restrFunction, \r\n" +
                        "                        description as comment\r\n" +
                        "                        FROM pg_operator op\r\n" +
                        "                        LEFT OUTER JOIN pg_type lt ON lt.oid=op.oprleft\r\n" +
                        "                        LEFT OUTER JOIN pg_type rt ON rt.oid=op.oprright\r\n" +
                        "                        JOIN pg_type et on et.oid=op.oprresult\r\n" +
                        "                        LEFT OUTER JOIN pg_operator co ON co.oid=op.oprcom\r\n" +
                        "                        LEFT OUTER JOIN pg_operator ne ON ne.oid=op.oprnegate\r\n" +
                        "                        LEFT OUTER JOIN pg_description des ON des.objoid=op.oid\r\n" +
                        "                      WHERE \r\n" +
                        "                      op.oid::varchar like {1} and\r\n" +
                        "                      op.oprname like {0}\r\n" +
                        "                      ORDER BY op.oprname";
      }
      else
      {
        order = "SELECT \r\n" +
        "                        op.oprname as Name,\r\n" +
        "                        op.oid as OID,\r\n" +
        "                        pg_get_userbyid(op.oprowner) as Definer,\r\n" +
        "                        case when op.oprkind = 'b' then 'both'\r\n" +
        "                        when op.oprkind = 'l' then 'left'\r\n" +
        "                        else 'right'\r\n" +
        "                        end as Kind,\r\n" +
        "                        op.oprcanhash as IsSupportHasJoin,\r\n" +
        "                        op.oprleft as LeftTypeOID,\r\n" +
        "                        op.oprright as RightTypeOID,\r\n" +
        "                        lt.typname as lefttype, \r\n" +
        "                        rt.typname as righttype, \r\n" +
        "                        et.typname as resulttype,\r\n" +
        "                        co.oprname as commonoperator,\r\n" +
        "                        ne.oprname as negativegoperator,\r\n" +
        "                        lso.oprname as leftsortoperator,\r\n" +
        "                        rso.oprname as rightsortoperator,\r\n" +
        "                        lco.oprname as lscmpoperator, \r\n" +
        "                        gco.oprname as gtcmpoperator,\r\n" +
        "                        op.oprcode as operFunction, \r\n" +
        "                        op.oprjoin as joinFunction, \r\n" +
        "                        op.oprrest as restrFunction, \r\n" +
        "                        description as comment\r\n" +
        "                        FROM pg_operator op\r\n" +
        "                        LEFT OUTER JOIN pg_type lt ON lt.oid=op.oprleft\r\n" +
        "                        LEFT OUTER JOIN pg_type rt ON rt.oid=op.oprright\r\n" +
        "                        JOIN pg_type et on et.oid=op.oprresult\r\n" +
        "                        LEFT OUTER JOIN pg_operator co ON co.oid=op.oprcom\r\n" +
        "                        LEFT OUTER JOIN pg_operator ne ON ne.oid=op.oprnegate\r\n" +
        "                        LEFT OUTER JOIN pg_operator lso ON lso.oid=op.oprlsortop\r\n" +
        "                        LEFT OUTER JOIN pg_operator rso ON rso.oid=op.oprrsortop\r\n" +
        "                        LEFT OUTER JOIN pg_operator lco ON lco.oid=op.oprltcmpop\r\n" +
        "                        LEFT OUTER JOIN pg_operator gco ON gco.oid=op.oprgtcmpop\r\n" +
        "                        LEFT OUTER JOIN pg_description des ON des.objoid=op.oid\r\n" +
        "                      WHERE \r\n" +
        "                      op.oid::varchar like {1} and\r\n" +
        "                      op.oprname like {0}\r\n" +
        "                      ORDER BY op.oprname";
      }

      return ExecMetaData(
        connection,
        "Operators",
        order,
        restrictions,
        new string[] { "'%'", "'%'" });
    }
    
    /// <summary>
    /// Lists operator classes with schema, owner, indexed and key type names, access method and
    /// default flag. The access-method column of pg_opclass differs by version, so its name is
    /// passed as the seventh default and spliced into {6} of the join; callers should pass at most
    /// six restrictions, because a seventh would replace that column name with a LIKE literal. The
    /// slots are {0} schema (current_schema() by default), {1} owner, {2} input type, {3} key type,
    /// falling back to the input type when opckeytype has none, {4} access method name and {5} oid
    /// as text.
    /// </summary>
    private DataTable GetOperatorClassesCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      string accessMethod = "";
      // opcmethod is used when the normalized version compares at or above "08.03", and opcamid
      // otherwise.
      if (string.Compare(((PgSqlConnection)connection).InnerConnection.ServerVersionNormalized, "08.03") >= 0)
        accessMethod = "opcmethod";
      else
        accessMethod = "opcamid";

      return ExecMetaData(
        connection,
        "OperatorClasses",
          "SELECT \r\n" +
          "                      ns.nspname as Schema,\r\n" +
          "                      pg_get_userbyid(op.opcowner) as Definer,\r\n" +
          "                      it.typname as intypename,\r\n" +
          "                      dt.typname as keytypename,\r\n" +
          "                      op.oid as OID,\r\n" +
          "                      amname as AccessMethod,\r\n" +
          "                      op.opcdefault as IsDefault\r\n" +
          "                      FROM pg_namespace ns,\r\n" +
          "                      pg_opclass op\r\n" +
          "                      JOIN pg_am am ON am.oid={6}\r\n" +
          "                      JOIN pg_type it ON it.oid=opcintype\r\n" +
          "                      LEFT OUTER JOIN pg_type dt ON dt.oid=opckeytype\r\n" +
          "                      where  ns.oid = opcnamespace and\r\n" +
          "                      op.oid::varchar like {5} and\r\n" +
          "                      ns.nspname like {0} and\r\n" +
          "                      pg_get_userbyid(op.opcowner)::varchar like {1} and\r\n" +
          "                      it.typname  like {2} and\r\n" +
          "                      coalesce(dt.typname, it.typname)  like {3} and\r\n" +
          "                      amname  like {4}\r\n" +
          "                      ORDER BY opcname;\r\n",
        restrictions,
        new string[] { "current_schema()", "'%'", "'%'", "'%'", "'%'", "'%'", accessMethod });
    }

    /// <summary>
    /// Lists domains (typtype 'd'). b is the base type or, for an array domain (typndims &gt; 0),
    /// the element type. The schema comes from a pg_depend row whose referenced object is joined as
    /// a namespace. domisdup and baseisdup are true when another pg_type row shares the domain's or
    /// the base type's name. The nine slots are {0} schema (current_schema() by default), {1} name,
    /// {2} owner, {3} base type oid, {4} base type name, {5} length, {6} type modifier, {7}
    /// dimensions and {8} oid, each tested as text.
    /// </summary>
    private DataTable GetDomainsCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      return ExecMetaData(
        connection,
        "Domains",
          "SELECT \r\n" +
          "            d.typname as Name,\r\n" +
          "            pg_get_userbyid(d.typowner) as Definer,\r\n" +
          "            d.typbasetype as TypeOid, \r\n" +
          "            b.typname as basetype,\r\n" +
          "            d.typlen as TypeLength,\r\n" +
          "            d.typtypmod as TypeMod, \r\n" +
          "            d.typndims as DimentionsNumber, \r\n" +
          "            bn.nspname as schema,\r\n" +
          "            d.oid as OID,\r\n\r\n" +
          "            d.typdefault as defaultValue,\r\n" +
          "            description as Comment,\r\n" +
          "            d.typnotnull as typenotnull,\r\n" +
          "            d.typdelim as Delimiter, \r\n " +
          "            \r\n" +
          "            (SELECT COUNT(1) FROM pg_type t2 WHERE t2.typname=d.typname) > 1 AS domisdup,\r\n" +
          "            (SELECT COUNT(1) FROM pg_type t3 WHERE t3.typname=b.typname) > 1 AS baseisdup\r\n" +
          "          FROM pg_type d\r\n" +
          "            JOIN pg_type b ON b.oid = CASE WHEN d.typndims>0 then d.typelem ELSE d.typbasetype END\r\n" +
          "            JOIN pg_depend dep ON dep.objid = d.oid\r\n" +
          "            JOIN pg_namespace bn ON bn.oid=dep.refobjid\r\n" +
          "            LEFT OUTER JOIN pg_description des ON des.objoid=d.oid\r\n" +
          "          WHERE d.typtype = 'd' \r\n" +
          "            and d.oid::varchar like {8} \r\n" +
          "            and d.typname::varchar like {1} \r\n" +
          "            and pg_get_userbyid(d.typowner)::varchar like {2} \r\n" +
          "            and d.typbasetype::varchar like {3} \r\n" +
          "            and b.typname::varchar like {4} \r\n" +
          "            and d.typlen::varchar like {5} \r\n" +
          "            and d.typtypmod::varchar like {6} \r\n" +
          "            and d.typndims::varchar like {7} \r\n" +
          "            and bn.nspname::varchar like {0}\r\n" +
          "          ORDER BY d.typname",
        restrictions,
        new string[] { "current_schema()", "'%'", "'%'", "'%'", "'%'", "'%'", "'%'", "'%'", "'%'" });
    }

    /// <summary>
    /// Lists casts with source and target type names, the implementing function and its schema, and
    /// castcontext as its raw code. The function and its schema are outer-joined because a cast may
    /// have no function, and the {2} slot, current_schema() by default, is tested with LIKE against
    /// that function's schema. The slots are {0} source type, {1} target type and {2} schema.
    /// </summary>
    private DataTable GetCastsCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      return ExecMetaData(
        connection,
        "Casts",
          "SELECT \r\n" +
          "                                            st.typname AS SourceType, \r\n" +
          "                                            tt.typname AS TargetType, \r\n" +
          "                                            ca.oid as oid, \r\n" +
          "                                            proname as Function,\r\n" +
          "                                            ca.castcontext,\r\n" +
          "                                            nspname as NameSpace, \r\n" +
          "                                            description as Comment\r\n" +
          "                                            FROM pg_cast ca\r\n" +
          "                                            JOIN pg_type st ON st.oid=castsource\r\n" +
          "                                            JOIN pg_type tt ON tt.oid=casttarget\r\n" +
          "                                            LEFT JOIN pg_proc pr ON pr.oid=castfunc\r\n" +
          "                                            LEFT JOIN pg_namespace na ON na.oid=pr.pronamespace\r\n" +
          "                                            LEFT OUTER JOIN pg_description des ON des.objoid=ca.oid AND des.objsubid=0\r\n" + 
          "                                            where nspname  like {2} and st.typname like {0} and tt.typname like {1}\r\n" +
          "                                            ORDER BY st.typname, tt.typname",
        restrictions,
        new string[] { "'%'", "'%'", "current_schema()" });
    }

    /// <summary>
    /// Lists procedural languages (lanispl true) with trust flag, ACL, handler and validator names.
    /// The handler is inner-joined, so a language whose call handler is not found in pg_proc is not
    /// listed, while the validator is outer-joined and may be null. The slots are {0} language name
    /// and {1} oid as text, both '%' by default.
    /// </summary>
    private DataTable GetLanguagesCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      return ExecMetaData(
        connection,
        "Languages",
          "SELECT \r\n" +
          "                    lan.lanname as Name, \r\n" +
          "                    lan.oid as OID, \r\n" +
          "                    lanpltrusted as IsTrusted,\r\n" +
          "                    lanacl as ACL, \r\n" +
          "                    hp.proname as Handler, \r\n" +
          "                    vp.proname as lanval, \r\n" +
          "                    description as Comment\r\n" +
          "                    FROM pg_language lan\r\n" +
          "                    JOIN pg_proc hp on hp.oid=lanplcallfoid\r\n" +
          "                    LEFT OUTER JOIN pg_proc vp on vp.oid=lanvalidator\r\n" +
          "                    LEFT OUTER JOIN pg_description des ON des.objoid=lan.oid AND des.objsubid=0\r\n" +
          "                    WHERE lanispl IS TRUE\r\n" +
          "                    and lanname like {0} and lan.oid::varchar like {1}\r\n" +
          "                    ORDER BY lanname",
        restrictions,
        new string[] { "'%'", "'%'" });
    }

    /// <summary>
    /// Throws NotSupportedException for any input; GetSchema routes "conversions" here, and the
    /// collection is not listed in MetaDataCollections.
    /// </summary>
    private DataTable GetConversionsCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Produces one row per indexed column, with its type, length, precision, nullability, position
    /// and comment. A first query lists the indexes that match the restrictions; for each one, a
    /// second query resolves the indkey column numbers in the table. Restrictions go through
    /// Execute, so each non-empty value becomes an exact quoted literal used with LIKE. The slots
    /// are {0} schema (current_schema() by default), {1} table and {2} index name. Unlike Indexes,
    /// no constraint filter is applied, so indexes backing primary or unique keys appear too.
    /// </summary>
    private DataTable GetIndexColumnsCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      DataTable dataTable = new DataTable("IndexColumns");
      dataTable.Columns.Add("Schema", typeof(string));
      dataTable.Columns.Add("Table", typeof(string));
      dataTable.Columns.Add("Index", typeof(string));
      dataTable.Columns.Add("Name", typeof(string));
      dataTable.Columns.Add("Position", typeof(Int16));
      dataTable.Columns.Add("Typename", typeof(string));
      dataTable.Columns.Add("Length", typeof(long));
      dataTable.Columns.Add("Precision", typeof(int));
      dataTable.Columns.Add("Nullable", typeof(bool));
      dataTable.Columns.Add("Comment", typeof(string));

      using (IDataReader reader = Execute(
                                      connection,
                                      "Select \r\n" +
                                      "            n.nspname as Schema,\r\n" +
                                      "            tab.relname as tablename,\r\n" +
                                      "            cls.relname as IndexName,\r\n" +
                                      "            idx.indkey as Columns\r\n" +
                                      "          from pg_index idx\r\n" +
                                      "            JOIN pg_class cls ON cls.oid=indexrelid\r\n" +
                                      "            JOIN pg_class tab ON tab.oid=indrelid\r\n" +
                                      "            JOIN pg_namespace n ON n.oid=tab.relnamespace\r\n" +
                                      "          WHERE cls.relname like {2}\r\n" +
                                      "            AND n.nspname like {0}\r\n" +
                                      "            AND tab.relname like {1}\r\n" +
                                      "          ORDER BY cls.relname",
                                      restrictions,
                                      new string[] { "current_schema()", "'%'", "'%'" }))
      {
        while (reader.Read())
        {
          // indkey arrives as short[], and Converter turns it into an IN list, so indkey {2,1}
          // gives (2,1). Expression columns appear as 0 in indkey, so they never match attnum > 0.
          string columns = Converter((short[])reader.GetValue(3));
          // The schema and table names from the first query are escaped with EscapeLiteral and
          // placed inside quotes; the schema is compared with LIKE and the table with =. Position
          // carries attnum, the column's place in the table, not its place in the index.
          using (IDataReader reader2 = Execute(
                                          connection,
                                          string.Format(
                                            "SELECT DISTINCT\r\n" +
                                            "                att.attname AS Name,\r\n" +
                                            "                CASE WHEN ty.typname = 'bpchar' THEN 'char' \r\n" +
                                            "                  WHEN ty.typname = '_bpchar' THEN '_char' ELSE ty.typname END as TypeName,\r\n" +
                                            "                att.attlen as Length,\r\n" +
                                            "                CASE WHEN ty.typname Like 'bit' or ty.typname Like 'interval' and att.atttypmod > 0 THEN att.atttypmod \r\n" +
                                            "                  WHEN att.atttypmod > 0 THEN att.atttypmod - 4 ELSE att.atttypmod END as Precision,\r\n" +
                                            "                CASE WHEN att.attnotnull = 'f' THEN 'true' ELSE 'false' END as Nullable,\r\n" +
                                            "                att.attnum as Position,\r\n" +
                                            "                description as Commment\r\n" +
                                            "              FROM pg_attribute att\r\n" +
                                            "                JOIN pg_type ty ON ty.oid=atttypid\r\n" +
                                            "                JOIN pg_class cl ON cl.oid=attrelid\r\n" +
                                            "                JOIN pg_namespace n ON n.oid= cl.relnamespace\r\n" +
                                            "                LEFT OUTER JOIN pg_description des ON des.objoid=attrelid AND des.objsubid=attnum\r\n" +
                                            "              WHERE attnum > 0 \r\n" +
                                            "               AND attisdropped IS FALSE\r\n" +
                                            "               AND n.nspname like '{0}'\r\n" +
                                            "               AND cl.relname = '{1}'\r\n" +
                                            "               AND att.attnum in {2}",
                                            EscapeLiteral(reader.GetString(0)), EscapeLiteral(reader.GetString(1)), columns)))
          {
            // Each row combines the index from the outer reader with one column from the inner
            // reader; Nullable comes from the 'true' or 'false' text computed in the query, which
            // is true when attnotnull is false.
            while (reader2.Read())
            {
              DataRow row = dataTable.NewRow();
              row["Schema"] = reader.GetString(0);
              row["Table"] = reader.GetString(1);
              row["Index"] = reader.GetString(2);
              row["Name"] = reader2.GetString(0);
              row["Typename"] = reader2.GetString(1);
              row["Length"] = reader2.GetInt64(2);
              // Precision is computed as int4 (numeric(10,2) gives 655362), so it is read whole.
              row["Precision"] = reader2.GetInt32(3);
              row["Nullable"] = reader2.GetBoolean(4);
              row["Position"] = reader2.GetInt16(5);
              row["Comment"] = reader2.GetString(6);

              dataTable.Rows.Add(row);
            }
          }
        }
      }

      return dataTable;
    }

    /// <summary>
    /// Lists the arguments of one function, chosen by name and optionally by overload index, with
    /// direction, type name and type length. A function query picks the row, and argument rows are
    /// written from its type-oid vectors with WriteRow. Names from proargnames are applied when
    /// their count matches, and a final pg_type query fills DataType and Length for each distinct
    /// type oid through TypeInfo objects. Restrictions go through Execute, so values are exact
    /// quoted literals. The slots are {0} schema (current_schema() by default), {1} function name,
    /// {2} owner, {3} return type name and {4} function oid.
    /// </summary>
    private DataTable GetArgumentsCollection(System.Data.Common.DbConnection connection, string[] restrictions)
    {
      DataTable dataTable = new DataTable("Arguments");
      dataTable.Columns.Add("Schema", typeof(string));
      dataTable.Columns.Add("Routine", typeof(string));
      dataTable.Columns.Add("FunctionOID", typeof(int));
      dataTable.Columns.Add("Name", typeof(string));
      dataTable.Columns.Add("DataTypeOID", typeof(int));
      dataTable.Columns.Add("DataType", typeof(string));
      dataTable.Columns.Add("Length", typeof(long));
      dataTable.Columns.Add("Precision", typeof(byte));
      dataTable.Columns.Add("Scale", typeof(int));
      dataTable.Columns.Add("Direction", typeof(string));

      // Set by SplitOverloadIndex; it counts how many rows of the function query the loop below
      // walks, and 0 is treated as 1.
      int numberOfIdentifierParts = 0; 
      // Without at least two entries there is no function name, so only the empty column layout is
      // returned and no query runs.
      if (restrictions == null || restrictions.Length < 2)
      {
        return dataTable;
      }
      // restrictions[1] is replaced, in the caller's own array, with the name that
      // SplitOverloadIndex returns, and the out value gives the number of rows to walk.
      restrictions[1] = PgSqlConverter.SplitOverloadIndex(restrictions[1], out numberOfIdentifierParts);
      if (numberOfIdentifierParts == 0)
        numberOfIdentifierParts = 1;

      // Maps each distinct argument type oid, stored as a boxed int, to a TypeInfo that one later
      // pg_type query fills.
      Hashtable typeTable = new Hashtable();
      // Set only on the older query path below, where it stands for the missing columns 5 to 7: no
      // proallargtypes, modes or names are read.
      bool have_select = false;
      string funcQuery;
      // Above "08.00" the query also returns proallargtypes, proargmodes and proargnames as
      // columns 5, 6 and 7. Both forms filter {4} with = and default it to pr.oid, so an absent
      // oid matches every row, as in Functions.
      if (PgSqlConverter.NormalizeVersion(connection.ServerVersion).CompareTo("08.00") > 0)
        funcQuery =
         "SELECT pr.proname as name,\r\n" +
          "            TYPNS.nspname AS Schema, \r\n" +
          "            TYP.typname as ReturnType, \r\n" +
          "            proargtypes as InParams,\r\n" +
          "            pr.oid as FunctionOID,\r\n" +
          "            proallargtypes as OutParams,\r\n" +
          "            proargmodes as ArgumentModes,\r\n" +
          "            proargnames as ArgumentNames\r\n" +
          "          FROM pg_proc pr\r\n" +
          "            JOIN pg_namespace TYPNS ON TYPNS.oid = pr.pronamespace\r\n" +
          "            LEFT OUTER JOIN pg_type TYP ON TYP.oid = prorettype\r\n" +
          "          WHERE proisagg = FALSE \r\n" +
          "            AND TYPNS.nspname like {0} \r\n" +
          "            AND pr.proname  like {1} \r\n" +
          "            AND pg_get_userbyid(proowner)::varchar like {2} \r\n" +
          "            AND TYP.typname like {3}\r\n" +
          "            AND pr.oid = {4} \r\n" +
          "          ORDER BY proname, FunctionOID;";
      else
      {
        funcQuery =
          "SELECT pr.proname as name,\r\n" +
          "            TYPNS.nspname AS Schema, \r\n" +
          "            TYP.typname as ReturnType, \r\n" +
          "            proargtypes as InParams,\r\n" +
          "            pr.oid as FunctionOID\r\n" +
          "          FROM pg_proc pr\r\n" +
          "            JOIN pg_namespace TYPNS ON TYPNS.oid = pr.pronamespace\r\n" +
          "            LEFT OUTER JOIN pg_type TYP ON TYP.oid = prorettype\r\n" +
          "          WHERE proisagg = FALSE \r\n" +
          "            AND TYPNS.nspname like {0} \r\n" +
          "            AND pr.proname  like {1} \r\n" +
          "            AND pg_get_userbyid(proowner)::varchar like {2} \r\n" +
          "            AND TYP.typname like {3}\r\n" +
          "            AND pr.oid = {4} \r\n" +
          "          ORDER BY proname, FunctionOID;";
        have_select = true;
      }
      // Filled from proargnames on newer servers and applied to the rows only when the counts
      // agree.
      string[] funcNames = null;
      using (IDataReader reader = Execute(
                connection, 
                funcQuery,
                restrictions,
                new string[] { "current_schema()", "'%'", "'%'", "'%'", "pr.oid" }))
      {
        // funcParams holds proallargtypes, which lists every argument including the OUT ones; it
        // stays null on older servers.
        Int32[] funcParams = null;
        string argModes = "";
        for (int i = 0; i < numberOfIdentifierParts; i++)
        {
          // Read runs on each pass, so the loop walks up to numberOfIdentifierParts rows in name
          // and oid order and expands only the row reached on the last pass: with a count of 2,
          // the first matching function is skipped and the second one's arguments are written. If
          // fewer rows exist, the last Read returns false and nothing is written.
          if (reader.Read() && i == numberOfIdentifierParts -1)
          {
            // Column 3 is proargtypes, which holds the oids of the input arguments only.
            Int32[] input = ((PgSqlDataReader)reader).GetOidVector(3);
            if (!have_select)
              funcParams = ((PgSqlDataReader)reader).GetOidVector(5);

            // Rows are written only when at least one of the two oid vectors is present.
            if (input != null || funcParams != null)
            {
              if (!have_select)
              {
                // proargmodes and proargnames are read as array text, for instance {i,o} and
                // {a,b}.
                argModes = reader.GetString(6);
                string funcArgs = reader.GetString(7);
                if (funcArgs != null)
                {
                  // The braces are trimmed and the text is split on commas, so {a,b} becomes the
                  // names a and b.
                  funcArgs = funcArgs.TrimEnd(new char[] { '}' }).TrimStart(new char[] { '{' });
                  funcNames = funcArgs.Split(new char[] { ',' });
                }
              }
              // No modes means every argument is IN, with its oid taken from proargtypes; on older
              // servers argModes stays empty, so this is the only branch they take.
              if (Utils.IsEmpty(argModes))
                for (int j = 0; j < input.Length; j++)
                {
                  WriteRow(dataTable, reader, j + 1, input[j], "IN");
                  if (!typeTable.Contains(input[j]))
                    typeTable[input[j]] = new TypeInfo(input[j]);
                }
              else
              {
                // Strips the braces, so {i,o,b} becomes i,o,b and splits into one mode per
                // argument.
                argModes = argModes.Substring(1, argModes.Length - 2);
                string[] modes = argModes.Split(new char[] { ',' });

                for (int j = 0; j < modes.Length; j++)
                {
                  string mode = modes[j];
                  // Mode letters map to directions: i and v to IN, b to INOUT, and o and t to OUT.
                  // Any other letter throws, which ends the whole collection call.
                  if (mode == "i" || mode == "v")
                    mode = "IN";
                  else if (mode == "b")
                    mode = "INOUT";
                  else if (mode == "o" || mode == "t")
                    mode = "OUT";
                  else
                    throw new Exception("Unknown parameter direction.");

                  // The j-th mode pairs with the j-th oid of proallargtypes: modes {i,o} with
                  // proallargtypes {A,B} give A as IN and B as OUT.
                  int oid = funcParams[j];
                  WriteRow(dataTable, reader, j, oid, mode);
                  if (!typeTable.Contains(oid))
                    typeTable[oid] = new TypeInfo(oid);
                }
              }
            }
          }
        }
      }

      // Each WriteRow call above is paired with an entry in this map, so an empty map means no
      // rows were written; returning early also avoids sending an empty "()" list to the pg_type
      // query.
      if (typeTable.Count == 0)
        return dataTable;

      // Names are applied by position only when proargnames has exactly one entry per written row:
      // rows for A and B with {a,b} get a and b. If the counts differ, Name stays DBNull on every
      // row.
      if (funcNames != null && dataTable.Rows.Count == funcNames.Length)
      {
        for (int j = 0; j < funcNames.Length; j++)
          dataTable.Rows[j]["Name"] = funcNames[j];
      }

      // Builds a parenthesized list such as (A,B) from the map's keys; the Length > 1 check puts a
      // comma before every oid except the first. Hashtable order is unspecified, which does not
      // matter for IN.
      StringBuilder typeOids = new StringBuilder(50);
      typeOids.Append("(");
      foreach (int i in typeTable.Keys)
      {
        if (typeOids.Length > 1)
          typeOids.Append(",");
        typeOids.Append(i);
      }
      typeOids.Append(")");

      // One query fetches the name and length of all collected types at once; the list is built
      // from ints, so it holds only digits and commas.
      using (IDataReader reader = Execute(
                                        connection,
                                        "SELECT\r\n" +
                                        "            oid,\r\n" + 
                                        "            typname as TypeName, \r\n" +
                                        "            typlen as TypeLength\r\n" +
                                        "          FROM pg_type pgt\r\n" +
                                        "          WHERE pgt.oid in " + typeOids
                      ))
      {
        while (reader.Read())
        {
          // Convert.ToInt32 normalizes whatever numeric type the reader returns for oid, because
          // the Hashtable is keyed by boxed Int32, and a boxed value of another type would not
          // match.
          int oid = Convert.ToInt32(reader.GetValue(0));
          if (typeTable.Contains(oid))
          {
            TypeInfo info = (TypeInfo)typeTable[oid];
            info.SetTypeName(reader.GetString(1));
            info.SetLength(reader.GetInt64(2));
          }
        }
      }

      // Copies the resolved type name and length onto each row by its DataTypeOID; every row's oid
      // is in the map because it was added alongside WriteRow. A type that the pg_type query did
      // not return keeps the TypeInfo defaults, a null name and a length of 0.
      for (int i = 0; i < dataTable.Rows.Count; i++)
      {
        int oid = (int)dataTable.Rows[i]["DataTypeOID"];
        TypeInfo info = (TypeInfo)typeTable[oid];
        dataTable.Rows[i]["DataType"] = info.GetTypeName();
        dataTable.Rows[i]["Length"] = info.GetLength();
      }
      return dataTable;
    }

    /// <summary>
    /// Adds one argument row from the reader's current function row, taking the name from column 0,
    /// the schema from column 1 and the oid from column 4, so it must run while the reader is
    /// positioned on that function. Precision and Scale are set to 0; Name, DataType and Length are
    /// left for the later passes in GetArgumentsCollection.
    /// </summary>
    private void WriteRow(DataTable dt, IDataReader dr, int position, int dataOid, string mode)
    {
      DataRow row = dt.NewRow();
      row["Schema"] = dr.GetString(1);
      row["Routine"] = dr.GetString(0);
      row["FunctionOID"] = dr.GetInt32(4);
      row["DataTypeOID"] = dataOid;
      row["Precision"] = 0;
      row["Scale"] = 0;
      row["Direction"] = mode;

      dt.Rows.Add(row);
    }

    /// <summary>
    /// Runs one metadata query and returns its result as a table named collectionName. The query
    /// text is a string.Format pattern whose {n} placeholders are filled from defaultValues, with
    /// each non-null restriction replacing the default at the same index. restrictions must not be
    /// longer than defaultValues, because the index i walks both arrays.
    /// </summary>
    private DataTable ExecMetaData(System.Data.Common.DbConnection connection, string collectionName, string queryFormat, string[] restrictions, string[] defaultValues)
    {
      // list is the caller's defaultValues array itself, so restrictions overwrite it in place;
      // every caller passes a new array literal, so the overwritten values do not reach a later
      // call.
      object[] list = defaultValues;

      if (restrictions != null)
      {
        int i = 0;
        foreach (string restriction in restrictions)
        {
          // A null entry keeps its default. Any other value, the empty string included, is
          // unquoted with UnquoteIdentifier and turned into a LIKE literal by FormatLikeLiteral.
          // None of the defaults passed in this class equals "PgSql" or "user", so their calls
          // never reach the branch without LIKE formatting.
          if (restriction != null)
            if (defaultValues[i] != "PgSql" && defaultValues[i] != "user")
              list[i] = PgSqlConverter.FormatLikeLiteral(PgSqlConverter.UnquoteIdentifier(restriction), connection);
            else
              list[i] = PgSqlConverter.UnquoteIdentifier(restriction);
          i++;
        }
      }

      // For example, Tables with restrictions {"public"} fills {0} from "public" and keeps '%' for
      // {1} and {2}. Because string.Format parses the query, a literal brace in the SQL would need
      // doubling. The adapter's Fill creates the table's columns from the result set.
      PgSqlDataAdapter adapter = new PgSqlDataAdapter(string.Format(queryFormat, list), 
                                                      (PgSqlConnection)connection);
      DataTable dt = new DataTable(collectionName);
      adapter.Fill(dt);
      return dt;
    }

    /// <summary>
    /// A second way to fill placeholders, used by the collections that read rows by hand. It
    /// differs from ExecMetaData in three ways: null and empty restrictions both keep the default,
    /// other values become exact quoted literals rather than LIKE-formatted ones, and restrictions
    /// beyond the length of defaultValues are ignored. The returned reader is open, and the caller
    /// disposes it.
    /// </summary>
    private static IDataReader Execute(System.Data.Common.DbConnection connection, string query, string[] restrictions, params string[] defaultValues)
    {
      // As in ExecMetaData, the params array is overwritten in place; each caller passes new
      // values.
      object[] list = defaultValues;

      if (restrictions != null)
      {
        int i;
        for (i = 0; i < restrictions.Length && i < list.Length; i++)
        {
          string restriction = restrictions[i];
          // A value such as o'x becomes 'o''x' through EscapeLiteral, a plain SQL string literal.
          if (restriction != null && restriction != "")
            list[i] = "'" + EscapeLiteral(restriction) + "'";
        }
      }
      DbCommand cmd = connection.CreateCommand();
      cmd.CommandText = string.Format(query, list);
      return cmd.ExecuteReader();
    }

    /// <summary>
    /// Runs SQL that is already complete and hands back an open reader for the caller to dispose;
    /// used when the caller built the text with string.Format.
    /// </summary>
    private static IDataReader Execute(System.Data.Common.DbConnection connection, string query)
    {
      DbCommand cmd = connection.CreateCommand();
      cmd.CommandText = query;
      return cmd.ExecuteReader();
    }

    /// <summary>
    /// Doubles single quotes so the value can sit inside a quoted SQL literal: it's becomes it''s.
    /// A null value stays null, and string.Format later renders it as empty text.
    /// </summary>
    private static string EscapeLiteral(string value)
    {
      if (value == null)
        return null;
      return value.Replace("'", "''");
    }

    /// <summary>
    /// Formats index key column numbers as an SQL IN list, so {2,1} gives (2,1); a null or empty
    /// array returns null instead of "()".
    /// </summary>
    private static string Converter(short[] data)
    {
      if (data == null || data.Length == 0)
        return null;

      StringBuilder result = new StringBuilder(50);
      result.Append("(");
      // Each short widens to int in the loop; a comma goes before every number except the first,
      // which is detected by the builder still holding only "(".
      foreach (int i in data)
      {
        if (result.Length > 1)
          result.Append(",");
        result.Append(i);
      }
      result.Append(")");

      return result.ToString();
    }

    /// <summary>
    /// Holds the name and length found in pg_type for one argument type oid. GetArgumentsCollection
    /// creates one instance per distinct oid and fills it after the type query; until SetTypeName
    /// and SetLength run, the name is null and the length is 0.
    /// </summary>
    private class TypeInfo
    {
      public TypeInfo(int oid)
            {
              this.oid = oid;
            }

      /// <summary>
      /// oid is fixed by the constructor, while typeName and length later take pg_type's typname
      /// and typlen, where typlen is -1 for variable-length types.
      /// </summary>
      private int oid;
      private string typeName;
      private long length;

      public int GetOid()
            {
              return oid;
            }

      public string GetTypeName()
            {
              return typeName;
            }

      public void SetTypeName(string value)
            {
              typeName = value;
            }

      public long GetLength()
            {
              return length;
            }

      public void SetLength(long value)
            {
              length = value;
            }
    }
  }
}
