/*
 * Specializes the binary stream for text. Strings are stored as bytes in the default encoding, and
 * Value, ToString, equality, ordering and XML all work on the decoded string with trailing NUL
 * characters removed.
 */
using System.Text;
using System.IO;
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Runtime.InteropServices;

namespace Devart.Data.PostgreSql
{
  [ComVisible(true)]
  public class PgSqlText : PgSqlBlob, IComparable, IXmlSerializable
  {
    public PgSqlText() : base()
    {
    }

    /// <summary>
    /// The string is encoded with the default encoding before it is stored.
    /// </summary>
    public PgSqlText(string value) : base(System.Text.Encoding.Default.GetBytes(value))
    {
    }

    internal PgSqlText(int size) : base(size)
    {
    }

    internal PgSqlText(bool isNull) : base(isNull)
    {
    }

    public new string Value
    {
      get
      {
        if (mIsNull || data == null)
          return "";

        byte[] stringData = data.ToArray();

        // Trailing NUL characters are trimmed. They come from a pre-sized stream.
        return System.Text.Encoding.Default.GetString(stringData, 0, stringData.Length).TrimEnd(new char[] { '\0' });
      }
    }

		/// <summary>
		/// Hides the base Null, so PgSqlText.Null is a null PgSqlText.
		/// </summary>
		new public static readonly PgSqlText Null = new PgSqlText(true);

    public override string ToString()
    {
      return base.ToString().TrimEnd(new char[] { '\0' });
    }

		/// <summary>
		/// Two texts are equal when both are null or when their decoded strings match; any other
		/// object falls back to the blob rules.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!(obj is PgSqlText))
				return base.Equals (obj);
			
			PgSqlText textObj = (PgSqlText)obj;
			if (IsNull || textObj.IsNull)
			{
				if (IsNull && textObj.IsNull)
					return true;
				else
					return false;
			}
			else
				return Value == textObj.Value;
		}
	
		public override int GetHashCode()
		{
			return base.GetHashCode ();
		}

    /// <summary>
    /// A null text sorts before any non-null text and equals another null one; otherwise the
    /// decoded strings are compared with string.CompareTo.
    /// </summary>
    public int CompareTo(PgSqlText value)
    {
      if (IsNull)
      {
        if (value.IsNull)
          return 0;
        else
          return -1;
      }
      if (value == null)
        return 1;
      return Value.CompareTo(value.Value);
    }

    /// <summary>
    /// Only PgSqlText arguments are accepted; any other type throws ArgumentException.
    /// </summary>
    public int CompareTo(object value)
    {
      if (!(value is PgSqlText))
        throw new ArgumentException(
          String.Format("Expecting argument of type {0}, but received type {1}", typeof(PgSqlText).ToString(),
          value.GetType().ToString()));

      PgSqlText pgSqlTextValue = (PgSqlText)value;
      return CompareTo(pgSqlTextValue);
    }

    #region XML Serialization

    XmlSchema IXmlSerializable.GetSchema()
    {
      return null;
    }

    /// <summary>
    /// The element text is encoded into a new stream, so even empty text gives a non-null value.
    /// </summary>
    void IXmlSerializable.ReadXml(XmlReader reader)
    {
      if (PgSqlConverter.ReadNilAttribute(reader))
      {
        this.mIsNull = true;
      }
      else
      {
        this.data = new MemoryStream(Encoding.Default.GetBytes(reader.ReadElementString()));
        this.mIsNull = false;
      }
    }

    void IXmlSerializable.WriteXml(XmlWriter writer)
    {
      if (IsNull)
        PgSqlConverter.WriteNilAttribute(writer);
      else
        writer.WriteString(Value);
    }

    #endregion XmlSerialization
  }

}
