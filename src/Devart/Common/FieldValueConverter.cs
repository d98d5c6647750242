/*
 * Turns a field held as a byte range (data, offset, length) into .NET values. Most public readers
 * first get the field as the natural .NET type of its stored DbType through ReadValue, which
 * dispatches on sourceType to one raw reader. They then change that value with Convert under the
 * invariant culture, or by type tests for DateTime, TimeSpan and Guid. ANSI string fields skip
 * that step in ReadCharValue and ReadString. Subclasses implement the raw readers for their wire
 * format and may override any public reader.
 */
using System;
using System.Data;
using System.Globalization;
using System.Text;

namespace Devart.Common
{
    /// <summary>
    /// Base of the field value converters. The public ReadXxx methods turn a raw field value into
    /// the requested .NET type: ReadValue reads the field as the .NET value of its source type
    /// through the raw reader of that type (the protected abstracts, which subclasses implement for
    /// their wire format), and the other readers convert from there.
    /// </summary>
    internal abstract class FieldValueConverter
    {
        /// <summary>The character set of the field data.</summary>
        protected Encoding encoding;

        /// <summary>
        /// Set once in the constructor. It selects the ReadValue branch and the ANSI shortcuts, and
        /// it is named in ConvertFailed messages.
        /// </summary>
        private DbType sourceType;

        /// <summary>targetType is not kept: the subclass passes the source type again.</summary>
        protected FieldValueConverter(DbType sourceType, DbType targetType, Encoding encoding)
        {
            this.sourceType = sourceType;
            this.encoding = encoding;
        }

        /// <summary>The type of the field values this converter reads.</summary>
        protected DbType GetSourceType()
        {
            return sourceType;
        }

        private static bool IsString(DbType type)
        {
            // Only the ANSI kinds count here. String and StringFixedLength fields still go through
            // ReadValue, whose default branch decodes them as text as well.
            return type == DbType.AnsiString || type == DbType.AnsiStringFixedLength;
        }

        private Exception ConvertFailed(Type target)
        {
            // The resource text is formatted with the source DbType and the target .NET type as
            // its two arguments.
            return new InvalidCastException(string.Format(ErrorMessages.GetString("ConvertFailed"), sourceType, target));
        }

        #region Public readers

        public virtual bool ReadBoolean(byte[] data, int offset, int length)
        {
            // A string field works too: Convert reads text such as "True" or "false", and a
            // numeric value gives true when it is non-zero.
            return Convert.ToBoolean(ReadValue(data, offset, length), CultureInfo.InvariantCulture);
        }

        public virtual byte ReadByteValue(byte[] data, int offset, int length)
        {
            return Convert.ToByte(ReadValue(data, offset, length), CultureInfo.InvariantCulture);
        }

        public virtual char ReadCharValue(byte[] data, int offset, int length)
        {
            // For an ANSI field the subclass reads one character straight from the bytes instead
            // of decoding the whole text first.
            if (IsString(sourceType))
                return ReadChar(data, offset, length);
            // Convert.ToChar takes a one-character string or an integral code; a longer string
            // throws a FormatException.
            return Convert.ToChar(ReadValue(data, offset, length), CultureInfo.InvariantCulture);
        }

        public virtual DateTime ReadDateTime(byte[] data, int offset, int length)
        {
            object value = ReadValue(data, offset, length);
            // Text is parsed with the invariant culture, so field order follows invariant rules,
            // not the user's locale.
            if (value is string)
                return DateTime.Parse((string)value, CultureInfo.InvariantCulture);
            if (value is DateTime)
                return (DateTime)value;
            throw ConvertFailed(typeof(DateTime));
        }

        public virtual TimeSpan ReadTimeSpan(byte[] data, int offset, int length)
        {
            object value = ReadValue(data, offset, length);
            if (value is TimeSpan)
                return (TimeSpan)value;
            if (value is string)
                return TimeSpan.Parse((string)value, CultureInfo.InvariantCulture);
            throw ConvertFailed(typeof(TimeSpan));
        }

        public virtual decimal ReadDecimal(byte[] data, int offset, int length)
        {
            // Strings are parsed with invariant rules, so "1.5" reads as 1.5 whatever the current
            // culture. A value out of range throws OverflowException.
            return Convert.ToDecimal(ReadValue(data, offset, length), CultureInfo.InvariantCulture);
        }

        public virtual double ReadDouble(byte[] data, int offset, int length)
        {
            return Convert.ToDouble(ReadValue(data, offset, length), CultureInfo.InvariantCulture);
        }

        public virtual float ReadFloat(byte[] data, int offset, int length)
        {
            return Convert.ToSingle(ReadValue(data, offset, length), CultureInfo.InvariantCulture);
        }

        public virtual short ReadInt16(byte[] data, int offset, int length)
        {
            return Convert.ToInt16(ReadValue(data, offset, length), CultureInfo.InvariantCulture);
        }

        public virtual int ReadInt32(byte[] data, int offset, int length)
        {
            // Fractional values are rounded to even, not truncated: a Double 2.5 becomes 2 and 3.5
            // becomes 4.
            return Convert.ToInt32(ReadValue(data, offset, length), CultureInfo.InvariantCulture);
        }

        public virtual long ReadInt64(byte[] data, int offset, int length)
        {
            return Convert.ToInt64(ReadValue(data, offset, length), CultureInfo.InvariantCulture);
        }

        public virtual Guid ReadGuid(byte[] data, int offset, int length)
        {
            object value = ReadValue(data, offset, length);
            // Three forms are accepted: a Guid, its text form, or a 16-byte array in the byte
            // order the Guid(byte[]) constructor uses. Any other value or array length fails with
            // ConvertFailed.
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
            // ANSI fields are decoded directly, without ReadValue's dispatch.
            if (IsString(sourceType))
                return DecodeString(data, offset, length);
            object value = ReadValue(data, offset, length);
            // DateTime uses a fixed invariant pattern with 24-hour time. The FFFFFFF fraction
            // drops trailing zero digits, so whole seconds print without fractional digits.
            if (value is DateTime)
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
            // Every other value goes through Convert.ToString with the invariant culture, so a
            // decimal prints with a dot, and a null value gives an empty string.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The raw bytes of the field (the subclass reads binary fields itself).
        /// </summary>
        public virtual byte[] ReadBytes(byte[] data, int offset, int length)
        {
            // Copies exactly length bytes starting at offset. A range that runs past the end of
            // data makes BlockCopy throw.
            byte[] result = new byte[length];
            Buffer.BlockCopy(data, offset, result, 0, length);
            return result;
        }

        /// <summary>
        /// Reads the field as the .NET type of its source type (the subclass has already answered
        /// SQL NULL and the types it reads itself).
        /// </summary>
        public virtual object ReadValue(byte[] data, int offset, int length)
        {
            // Date and DateTime share one reader. A DbType with no case, such as String or Guid,
            // falls to the default and comes back as decoded text, which the other readers then
            // parse or convert.
            switch (sourceType)
            {
                case DbType.Boolean: return ReadBoolValue(data, offset, length);
                case DbType.Int16: return ReadInt16Value(data, offset, length);
                case DbType.Int32: return ReadInt32Value(data, offset, length);
                case DbType.Int64: return ReadInt64Value(data, offset, length);
                case DbType.Single: return ReadSingle(data, offset, length);
                case DbType.Double: return ReadFloat64(data, offset, length);
                case DbType.Decimal: return ReadDecimalValue(data, offset, length);
                case DbType.Date:
                case DbType.DateTime:
                    return ReadDateTimeValue(data, offset, length);
                case DbType.Time: return ReadTimeValue(data, offset, length);
                case DbType.Binary: return ReadByteArray(data, offset, length);
                default: return DecodeString(data, offset, length);
            }
        }

        #endregion

        #region Raw readers

        /// <summary>
        /// ReadText supplies the text for the parsers below. DecodeString produces the string
        /// values for ReadValue's default branch and for the ANSI path in ReadString.
        /// </summary>
        protected abstract string ReadText(byte[] data, int offset, int length);

        protected abstract string DecodeString(byte[] data, int offset, int length);

        protected abstract bool ReadBoolValue(byte[] data, int offset, int length);

        protected abstract byte[] ReadByteArray(byte[] data, int offset, int length);

        protected abstract byte ReadByte(byte[] data, int offset, int length);

        protected abstract char ReadChar(byte[] data, int offset, int length);

        protected abstract short ReadInt16Value(byte[] data, int offset, int length);

        protected abstract ushort ReadUInt16(byte[] data, int offset, int length);

        protected abstract int ReadInt32Value(byte[] data, int offset, int length);

        protected abstract uint ReadUInt32(byte[] data, int offset, int length);

        protected abstract long ReadInt64Value(byte[] data, int offset, int length);

        protected abstract ulong ReadUInt64(byte[] data, int offset, int length);

        protected abstract float ReadSingle(byte[] data, int offset, int length);

        protected abstract double ReadFloat64(byte[] data, int offset, int length);

        protected abstract decimal ReadDecimalValue(byte[] data, int offset, int length);

        protected abstract DateTime ReadDateTimeValue(byte[] data, int offset, int length);

        protected abstract TimeSpan ReadTimeValue(byte[] data, int offset, int length);

        #endregion

        #region Text parsers

        /// <summary>Parses a decimal integer written as text, with an optional sign.</summary>
        protected int ParseInt32(byte[] data, int offset, int length)
        {
            // NumberStyles.Integer allows surrounding white space and a leading sign but no
            // decimal point or group separator, so " -42 " gives -42 and "1,000" throws.
            return int.Parse(ReadText(data, offset, length), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        /// <summary>Parses a double written as text (also NaN, Infinity and -Infinity).</summary>
        protected double ParseDouble(byte[] data, int offset, int length)
        {
            // NumberStyles.Float accepts a decimal point and an exponent but no group separators,
            // so "1.5E3" gives 1500.
            return double.Parse(ReadText(data, offset, length), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>Parses a float written as text (also NaN, Infinity and -Infinity).</summary>
        protected float ParseSingle(byte[] data, int offset, int length)
        {
            // Same rules as ParseDouble, but the result has single precision, so "0.1" gives the
            // nearest float.
            return float.Parse(ReadText(data, offset, length), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
