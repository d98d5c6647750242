/*
 * Template for a byte channel: Open, Close, ReadBuffer and WriteBuffer wrap the abstract hooks,
 * track a connected flag, and pass any exception to the channel's ExceptionHandler. The flag is
 * set only after PrefetchBuffer succeeds and cleared only after CloseCore succeeds, and reads and
 * writes throw ChannelClosedException while it is false. AsStream wraps the channel in a
 * ProtocolStream.
 */
using System;
using System.IO;

namespace Devart.Common
{
  internal abstract class ProtocolChannel
  {
    private ExceptionHandler _errorHandler;
    private bool _isConnected;

    protected abstract void PrefetchBuffer();
    protected abstract void CloseCore();
    protected abstract int ReadBuffered(byte[] buffer, int offset, int count);
    protected abstract void WriteCore(byte[] buffer, int offset, int count);

    public abstract int GetTimeout();
    public abstract void SetTimeout(int timeout);

    /// <summary>
    /// Closes a still-open channel and swallows any error, because an exception escaping a
    /// finalizer would end the process.
    /// </summary>
    ~ProtocolChannel()
    {
      try
      {
        if (IsOpen())
          Close();
      }
      catch
      {
      }
    }

    public void Open()
    {
      try
      {
        PrefetchBuffer();
        this._isConnected = true;
      }
      catch (Exception ex)
      {
        GetErrorHandler().HandleOpenError(ex);
      }
    }

    public void Close()
    {
      try
      {
        CloseCore();
        this._isConnected = false;
      }
      catch (Exception ex)
      {
        GetErrorHandler().HandleCloseError(ex);
      }
    }

    public int ReadBuffer(byte[] buffer, int offset, int count)
    {
      try
      {
        if (!IsOpen())
          throw new ChannelClosedException();
        return ReadBuffered(buffer, offset, count);
      }
      catch (Exception ex)
      {
        GetErrorHandler().HandleReadError(ex);
      }
      // Reached only if the handler returns without throwing; the read then reports zero bytes.
      return 0;
    }

    public void WriteBuffer(byte[] buffer, int offset, int count)
    {
      try
      {
        if (!IsOpen())
          throw new ChannelClosedException();
        WriteCore(buffer, offset, count);
      }
      catch (Exception ex)
      {
        GetErrorHandler().HandleWriteError(ex);
      }
    }

    public Stream AsStream()
    {
      return new ProtocolStream(this);
    }

    protected virtual bool IsRecoverable(Exception exception)
    {
      return false;
    }

    public virtual ExceptionHandler GetErrorHandler()
    {
      // Falls back lazily to ExceptionHandler.Default, so passing null to SetErrorHandler restores
      // the default.
      if (this._errorHandler == null)
        this._errorHandler = ExceptionHandler.Default;
      return this._errorHandler;
    }

    public virtual void SetErrorHandler(ExceptionHandler handler)
    {
      this._errorHandler = handler;
    }

    public virtual bool IsOpen()
    {
      return this._isConnected;
    }

    protected ProtocolChannel()
    {
    }
  }
}
