/*
 * Turns raw value bytes from the server into .NET values and the provider's own structures, using
 * one converter per column type and transfer format. Create hands out cached instances keyed by
 * type OID and mode. It builds this class for text format or BinaryValueReader for binary, and
 * clones a cached instance when the caller's connection differs. Each public Read method switches
 * on sqlType and either parses the bytes itself, mostly by decoding them to text with the
 * converter's encoding, or falls back to the base class. ReadTypedValue and GetClrType choose the
 * provider type for a column, and the protected Parse and Read...Value helpers do the actual
 * parsing.
 */
namespace Devart.Data.PostgreSql
{
  using System;
  using System.Data;
  using System.Text;
  using System.Collections;
  using System.Globalization;

  using Devart.Common;

  //  Converts raw field values received from the server into .NET and provider-specific values.
  internal class PgSqlValueConverter : FieldValueConverter
  {
    #region Data

    /// <summary>
    /// Process-wide cache of converters shared by every connection. It is read and written only
    /// inside the lock in Create, so a lookup and the Add that follows it act as one step. Two
    /// threads therefore cannot both add the same key, which would make Hashtable.Add throw.
    /// </summary>
    private static Hashtable _hashtable = new Hashtable();

    private const PgSqlType Int2VectorType = PgSqlType.Int2Vector;
    private const PgSqlType OidType = PgSqlType.Oid;
    private const PgSqlType OidVectorType = PgSqlType.OidVector;
    /// <summary>
    /// Treated exactly like OidVectorType in ReadValue and ReadInt32Array.
    /// </summary>
    private const PgSqlType OidVectorAltType = (PgSqlType)10001;
    /// <summary>
    /// Type OID that GetClrType and ReadTypedValue check so they can return a PgSqlCursor instead
    /// of a string.
    /// </summary>
    private const int RefCursorTypeOid = 1790;

    #endregion Data

    #region Static Methods

    /// <summary>
    /// Takes the session encoding and the integer-datetimes flag from the internal connection and
    /// forwards them to the full overload.
    /// </summary>
    public static PgSqlValueConverter Create(
        PgSqlConnection connection,
        PgSqlType fieldType,
        int fieldTypeOID,
        bool textFormat,
        PgSqlConnectionInternal charFormat)
    {
      return Create(
          connection,
          fieldType, fieldTypeOID, textFormat,
          charFormat.Session.Encoding, charFormat.IntegerDatetimes);
    }

    /// <summary>
    /// Returns the cached converter for this OID and mode, so callers on the connection that first
    /// requested it share one instance. Callers on any other connection get a fresh clone.
    /// </summary>
    public static PgSqlValueConverter Create(
        PgSqlConnection connection,
        PgSqlType fieldType,
        int fieldTypeOID,
        bool textFormat,
        Encoding charSet,
        bool integerDatetimes)
    {
      // A zero type is refused before the cache lookup, so no converter is created or cached for
      // it.
      if (((int)fieldType) == 0)
        throw new PgSqlException("FieldType == 0");

      // The UTF-8 flag only shapes the cache key; the encoding itself goes to the constructors
      // unchanged.
      bool utf8 = charSet == Encoding.UTF8;

      // Each combination of transfer mode, UTF-8 and integer datetimes gets its own number below
      // 100000, kept apart from the OID. For example, OID 23 read in binary over UTF-8 without
      // integer datetimes gets key 2320000.
      int hashCode = (textFormat) 
          ? ((utf8) ? 50000 : 40000)
          : ((utf8) 
                ? ((integerDatetimes) ? 30000 : 20000)
                : ((integerDatetimes) ? 10000 : 0));

      // Lookup, creation and insertion happen under one lock, so concurrent calls for the same key
      // end up with the same cached instance.
      lock (_hashtable)
      {
        PgSqlValueConverter parserData = null;

        // The OID is widened to long before multiplying, because an OID times 100000 overflows
        // Int32 once the OID passes 21474. The mode number stays in the low five digits.
        long key = (long)fieldTypeOID * 100000 + hashCode;
        parserData = (PgSqlValueConverter)_hashtable[key];

        if (parserData == null)
        {
          // The class chosen depends on textFormat exactly as written; the two branches are
          // not interchangeable.
          if (textFormat)
            parserData = new PgSqlValueConverter(connection, fieldType, fieldTypeOID, textFormat, charSet);
          else
            parserData = new BinaryValueReader(connection, fieldType, fieldTypeOID, charSet, integerDatetimes);

          // Only converters created here enter the cache, and the connection of the first caller
          // for a key stays attached to the cached instance.
          _hashtable.Add(key, parserData);
        }
        else if (parserData.connection != connection)
        {
          // A converter in use on another connection is not retargeted: this one gets its own copy.
          parserData = (PgSqlValueConverter)parserData.MemberwiseClone();
          // MemberwiseClone makes a shallow copy that is returned but not stored, so a later call
          // from this connection clones again. Fields other than connection start out identical to
          // the cached instance's.
          parserData.connection = connection;
        }

        return parserData;
      }
    }

    #endregion Static Methods

    #region Constructors

    /// <summary>
    /// Both DbType arguments to the base constructor come from ToDbType of the same field type. The
    /// remaining arguments are kept in the fields that the Read methods switch on.
    /// </summary>
    public PgSqlValueConverter(
        PgSqlConnection connection,
        PgSqlType fieldType,
        int fieldTypeOID,
        bool textFormat,
        System.Text.Encoding charSet)
        : base(PgSqlValueConverter.ToDbType(fieldType), PgSqlValueConverter.ToDbType(fieldType), charSet)
    {
      sqlType = fieldType;
      this.textFormat = textFormat;
      typeOid = fieldTypeOID;
      this.connection = connection;
    }

    #endregion Constructors

    #region Fields

    /// <summary>
    /// Drives every type switch in the Read methods. It is set once in the constructor and carried
    /// over unchanged into clones.
    /// </summary>
    protected PgSqlType sqlType;
    /// <summary>
    /// Server type OID. Besides the refcursor check, it picks the row type in ReadRowValue, the
    /// element type for arrays and the CLR type in GetClrType.
    /// </summary>
    protected int typeOid;

    protected bool textFormat; //  True when the values come in text format, false for binary.

    protected PgSqlConnection connection; // Used for Cursor

    #endregion Fields

    #region Props

    public bool IsUtf8() { return base.encoding == Encoding.UTF8; }
    public bool IsTextFormat() { return textFormat; }
    public PgSqlType GetSqlType() { return sqlType; }

    #endregion Props

    #region Methods

    /// <summary>
    /// Maps provider types to the DbType handed to the base class. Any type not listed, including
    /// Xml, the geometric types and arrays, becomes AnsiString; Oid reads as Int32 and Interval as
    /// Time.
    /// </summary>
    internal static DbType ToDbType(PgSqlType fieldType)
    {
      switch (fieldType)
      {
        case PgSqlType.BigInt: return DbType.Int64;
        case PgSqlType.Boolean: return DbType.Boolean;
        case PgSqlType.ByteA: return DbType.Binary;
        case PgSqlType.Char: return DbType.AnsiStringFixedLength;
        case PgSqlType.Date: return DbType.Date;
        case PgSqlType.Double: return DbType.Double;
        case PgSqlType.Int: return DbType.Int32;
        case OidType: return DbType.Int32;
        case PgSqlType.Money: return DbType.Currency;
        case PgSqlType.Real: return DbType.Single;
        case PgSqlType.SmallInt: return DbType.Int16;
        case PgSqlType.Text: return DbType.AnsiString;
        case PgSqlType.Time: return DbType.Time;
        case PgSqlType.TimeStamp: return DbType.DateTime;
        case PgSqlType.TimeStampTZ: return DbType.DateTime;
        case PgSqlType.VarChar: return DbType.AnsiString;
        case PgSqlType.Uuid: return DbType.Guid;
        case PgSqlType.Numeric: return DbType.Decimal;
        case PgSqlType.TimeTZ: return DbType.Time;
        case PgSqlType.Bit: return DbType.AnsiStringFixedLength;
        case PgSqlType.VarBit: return DbType.AnsiString;
        case PgSqlType.Interval: return DbType.Time;
        case PgSqlType.Row: return DbType.Object;
        default: return DbType.AnsiString;
      }
    }

    /// <summary>
    /// Text-like and Boolean columns go through ParseBoolean, so "t", "yes" or "1" read as true.
    /// Money is true when nonzero, and a bit string yields the bit of its first character.
    /// </summary>
    public override Boolean ReadBoolean(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      switch (sqlType)
      {
        case PgSqlType.Text:
        case PgSqlType.Boolean:
        case PgSqlType.Char:
        case PgSqlType.VarChar:
          string ss = this.ReadString(aVarBindI, anOffset, aLen);
          return ParseBoolean(ss);
        case PgSqlType.Money:
          // With sqlType Money, ReadNumberAsDouble dispatches to ReadMoneyValue; every Money
          // branch in this class takes that route.
          double si = this.ReadNumberAsDouble(aVarBindI, anOffset, aLen);
          return (si != 0);
        case PgSqlType.Bit:
        case PgSqlType.VarBit:
          System.Collections.BitArray bitArray = this.ReadBits(aVarBindI, anOffset, aLen);
          // Index 0 is the first character of the bit string, as ReadBits numbers them.
          return bitArray[0];
        default:
          return base.ReadBoolean(aVarBindI, anOffset, aLen);
      }
    }

    /// <summary>
    /// Character columns are parsed by DateTime.Parse under the invariant culture. Date and
    /// timestamp columns go through ReadDateTimeValue, which uses the provider's own timestamp
    /// parser.
    /// </summary>
    public override DateTime ReadDateTime(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      switch (sqlType)
      {
        case PgSqlType.Text:
        case PgSqlType.Char:
        case PgSqlType.VarChar:
          return DateTime.Parse(this.ReadText(aVarBindI, anOffset, aLen), CultureInfo.InvariantCulture);
        case PgSqlType.Date:
        case PgSqlType.TimeStamp:
        case PgSqlType.TimeStampTZ:
          return this.ReadDateTimeValue(aVarBindI, anOffset, aLen);
        default:
          return base.ReadDateTime(aVarBindI, anOffset, aLen);
      }
    }

    /// <summary>
    /// Intervals are built as PgSqlInterval and then converted to TimeSpan by its explicit
    /// conversion. Time and timetz use ReadTimeValue, which folds in a zone offset when one is
    /// present.
    /// </summary>
    public override TimeSpan ReadTimeSpan(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      switch (sqlType)
      {
        case PgSqlType.Interval:
          return (TimeSpan)this.ReadIntervalValue(aVarBindI, anOffset, aLen);
        case PgSqlType.Time:
        case PgSqlType.TimeTZ:
          return this.ReadTimeValue(aVarBindI, anOffset, aLen);
        default:
          return base.ReadTimeSpan(aVarBindI, anOffset, aLen);
      }
    }

    /// <summary>
    /// Money passes through double before becoming decimal, so it keeps only double precision.
    /// Numeric is parsed digit by digit in ReadDecimalValue and never passes through double.
    /// </summary>
    public override decimal ReadDecimal(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      switch (sqlType)
      {
        case PgSqlType.Money:
          return (decimal)(double)this.ReadNumberAsDouble(aVarBindI, anOffset, aLen);
        case PgSqlType.Numeric:
          return this.ReadDecimalValue(aVarBindI, anOffset, aLen);
        default:
          return base.ReadDecimal(aVarBindI, anOffset, aLen);
      }
    }

    public override double ReadDouble(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      switch (sqlType)
      {
        case PgSqlType.Money:
          return (double)this.ReadNumberAsDouble(aVarBindI, anOffset, aLen);
        default:
          return base.ReadDouble(aVarBindI, anOffset, aLen);
      }
    }

    /// <summary>
    /// Numeric is read as decimal first and then narrowed to Single.
    /// </summary>
    public override Single ReadFloat(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      switch (sqlType)
      {
        case PgSqlType.Money:
          return (Single)this.ReadNumberAsDouble(aVarBindI, anOffset, aLen);
        case PgSqlType.Numeric:
          return (Single)this.ReadDecimal(aVarBindI, anOffset, aLen);
        default:
          return base.ReadFloat(aVarBindI, anOffset, aLen);
      }
    }

    public override Int16 ReadInt16(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      switch (sqlType)
      {
        case PgSqlType.Money:
          return (Int16)this.ReadNumberAsDouble(aVarBindI, anOffset, aLen);
        default:
          return base.ReadInt16(aVarBindI, anOffset, aLen);
      }
    }

    /// <summary>
    /// Each numeric source is read at its own width and then narrowed with a C# cast. Fractional
    /// values from real, double, numeric and money are truncated toward zero, so 2.9 gives 2.
    /// </summary>
    public override Int32 ReadInt32(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      switch (sqlType)
      {
        case PgSqlType.BigInt:
          return (Int32)this.ReadInt64Value(aVarBindI, anOffset, aLen);
        case PgSqlType.SmallInt:
          // Calls this class's ReadInt16, which sends any type other than money to the base
          // implementation.
          return (Int32)this.ReadInt16(aVarBindI, anOffset, aLen);
        case PgSqlType.Real:
          return (Int32)this.ReadFloat(aVarBindI, anOffset, aLen);
        case PgSqlType.Double:
          return (Int32)this.ReadDouble(aVarBindI, anOffset, aLen);
        case PgSqlType.Numeric:
          return (Int32)this.ReadDecimal(aVarBindI, anOffset, aLen);
        case PgSqlType.Money:
          return (Int32)this.ReadNumberAsDouble(aVarBindI, anOffset, aLen);
        default:
          return base.ReadInt32(aVarBindI, anOffset, aLen);
      }
    }

    public override Int64 ReadInt64(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      switch (sqlType)
      {
        case PgSqlType.Money:
          return (Int64)this.ReadNumberAsDouble(aVarBindI, anOffset, aLen);
        default:
          return base.ReadInt64(aVarBindI, anOffset, aLen);
      }
    }

    /// <summary>
    /// A zero length returns an empty string before the type switch, so the parsers below never see
    /// empty input through this method. Character, XML, bit and UUID columns are decoded as plain
    /// text, while interval, time, timestamp and row values are parsed first and then rendered with
    /// their own ToString.
    /// </summary>
    public override string ReadString(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      if (aLen == 0)
        return "";

      switch (sqlType)
      {
        case PgSqlType.Text:
        case PgSqlType.Xml:
        case PgSqlType.Char:
        case PgSqlType.VarChar:
          return this.ReadText(aVarBindI, anOffset, aLen);
        case PgSqlType.Interval:
          return this.ReadIntervalValue(aVarBindI, anOffset, aLen).ToString();
        case PgSqlType.Time:
        case PgSqlType.TimeTZ:
          return this.ReadTimeValue(aVarBindI, anOffset, aLen).ToString();
        case PgSqlType.Date:
        case PgSqlType.TimeStamp:
        case PgSqlType.TimeStampTZ:
          return this.ReadTimeStampValue(aVarBindI, anOffset, aLen).ToString();
        case PgSqlType.Bit:
        case PgSqlType.VarBit:
        case PgSqlType.Uuid:
          return this.ReadText(aVarBindI, anOffset, aLen);
        case PgSqlType.Row:
          return this.ReadRowValue(aVarBindI, anOffset, aLen).ToString();
        default:
          return base.ReadString(aVarBindI, anOffset, aLen);
      }
    }

    /// <summary>
    /// A null buffer or a length of -1 means SQL null and yields null. Bytea goes to
    /// PgSqlConverter.UnescapeBytea together with the converter's encoding.
    /// </summary>
    public override Byte[] ReadBytes(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      if (aVarBindI == null || aLen == -1)
        return null;

      switch (sqlType)
      {
        case PgSqlType.ByteA:
          return PgSqlConverter.UnescapeBytea(aVarBindI, anOffset, aLen, encoding);
        default:
          return base.ReadBytes(aVarBindI, anOffset, aLen);
      }
    }

    /// <summary>
    /// Buffer.BlockCopy takes the last argument as a byte count, not an end index. Copying 4 bytes
    /// from data[offset] into daval[begin] takes end = 4.
    /// </summary>
    public virtual void CopyBytes(Byte[] data, Int32 offset, Byte[] daval, Int32 begin, Int32 end)
    {
      Buffer.BlockCopy(data, offset, daval, begin, end);
    }

    /// <summary>
    /// A length of -1 or a null buffer gives DBNull. Geometric and array columns come back as raw
    /// text, and ReadTypedValue is the path that parses them. Bit strings become a BitArray, and
    /// UUIDs a Guid built from their text.
    /// </summary>
    public override Object ReadValue(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      if (aVarBindI == null || aLen == -1)
        return DBNull.Value;

      switch (sqlType)
      {
        case PgSqlType.Row:
          return this.ReadRowValue(aVarBindI, anOffset, aLen);
        case PgSqlType.Money:
          return this.ReadMoneyValue(aVarBindI, anOffset, aLen);
        case PgSqlType.Interval:
          return (TimeSpan)this.ReadIntervalValue(aVarBindI, anOffset, aLen);
        case PgSqlType.Point:
        case PgSqlType.LSeg:
        case PgSqlType.Path:
        case PgSqlType.Box:
        case PgSqlType.Polygon:
        case PgSqlType.Line:
        case PgSqlType.Circle:
        case PgSqlType.Array:
          return ReadText(aVarBindI, anOffset, aLen);
        case Int2VectorType:
          return this.ReadInt16Array(aVarBindI, anOffset, aLen);
        case OidVectorType:
        case OidVectorAltType:
          return this.ReadInt32Array(aVarBindI, anOffset, aLen);
        case PgSqlType.Bit:
        case PgSqlType.VarBit:
          return this.ReadBits(aVarBindI, anOffset, aLen);
        case PgSqlType.Uuid:
          return new System.Guid(this.ReadText(aVarBindI, anOffset, aLen));
        default:
          return base.ReadValue(aVarBindI, anOffset, aLen);
      }
    }

    /// <summary>
    /// Removes every brace and splits on commas and spaces, so "{1,2,3}" and "1 2 3" both give [1,
    /// 2, 3], and nested braces are flattened. Input that Utils.IsEmpty reports as empty gives
    /// null.
    /// </summary>
    internal static Int16[] ParseInt16Array(string value)
    {
      if (Utils.IsEmpty(value))
        return null;

      value = value.Replace("}", "");
      value = value.Replace("{", "");
      string[] sa = value.Split(new char[] { ',', ' ' });
      Int16[] iVector = new Int16[sa.Length];
      for (int i = 0; i < sa.Length; i++)
        iVector[i] = Int16.Parse(sa[i]);
      return iVector;
    }

    public virtual PgSqlRow ReadRow(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      // Zero or -1 length gives a plain null here, whereas the other provider-type readers return
      // their type's Null value.
      if (aLen == -1 || aLen == 0)
        return null;

      switch (sqlType)
      {
        case PgSqlType.Row:
          return this.ReadRowValue(aVarBindI, anOffset, aLen);
        case PgSqlType.Text:
        case PgSqlType.Char:
        case PgSqlType.VarChar:
          return this.ReadRowValue(aVarBindI, anOffset, aLen);
        default:
          throw new InvalidOperationException(string.Format(ErrorMessages.GetString("ConvertFailed"), this.GetSourceType(), typeof(PgSqlRow)));
      }
    }

    /// <summary>
    /// Same pattern as the geometric readers that follow. Zero or -1 length gives the type's Null,
    /// and a native column goes to the overridable protected Parse method. Character columns are
    /// parsed from their text, and any other type throws InvalidOperationException naming both the
    /// source and target types.
    /// </summary>
    public virtual PgSqlPath ReadPath(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      if (aLen == -1 || aLen == 0)
        return PgSqlPath.Null;

      switch (sqlType)
      {
        case PgSqlType.Path:
          return this.ParsePath(aVarBindI, anOffset, aLen);
        case PgSqlType.Text:
        case PgSqlType.Char:
        case PgSqlType.VarChar:
          return PgSqlPath.Parse(this.ReadText(aVarBindI, anOffset, aLen));
        default:
          throw new InvalidOperationException(string.Format(ErrorMessages.GetString("ConvertFailed"), this.GetSourceType(), typeof(PgSqlPath)));
      }
    }

    public virtual PgSqlLSeg ReadLSeg(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      if (aLen == -1 || aLen == 0)
        return PgSqlLSeg.Null;

      switch (sqlType)
      {
        case PgSqlType.LSeg:
          return this.ParseLSeg(aVarBindI, anOffset, aLen);
        case PgSqlType.Text:
        case PgSqlType.Char:
        case PgSqlType.VarChar:
          return PgSqlLSeg.Parse(this.ReadText(aVarBindI, anOffset, aLen));
        default:
          throw new InvalidOperationException(string.Format(ErrorMessages.GetString("ConvertFailed"), this.GetSourceType(), typeof(PgSqlLSeg)));
      }
    }

    public virtual PgSqlInterval ReadInterval(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      if (aLen == -1 || aLen == 0)
        return PgSqlInterval.Null;
      switch (sqlType)
      {
        case PgSqlType.Text:
        case PgSqlType.Char:
        case PgSqlType.VarChar:
          return PgSqlInterval.Parse(this.ReadText(aVarBindI, anOffset, aLen));
        case PgSqlType.Interval:
          return this.ReadIntervalValue(aVarBindI, anOffset, aLen);
        default:
          throw new InvalidOperationException(string.Format(ErrorMessages.GetString("ConvertFailed"), this.GetSourceType(), typeof(PgSqlInterval)));
      }
    }

    /// <summary>
    /// Character input is trimmed before parsing. Unlike the geometric readers, unlisted types do
    /// not throw: they fall back to the base DateTime reader and go through PgSqlTimeStamp's
    /// explicit conversion.
    /// </summary>
    public virtual PgSqlTimeStamp ReadTimeStamp(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      if (aLen == -1 || aLen == 0)
        return PgSqlTimeStamp.Null;

      switch (sqlType)
      {
        case PgSqlType.Text:
        case PgSqlType.Char:
        case PgSqlType.VarChar:
          return PgSqlTimeStamp.Parse(this.ReadText(aVarBindI, anOffset, aLen).Trim());
        case PgSqlType.Date:
        case PgSqlType.TimeStamp:
        case PgSqlType.TimeStampTZ:
          return this.ReadTimeStampValue(aVarBindI, anOffset, aLen);
        default:
          return (PgSqlTimeStamp)base.ReadDateTime(aVarBindI, anOffset, aLen);
      }
    }

    public virtual PgSqlCircle ReadCircle(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      if (aLen == -1 || aLen == 0)
        return PgSqlCircle.Null;

      switch (sqlType)
      {
        case PgSqlType.Circle:
          return this.ParseCircle(aVarBindI, anOffset, aLen);
        case PgSqlType.Text:
        case PgSqlType.Char:
        case PgSqlType.VarChar:
          return PgSqlCircle.Parse(this.ReadText(aVarBindI, anOffset, aLen));
        default:
          throw new InvalidOperationException(string.Format(ErrorMessages.GetString("ConvertFailed"), this.GetSourceType(), typeof(PgSqlCircle)));
      }
    }

    public virtual PgSqlBox ReadBox(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      if (aLen == -1 || aLen == 0)
        return PgSqlBox.Null;

      switch (sqlType)
      {
        case PgSqlType.Text:
        case PgSqlType.Char:
        case PgSqlType.VarChar:
          return PgSqlBox.Parse(this.ReadText(aVarBindI, anOffset, aLen));
        case PgSqlType.Box:
          return this.ParseBox(aVarBindI, anOffset, aLen);
        default:
          throw new InvalidOperationException(string.Format(ErrorMessages.GetString("ConvertFailed"), this.GetSourceType(), typeof(PgSqlBox)));
      }
    }

    public virtual PgSqlPolygon ReadPolygon(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      if (aLen == -1 || aLen == 0)
        return PgSqlPolygon.Null;

      switch (sqlType)
      {
        case PgSqlType.Polygon:
          return this.ParsePolygon(aVarBindI, anOffset, aLen);
        case PgSqlType.Text:
        case PgSqlType.Char:
        case PgSqlType.VarChar:
          return PgSqlPolygon.Parse(this.ReadText(aVarBindI, anOffset, aLen));
        default:
          throw new InvalidOperationException(string.Format(ErrorMessages.GetString("ConvertFailed"), this.GetSourceType(), typeof(PgSqlPolygon)));
      }
    }

    public virtual PgSqlPoint ReadPoint(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      if (aLen == -1 || aLen == 0)
        return PgSqlPoint.Null;

      switch (sqlType)
      {
        case PgSqlType.Point:
          return this.ParsePoint(aVarBindI, anOffset, aLen);
        case PgSqlType.Text:
        case PgSqlType.Char:
        case PgSqlType.VarChar:
          return PgSqlPoint.Parse(this.ReadText(aVarBindI, anOffset, aLen));
        default:
          throw new InvalidOperationException(string.Format(ErrorMessages.GetString("ConvertFailed"), this.GetSourceType(), typeof(PgSqlPoint)));
      }
    }

    public virtual Int16[] ReadInt16Array(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      Int16[] ret = null;
      // When textFormat is false, the value is read as a fixed layout: a 20-byte header, then
      // 6-byte elements whose last two bytes hold a big-endian Int16. For example, aLen 32 gives
      // (32 - 20) / 6 = 2 elements.
      if (!textFormat)
      {
        // A null buffer or a value no longer than the 20-byte header leaves ret null. In text
        // format the decoded string goes to ParseInt16Array instead.
        if (aVarBindI != null && aLen > 20)
        {
          ret = new Int16[(aLen - 20) / 6];
          int i = 20 + anOffset, j = 0;
          while (i < anOffset + aLen)
          {
            // Byte 4 of the element is the high byte and byte 5 the low byte, so 0x01 and 0x02
            // give 258.
            ret[j] = (Int16)(aVarBindI[i + 4] * 256 + aVarBindI[i + 5]);
            i += 6;
            j++;
          }
        }
      }
      else
        ret = ParseInt16Array(this.ReadText(aVarBindI, anOffset, aLen));
      return ret;
    }

    /// <summary>
    /// Only the OID vector types convert: the value is read as a string and split by
    /// ParseInt32Array. A null buffer gives null before any decoding, and every other type throws.
    /// </summary>
    public virtual Int32[] ReadInt32Array(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    { 
      switch (sqlType)
      {
        case OidVectorType:
        case OidVectorAltType:
          if (aVarBindI == null)
            return null;
          string oidVector = this.ReadString(aVarBindI, anOffset, aLen);
          return ParseInt32Array(oidVector);
      }
      throw new InvalidOperationException(string.Format(ErrorMessages.GetString("ConvertFailed"), this.GetSourceType(), typeof(Int32[])));
    }

    /// <summary>
    /// Bytea bytes go to the BitArray byte constructor, where index 0 is the lowest bit of the
    /// first byte. Character columns use ParseBitString and native bit columns use ReadBits, and
    /// those two number the bits in opposite directions.
    /// </summary>
    public virtual System.Collections.BitArray ReadBitArray(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      switch (sqlType)
      {
        case PgSqlType.ByteA:
          Byte[] daVal = this.ReadByteArray(aVarBindI, anOffset, aLen);
          return new BitArray(daVal);
        case PgSqlType.Text:
        case PgSqlType.Char:
        case PgSqlType.VarChar:
          return ParseBitString(this.ReadText(aVarBindI, anOffset, aLen));
        case PgSqlType.Bit:
        case PgSqlType.VarBit:
          return this.ReadBits(aVarBindI, anOffset, aLen);
      }
      throw new InvalidOperationException(string.Format(ErrorMessages.GetString("ConvertFailed"), this.GetSourceType(), typeof(BitArray)));
    }

    /// <summary>
    /// Widens integer, floating and money columns to double and throws for any other type. A bigint
    /// above 2^53 loses its lowest digits in the conversion.
    /// </summary>
    public virtual double ReadNumberAsDouble(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      switch (sqlType)
      {
        case PgSqlType.Int:
          return this.ReadInt32Value(aVarBindI, anOffset, aLen);
        case PgSqlType.BigInt:
          return this.ReadInt64Value(aVarBindI, anOffset, aLen);
        case PgSqlType.SmallInt:
          return this.ReadInt16Value(aVarBindI, anOffset, aLen);
        case PgSqlType.Real:
          return this.ReadSingle(aVarBindI, anOffset, aLen);
        case PgSqlType.Double:
          return this.ReadFloat64(aVarBindI, anOffset, aLen);
        case PgSqlType.Money:
          return this.ReadMoneyValue(aVarBindI, anOffset, aLen);
      }
      throw new InvalidOperationException(string.Format(ErrorMessages.GetString("ConvertFailed"), this.GetSourceType(), typeof(double)));
    }

    /// <summary>
    /// For both character columns and native arrays, the element type comes from
    /// OidTypeMapper.GetPrimitiveSqlType of the column OID; native arrays go through ParseArray.
    /// </summary>
    public virtual PgSqlArray ReadArray(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      if (aLen == -1 || aLen == 0)
        return PgSqlArray.Null;

      switch (sqlType)
      {
        case PgSqlType.Text:
        case PgSqlType.Char:
        case PgSqlType.VarChar:
          return PgSqlArray.Parse(this.ReadText(aVarBindI, anOffset, aLen), OidTypeMapper.GetPrimitiveSqlType(typeOid));
        case PgSqlType.Array:
          return this.ParseArray(aVarBindI, anOffset, aLen);
        default:
          throw new InvalidOperationException(string.Format(ErrorMessages.GetString("ConvertFailed"), this.GetSourceType(), typeof(PgSqlArray)));
      }
    }

    /// <summary>
    /// Mirrors the switch in ReadTypedValue, so the two must change together. A VarChar column
    /// carrying the refcursor OID reports PgSqlCursor, and unlisted types fall back to the
    /// OID-based lookup.
    /// </summary>
    public Type GetClrType()
    {
      switch (sqlType)
      {
        case PgSqlType.VarChar: return (typeOid == RefCursorTypeOid)
          ? typeof(PgSqlCursor) : PgSqlConverter.GetClrTypeByOid(typeOid);
        case PgSqlType.ByteA: return typeof(PgSqlBlob);
        case PgSqlType.Row: return typeof(PgSqlRow);
        case PgSqlType.Array: return typeof(PgSqlArray);
        case PgSqlType.Text: return typeof(PgSqlText);
        case PgSqlType.Box: return typeof(PgSqlBox);
        case PgSqlType.Circle: return typeof(PgSqlCircle);
        case PgSqlType.LSeg: return typeof(PgSqlLSeg);
        case PgSqlType.Path: return typeof(PgSqlPath);
        case PgSqlType.Point: return typeof(PgSqlPoint);
        case PgSqlType.Polygon: return typeof(PgSqlPolygon);
        case PgSqlType.Interval: return typeof(PgSqlInterval);
        case PgSqlType.TimeStamp:
        case PgSqlType.TimeStampTZ: 
        case PgSqlType.Date: return typeof(PgSqlTimeStamp);
        default: return PgSqlConverter.GetClrTypeByOid(typeOid);
      }
    }

    public object ReadTypedValue(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      // This check comes before the type switch, so a refcursor column becomes a cursor whatever
      // its sqlType. The cursor holds the connection this converter was made or copied for.
      if (typeOid == RefCursorTypeOid)
        return new PgSqlCursor(this.ReadString(aVarBindI, anOffset, aLen), connection); 
      // Null handling differs by case. Text returns PgSqlText.Null and line returns DBNull; ByteA
      // wraps whatever ReadBytes gives, and row gives null. The other provider types return their
      // own Null from their Read methods, and everything else goes through ReadValue, which gives
      // DBNull.
      switch (sqlType)
      {
        case PgSqlType.VarChar: return this.ReadValue(aVarBindI, anOffset, aLen);
        case PgSqlType.ByteA: return new PgSqlBlob(ReadBytes(aVarBindI, anOffset, aLen));
        case PgSqlType.Row: return ReadRow(aVarBindI, anOffset, aLen);
        case PgSqlType.Array: return ReadArray(aVarBindI, anOffset, aLen);
        case PgSqlType.Text:
          if (aLen == -1 || aVarBindI == null)
            return PgSqlText.Null;
          else
            return new PgSqlText(ReadString(aVarBindI, anOffset, aLen));
        case PgSqlType.Box: return ReadBox(aVarBindI, anOffset, aLen);
        case PgSqlType.Circle: return ReadCircle(aVarBindI, anOffset, aLen);
        case PgSqlType.LSeg: return ReadLSeg(aVarBindI, anOffset, aLen);
        case PgSqlType.Line:
          if (aVarBindI == null || aLen == -1 || aLen == 0)
            return DBNull.Value;
          else
            return this.ReadValue(aVarBindI, anOffset, aLen);
        case PgSqlType.Path: return ReadPath(aVarBindI, anOffset, aLen);
        case PgSqlType.Point: return ReadPoint(aVarBindI, anOffset, aLen);
        case PgSqlType.Polygon: return ReadPolygon(aVarBindI, anOffset, aLen);
        case PgSqlType.Interval: return ReadInterval(aVarBindI, anOffset, aLen);
        case PgSqlType.TimeStamp:
        case PgSqlType.TimeStampTZ: 
        case PgSqlType.Date: return ReadTimeStamp(aVarBindI, anOffset, aLen);
        default: return this.ReadValue(aVarBindI, anOffset, aLen);
      }
    }

    /// <summary>
    /// Text-form parsers for the native geometric and array types. They are virtual so a subclass
    /// can read another wire form, while the public Read methods keep the type checks.
    /// </summary>
    protected virtual PgSqlPath ParsePath(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      if (aLen == -1 || aLen == 0)
        return PgSqlPath.Null;
      string data = this.ReadText(aVarBindI, anOffset, aLen);
      return PgSqlPath.Parse(data);
    }

    protected virtual PgSqlBox ParseBox(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      if (aLen == -1 || aLen == 0)
        return PgSqlBox.Null;
      string data = this.ReadText(aVarBindI, anOffset, aLen);
      return PgSqlBox.Parse(data);
    }

    protected virtual PgSqlLSeg ParseLSeg(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      if (aLen == -1 || aLen == 0)
        return PgSqlLSeg.Null;
      string data = this.ReadText(aVarBindI, anOffset, aLen);
      return PgSqlLSeg.Parse(data);
    }

    protected virtual PgSqlCircle ParseCircle(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      if (aLen == -1 || aLen == 0)
        return PgSqlCircle.Null;
      string data = this.ReadText(aVarBindI, anOffset, aLen);
      return PgSqlCircle.Parse(data);
    }

    protected virtual PgSqlPoint ParsePoint(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      if (aLen == -1 || aLen == 0)
        return PgSqlPoint.Null;
      string data = this.ReadText(aVarBindI, anOffset, aLen);
      return PgSqlPoint.Parse(data);
    }

    protected virtual PgSqlPolygon ParsePolygon(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      if (aLen == -1 || aLen == 0)
        return PgSqlPolygon.Null;
      string data = this.ReadText(aVarBindI, anOffset, aLen);
      return PgSqlPolygon.Parse(data);
    }

    protected virtual PgSqlArray ParseArray(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      if (aLen == -1 || aLen == 0)
        return PgSqlArray.Null;
      string data = this.ReadText(aVarBindI, anOffset, aLen);
      return PgSqlArray.Parse(data, OidTypeMapper.GetPrimitiveSqlType(typeOid));
    }

    /// <summary>
    /// Parses the text as a PgSqlTimeStamp for this column's type and returns its DateTime Value.
    /// </summary>
    protected override DateTime ReadDateTimeValue(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      return PgSqlConverter.ParseTimeStampText(this.ReadText(aVarBindI, anOffset, aLen), sqlType).Value;
    }

    protected override TimeSpan ReadTimeValue(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      // Int32.MaxValue marks that the parser found no zone offset; any other value is used as an
      // offset in seconds.
      int offset = Int32.MaxValue;
      int[] timeParts = null;
      int y, m, d, w; double s;
      PgSqlConverter.ParseIntervalParts(aVarBindI, anOffset, aLen, out y, out m, out w, out d, ref timeParts, out s, out offset);

      TimeSpan timeZone;
      if (offset != Int32.MaxValue)
      {
        // When an offset is present, the local machine's current UTC offset in seconds is added to
        // it, so a value with a zone shifts by both amounts. Without a zone the offset becomes
        // zero.
        timeZone = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
        offset += (int)timeZone.TotalSeconds;
      }
      else
        offset = 0;

      // Weeks and days count as 24-hour days, and hours, minutes, whole seconds and the fraction s
      // are summed as 100-ns ticks; years and months are not used. For example, timeParts {10, 30,
      // 15}, s 0.5 and no weeks or days give 378155000000 ticks.
      long ticks = (long)(
          (24 * 3600 * 10000000L) * 1.0 * (w * 7 + d)
          + (60 * 60 * 10000000L * 1.0) * timeParts[0]
          + (60 * 10000000L * 1.0) * timeParts[1]
          + timeParts[2] * 10000000L * 1.0 + s * 10000000L * 1.0);

      // The offset is applied in seconds, so 3600 adds one hour to the result.
      timeZone = new TimeSpan(0, 0, 0, offset);

      return new TimeSpan(ticks) + timeZone;
    }

    /// <summary>
    /// Weeks are folded into days, and fractional seconds are passed as milliseconds with their
    /// fraction, so microseconds are kept. For example, 1.5 s becomes 1500.
    /// </summary>
    protected virtual PgSqlInterval ReadIntervalValue(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      if (aLen == -1 || aLen == 0)
        return PgSqlInterval.Null;
      int[] timeParts = null;
      int y, m, d, w; double s; int t;
      // The zone output t is discarded, because intervals carry no offset.
      PgSqlConverter.ParseIntervalParts(aVarBindI, anOffset, aLen, out y, out m, out w, out d, ref timeParts, out s, out t);
      return new PgSqlInterval(y, m, w * 7 + d, timeParts[0], timeParts[1], timeParts[2], s * 1000);
    }

    /// <summary>
    /// Empty or -1 input returns PgSqlTimeStamp.Null. ReadDateTimeValue makes no such check and
    /// parses the text directly.
    /// </summary>
    protected virtual PgSqlTimeStamp ReadTimeStampValue(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      if (aLen == -1 || aLen == 0)
        return PgSqlTimeStamp.Null;
      return PgSqlConverter.ParseTimeStampText(this.ReadText(aVarBindI, anOffset, aLen), sqlType);
    }

    /// <summary>
    /// Same splitting as ParseInt16Array but with Int32.Parse, so "{10,20}" gives [10, 20].
    /// </summary>
    internal static Int32[] ParseInt32Array(string value)
    {
      if (Utils.IsEmpty(value))
        return null;

      value = value.Replace("}", "");
      value = value.Replace("{", "");
      string[] sa = value.Split(new char[] { ',', ' ' });
      Int32[] vector = new Int32[sa.Length];
      for (int i = 0; i < sa.Length; i++)
        vector[i] = Int32.Parse(sa[i]);
      return vector;
    }

    /// <summary>
    /// Reads an optional sign, then collects the digits while skipping '$', ',' and '.', and treats
    /// the result as hundredths. "-$1,234.56" gives 123456 and returns -1234.56. Any other byte
    /// throws FormatException, and the digits accumulate in a long.
    /// </summary>
    protected virtual double ReadMoneyValue(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      int endOffset = anOffset + aLen;
      bool isNegativeSign;
      if (aVarBindI[anOffset] == '-')
      {
        isNegativeSign = true;
        anOffset++;
      }
      else
      {
        isNegativeSign = false;
        if (aVarBindI[anOffset] == '+')
          anOffset++;
      }

      long val = 0;
      for (int i = anOffset; i < endOffset; i++)
      {
        if (aVarBindI[i] == '$' || aVarBindI[i] == ',' || aVarBindI[i] == '.')
          continue;
        if (aVarBindI[i] < '0' || aVarBindI[i] > '9')
          throw new FormatException("IncorrectFormat");
        val = val * 10 + (aVarBindI[i] - '0');
      }
      if (isNegativeSign)
        return -((double)val / 100);
      else
        return (double)val / 100;
    }

    /// <summary>
    /// Decodes with the converter's encoding, the same one that ReadText and ReadChar use.
    /// </summary>
    protected override String DecodeString(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      return new string(encoding.GetChars(aVarBindI, anOffset, aLen));
    }

    /// <summary>
    /// The first character is index 0, as in the binary form: "110" sets indexes 0 and 1.
    /// Every character other than '1' leaves its bit false.
    /// </summary>
    protected virtual System.Collections.BitArray ReadBits(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      // One bit per input byte, so the BitArray length equals aLen.
      System.Collections.BitArray ret = new BitArray(aLen);
      for (int i = anOffset + aLen - 1, j = anOffset; j <= i; j++)
      {
        switch (aVarBindI[j])
        {
          case (byte)'1':
            {
              ret.Set(j - anOffset, true);
              break;
            }
        }
      }
      return ret;
    }

    /// <summary>
    /// Spaces are dropped first. Unlike ReadBits, the last character is index 0, so "110" sets
    /// indexes 2 and 1 and clears 0. Any character other than '0' or '1' throws PgSqlException.
    /// </summary>
    internal static System.Collections.BitArray ParseBitString(string value)
    {
      value = value.Replace(" ", "");
      System.Collections.BitArray ret = new BitArray(value.Length);
      for (int i = value.Length - 1, j = 0; j <= i; j++)
      {
        if (value[j] == '1')
          ret.Set(i - j, true);
        else
          if (value[j] == '0')
            ret.Set(i - j, false);
          else
            throw new PgSqlException(ErrorMessages.GetString("CannotConvert"));
      }
      return ret;
    }

    /// <summary>
    /// Skips leading characters that are neither letters nor digits and decides on the first one
    /// left. "  Yes" and "true" give true, "0" and "no" give false, and any other leading character
    /// throws.
    /// </summary>
    internal static bool ParseBoolean(String str)
    {
      // str could contain leading spaces
      int i = 0;
      for ( ; i < str.Length; i++)
      {
        if (Char.IsLetter(str[i]) || Char.IsDigit(str[i]))
          break;
      }
      switch (str[i])
      {
        case 't':
        case 'T':
        case 'y':
        case 'Y':
        case '1':
          {
            return true;
          }
        case 'f':
        case 'F':
        case 'n':
        case 'N':
        case '0':
          {
            return false;
          }
        default:
          throw new PgSqlException(ErrorMessages.GetString("Can_Not_Convert_To_Bool"));
      }
    }

    protected override Boolean ReadBoolValue(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
        return ParseBoolean(ReadText(aVarBindI, anOffset, aLen));
    }

    protected override Byte[] ReadByteArray(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      return PgSqlConverter.UnescapeBytea(aVarBindI, anOffset, aLen, encoding);
    }

    /// <summary>
    /// Requires sqlType Row and a row type already cached for typeOid, and throws CannotConvert if
    /// either is missing. The raw bytes then go to PgSqlRow.ParseRaw with the converter's encoding.
    /// </summary>
    protected virtual PgSqlRow ReadRowValue(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      if (this.sqlType != PgSqlType.Row)
        throw new PgSqlException(ErrorMessages.GetString("CannotConvert"));
      PgSqlRowType rowType = PgSqlRowType.GetCachedRowTypeByOid(typeOid);
      if (rowType == null)
        throw new PgSqlException(ErrorMessages.GetString("CannotConvert"));
      return PgSqlRow.ParseRaw(rowType, aVarBindI, anOffset, aLen, encoding, 0);
    }

    /// <summary>
    /// These integer readers decode the text and call the framework Parse methods, which use the
    /// current culture and throw on overflow or bad format.
    /// </summary>
    protected override Byte ReadByte(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      return Byte.Parse(this.ReadText(aVarBindI, anOffset, aLen));
    }

    protected override double ReadFloat64(Byte[] aVarBindI, int anOffset, int aLen)
    {
      return ParseDouble(aVarBindI, anOffset, aLen);
    }

    protected override Single ReadSingle(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      return ParseSingle(aVarBindI, anOffset, aLen);
    }

    protected override ulong ReadUInt64(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      return UInt64.Parse(this.ReadText(aVarBindI, anOffset, aLen));
    }

    protected override Int64 ReadInt64Value(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      return Int64.Parse(this.ReadText(aVarBindI, anOffset, aLen));
    }

    protected override UInt32 ReadUInt32(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      return UInt32.Parse(this.ReadText(aVarBindI, anOffset, aLen));
    }

    protected override Int32 ReadInt32Value(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      return ParseInt32(aVarBindI, anOffset, aLen);
    }

    protected override UInt16 ReadUInt16(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      return UInt16.Parse(this.ReadText(aVarBindI, anOffset, aLen));
    }

    protected override Int16 ReadInt16Value(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      return Int16.Parse(this.ReadText(aVarBindI, anOffset, aLen));
    }

    /// <summary>
    /// Decodes the whole span and returns only its first character.
    /// </summary>
    protected override Char ReadChar(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      return encoding.GetChars(aVarBindI, anOffset, aLen)[0];
    }

    /// <summary>
    /// Shared decode step for the text-based readers. A null buffer gives null instead of throwing.
    /// </summary>
    protected override string ReadText(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      if (aVarBindI == null)
        return null;
      return base.encoding.GetString(aVarBindI, anOffset, aLen);
    }

    /// <summary>
    /// Builds the decimal without floating point. Trailing spaces are dropped, a sign is read, the
    /// first '.' or ',' marks the point, and the digits are split from the right into three groups
    /// that fit UInt64 and UInt32.
    /// </summary>
    protected override decimal ReadDecimalValue(Byte[] aVarBindI, Int32 anOffset, Int32 aLen)
    {
      int endOffset = anOffset + aLen;

      // Trailing spaces are trimmed so the scale counts only the characters after the point.
      while (aVarBindI[endOffset - 1] == 0x20)
        endOffset--;

      bool isNegativeSign;
      if (aVarBindI[anOffset] == '-')
      {
        isNegativeSign = true;
        anOffset++;
      }
      else
      {
        isNegativeSign = false;
        if (aVarBindI[anOffset] == '+')
          anOffset++;
      }

      int point = -1;
      int i;
      for (i = anOffset; i < endOffset; i++)
      {
        // Only the first separator counts as the point. A second one fails the digit check in the
        // loops below and throws FormatException.
        if (aVarBindI[i] == '.' || aVarBindI[i] == ',')
        {
          point = i;
          break;
        }
      }

      // The first group ends 18 characters from the end. If the point lies inside those trailing
      // characters, the boundary moves left by one so they still hold 18 digits. For
      // "1234567890.123456789" (20 chars, point at 10) it becomes 1, so the first group is "1".
      int firstDecPartEnd = endOffset - 18;
      if (firstDecPartEnd <= anOffset)
        firstDecPartEnd = anOffset;
      else if (point >= firstDecPartEnd)
        firstDecPartEnd--;

      // Same rule for the 9-character boundary: in that example it stays 11. The second group gets
      // "234567890" with the point skipped, and the third gets "123456789".
      int secondDecPartEnd = endOffset - 9;
      if (secondDecPartEnd <= anOffset)
        secondDecPartEnd = anOffset;
      else if (point >= secondDecPartEnd)
        secondDecPartEnd--;

      // The last two groups have at most 9 digits each and fit in UInt32; the first holds the
      // rest, up to the 11 leading digits of the largest Decimal, in a UInt64.
      UInt64 firstDecPart = 0;
      for (i = anOffset; i < firstDecPartEnd; i++)
      {
        if (i != point)
        {
          if (aVarBindI[i] < '0' || aVarBindI[i] > '9')
            throw new FormatException("IncorrectFormat");
          firstDecPart = firstDecPart * 10 + (UInt64)(aVarBindI[i] - '0');
        }
      }

      UInt32 secondDecPart = 0;
      for (i = firstDecPartEnd; i < secondDecPartEnd; i++)
      {
        if (i != point)
        {
          if (aVarBindI[i] < '0' || aVarBindI[i] > '9')
            throw new FormatException("IncorrectFormat");
          secondDecPart = (UInt32)(secondDecPart * 10 + (aVarBindI[i] - '0'));
        }
      }

      UInt32 thirdDecPart = 0;
      for (i = secondDecPartEnd; i < endOffset; i++)
      {
        if (i != point)
        {
          if (aVarBindI[i] < '0' || aVarBindI[i] > '9')
            throw new FormatException("IncorrectFormat");
          thirdDecPart = (UInt32)(thirdDecPart * 10 + (aVarBindI[i] - '0'));
        }
      }

      // The groups are combined as first * 10^18 + second * 10^9 + third into the three 32-bit
      // words of the mantissa. For example, "12.345" gives the integer 12345.
      int[] bits = Decimal.GetBits(firstDecPart * 1000000000000000000m + secondDecPart * 1000000000m + thirdDecPart);

      // The scale is the number of characters after the point: 20 - 10 - 1 = 9 in the example,
      // giving 1234567890.123456789. With no point the scale is 0.
      if (point > 0)
        point = endOffset - point - 1;
      else
        point = 0;

      // The sign is passed as a flag, so the three words carry only the magnitude.
      return new Decimal(bits[0], bits[1], bits[2], isNegativeSign, (byte)point);
    }

    #endregion Methods
  }
}
