/*
 * PostgreSQL policy for channel failures: read and write errors are wrapped in a PgSqlException
 * with the original message, code 08006 and the original as inner exception, then rethrown by the
 * base. Open and close errors pass through unchanged.
 */
using System;
using Devart.Common;

namespace Devart.Data.PostgreSql
{
  internal class PgSqlExceptionHandler : ExceptionHandler
  {
    private PgSqlExceptionHandler() : base()
    {
    }

    public override void HandleCloseError(Exception exception)
    {
      base.HandleCloseError(exception);
    }

    public override void HandleOpenError(Exception exception)
    {
      base.HandleOpenError(exception);
    }

    public override void HandleReadError(Exception exception)
    {
      PgSqlException e = new PgSqlException(exception.Message, "08006", exception);
      base.HandleReadError(e);
    }

    public override void HandleWriteError(Exception exception)
    {
      PgSqlException e = new PgSqlException(exception.Message, "08006", exception);
      base.HandleWriteError(e);
    }

    /// <summary>
    /// The only instance, because the constructor is private.
    /// </summary>
    public static readonly PgSqlExceptionHandler Instance = new PgSqlExceptionHandler();
  }

}
