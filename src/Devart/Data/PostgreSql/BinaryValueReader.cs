using System;
using System.Net;
using System.Text;
using System.Collections;

using Devart.Common;
using Devart.Data.PostgreSql;

namespace Devart.Data.PostgreSql
{
  /// <summary>
  /// Provides methods for value converting from the binary format of PostgreSQL.
  /// </summary>
  internal class BinaryValueReader : PgSqlValueConverter
  {
    /// <summary>
    /// PostgreSQL binary dates and timestamps count from 2000-01-01.
    /// </summary>
    private static DateTime COMPATIBLE_DATETIME = new DateTime(2000, 1, 1);
    /// <summary>
    /// Index n holds 10^n for n from 0 to 28, the largest decimal scale. Entries past the long
    /// range are written as decimal literals.
    /// </summary>
    internal static decimal[] PowersOfTen = {
      1,
      10,
      100,
      1000,
      10000,
      100000,
      1000000,
      10000000,
      100000000,
      1000000000,
      10000000000L,
      100000000000L,
      1000000000000L,
      10000000000000L,
      100000000000000L,
      1000000000000000L,
      10000000000000000L,
      100000000000000000L,
      1000000000000000000L,
      10000000000000000000m,
      100000000000000000000m,
      1000000000000000000000m,
      10000000000000000000000m,
      100000000000000000000000m,
      1000000000000000000000000m,
      10000000000000000000000000m,
      100000000000000000000000000m,
      1000000000000000000000000000m,
      10000000000000000000000000000m};

    /// <summary>
    /// False means timestamps and times arrive as 8-byte double seconds; the first constructor
    /// keeps this.
    /// </summary>
    private bool integerDatetimes = false;

    /// <summary>
    /// Creates a new instance of the value accessor.
    /// </summary>
    /// <param name="connection">The connection object.</param>
    /// <param name="type">PostgreSQL type.</param>
    /// <param name="typeOid">The type object identifier.</param>
    /// <param name="encoding">Text encoding.</param>
    public BinaryValueReader(PgSqlConnection connection, PgSqlType type, int typeOid, Encoding encoding) : base(connection, type, typeOid, false, encoding) { }

    /// <summary>
    /// Creates a new instance of the value accessor.
    /// </summary>
    /// <param name="connection">The connection object.</param>
    /// <param name="type">PostgreSQL type.</param>
    /// <param name="typeOid">The type object identifier.</param>
    /// <param name="encoding">Text encoding.</param>
    /// <param name="integerDatetimes">Says whether date and time values are sent as 64-bit integer microseconds.</param>
    public BinaryValueReader(PgSqlConnection connection, PgSqlType type, int typeOid, Encoding encoding, bool integerDatetimes)
      : base(connection, type, typeOid, false, encoding)
    {
      this.integerDatetimes = integerDatetimes;
    }

    #region GetValue functions
    #region GetBytes
    /// <summary>
    /// Copies a range of bytes from the specified array.
    /// </summary>
    /// <param name="buffer">The source array.</param>
    /// <param name="index">The index into the buffer array.</param>
    /// <param name="length">Number of bytes to read.</param>
    /// <returns>A copy of the bytes, or null when the length is negative or there is no buffer.</returns>
    public override byte[] ReadBytes(byte[] buffer, int index, int length)
    {
      // A length of -1 marks SQL NULL in the protocol, so it reads as null.
      if (length < 0 || buffer == null)
        return null;

      byte[] result = new byte[length];
      Buffer.BlockCopy(buffer, index, result, 0, length);
      return result;
    }
    #endregion

    #region CopyFrom
    /// <summary>
    /// Copies bytes from the specified array.
    /// </summary>
    /// <param name="inBuf">Source array.</param>
    /// <param name="pos">Initial position in source array.</param>
    /// <param name="outBuf">Destination array.</param>
    /// <param name="outBufPos">Initial position in destination array.</param>
    /// <param name="count">Number of bytes to copy.</param>
    public override void CopyBytes(byte[] inBuf, int pos, byte[] outBuf, int outBufPos, int count)
    {
      Buffer.BlockCopy(inBuf, pos, outBuf, outBufPos, count);
    }
    #endregion

    #region GetInt32
    /// <summary>
    /// Reads data bytes as <b>Int32</b>.
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    public override int ReadInt32(byte[] data, int index, int length)
    {
      // Only Int and Oid are read as 4-byte big-endian here; other types go to the base converter.
      if (this.sqlType == PgSqlType.Int || this.sqlType == PgSqlType.Oid)
        return ReadInt32Value(data, index, length);
      else
        return base.ReadInt32(data, index, length);
    }
    #endregion

    #region GetByte
    /// <summary>
    /// Reads data bytes as <b>Byte</b> .
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    public override byte ReadByteValue(byte[] data, int index, int length)
    {
      // Convert.ToByte throws OverflowException for values outside 0..255.
      if (this.sqlType == PgSqlType.Int || this.sqlType == PgSqlType.Oid)
        return Convert.ToByte(ReadInt32Value(data, index, length));
      else
        return base.ReadByteValue(data, index, length);
    }
    #endregion

    #region GetInt32Array
    /// <summary>
    /// Reads data bytes as <b>Int32[]</b>.
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    public override int[] ReadInt32Array(byte[] data, int index, int length)
    {
      int maxIndex = index + length;
      int[] res = null;
      switch (sqlType)
      {
        case PgSqlType.OidVector:
          // OidVector is a plain run of big-endian int32 values; a trailing partial group of fewer
          // than 4 bytes is ignored.
          length /= 4;
          res = new int[length];
          for (int i = 0; i < length; i++)
          {
            res[i] = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(data, index + (i * 4)));
            // A zero entry ends the vector and only the entries before it are returned. Example:
            // 23, 0, 25 gives [23].
            if (res[i] == 0)
            {
              int[] res1 = new int[i];
              // BlockCopy counts bytes, hence i * 4.
              Buffer.BlockCopy(res, 0, res1, 0, i * 4);
              return res1;
            }
          }
          return res;
        case (PgSqlType)OidTypeMapper.OidVectorAltTypeId:
        case PgSqlType.Int2Vector:
          // Skips the dimension count, flag word and element OID to reach the first dimension's
          // length. Only that one dimension is read.
          index += 12;
          // An empty array is the 12-byte header alone, with no dimension.
          int count = index < maxIndex ? IPAddress.NetworkToHostOrder(BitConverter.ToInt32(data, index)) : 0;
          res = new int[count];
          // Skips the dimension length and lower bound.
          index += 8;
          for (int i = 0; i < count && index < maxIndex; i++)
          {
            int esize = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(data, index));
            index += 4;
            // Every element must be 4 bytes or the read throws. The loop also stops at maxIndex,
            // leaving any remaining slots zero.
            if (esize == 4)
            {
              res[i] = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(data, index));
              index += 4;
            }
            else
              throw new Exception("Element of oid vector has unexpected type.");
          }
          return res;
      }

      return base.ReadInt32Array(data, index, length);
    }
    #endregion

    #region GetTimeStamp
    /// <summary>
    /// Reads data bytes as <b>PgSqlTimeStamp</b>.
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    protected override PgSqlTimeStamp ReadTimeStampValue(byte[] data, int index, int length)
    {
      if (length == -1 || length == 0)
        return PgSqlTimeStamp.Null;

      if (sqlType == PgSqlType.Date)
      {
        if (length != 4)
          throw new PgSqlException("Wrong format value");
        // HostToNetworkOrder does the same byte swap as NetworkToHostOrder, so this reads the
        // big-endian day count.
        int daysFrom2000 = IPAddress.HostToNetworkOrder(BitConverter.ToInt32(data, index));
        // int.MaxValue and int.MinValue are the server's infinity and -infinity.
        if (daysFrom2000 == int.MaxValue)
          return PgSqlTimeStamp.PositiveInfinity;
        if (daysFrom2000 == int.MinValue)
          return PgSqlTimeStamp.NegativeInfinity;
        PgSqlTimeStamp compatibleDateTime = new PgSqlTimeStamp(2000, 1, 1);
        compatibleDateTime.Date = true;
        return compatibleDateTime.AddDays(daysFrom2000);
      }

      // The 8 bytes are copied so the reversal works on a private buffer, and the value is then
      // read from b.
      byte[] b = new byte[8];
      Buffer.BlockCopy(data, index, b, 0, 8);
      PgSqlConverter.ReverseByteOrder(b, 0, b.Length, false);
      
      double seconds = 0;
      // Integer form is microseconds, with long.MaxValue and long.MinValue as infinity. Example:
      // 86,400,000,000 gives 86400 seconds, which is 2000-01-02 00:00.
      if (integerDatetimes)
      {
        long Ms = BitConverter.ToInt64(b, 0);
        if (Ms == long.MaxValue)
          seconds = double.PositiveInfinity;
        else
          if (Ms == long.MinValue)
            seconds = double.NegativeInfinity;
          else
            seconds = Ms / 1000000.0;
      }
      else
        seconds = BitConverter.ToDouble(b, 0);

      if (double.IsPositiveInfinity(seconds))
        return PgSqlTimeStamp.PositiveInfinity;
      else
        if (double.IsNegativeInfinity(seconds))
          return PgSqlTimeStamp.NegativeInfinity;

      PgSqlTimeStamp result = new PgSqlTimeStamp(2000, 1, 1);
      result = result.AddSeconds(seconds);

      // The stored instant is UTC; the local UTC offset is added to show local time.
      if (sqlType == PgSqlType.TimeStampTZ)
      {
        // The offset is looked up for the same month, day and time in 2000. Since 2000 is a leap
        // year, 29 February still forms a valid date.
        DateTime localTime = (result.Value == DateTime.MinValue || result.Value == DateTime.MaxValue) ?
          new DateTime(2000, result.Month, result.Day, result.Hour, result.Minute, result.Second, result.Microsecond / 1000) :
          result.Value;
        result = result.AddSeconds(TimeZone.CurrentTimeZone.GetUtcOffset(localTime).TotalSeconds);
        result.WithTimeZone = true;
      }

      return result;
    }
    #endregion

    #region GetInterval
    /// <summary>
    /// Reads data bytes as <b>PgSqlInterval</b>.
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    protected override PgSqlInterval ReadIntervalValue(byte[] data, int index, int length)
    {
      if (length == -1 || length == 0)
        return PgSqlInterval.Null;

      // The 16 bytes are reversed as one block, which also reverses the order of the fields. The
      // wire order time, day, month therefore comes out as month at 0, day at 4 and time at 8,
      // each readable by BitConverter on a little-endian host.
      byte[] value = PgSqlConverter.ReverseByteOrder(data, index, length, true);
      int day = 0;
      double seconds = 0;
      int month = BitConverter.ToInt32(value, 0);
      // Time in days
      day = BitConverter.ToInt32(value, 4);
      if (integerDatetimes)
      {
        long Ms = BitConverter.ToInt64(value, 8);
        seconds = Ms / 1000000.0;
      }
      else
        seconds = BitConverter.ToDouble(value, 8);

      if (double.IsPositiveInfinity(seconds))
        return PgSqlInterval.MaxValue;
      else
        if (double.IsNegativeInfinity(seconds))
          return PgSqlInterval.MinValue;

      return new PgSqlInterval(month, day, seconds);
    }
    #endregion

    #region GetRow
    /// <summary>
    /// Reads data bytes as <b>PgSqlRow</b>.
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    public override PgSqlRow ReadRow(byte[] data, int index, int length)
    {
      // A length of -1 (NULL) or 0 gives null.
      if (length == -1 || length == 0)
        return null;
      switch (sqlType)
      {
        case PgSqlType.Row:
          return ReadRowValue(data, index, length);
        default:
          return base.ReadRow(data, index, length);
      }
    }
    #endregion

    #region GetPath
    /// <summary>
    /// Reads data bytes as <b>PgSqlPath</b>.
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    protected override PgSqlPath ParsePath(byte[] data, int index, int length)
    {
      if (length == -1 || length == 0)
        return PgSqlPath.Null;

      byte[] value = null;
      int pos = 0;
      int len = 0;

      // The first byte is the closed flag; any nonzero value means closed. It is left out of the
      // reversal.
      bool isClosed = data[index] == 0 ? false : true;
      // After reversal the int32 point count sits at the end of the block, at (length - 1) - 4.
      // Example: a path of two points is 1 + 4 + 32 = 37 bytes, so pos is 32. Point 0 reads y at
      // 16 and x at 24; point 1 reads y at 0 and x at 8.
      pos = length - 5;

      value = PgSqlConverter.ReverseByteOrder(data, index + 1, length - 1, true);
      len = BitConverter.ToInt32(value, pos);
      PgSqlPoint[] pts = new PgSqlPoint[len];

      for (int i = 0; i < pts.Length; ++i)
      {
        int startIndex = (i + 1) * (16);
        double y = BitConverter.ToDouble(value, pos - startIndex);
        double x = BitConverter.ToDouble(value, pos - (startIndex - 8));
        pts[i] = new PgSqlPoint(x, y);
      }

      return new PgSqlPath(isClosed, pts);
    }
    #endregion

    #region GetLSeg
    /// <summary>
    /// Reads data bytes as <b>PgSqlLSeg</b>.
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    protected override PgSqlLSeg ParseLSeg(byte[] data, int index, int length)
    {
      if (length == -1 || length == 0)
        return PgSqlLSeg.Null;

      // The block reversal puts the coordinates in reverse order. The wire order x1, y1, x2, y2
      // ends up as y2 at 0, x2 at 8, y1 at 16 and x1 at 24.
      byte[] value = PgSqlConverter.ReverseByteOrder(data, index, length, true);
      double x1 = BitConverter.ToDouble(value, 24);
      double y1 = BitConverter.ToDouble(value, 16);
      double x2 = BitConverter.ToDouble(value, 8);
      double y2 = BitConverter.ToDouble(value, 0);
      return new PgSqlLSeg(x1, y1, x2, y2);
    }
    #endregion

    #region GetCircle
    /// <summary>
    /// Reads data bytes as <b>PgSqlCircle</b>.
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    protected override PgSqlCircle ParseCircle(byte[] data, int index, int length)
    {
      if (data == null)
        return PgSqlCircle.Null;

      // The wire order x, y, radius comes out of the block reversal as radius at 0, y at 8 and x
      // at 16.
      byte[] value = PgSqlConverter.ReverseByteOrder(data, index, length, true);
      double x = BitConverter.ToDouble(value, 16);
      double y = BitConverter.ToDouble(value, 8);
      double radius = BitConverter.ToDouble(value, 0);
      return new PgSqlCircle(x, y, radius);
    }
    #endregion

    #region GetBox
    /// <summary>
    /// Reads data bytes as <b>PgSqlBox</b>.
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    protected override PgSqlBox ParseBox(byte[] data, int index, int length)
    {
      if (data == null)
        return PgSqlBox.Null;

      // Same reversed layout as ParseLSeg: x1 at 24 down to y2 at 0.
      byte[] value = PgSqlConverter.ReverseByteOrder(data, index, length, true);
      double x1 = BitConverter.ToDouble(value, 24);
      double y1 = BitConverter.ToDouble(value, 16);
      double x2 = BitConverter.ToDouble(value, 8);
      double y2 = BitConverter.ToDouble(value, 0);
      return new PgSqlBox(x1, y1, x2, y2);
    }
    #endregion

    #region GetPolygon
    /// <summary>
    /// Reads data bytes as <b>PgSqlPolygon</b>.
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    protected override PgSqlPolygon ParsePolygon(byte[] data, int index, int length)
    {
      if (length == -1 || length == 0)
        return PgSqlPolygon.Null;

      byte[] value = null;
      int pos = 0;

      // A polygon has no flag byte, so the count is the last 4 bytes after reversal. Example:
      // three points make 4 + 48 = 52 bytes, so pos is 48 and point 0 reads y at 32 and x at 40.
      pos = length - 4;

      value = PgSqlConverter.ReverseByteOrder(data, index, length, true);
      int len = BitConverter.ToInt32(value, pos);
      PgSqlPoint[] pts = new PgSqlPoint[len];

      for (int i = 0; i < pts.Length; ++i)
      {
        int startIndex = (i + 1) * 16;
        double y = BitConverter.ToDouble(value, pos - startIndex);
        double x = BitConverter.ToDouble(value, pos - (startIndex - 8));
        pts[i] = new PgSqlPoint(x, y);
      }

      return new PgSqlPolygon(pts);
    }
    #endregion

    #region GetPoint
    /// <summary>
    /// Reads data bytes as <b>PgSqlPoint</b>.
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    protected override PgSqlPoint ParsePoint(byte[] data, int index, int length)
    {
      if (length == -1 || length == 0)
        return PgSqlPoint.Null;

      // The block reversal swaps the two coordinates too, so y sits at 0 and x at 8.
      byte[] result = PgSqlConverter.ReverseByteOrder(data, index, length, true);

      double x = BitConverter.ToDouble(result, 8);
      double y = BitConverter.ToDouble(result, 0);

      return new PgSqlPoint(x, y);
    }
    #endregion

    #region GetArray
    /// <summary>
    /// Reads data bytes as <b>PgSqlArray</b>.
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    protected override PgSqlArray ParseArray(byte[] data, int index, int length)
    {
      if (length == -1 || length == 0)
        return PgSqlArray.Null;

      int maxIndex = index + length;
      // Array header: dimension count, a flag word (skipped below), element type OID, then 8 bytes
      // per dimension (length, lower bound). Each element follows with a 4-byte length prefix.
      int nDimensions = ReadInt32Value(data, index, 4);
      index += 4;
      index += 4;

      PgSqlType elementType = (PgSqlType)ReadInt32Value(data, index, 4);
      index += 4;

      // Each dimension needs 8 bytes, so the count is checked against the remaining bytes before
      // it sizes any array.
      if (nDimensions < 0 || nDimensions > (maxIndex - index) / 8)
        throw new PgSqlException("Wrong format value");

      int[] dimensionLength = new int[nDimensions];
      int[] dimensionLowerBound = new int[nDimensions];

      for (int i = 0; i < nDimensions; i++)
      {
        dimensionLength[i] = ReadInt32Value(data, index, 4);
        if (dimensionLength[i] < 0)
          throw new PgSqlException("Wrong format value");
        index += 4;
        dimensionLowerBound[i] = ReadInt32Value(data, index, 4);
        index += 4;
      }

      int nElements = 1;
      if (nDimensions > 0)
      {
        int maxElements = (maxIndex - index) / 4;
        for (int i = 0; i < nDimensions; i++)
        {
          // The product is taken in long so the check still holds where an int product would wrap.
          // Every element takes at least a 4-byte length, so the count cannot exceed the remaining
          // bytes / 4. Example: dimensions 3 and 4 give 12 elements, needing at least 48 bytes.
          if ((long)nElements * dimensionLength[i] > maxElements)
            throw new PgSqlException("Wrong format value");
          nElements *= dimensionLength[i];
        }
      }
      else
        nElements = 0;

      object[] values = new object[nElements];
      for (int ele = 0; ele < nElements; ele++)
      {
        int len = ReadInt32Value(data, index, 4);
        index += 4;

        // -1 marks a NULL element and leaves its slot null. Any other negative length, or a length
        // past the end, is rejected.
        if (len < -1 || len > maxIndex - index)
          throw new PgSqlException("Wrong format value");

        if (len != -1)
        {
          values[ele] = GetValue(elementType, data, index, len);
          index += len;
        }
      }
      return new PgSqlArray(values, dimensionLength, dimensionLowerBound, elementType);
    }

    private object GetValue(PgSqlType t, byte[] data, int index, int length)
    {
      // The readers below dispatch on this.sqlType, so it is set to the element type for the call.
      // The finally block restores it even when a read throws. Because this state lives on the
      // instance, one reader must not be used from two threads at once.
      PgSqlType oldType = this.sqlType;
      this.sqlType = t;
      try
      {
        switch (this.sqlType)
        {
          case PgSqlType.Boolean:
            return ReadBoolValue(data, index, length);
          case PgSqlType.ByteA:
            return ReadByteArray(data, index, length);
          case PgSqlType.Char:
            return DecodeString(data, index, length);
          case PgSqlType.VarChar:
          case PgSqlType.Text:
          case PgSqlType.Xml:
            return ReadText(data, index, length);
          case PgSqlType.Box:
            return ParseBox(data, index, length);
          case PgSqlType.Circle:
            return ParseCircle(data, index, length);
          case PgSqlType.LSeg:
          case PgSqlType.Line:
            return ParseLSeg(data, index, length);
          case PgSqlType.Path:
            return ParsePath(data, index, length);
          case PgSqlType.Point:
            return ParsePoint(data, index, length);
          case PgSqlType.Polygon:
            return ParsePolygon(data, index, length);
          case PgSqlType.Date:
          case PgSqlType.TimeStamp:
          case PgSqlType.TimeStampTZ:
            return ReadTimeStampValue(data, index, length);
          case PgSqlType.Time:
          case PgSqlType.TimeTZ:
            return ReadTimeValue(data, index, length);
          case PgSqlType.Interval:
            return ReadIntervalValue(data, index, length);
          case PgSqlType.Bit:
          case PgSqlType.VarBit:
            return ReadBits(data, index, length);
          case PgSqlType.SmallInt:
            return ReadInt16Value(data, index, length);
          case PgSqlType.Int:
            return ReadInt32Value(data, index, length);
          case PgSqlType.BigInt:
            return ReadInt64Value(data, index, length);
          case PgSqlType.Real:
            return ReadSingle(data, index, length);
          case PgSqlType.Double:
            return ReadFloat64(data, index, length);
          case PgSqlType.Money:
            return ReadMoneyValue(data, index, length);
          case PgSqlType.Numeric:
            return ReadDecimalValue(data, index, length);
          case PgSqlType.Uuid:
            // Guid(string) takes the hex digits in the order given, so ToString shows the bytes in
            // server order; Guid(byte[]) would reorder the first three groups. Exactly 16 bytes
            // are read, whatever the length.
            return new Guid(BitConverter.ToString(data, index, 16).Replace("-", ""));
          default:
            return ReadValue(data, index, length);
        }
      }
      finally
      {
        this.sqlType = oldType;
      }
    }
    #endregion

    #region GetCurrency
    /// <summary>
    /// Reads data bytes as <b>Double</b>.
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    protected override double ReadMoneyValue(byte[] data, int index, int length)
    {
      // Since PostgreSQL version 8.3, money has 8-byte representation.
      if (string.Compare(connection.InnerConnection.ServerVersionNormalized, "08.03") >= 0)
        return ((double)ReadInt64Value(data, index, length)) / 100;
      else
        return ((double)ReadInt32Value(data, index, length)) / 100;
    }
    #endregion

    #region GetString
    /// <summary>
    /// Reads data bytes as <b>String</b>.
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    public override string ReadString(byte[] data, int index, int length)
    {
      switch (this.sqlType)
      {
        case PgSqlType.Array:
          return ParseArray(data, index, length).ToString();
        case PgSqlType.Box:
          return ParseBox(data, index, length).ToString();
        case PgSqlType.Circle:
          return ParseCircle(data, index, length).ToString();
        case PgSqlType.Line:
        case PgSqlType.LSeg:
          return ParseLSeg(data, index, length).ToString();
        case PgSqlType.Path:
          return ParsePath(data, index, length).ToString();
        case PgSqlType.Point:
          return ParsePoint(data, index, length).ToString();
        case PgSqlType.Polygon:
          return ParsePolygon(data, index, length).ToString();
        case PgSqlType.Date:
        case PgSqlType.TimeStamp:
        case PgSqlType.TimeStampTZ:
          return ReadTimeStampValue(data, index, length).ToString();
        case PgSqlType.Time:
        case PgSqlType.TimeTZ:
          return ReadTimeValue(data, index, length).ToString();
        case PgSqlType.Bit:
        case PgSqlType.VarBit:
          return PgSqlConverter.BitArrayToString(ReadBits(data, index, length), false);
        case PgSqlType.Interval:
          return ReadIntervalValue(data, index, length).ToString();
      }

      return base.ReadString(data, index, length);
    }
    #endregion

    #region GetObject
    /// <summary>
    /// Reads data bytes as <b>Object</b>.
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    public override object ReadValue(byte[] data, int index, int length)
    {
      switch (this.sqlType)
      {
        case PgSqlType.Row:
          return ReadRowValue(data, index, length).ToString();
        case PgSqlType.Array:
          return ParseArray(data, index, length).ToString();
        case PgSqlType.Point:
          return ParsePoint(data, index, length).ToString();
        case PgSqlType.LSeg:
        case PgSqlType.Line:
          return ParseLSeg(data, index, length).ToString();
        case PgSqlType.Path:
          return ParsePath(data, index, length).ToString();
        case PgSqlType.Box:
          return ParseBox(data, index, length).ToString();
        case PgSqlType.Polygon:
          return ParsePolygon(data, index, length).ToString();
        case PgSqlType.Circle:
          return ParseCircle(data, index, length).ToString();
      }

      return base.ReadValue(data, index, length);
    }
    #endregion

    #region GetBitArray
    /// <summary>
    /// Reads data bytes as <b>BitArray</b>.
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    /// <remarks>
    /// Bit strings are sent largely the same as varchar,
    /// but also include the length as double word before the string.
    /// </remarks>
    protected override BitArray ReadBits(byte[] data, int index, int length)
    {
      length -= 4;
      // A big-endian bit count comes first, then bits packed most significant first. Example:
      // count 10 with bytes C0 40 sets bits 0, 1 and 9.
      int c = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(data, index));
      BitArray arr = new BitArray(c, false);

      byte val = 0;
      int shift = 4 + index;
      byte mask = 128;

      for (int c2 = 0; c2 < c; c2++)
      {
        int i = c2 % 8;
        // A new byte is taken every 8 bits; unused low bits of the last byte are ignored.
        if (i == 0)
          val = data[shift++];

        if ((val & mask) > 0)
          arr.Set(c2, true);

        // The compound shift truncates back to a byte, so mask 128 tests the next bit each step.
        val <<= 1;
      }
      return arr;
    }
    #endregion

    #region GetTimeSpan
    /// <summary>
    /// Reads data bytes as <b>TimeSpan</b>.
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    protected override TimeSpan ReadTimeValue(byte[] data, int index, int length)
    {
      if (sqlType == PgSqlType.Interval)
        return (TimeSpan)ReadIntervalValue(data, index, length);
      else
      {
        byte[] b = new byte[8];
        Buffer.BlockCopy(data, index, b, 0, 8);
        PgSqlConverter.ReverseByteOrder(b, 0, 8, false);
        // The time of day since midnight
        double seconds = 0;
        if (integerDatetimes)
        {
          long Ms = BitConverter.ToInt64(b, 0);
          seconds = Ms / 1000000.0;
        }
        else
          seconds = BitConverter.ToDouble(b, 0);

        if (double.IsPositiveInfinity(seconds))
          return TimeSpan.MaxValue;
        else
          if (double.IsNegativeInfinity(seconds))
            return TimeSpan.MinValue;

        // timetz appends a 4-byte zone field to the 8-byte time, making length 12.
        int z = 0;
        if (length == 12)
          z = IPAddress.HostToNetworkOrder(BitConverter.ToInt32(data, 8 + index));

        if (length == 12)
        {
          // The local offset is taken for the current moment, not for any date of the value.
          TimeSpan utcOffset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
          z += (int)utcOffset.TotalSeconds;
        }

        seconds += z;

        // A negative result is wrapped once by a day, for example -3600 to 82800 (23:00). Results
        // of 86400 or more are kept, so the TimeSpan can exceed a day.
        if (seconds < 0)
          seconds += 86400;

        return new TimeSpan((long)(seconds * 10000000));
      }
    }
    #endregion

    #region GetDateTime
    /// <summary>
    /// Reads data bytes as <b>DateTime</b>.
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    protected override DateTime ReadDateTimeValue(byte[] data, int index, int length)
    {
      if (sqlType == PgSqlType.Date)
      {
        // An empty date reads as DateTime.MinValue rather than failing.
        if (length == 0)
          return DateTime.MinValue;
        if (length != 4)
          throw new PgSqlException("Wrong format value");

        int daysFrom2000 = IPAddress.HostToNetworkOrder(BitConverter.ToInt32(data, index));
        try
        {
          // AddDays throws outside the DateTime range, which includes the int.MaxValue and
          // int.MinValue infinity values. The catch clamps by sign.
          return COMPATIBLE_DATETIME.AddDays(daysFrom2000);
        }
        catch
        {
          if (daysFrom2000 < 0)
            return DateTime.MinValue;
          else
            return DateTime.MaxValue;
        }
      }
      else
      {
        byte[] b = new byte[8];
        Buffer.BlockCopy(data, index, b, 0, 8);
        PgSqlConverter.ReverseByteOrder(b, 0, b.Length, false);

        // Number of seconds since 2000-01-01 00:00:00
        double seconds = 0;
        if (integerDatetimes)
        {
          long Ms = BitConverter.ToInt64(b, 0);
          if (Ms == long.MaxValue)
            seconds = double.PositiveInfinity;
          else
            if (Ms == long.MinValue)
              seconds = double.NegativeInfinity;
            else
              seconds = Ms / 1000000.0;
        }
        else
          seconds = BitConverter.ToDouble(b, 0);

        if (double.IsPositiveInfinity(seconds))
          return DateTime.MaxValue;
        else
          if (double.IsNegativeInfinity(seconds))
            return DateTime.MinValue;

        DateTime dt;
        try
        {
          // There are 1e7 ticks per second; for example, 1.5 seconds gives 15,000,000 ticks. A
          // tick count or result out of range throws and is clamped by the sign of seconds.
          dt = COMPATIBLE_DATETIME.AddTicks((long)(Convert.ToDecimal(seconds) * Convert.ToDecimal(1e7)));
          if (sqlType == PgSqlType.TimeStampTZ)
            dt = dt.AddSeconds(TimeZone.CurrentTimeZone.GetUtcOffset(dt).TotalSeconds);
        }
        catch
        {
          if (seconds < 0)
            return DateTime.MinValue;
          else
            return DateTime.MaxValue;
        }
        return dt;
      }
    }
    #endregion

    #region GetDouble
    /// <summary>
    /// Reads data bytes as <b>Double</b>.
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    protected override double ReadFloat64(byte[] data, int index, int length)
    {
      // The width is fixed at 8 bytes and length is not used.
      return BitConverter.ToDouble(PgSqlConverter.ReverseByteOrder(data, index, 8, true), 0);
    }
    #endregion

    #region GetSingle
    /// <summary>
    /// Reads data bytes as <b>float</b>.
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    protected override float ReadSingle(byte[] data, int index, int length)
    {
      return BitConverter.ToSingle(PgSqlConverter.ReverseByteOrder(data, index, 4, true), 0);
    }
    #endregion

    #region GetUInt64
    /// <summary>
    /// Reads data bytes as <b>ulong</b>.
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    protected override ulong ReadUInt64(byte[] data, int index, int length)
    {
      return BitConverter.ToUInt64(PgSqlConverter.ReverseByteOrder(data, index, 8, true), 0);
    }
    #endregion

    #region GetInt64
    /// <summary>
    /// Reads data bytes as <b>Int64</b>.
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    protected override long ReadInt64Value(byte[] data, int index, int length)
    {
      return IPAddress.NetworkToHostOrder(BitConverter.ToInt64(data, index));
    }
    #endregion

    #region GetUInt32
    /// <summary>
    /// Reads data bytes as <b>uint</b>.
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    protected override uint ReadUInt32(byte[] data, int index, int length)
    {
      return (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(data, index));
    }
    #endregion

    #region GetInt32
    /// <summary>
    /// Reads data bytes as <b>Int32</b>.
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    protected override Int32 ReadInt32Value(byte[] data, int index, int length)
    {
      return ReadInt32BigEndian(data, index);
    }
    #endregion

    #region GetUInt16
    /// <summary>
    /// Reads data bytes as <b>ushort</b>.
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    protected override ushort ReadUInt16(byte[] data, int index, int length)
    {
      return BitConverter.ToUInt16(PgSqlConverter.ReverseByteOrder(data, index, 2, true), 0);
    }
    #endregion

    #region GetInt16
    /// <summary>
    /// Reads data bytes as <b>Int16</b>.
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    protected override Int16 ReadInt16Value(byte[] data, int index, int length)
    {
      return IPAddress.NetworkToHostOrder(BitConverter.ToInt16(data, index));
    }
    #endregion

    #region GetBoolean
    /// <summary>
    /// Reads data bytes as <b>Boolean</b>.
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    protected override bool ReadBoolValue(byte[] data, int index, int length)
    {
      // Any nonzero byte reads as true.
      return BitConverter.ToBoolean(data, index);
    }
    #endregion

    #region GetBytes
    /// <summary>
    /// Reads data bytes as <b>Byte[]</b>.
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    protected override byte[] ReadByteArray(byte[] data, int index, int length)
    {
      // A negative length throws here, unlike ReadBytes, which returns null.
      byte[] result = new byte[length];
      Buffer.BlockCopy(data, index, result, 0, length);
      return result;
    }
    #endregion

    #region GetRowValue
    /// <summary>
    /// Reads data bytes as <b>PgSqlRow</b> of the composite type of the value.
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    protected override PgSqlRow ReadRowValue(byte[] data, int index, int length)
    {
      if (sqlType != PgSqlType.Row)
        throw new PgSqlException(ErrorMessages.GetString("CannotConvert"));

      // The row type must already be cached under this OID, or the read throws CannotConvert.
      PgSqlRowType rowType = PgSqlRowType.GetCachedRowTypeByOid(typeOid);
      if (rowType == null)
        throw new PgSqlException(ErrorMessages.GetString("CannotConvert"));

      // Field count first, then per field a type OID (skipped below), a length and the data.
      int count = ReadInt32Value(data, index, 4);
      index += 4;
      PgSqlRow row = new PgSqlRow(rowType);
      for (int i = 0; i < count; i++)
      {
        // Fields match Attributes by position, so the count must not exceed the attribute count.
        PgSqlAttribute attribute = rowType.Attributes[i];
        index += 4;
        int len = ReadInt32Value(data, index, 4);
        index += 4;
        // A zero length is stored as null, the same as -1.
        if (len > 0)
        {
          // Each field gets a converter for its own type, so nested rows and arrays decode by
          // their own rules with the same integerDatetimes.
          row[attribute] = PgSqlValueConverter.Create(connection, OidTypeMapper.GetSqlTypeForConnection(attribute.TypeOid, connection),
            attribute.TypeOid, textFormat, encoding, integerDatetimes).ReadValue(data, index, len);
          index += len;
        }
        else
          row[attribute] = null;
      }
      return row;
    }
    #endregion

    #region GetDecimal
    /// <summary>
    /// Reads data bytes as <b>decimal</b>.
    /// </summary>
    /// <param name="data">Source data.</param>
    /// <param name="index">Index to start from.</param>
    /// <param name="length">Maximum number of bytes to read.</param>
    /// <returns>Value of type corresponding to data bytes.</returns>
    protected override decimal ReadDecimalValue(byte[] data, int index, int length)
    {
      // Header of four big-endian int16 values: ndigits at 0, weight at 2, sign at 4, dscale at 6.
      // The ndigits 2-byte groups follow.
      Int16 ndigits = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(data, index));
      Int16 dscale = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(data, index + 6));
      // No groups means zero, but dscale is kept, so a zero with dscale 2 reads as 0.00.
      if (ndigits == 0)
        return new decimal(0, 0, 0, false, (byte)dscale);

      // Weight counts base-10000 groups before the point; times 4 gives decimal places.
      short weight = (Int16)(4 * IPAddress.NetworkToHostOrder(BitConverter.ToInt16(data, index + 2)));
      Int16 sign = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(data, index + 4));

      // Reversing the whole span flips the order of the base-10000 groups as well as the bytes
      // inside each group. That is why the loop meets the last group first.
      byte[] digits = PgSqlConverter.ReverseByteOrder(data, index + 8, ndigits * 2, true);
      decimal result = 0;

      // The groups (least significant first) sum to the value times 10^dscale, which then gets
      // dscale as its scale; digits past dscale are trailing zeros, so a division is exact.
      for (int i = 0; i < ndigits; i++)
      {
        UInt16 digit = BitConverter.ToUInt16(digits, i * 2);
        // Example: 1234.5678 is sent as groups 1234, 5678 with weight 0 and dscale 4. After the
        // block reversal 5678 gets power 0 and 1234 gets power 4, so the sum is 12345678, which is
        // read back with scale 4 as 1234.5678. A value of 0.50 sent as the group 5000 with weight
        // -1 and dscale 2 gets power -2, giving 5000 / 100 = 50 and then 0.50. Power must stay
        // within 0..28 to index PowersOfTen, so a value needing more digits throws.
        int power = weight - 4 * (ndigits - 1 - i) + dscale;
        if (power >= 0)
          result = decimal.Add(result, decimal.Multiply(PowersOfTen[power], digit));
        else
          result = decimal.Add(result, decimal.Divide(digit, PowersOfTen[-power]));
      }

      int[] bits = decimal.GetBits(result);
      // The decimal is rebuilt from its integer bits so the scale is exactly dscale, whatever
      // scale the arithmetic left. Any nonzero sign field gives a negative result.
      return new decimal(bits[0], bits[1], bits[2], sign != 0, (byte)dscale);
    }
    #endregion
    #endregion

    #region ToInt32
    /// <summary>
    /// Returns 32-bit integer from byte array.
    /// </summary>
    /// <param name="data">The byte array.</param>
    /// <param name="index">The start position in the array.</param>
    /// <returns>The integer value.</returns>
    public static Int32 ReadInt32BigEndian(byte[] data, int index)
    {
      // The value is assembled byte by byte, so host byte order does not matter. Example: 00 00 01
      // 02 gives 258. A high byte of 0x80 or more lands in the sign bit, so FF FF FF FE gives -2.
      int result = (int)data[index + 3];
      result += ((int)data[index + 2]) << 8;
      result += ((int)data[index + 1]) << 16;
      result += ((int)data[index]) << 24;
      return result;
    }
    #endregion
  }
}
