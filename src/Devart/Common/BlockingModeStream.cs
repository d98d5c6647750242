using System;

namespace Devart.Common
{
  /// <summary>
  /// A channel over a blocking socket stream. A read returns only when all the requested bytes
  /// have arrived or the peer has closed the connection, so callers may read a whole message
  /// in one call whatever the network split it into.
  /// </summary>
  internal abstract class BlockingModeStream : ProtocolChannel
  {
    /// <summary>
    /// Connects the socket and makes it ready for blocking reads and writes.
    /// </summary>
    protected abstract void SetBlockingMode(bool reopening);

    protected abstract void CloseSocket();

    /// <summary>
    /// One read from the socket; it may return fewer bytes than asked, and 0 at end of stream.
    /// </summary>
    protected abstract int ReadRaw(byte[] buffer, int offset, int count);

    protected abstract bool IsTimeoutException(Exception ex);

    protected abstract void Write(byte[] buffer, int offset, int count);

    public virtual bool IsConnected
    {
      get { return IsOpen(); }
    }

    protected override void PrefetchBuffer()
    {
      SetBlockingMode(false);
    }

    protected override void CloseCore()
    {
      CloseSocket();
    }

    protected override int ReadBuffered(byte[] buffer, int offset, int count)
    {
      int total = 0;
      while (total < count)
      {
        int read = ReadRaw(buffer, offset + total, count - total);
        if (read <= 0)
          break;
        total += read;
      }
      return total;
    }

    protected override void WriteCore(byte[] buffer, int offset, int count)
    {
      Write(buffer, offset, count);
    }
  }
}
