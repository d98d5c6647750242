using System.Data.Common;
using System.Runtime.InteropServices;
using Devart.Common;

namespace Devart.Data.PostgreSql
{
  /// <summary>
  /// Represents a class, that provides a mechanism for enumerating all available PostgreSQL server instances on network.
  /// </summary>
  [ComVisible(true)]
  public class PgSqlDataSourceEnumerator : Devart.Common.DbDataSourceEnumerator
  {
    /// <summary>
    /// Initializes a new instance of the PgSqlDataSourceEnumerator class.
    /// </summary>
    public PgSqlDataSourceEnumerator()
      : base("Devart.Data.PostgreSql", "PostgreSql", 5432)
    { 
    }

    /// <summary>
    /// Created on first access to Instance and reused afterwards.
    /// </summary>
    static private PgSqlDataSourceEnumerator _instance;

    /// <summary>
    /// Represents a singleton instance of the PgSqlDataSourceEnumerator class.
    /// </summary>
    static public PgSqlDataSourceEnumerator Instance
    {
      get
      {
        if (_instance == null)
          _instance = new PgSqlDataSourceEnumerator();

        return _instance;
      }
    }
  }
}
