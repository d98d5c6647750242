/*
 * Default failure policy: each Handle*Error method rethrows the exception it receives, and
 * subclasses override them to wrap or replace it.
 */
using System;

namespace Devart.Common
{
  internal class ExceptionHandler
  {
    protected ExceptionHandler()
    {
    }

    public virtual void HandleCloseError(Exception exception)
    {
      throw exception;
    }

    public virtual void HandleReadError(Exception exception)
    {
      throw exception;
    }

    public virtual void HandleOpenError(Exception exception)
    {
      throw exception;
    }

    public virtual void HandleWriteError(Exception exception)
    {
      throw exception;
    }

    /// <summary>
    /// Shared instance; the constructor is protected, so only subclasses create other handlers.
    /// </summary>
    public static readonly ExceptionHandler Default = new ExceptionHandler();
  }

}
