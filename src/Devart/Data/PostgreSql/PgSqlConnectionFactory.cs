/*
 * Supplies the PostgreSQL pieces to the shared connection machinery through one static instance.
 * Connection strings become PgSqlConnectionOptions, and those options decide whether pool settings
 * exist. Each physical connection is a PgSqlConnectionInternal whose server version strings seed
 * the metadata factory.
 */
using System.Data.Common;

namespace Devart.Data.PostgreSql
{
#pragma warning disable 1591

  class PgSqlConnectionFactory : Devart.Common.DbConnectionFactory
  {
    /// <summary>
    /// The previous options are not consulted; each call parses the string anew.
    /// </summary>
    protected override Devart.Common.DbConnectionOptions CreateConnectionOptions(string connectionString, Devart.Common.DbConnectionOptions previous)
    {
      return new PgSqlConnectionOptions(connectionString);
    }

    /// <summary>
    /// Returns null when pooling is off, so no pool settings are produced; otherwise the sizes,
    /// timeout and lifetime come straight from the parsed options.
    /// </summary>
    protected override Devart.Common.DbConnectionPoolOptions CreatePoolOptions(Devart.Common.DbConnectionOptions options)
    {
      PgSqlConnectionOptions options_ = (PgSqlConnectionOptions)options;
      if (options_.PoolingEnabled)
        return new Devart.Common.DbConnectionPoolOptions(false, options_.MinPoolSize, options_.MaxPoolSize, options_.ConnectionTimeout, options_.ConnectionLifetime, false, true);
      return null;
    }

    public static PgSqlConnectionFactory Instance;

    private PgSqlConnectionFactory()
    {
    }

    static PgSqlConnectionFactory()
    {
      PgSqlConnectionFactory.Instance = new PgSqlConnectionFactory();
    }

    public override DbProviderFactory ProviderFactory
    {
      get
      {
        return PgSqlProviderFactory.Instance;
      }
    }

    /// <summary>
    /// Uses the version strings that the internal connection reads during its Open, so it expects a
    /// connection that has already been opened.
    /// </summary>
    protected override Devart.Common.DbMetaDataFactory CreateMetaDataFactory(Devart.Common.DbConnectionInternal connectionInternal)
    {
      return new PgSqlMetaDataFactory(connectionInternal.ServerVersion, connectionInternal.ServerVersionNormalized);
    }

    /// <summary>
    /// The options must be PgSqlConnectionOptions or the cast throws InvalidCastException; the pool
    /// key and owner are not passed on.
    /// </summary>
    protected override Devart.Common.DbConnectionInternal CreateConnectionInternal(Devart.Common.DbConnectionOptions options, object poolKey, Devart.Common.DbConnectionBase owningObject)
    {
      return new PgSqlConnectionInternal((PgSqlConnectionOptions)options);
    }
  }
}
