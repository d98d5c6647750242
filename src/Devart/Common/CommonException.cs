using System;

namespace Devart.Common
{
  /// <summary>
  /// Base of the exceptions raised by the shared channel layer.
  /// </summary>
  internal class CommonException : Exception
  {
    public CommonException(string message, Exception innerException)
      : base(message, innerException)
    {
    }
  }
}
