using System;
using System.Data;
using System.Text;
using System.Collections;
using Devart.Common;
using System.Runtime.InteropServices;

namespace Devart.Data.PostgreSql
{
	/// <summary>
	///  Represents the PostgreSQL row datatype.
	/// </summary>
  [ComVisible(true)]
  public class PgSqlRowType
	{
		/// <summary>
		/// Process-wide cache of row types keyed by type OID only, shared across every connection.
		/// LoadRowType reuses an entry only for the server and database it was loaded from.
		/// </summary>
		private static Hashtable m_rowTypes = new Hashtable();
		private PgSqlConnection m_connection;
		private PgSqlAttributeCollection m_attributes;
		private string m_schema;
		private string m_name;
		private int m_typeOid;
		private int m_totalLength;
		private PgSqlAttribute m_leadingAttribute;
		private PgSqlType m_dbType;
		private bool m_isArrayType = false;
		private bool m_isTextFormat = false;

		#region Internal methods

		private PgSqlRowType(int typeOid, PgSqlConnection connection)
		{
			m_connection = connection;
			m_typeOid = typeOid;
		}

		~PgSqlRowType()
		{}

		internal void SetSchemaName(string value)
		{
			m_schema = value;
		}
	
		internal void SetTypeName(string value)
		{
			m_name = value;
		}

		internal void SetTypeModifier(int value)
		{
			m_totalLength = value;
		}			

		internal void SetElementAttribute(PgSqlAttribute value)
		{
			m_leadingAttribute = value;
		}	
		internal void SetSqlType(PgSqlType value)
		{
			m_dbType = value;
		}
	
		internal void SetIsArrayType(bool value)
		{
			m_isArrayType = value;
		}

		internal void SetTypeOid(int value)
		{
			m_typeOid = value;
		}

		/// <summary>
		/// Returns null when the OID has not been loaded yet; callers then query the server.
		/// </summary>
		internal static PgSqlRowType GetCachedRowTypeByOid(int typeOid)
		{
			if (m_rowTypes.Contains(typeOid))
				return (PgSqlRowType)m_rowTypes[typeOid];
			return null;
		}

		/// <summary>
		/// First pass compares case-insensitively against the schema-qualified Name; the second
		/// pass lowercases both sides first. Returns null when nothing matches.
		/// </summary>
		internal static PgSqlRowType GetCachedRowTypeByName(string name)
		{
			lock (m_rowTypes)
			{
				IDictionaryEnumerator rowTypeEnum = m_rowTypes.GetEnumerator();
				while (rowTypeEnum.MoveNext())
				{
					PgSqlRowType rowType = (PgSqlRowType)rowTypeEnum.Value;
					if (String.Compare(rowType.Name, name, true) == 0)
						return rowType;
				}

				rowTypeEnum.Reset();
				while (rowTypeEnum.MoveNext())
				{
					PgSqlRowType rowType = (PgSqlRowType)rowTypeEnum.Value;
					if (String.Compare(rowType.Name.ToLower(), name.ToLower(), true) == 0)
						return rowType;
				}
				return null;
			}
		}

    /// <summary>
    /// Returns null instead of throwing when the connection is null, the OID is a registered
    /// built-in type, the server has no composite type with this OID, or any error occurs.
    /// </summary>
    internal static PgSqlRowType LoadRowType(int typeOid, PgSqlConnection connection)
		{
			if (connection == null)
				return null;
			PgSqlRowType rowType = GetCachedRowTypeByOid(typeOid);
			if (rowType != null && rowType.Connection.Host == connection.Host &&
				rowType.Connection.Port == connection.Port && rowType.Connection.Database == connection.Database)
				return rowType;
			// Registered OIDs are never treated as row types, so no server query is made for them.
			if (OidTypeMapper.IsRegisteredType(typeOid))
				return null;

      // The caller's connection state is captured so it can be restored after an implicit Open.
      ConnectionState state = connection.State;
			try
			{
				if (state != ConnectionState.Open)
					connection.Open();
				string[] filter = null;
				// Filter positions: schema, name and a third pattern are wildcards, "c" restricts
				// to composite types, and the last item selects the OID.
				filter = new string[5]
					{ "%", "%", "%", "c", typeOid.ToString() };

				DataTable types = connection.GetSchema("Types", filter);

				if (types == null || types.Rows.Count == 0)
					return null;

				string schema = (string)types.Rows[0]["schema"];
				string name = (string)types.Rows[0]["name"];

        return GetRowType(typeOid, connection, schema, name);
			}
			catch
			{
				return null;
			}
			finally
			{
        connection.State = state;
			}
		}

    /// <summary>
    /// Unlike LoadRowType, errors propagate to the caller. Tries the name as given, then
    /// lowercased, since unquoted names are stored in lower case by the server.
    /// </summary>
    internal static PgSqlRowType LoadRowTypeByName(string schema, string name, PgSqlConnection connection)
		{
      ConnectionState state = connection.State;
			try
			{
				if (state != ConnectionState.Open)
					connection.Open();

				if (Utils.IsEmpty(name))
					throw new Exception(ErrorMessages.GetString("ERROR"));
				string[] filter = null;

				// An empty schema becomes null so that the schema is not used as a filter.
				if (Utils.IsEmpty(schema))
					schema = null;
				filter = new string[4]
					{ schema,name, "%", "c" };
				DataTable tableTypes = connection.GetSchema("Types", filter);
				if (tableTypes == null || tableTypes.Rows.Count == 0)
				{
					filter = new string[4]
						{ schema, name.ToLower(), "%", "c" };
					tableTypes = connection.GetSchema("Types", filter);
					if (tableTypes == null || tableTypes.Rows.Count == 0)
						return null;
				}
				// Schema and name are re-read from the result so the cached type keeps the
				// server's spelling.
				int typeOid = (int)tableTypes.Rows[0]["oid"];
				schema = (string)tableTypes.Rows[0]["schema"];
				name = (string)tableTypes.Rows[0]["name"];

        return GetRowType(typeOid, connection, schema, name);
			}
			finally
			{
        connection.State = state;
			}
		}

		/// <summary>
		/// Builds the type from its attribute rows and stores it in the cache, replacing any
		/// earlier entry for the same OID. Returns null, and caches nothing, when the type has no
		/// attributes.
		/// </summary>
		private static PgSqlRowType GetRowType(int typeOid, PgSqlConnection connection, string schema, string name)
		{
			string[] filter = new string[3]
			{ name, schema, typeOid.ToString()};

			DataTable dbTypeAttributes = connection.GetSchema("CompositeTypeAttributes", filter);

      if (dbTypeAttributes == null || dbTypeAttributes.Rows.Count == 0)
				return null;

      PgSqlRowType dbType = new PgSqlRowType(typeOid, connection);
      dbType.SetSchemaName(schema);
      dbType.SetTypeName(name);
      FillAttributes(dbType, dbTypeAttributes);

      lock (m_rowTypes)
      {
        if (!m_rowTypes.Contains(typeOid))
          m_rowTypes.Add(typeOid, dbType);
        else
          m_rowTypes[typeOid] = dbType;
      }

      return dbType;
		}

		/// <summary>
		/// Rebuilds the attribute list in server order. Nested composite attributes are loaded
		/// recursively through LoadRowType.
		/// </summary>
		internal static void FillAttributes(PgSqlRowType type, DataTable fieldsInfo)
		{
			if (fieldsInfo == null || fieldsInfo.Rows.Count == 0)
				return;

			type.Attributes.Clear();
			_ = type.Connection.GetInnerConnection().TypeCache;

			for (int i = 0; i < fieldsInfo.Rows.Count; i++)
			{
				DataRow fieldInfo = fieldsInfo.Rows[i];
				PgSqlRowType attTypeDescriptor = null;
				string typeType = fieldInfo["typetype"] as string;

        string attrName = fieldInfo["name"] as string;
        int attrType = (int)fieldInfo["oid"];
        int attrLength = (int)fieldInfo["columnlength"];

				if (typeType == "composite")
          attTypeDescriptor = LoadRowType(attrType, type.Connection);

        // One plain-typed attribute is enough to make the whole row use text format in GetBytes.
        if (OidTypeMapper.IsPlainType(attrType))
					type.IsTextFormat = true;

        PgSqlAttribute attr = new PgSqlAttribute((int)OidTypeMapper.ResolveSqlType(attrType, true), type, type.m_connection);
        type.Attributes.Add(attr);

        attr.elementRowType = attTypeDescriptor;
        attr.attributeName = attrName;
        attr.length = attrLength;
        // Lengths below -1 fall back to the type's own length column.
        if (attr.length < -1)
          attr.length = Convert.ToInt32(fieldInfo["typelength"]);
      }
    }


		#endregion

		#region Public members

		/// <summary>
		/// Parses the specified PostgreSQL row value and returns a new PgSqlRow object.
		/// </summary>
		/// <param name="rowValue">A PostgreSQL row value.</param>
		/// <returns>A PgSqlRow object.</returns>
		public PgSqlRow Parse(string rowValue)
		{
			return PgSqlRow.Parse(this, rowValue);
		}

		/// <summary>
		/// Determines whether the value specified equals the current RowType object.
		/// </summary>
		/// <param name="value">The object to compare with the current RowType object.</param>
		/// <returns>true if the value specified equals the current RowType object; otherwise, false. </returns>
		public override bool Equals(object value)
		{
      // Null and a non-row value are unequal. With both connections set, the database, host and
      // OID must all match; otherwise only the OIDs are compared.
      PgSqlRowType rowType = value as PgSqlRowType;
      if (rowType == null)
        return false;
      if (Connection != null && rowType.Connection != null)
      {
        if (Connection.Database == rowType.Connection.Database &&
          Connection.Host == rowType.Connection.Host && rowType.TypeOid == this.TypeOid)
          return true;
      }
      else if (rowType.TypeOid == this.TypeOid)
        return true;
      return false;
		}

		/// <summary>
		/// Returns a hash code for the current row type.
		/// </summary>
		/// <returns>A hash code for the current row type.</returns>
		public override int GetHashCode()
		{
			return TypeOid.GetHashCode();
		}

		#endregion

		#region Properties
		internal PgSqlConnection Connection
		{
			get
			{
				return m_connection;
			}
		}

		internal bool IsTextFormat
		{
			get
			{
				return m_isTextFormat;
			}
			set
			{
				m_isTextFormat = value;
			}
		}

		/// <summary>
		/// Returns the PgSqlRowType object with the specified name.
		/// </summary>
		/// <param name="typeName">Name of the row.</param>
		/// <param name="connection">The PgSqlConnection object through which to query the database.</param>
		public static PgSqlRowType GetRowType(string typeName, PgSqlConnection connection)
		{
			if (Devart.Common.Utils.IsEmpty(typeName))
			{
				throw new PgSqlException(ErrorMessages.GetString("ParameterMissing"));
			}
      // Only the last two dot-separated parts are used, so "a.b.c" resolves to schema "b" and type
      // "c".
      string[] types = typeName.Split(new char[1] { '.' });
      string schema = null;
      if (types.Length == 1)
				typeName = types[0];
      else
      {
        typeName = types[types.Length - 1];
        schema = types[types.Length - 2]; 
      }
			return LoadRowTypeByName(schema, typeName, connection);
		}

		/// <summary>
		/// Name of the type.
		/// </summary>
		/// <value>A string object.</value>
		public string Name
		{
			get
			{
				// Schema and name are joined with a dot, as in "public.point"; the dot is left out
				// only when the schema is the empty string.
				return m_schema + 
					(m_schema == String.Empty ? String.Empty : ".")  
					 + m_name;
			}
		}

		/// <summary>
		/// Gets the collection of attributes of the row type.
		/// </summary>
		/// <value>A PgSqlAttributeCollection object.</value>
		public PgSqlAttributeCollection Attributes
		{
			get
			{
				// Created on first use, so the collection is never null.
				if (m_attributes == null)
					m_attributes = new PgSqlAttributeCollection();
				return m_attributes;
			}
		}
		/// <summary>
		/// Object identifier of the row type in PostgreSQL.
		/// </summary>
		/// <value>An integer object.</value>
		public int TypeOid
		{
			get
			{
				return m_typeOid;
			}
		}

		#endregion
	}
}
