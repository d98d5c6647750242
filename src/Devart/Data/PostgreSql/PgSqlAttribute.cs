using System.Runtime.InteropServices;

namespace Devart.Data.PostgreSql
{
	/// <summary>
	/// One field of a composite row type: its name, length and type, plus the nested row type when
	/// the field is itself composite.
	/// </summary>
	[ComVisible(true)]
	public class PgSqlAttribute
	{
		internal string attributeName;
		internal int length;
		private int m_typeOid;
    internal PgSqlType dbType;
    private PgSqlRowType m_rowType;
    internal PgSqlRowType elementRowType;
    
    /// <summary>
    /// The type passed in is stored as the attribute's TypeOid, and DbType is derived from it.
    /// </summary>
    internal PgSqlAttribute(int typeOid, PgSqlRowType rowType, PgSqlConnection connection)
		{
			m_typeOid = typeOid;
      this.m_rowType = rowType;
			dbType = OidTypeMapper.GetRowOrSqlType(typeOid);
    }

    /// <summary>
    /// Specifies the name of the field.
    /// </summary>
    public string Name
    {
      get
      {
        return attributeName;
      }
    }
		/// <summary>
		/// Internal type index.
		/// </summary>
		internal int TypeOid
		{
			get
			{
				return m_typeOid;
			}
		}
		/// <summary>
		/// Specifies the DbType object of the attribute.
		/// </summary>
		public PgSqlType DbType
		{
			get
			{
				return dbType;
			}
		}

    public PgSqlRowType RowType
    {
      get
      {
        return elementRowType;
      }
    }

    /// <summary>
    /// Gets the name of the attribute's type.
    /// </summary>
    public string TypeName
    {
      get
      {
        // Composite attributes report their row type's qualified name; all others report the SQL
        // type name.
        if (this.elementRowType == null)
        {
          return PgSqlConverter.GetSqlTypeName(dbType);
        }
        else
        {
          return elementRowType.Name;
        }
      }
    }
  }
}
