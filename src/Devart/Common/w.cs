using System;
using System.Data;
using System.Globalization;
using System.Text;

namespace Devart.Common
{
    /// <summary>
    /// Base of the field value converters. The public ReadXxx methods turn a raw field value into
    /// the requested .NET type: a field whose source type already is that type goes to the raw
    /// reader of the type (the protected virtuals, which subclasses override for their wire format),
    /// any other field is read as its own .NET value by ReadValue and converted from there. The
    /// raw readers here parse the field as text.
    /// </summary>
    internal class w
    {
        /// <summary>The character set of the field data.</summary>
        protected Encoding pw;

        private DbType sourceType;
        private DbType targetType;

        public w(DbType sourceType, DbType targetType, Encoding encoding)
        {
            this.sourceType = sourceType;
            this.targetType = targetType;
            this.pw = encoding;
        }

        /// <summary>The type of the field values this converter reads.</summary>
        protected DbType h()
        {
            return sourceType;
        }

        private static bool IsString(DbType type)
        {
            switch (type)
            {
                case DbType.String:
                case DbType.StringFixedLength:
                case DbType.AnsiString:
                case DbType.AnsiStringFixedLength:
                case DbType.Xml:
                    return true;
                default:
                    return false;
            }
        }

        private Exception ConvertFailed(Type target)
        {
            return new InvalidCastException(string.Format(ErrorMessages.GetString("ConvertFailed"), sourceType, target));
        }

        #region Public readers

        public virtual bool ReadBoolean(byte[] data, int offset, int length)
        {
            if (sourceType == DbType.Boolean)
                return ReadBoolValue(data, offset, length);
            return Convert.ToBoolean(ReadValue(data, offset, length), CultureInfo.InvariantCulture);
        }

        public virtual byte ReadByteValue(byte[] data, int offset, int length)
        {
            if (sourceType == DbType.Byte)
                return ReadByte(data, offset, length);
            return Convert.ToByte(ReadValue(data, offset, length), CultureInfo.InvariantCulture);
        }

        public virtual char ReadCharValue(byte[] data, int offset, int length)
        {
            if (IsString(sourceType))
                return ReadChar(data, offset, length);
            return Convert.ToChar(ReadValue(data, offset, length), CultureInfo.InvariantCulture);
        }

        public virtual DateTime ReadDateTime(byte[] data, int offset, int length)
        {
            switch (sourceType)
            {
                case DbType.Date:
                case DbType.DateTime:
                case DbType.DateTime2:
                    return ReadDateTimeValue(data, offset, length);
            }
            object value = ReadValue(data, offset, length);
            if (value is string)
                return DateTime.Parse((string)value, CultureInfo.InvariantCulture);
            if (value is DateTime)
                return (DateTime)value;
            throw ConvertFailed(typeof(DateTime));
        }

        public virtual TimeSpan ReadTimeSpan(byte[] data, int offset, int length)
        {
            if (sourceType == DbType.Time)
                return ReadTimeValue(data, offset, length);
            object value = ReadValue(data, offset, length);
            if (value is TimeSpan)
                return (TimeSpan)value;
            if (value is string)
                return TimeSpan.Parse((string)value, CultureInfo.InvariantCulture);
            throw ConvertFailed(typeof(TimeSpan));
        }

        public virtual decimal ReadDecimal(byte[] data, int offset, int length)
        {
            switch (sourceType)
            {
                case DbType.Decimal:
                case DbType.Currency:
                case DbType.VarNumeric:
                    return ReadDecimalValue(data, offset, length);
            }
            return Convert.ToDecimal(ReadValue(data, offset, length), CultureInfo.InvariantCulture);
        }

        public virtual double ReadDouble(byte[] data, int offset, int length)
        {
            if (sourceType == DbType.Double)
                return ReadFloat64(data, offset, length);
            return Convert.ToDouble(ReadValue(data, offset, length), CultureInfo.InvariantCulture);
        }

        public virtual float ReadFloat(byte[] data, int offset, int length)
        {
            if (sourceType == DbType.Single)
                return ReadSingle(data, offset, length);
            return Convert.ToSingle(ReadValue(data, offset, length), CultureInfo.InvariantCulture);
        }

        public virtual short ReadInt16(byte[] data, int offset, int length)
        {
            if (sourceType == DbType.Int16)
                return ReadInt16Value(data, offset, length);
            return Convert.ToInt16(ReadValue(data, offset, length), CultureInfo.InvariantCulture);
        }

        public virtual int ReadInt32(byte[] data, int offset, int length)
        {
            if (sourceType == DbType.Int32)
                return ReadInt32Value(data, offset, length);
            return Convert.ToInt32(ReadValue(data, offset, length), CultureInfo.InvariantCulture);
        }

        public virtual long ReadInt64(byte[] data, int offset, int length)
        {
            if (sourceType == DbType.Int64)
                return ReadInt64Value(data, offset, length);
            return Convert.ToInt64(ReadValue(data, offset, length), CultureInfo.InvariantCulture);
        }

        public virtual Guid ReadGuid(byte[] data, int offset, int length)
        {
            object value = ReadValue(data, offset, length);
            if (value is Guid)
                return (Guid)value;
            if (value is string)
                return new Guid((string)value);
            if (value is byte[] && ((byte[])value).Length == 16)
                return new Guid((byte[])value);
            throw ConvertFailed(typeof(Guid));
        }

        public virtual string ReadString(byte[] data, int offset, int length)
        {
            if (IsString(sourceType))
                return DecodeString(data, offset, length);
            object value = ReadValue(data, offset, length);
            if (value is DateTime)
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Binary fields give their bytes decoded by ReadByteArray; any other field gives its raw
        /// bytes.
        /// </summary>
        public virtual byte[] ReadBytes(byte[] data, int offset, int length)
        {
            if (data == null || length < 0)
                return null;
            if (sourceType == DbType.Binary)
                return ReadByteArray(data, offset, length);
            byte[] result = new byte[length];
            Buffer.BlockCopy(data, offset, result, 0, length);
            return result;
        }

        /// <summary>
        /// Reads the field as the .NET type of its source type; SQL NULL (no buffer or length -1)
        /// gives DBNull.
        /// </summary>
        public virtual object ReadValue(byte[] data, int offset, int length)
        {
            if (data == null || length == -1)
                return DBNull.Value;

            switch (sourceType)
            {
                case DbType.Boolean: return ReadBoolValue(data, offset, length);
                case DbType.Byte: return ReadByte(data, offset, length);
                case DbType.Int16: return ReadInt16Value(data, offset, length);
                case DbType.Int32: return ReadInt32Value(data, offset, length);
                case DbType.Int64: return ReadInt64Value(data, offset, length);
                case DbType.UInt16: return ReadUInt16(data, offset, length);
                case DbType.UInt32: return ReadUInt32(data, offset, length);
                case DbType.UInt64: return ReadUInt64(data, offset, length);
                case DbType.Single: return ReadSingle(data, offset, length);
                case DbType.Double: return ReadFloat64(data, offset, length);
                case DbType.Decimal:
                case DbType.Currency:
                case DbType.VarNumeric:
                    return ReadDecimalValue(data, offset, length);
                case DbType.Date:
                case DbType.DateTime:
                case DbType.DateTime2:
                    return ReadDateTimeValue(data, offset, length);
                case DbType.Time: return ReadTimeValue(data, offset, length);
                case DbType.Binary: return ReadByteArray(data, offset, length);
                case DbType.Guid: return new Guid(ReadText(data, offset, length));
                default: return DecodeString(data, offset, length);
            }
        }

        #endregion

        #region Raw readers (text)

        protected virtual string ReadText(byte[] data, int offset, int length)
        {
            if (data == null)
                return null;
            return pw.GetString(data, offset, length);
        }

        protected virtual string DecodeString(byte[] data, int offset, int length)
        {
            return ReadText(data, offset, length);
        }

        protected virtual bool ReadBoolValue(byte[] data, int offset, int length)
        {
            return bool.Parse(ReadText(data, offset, length).Trim());
        }

        protected virtual byte[] ReadByteArray(byte[] data, int offset, int length)
        {
            byte[] result = new byte[length];
            Buffer.BlockCopy(data, offset, result, 0, length);
            return result;
        }

        protected virtual byte ReadByte(byte[] data, int offset, int length)
        {
            return byte.Parse(ReadText(data, offset, length), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        protected virtual char ReadChar(byte[] data, int offset, int length)
        {
            return ReadText(data, offset, length)[0];
        }

        protected virtual short ReadInt16Value(byte[] data, int offset, int length)
        {
            return short.Parse(ReadText(data, offset, length), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        protected virtual ushort ReadUInt16(byte[] data, int offset, int length)
        {
            return ushort.Parse(ReadText(data, offset, length), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        protected virtual int ReadInt32Value(byte[] data, int offset, int length)
        {
            return a5(data, offset, length);
        }

        protected virtual uint ReadUInt32(byte[] data, int offset, int length)
        {
            return uint.Parse(ReadText(data, offset, length), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        protected virtual long ReadInt64Value(byte[] data, int offset, int length)
        {
            return long.Parse(ReadText(data, offset, length), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        protected virtual ulong ReadUInt64(byte[] data, int offset, int length)
        {
            return ulong.Parse(ReadText(data, offset, length), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        protected virtual float ReadSingle(byte[] data, int offset, int length)
        {
            return be(data, offset, length);
        }

        protected virtual double ReadFloat64(byte[] data, int offset, int length)
        {
            return a6(data, offset, length);
        }

        protected virtual decimal ReadDecimalValue(byte[] data, int offset, int length)
        {
            return decimal.Parse(ReadText(data, offset, length), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        protected virtual DateTime ReadDateTimeValue(byte[] data, int offset, int length)
        {
            return DateTime.Parse(ReadText(data, offset, length), CultureInfo.InvariantCulture);
        }

        protected virtual TimeSpan ReadTimeValue(byte[] data, int offset, int length)
        {
            return TimeSpan.Parse(ReadText(data, offset, length), CultureInfo.InvariantCulture);
        }

        /// <summary>Parses a decimal integer written as text, with an optional sign.</summary>
        protected int a5(byte[] data, int offset, int length)
        {
            int end = offset + length;
            while (offset < end && data[offset] == ' ')
                offset++;
            while (end > offset && data[end - 1] == ' ')
                end--;

            bool negative = false;
            if (offset < end && (data[offset] == '-' || data[offset] == '+'))
            {
                negative = data[offset] == '-';
                offset++;
            }
            if (offset >= end)
                throw new FormatException();

            long value = 0;
            for (int i = offset; i < end; i++)
            {
                int digit = data[i] - '0';
                if (digit < 0 || digit > 9)
                    throw new FormatException();
                value = value * 10 + digit;
                if (value > 2147483648L)
                    throw new OverflowException();
            }
            if (negative)
                value = -value;
            return checked((int)value);
        }

        /// <summary>Parses a double written as text (also NaN, Infinity and -Infinity).</summary>
        protected double a6(byte[] data, int offset, int length)
        {
            return double.Parse(ReadText(data, offset, length), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>Parses a float written as text (also NaN, Infinity and -Infinity).</summary>
        protected float be(byte[] data, int offset, int length)
        {
            return float.Parse(ReadText(data, offset, length), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
