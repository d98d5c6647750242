using System;
using System.Data.SqlTypes;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using Devart.Common;

namespace Devart.Data.PostgreSql
{
  /// <summary>
  /// Stream over a server large object. When cached, the whole object is copied into memory on
  /// first access, and all reads and writes go to that copy. The copy is written back on Flush or
  /// Close, and only if it was modified.
  /// </summary>
  [ComVisible(true)]
  public class PgSqlLargeObject : Stream, IDisposable, INullable
  {
    /// <summary>
    /// Upper bound for one chunk passed to the large object manager. Longer transfers are split in
    /// a loop: for example, 150000 bytes go as 65535, 65535 and 18930.
    /// </summary>
    private const int MAX_READ_WRITE_COUNT = 65535;

    /// <summary>
    /// Both mode flags are combined in Open, so the descriptor is requested for reading and writing
    /// at once.
    /// </summary>
    private const int INV_WRITE = 0x20000;
    private const int INV_READ = 0x40000;

    /// <summary>
    /// Shared null instance. It has no connection and oid 0, so IsNull is true and Open and Remove
    /// throw on it.
    /// </summary>
    public static readonly PgSqlLargeObject Null = new PgSqlLargeObject((PgSqlConnection)null, 0);

    PgSqlConnection _connection;
    /// <summary>
    /// Descriptor returned by the server on Open. Close and Remove set it to -1, and Close skips
    /// the server call when it is -1.
    /// </summary>
    int Fd;

    int _oid;
    /// <summary>
    /// The position is tracked here rather than queried each time. GetSize uses it to put the
    /// server position back after seeking to the end.
    /// </summary>
    long _position;
    bool _cached;

    /// <summary>
    /// When true, indicates that the in-memory stream 
    /// needs to be written back to the database.
    /// </summary>
    bool _dirty;

    /// <summary>
    /// A cached version of the large object,
    /// used when the object is cached.
    /// </summary>
    MemoryStream _memoryStream;

    /// <summary>
    /// Tracks whether this object is currently open or closed.
    /// </summary>
    bool IsOpen;


#region Constructors

    /// <summary>
    /// Creates a new, empty PgSqlLargeObject object.
    /// </summary>
    /// <param name="connection">The PgSqlConnection object.</param>
    public PgSqlLargeObject(PgSqlConnection connection)
    {
      _connection = connection;
    }

    /// <summary>
    /// Creates an PgSqlLargeObject object with existing large object identifier.
    /// </summary>
    /// <param name="connection">The PgSqlConnection object.</param>
    /// <param name="oid">Large object identifier.</param>
    public PgSqlLargeObject(PgSqlConnection connection, int oid)
    {
      // Zero is accepted and produces an object for which IsNull is true.
      if (oid < 0)
        throw new ArgumentOutOfRangeException("oid", ErrorMessages.GetString("Non-negative number required."));

      _connection = connection;
      _oid = oid;
    }

    /// <summary>
    /// Creates an PgSqlLargeObject object with existing large object identifier.
    /// </summary>
    /// <param name="connection">The PgSqlConnection object.</param>
    /// <param name="oid">Large object identifier.</param>
    /// <param name="cached">A flag indicating whether the large object copy to memory.</param>
    public PgSqlLargeObject(PgSqlConnection connection, int oid, bool cached)
    {
      if (oid < 0)
        throw new ArgumentOutOfRangeException("oid", ErrorMessages.GetString("Non-negative number required."));

      _connection = connection;
      _oid = oid;
      _cached = cached;
    }

#endregion

#region  Properties

    /// <summary> Return true if the underlying stream supports reading. </summary> 
    public override bool CanRead
    {
      // Reading, seeking and writing depend only on the open state; no mode makes the stream
      // read-only.
      get { return IsOpen; }
    }

    /// <summary> Return true if the underlying stream supports seeking. </summary> 
    public override bool CanSeek
    {
      get { return IsOpen; }
    }

    /// <summary> Return true if the underlying stream supports writing. </summary> 
    public override Boolean CanWrite
    {
      get { return IsOpen; }
    }

    /// <summary>
    /// Gets a value indicating whether the large object stream is empty.
    /// </summary>
    public bool IsEmpty
    {
      get
      {
        CheckOpen();

        return (Length == 0);
      }
    }

    /// <summary>
    /// Gets the length of the large object in bytes.
    /// </summary>
    public override long Length
    {
      get
      {
        CheckOpen();

        // In cached mode the first access loads the whole object, so reading Length can cost a
        // full transfer.
        if (!Cached)
          return GetSize();
        else
        {
          EnsureCached();
          return _memoryStream.Length;
        }
      }
    }

    /// <summary>
    /// Gets or sets the position within the stream.
    /// </summary>
    public override long Position
    {
      get
      {
        CheckOpen();
        return _position;
      }
      set
      {
        CheckOpen();
        Seek(value, SeekOrigin.Begin);
      }
    }

    /// <summary>
    /// Gets whether the instance represents a null value.
    /// </summary>
    public bool IsNull
    {
      get { return (_oid == 0 || _connection == null); }
    }

    /// <summary>
    /// Gets a flag indicating whether the large object is cached.
    /// </summary>
    public bool Cached
    {
      get { return _cached; }
    }

    /// <summary>
    /// Gets a large object identifier.
    /// </summary>
    public int Oid
    {
      get { return _oid; }
    }

    #endregion
    #region  Methods

    /// <summary>
    /// Closes the stream and releases all resources
    /// associated with it.
    /// </summary>
    public override void Close()
    {
      if (!IsOpen)
        return;

      // The cached copy is pushed before the descriptor is closed, because the write-back goes
      // through Fd.
      if (Cached && _memoryStream != null)
      {
        WriteCachedContentsToBackend();
        _memoryStream.Close();
        _memoryStream = null;
      }

      if (Fd != -1)
        LargeObjectApi.Close(Fd);

      Fd = -1;
      IsOpen = false;
    }

    /// <summary>
    /// Flushes all pending writes to the backend.
    /// </summary>
    public override void Flush()
    {
      CheckOpen();
      if (Cached && _memoryStream != null)
        WriteCachedContentsToBackend();
    }

    /// <summary>
    /// Sets the length to a specified value. If the value is less
    /// than the current length of the stream, the stream is truncated
    /// to the specified length. This method does not change the stream
    /// position unless it lies beyond the new length.
    /// </summary>
    public override void SetLength(long value)
    {
      CheckOpen();
      if (value < 0)
        throw new ArgumentOutOfRangeException("value", ErrorMessages.GetString("Non-negative number required."));

      // In cached mode the copy is only marked dirty; the server sees the new length at
      // write-back. A larger value extends the copy with zero bytes.
      if (Cached)
      {
        EnsureCached();

        if (value == Length)
          return;

        _memoryStream.SetLength(value);
        _dirty = true;
      }
      else
      {
        CheckOpen();
        LargeObjectApi.Truncate(Fd, (int)value);
      }
      // Keeps the position within the new length: shrinking from 100 to 40 with the position at 70
      // leaves it at 40.
      _position = Math.Min(_position, value);
    }

    /// <summary>
    /// Sets the stream position to the given value relative
    /// to the current position, origin.
    /// </summary>
    public override long Seek(long offset, SeekOrigin origin)
    {
      CheckOpen();
      if (offset < 0)
        throw new ArgumentOutOfRangeException("offset", ErrorMessages.GetString("Non-negative number required."));

      if (!Enum.IsDefined(typeof(SeekOrigin), origin))
        throw new ArgumentException(ErrorMessages.GetString("Invalid seek origin."), "origin");

      long target = 0;
      // The length is read before seeking. In non-cached mode GetSize puts the server position
      // back, so the range check uses the length as it was before this seek.
      long end = Length;

      if (!Cached)
        target = (long)LargeObjectApi.Seek(Fd, (int)offset, (int)origin);
      else
        target = _memoryStream.Seek(offset, origin);

      if (target < 0 || target > end)
        throw new ArgumentOutOfRangeException(ErrorMessages.GetString("Attempted to seek beyond range of stream."));

      return _position = target;
    }

    /// <summary>
    /// Reads a sequence of bytes from the stream and advances
    /// the position within the stream by the number of bytes
    /// read.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count)
    {
      CheckOpen();

      if (offset < 0)
        throw new ArgumentOutOfRangeException("offset", ErrorMessages.GetString("Non-negative number required."));

      if (count < 0)
        throw new ArgumentOutOfRangeException("count", ErrorMessages.GetString("Non-negative number required."));

      int read;
      if (Cached)
      {
        EnsureCached();
        read = _memoryStream.Read(buffer, offset, count);
      }
      else
      {
        read = InternalRead(buffer, offset, count);
      }
      // The position advances by the bytes actually transferred, so a short read near the end
      // moves it less than count.
      _position += read;
      return read;
    }

    /// <summary>
    /// Reads a byte from the stream and advances the position
    /// within the stream by one byte, or returns -1 if as the
    /// end of the stream.
    /// </summary>
    public override int ReadByte()
    {
      CheckOpen();

      int value;

      if (Cached)
      {
        EnsureCached();
        value = _memoryStream.ReadByte();
        // At the end, MemoryStream returns -1, and the position is left unchanged.
        if (value >= 0)
          _position++;
      }
      else
      {
        byte[] buf = new byte[1];

        value = InternalRead(buf, 0, 1);
        if (value > 0)
        {
          _position++;
          value = buf[0];
        }
        else
          value = -1;
      }

      return value;
    }

    /// <summary>
    /// Writed a sequence of bytes to the current large object and advances
    /// the current position within this stream by the number of bytes written.
    /// </summary>
    /// <param name="buffer">The array of bytes to be written.</param>
    /// <param name="offset">The location in the buffer to begin read operation.</param>
    /// <param name="count">The number of bytes to be written.</param>
    public override void Write(byte[] buffer, int offset, int count)
    {
      CheckOpen();

      if (offset < 0)
        throw new ArgumentOutOfRangeException("offset", ErrorMessages.GetString("Non-negative number required."));

      if (count < 0)
        throw new ArgumentOutOfRangeException("count", ErrorMessages.GetString("Non-negative number required."));

      int written;
      if (Cached)
      {
        EnsureCached();
        // MemoryStream either writes every byte or throws, so count is taken as the number
        // written.
        written = count;
        _memoryStream.Write(buffer, offset, count);
        _dirty = true;
      }
      else
      {
        written = InternalWrite(buffer, offset, count);
      }
      _position += written;
    }

    /// <summary>
    /// Creates new large object in the database and return its identifier.
    /// </summary>
    public int Create()
    {
      // Only the identifier is stored. Open must still be called before the stream can be used.
      _oid = _connection.GetInnerConnection().GetLargeObjectManager().Create();
      
      return _oid;
    }

    /// <summary>
    /// Write a byte to the current position in the file stream.
    /// </summary>
    public override void WriteByte(byte value)
    {
      CheckOpen();

      int written;
      if (Cached)
      {
        EnsureCached();
        _memoryStream.WriteByte(value);
        _dirty = true;
        written = 1;
      }
      else
      {
        byte[] buf = new byte[] { value };
        written = InternalWrite(buf, 0, 1);
      }
      _position += written;
    }

    /// <summary>
    /// Removes the large object from the database.
    /// </summary>
    public void Remove()
    {
      if (IsNull)
        throw new InvalidOperationException("Data is Null. This method or property cannot be called on Null values.");

      // The server unlink runs first, so local state is reset only if it succeeds. Any cached copy
      // is discarded without being written back.
      _connection.GetInnerConnection().GetLargeObjectManager().Unlink(_oid);
      if (Cached && _memoryStream != null)
        _memoryStream.Close();
      _memoryStream = null;

      Fd = -1;
      IsOpen = false;
      _oid = 0;
    }

    /// <summary>
    /// Opens the existing large object in the database for reading and writing.
    /// </summary>
    public void Open()
    {
      // Repeated calls do nothing and keep the existing descriptor.
      if (IsOpen)
        return;

      if (IsNull)
        throw new InvalidOperationException("Data is Null. This method or property cannot be called on Null values.");

      Fd = LargeObjectApi.Open(_oid, INV_READ | INV_WRITE);
      IsOpen = true;
    }

    #endregion

    /// <summary>
    /// Resolved through the connection on every access; with a null connection this throws.
    /// </summary>
    private LargeObjectManager LargeObjectApi
    {
      get
      {
        return _connection.GetInnerConnection().GetLargeObjectManager();
      }
    }

    /// <summary>
    /// Returns the size of this object. This method requires that
    /// the stream be open.
    /// </summary>
    private int GetSize()
    {
      CheckOpen();

      // Seeking to the end yields the size. The second seek restores the server position to
      // _position so the next transfer continues from there.
      int pos = LargeObjectApi.Seek(Fd, 0, (int)SeekOrigin.End);
      LargeObjectApi.Seek(Fd, (int)_position, (int)SeekOrigin.Begin);

      return pos;
    }

    /// <summary>
    /// Reads exactly a count bytes from the underlying Large Object.
    /// NOTE: If the return value is less than the count specified,
    ///       then the end of file has been met, and there is no more
    ///       data in the stream.
    /// </summary>
    /// <param name="buf">Buffer into which to copy data</param>
    /// <param name="off">Offset within the array specified by buf at which to begin writing.</param>
    /// <param name="count">Number of bytes to read.</param>
    private int InternalRead(byte[] buf, int off, int count)
    {
      CheckOpen();

      int res = 0;

      // In non-cached mode the count is limited to the bytes left. For example, length 1000,
      // position 900 and count 500 give 100.
      int len = Cached ? count : (int)Length - (int)Position;  // Ensure never go past the end of the LO
      if (len <= 0)
        return 0;

      if (len > count)
        len = count;

      // Transfers at most MAX_READ_WRITE_COUNT bytes per call until len bytes are done.
      while (res < len)
        res += LargeObjectApi.Read(Fd, buf, off + res, Math.Min(len - res, MAX_READ_WRITE_COUNT));

      return res;
    }

    /// <summary>
    /// Write count bytes to the underlying Large Object.
    /// </summary>
    /// <param name="buf">Buffer to write data from</param>
    /// <param name="off">Offset within the array specified by buf at which to begin reading.</param>
    /// <param name="count">Number of bytes to write.</param>
    private int InternalWrite(byte[] buf,int off, int count)
    {
      CheckOpen();

      int res = 0;
      while (res < count)
        res += LargeObjectApi.Write(Fd, buf, off + res, Math.Min(count - res, MAX_READ_WRITE_COUNT));

      return res;
    }

    /// <summary>
    /// Throws if the Large Object is not open.
    /// </summary>
    private void CheckOpen()
    {
      if (!IsOpen)
        throw new InvalidOperationException(ErrorMessages.GetString("Cannot access a closed Large Object."));
    }

    /// <summary>
    /// Loads the copy only once, so later calls cannot overwrite unsaved changes held in memory.
    /// </summary>
    private void EnsureCached()
    {
      if (!Cached)
        return;

      if (_memoryStream == null)
        LoadCachedContentsFromBackend();
    }

    private void Reset()
    {
      _position = 0;
      if (Cached && _memoryStream != null)
        _memoryStream.SetLength(0);
    }

    private void LoadCachedContentsFromBackend()
    {
      int length = GetSize();

      // Capacity and length are both set to the object size so InternalRead can fill GetBuffer()
      // in place. A freshly loaded copy is not dirty.
      _memoryStream = new MemoryStream(length);
      _memoryStream.SetLength(length);
      InternalRead(_memoryStream.GetBuffer(), 0, length);
      _dirty = false;
    }
    
    private void WriteCachedContentsToBackend()
    {
      if (!_dirty) 
        return;

      // Rewrites the object from offset 0, then truncates it to the cached length, so a shrunk
      // copy also shrinks on the server. Only Length bytes of the buffer are sent, even if the
      // buffer is larger.
      LargeObjectApi.Seek(Fd, 0, 0);
      InternalWrite(_memoryStream.GetBuffer(), 0, (int)_memoryStream.Length);
      LargeObjectApi.Truncate(Fd, (int)_memoryStream.Length);
      _dirty = false;
    }

  }
}
