/*
 * Wraps a MemoryStream as a Stream that holds a database binary value, with a separate null state.
 * Each stream member delegates to the memory stream. While the value is null or there is no
 * stream, reads and seeks return 0, and writes and length changes do nothing. Value and
 * GetRawBytes copy the bytes, ToString decodes them with the default encoding, and XML
 * serialization stores them as base64 or as a nil attribute.
 */
using System.IO;
using System.Text;
using System;
using System.Data.SqlTypes;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Runtime.InteropServices;

namespace Devart.Data.PostgreSql
{
  [ComVisible(true)]
  public class PgSqlBlob : Stream, IDisposable, ICloneable, INullable, IXmlSerializable
  {
    /// <summary>
    /// Null for the null instance and for instances made by the bool constructor, so every member
    /// checks it before use.
    /// </summary>
    protected MemoryStream data;
    protected bool mIsNull;
    public static readonly PgSqlBlob Null = new PgSqlBlob(true);

    public PgSqlBlob()
    {
      data = new MemoryStream();
    }

    /// <summary>
    /// Copies the bytes and rewinds, so reading starts at the first byte; a null array makes a null
    /// blob with no stream.
    /// </summary>
    public PgSqlBlob(byte[] value)
    {
      if (value == null)
      {
        mIsNull = true;
      }
      else
      {
        data = new MemoryStream(value.Length);
        data.Write(value, 0, value.Length);
        data.Position = 0;
      }
    }

    /// <summary>
    /// Presizes the stream with size zero bytes, so Length is size before anything is written.
    /// </summary>
    internal PgSqlBlob(int size)
    {
      data = new MemoryStream(size);
      data.SetLength(size);
    }

    /// <summary>
    /// Leaves data null, so even an instance made non-null here reads as empty.
    /// </summary>
    internal PgSqlBlob(bool isNull)
    {
      this.mIsNull = isNull;
    }

    public void Dispose()
    {
      Close();
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// A copy of the bytes up to Length.
    /// </summary>
    internal byte[] GetRawBytes()
    {
      if (this.mIsNull || data == null)
        return new byte[0];
    
      return data.ToArray();
    }

    #region Properties

    // overrides
    public override bool CanRead { get { return (!mIsNull && data != null && data.CanRead); } }
    public override bool CanSeek { get { return (!mIsNull && data != null && data.CanSeek); } }
    public override bool CanWrite { get { return (!mIsNull && data != null && data.CanWrite); } }

    public bool IsEmpty
    {
      get { return (mIsNull || data == null || data.Length == 0); }
    }

    public bool IsNull
    {
      get { return mIsNull; }
    }

    public override long Length
    {
      get
      {
        if (mIsNull || data == null)
          return 0;
        else
          return data.Length;
      }
    }

    public override long Position
    {
      get
      {
        if (mIsNull || data == null)
          return 0;
        else
          return data.Position;
      }
      set
      {
        if (!mIsNull && data != null)
          data.Seek(value, SeekOrigin.Begin);
      }
    }

    /// <summary>
    /// A fresh copy of all bytes, independent of Position; null when the blob is null.
    /// </summary>
    public byte[] Value
    {
      get
      {
        if (mIsNull || data == null)
          return null;
        else
          return data.ToArray();
      }
    }

		#endregion Properties

		#region Stream Members

    public object Clone()
    {
      return this;
    }

    public override void Close()
    {
    }

    public override void Flush()
    {
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
      if (mIsNull || data == null)
        return 0;
      else
        return data.Read(buffer, offset, count);
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
      if (mIsNull || data == null)
        return 0;
      else
        return data.Seek(offset, origin);
    }

    public override void SetLength(long len)
    {
      if (mIsNull || data == null)
        return;
      else
        data.SetLength(len);
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
      if (mIsNull || data == null)
        return;
      else
        data.Write(buffer, offset, count);
    }

    #endregion

    public override string ToString()
    {
      if (mIsNull || data == null)
        return "";
      else
      {
        byte[] bytes = data.ToArray();
        return System.Text.Encoding.Default.GetString(bytes, 0, bytes.Length);
      }
    }
  
    /// <summary>
    /// Another PgSqlBlob is compared with ==; any other object matches only DBNull, and only when
    /// this blob is null.
    /// </summary>
    public override bool Equals(object obj)
    {
      if (obj is PgSqlBlob)
        return ((PgSqlBlob)obj == this);
      else
        return System.DBNull.Value.Equals(obj) && IsNull;
    }

		public override int GetHashCode()
		{
			return base.GetHashCode ();
		}

    #region XML Serialization

    XmlSchema IXmlSerializable.GetSchema()
    {
      return null;
    }

    /// <summary>
    /// A nil element marks the blob null. Otherwise non-empty text is decoded from base64 into a
    /// new stream at position 0, and empty text leaves the state unchanged.
    /// </summary>
    void IXmlSerializable.ReadXml(XmlReader reader)
    {
      if (PgSqlConverter.ReadNilAttribute(reader))
      {
        this.mIsNull = true;
      }
      else
      {
        string data = reader.ReadElementString();

        if (!String.IsNullOrEmpty(data))
        {
          this.data = new MemoryStream(Convert.FromBase64String(data));
          this.mIsNull = false;
        }
      }
    }

    /// <summary>
    /// Writes the bytes from Value as base64.
    /// </summary>
    void IXmlSerializable.WriteXml(XmlWriter writer)
    {
      if (IsNull)
        PgSqlConverter.WriteNilAttribute(writer);
      else
        writer.WriteString(Convert.ToBase64String(Value));
    }

		#endregion XmlSerialization
	}
}
