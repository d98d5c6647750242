using System;
using System.Net;
using System.Text;
using System.Collections;
using Devart.Common;
using System.Runtime.InteropServices;

namespace Devart.Data.PostgreSql
{
	/// <summary>
	/// Represents the value of the row type from PostgreSQL.
	/// </summary>
  [ComVisible(true)]
  public class PgSqlRow
  {
    private PgSqlRowType m_rowType;
    private PgSqlConnection m_connection;
    private bool m_isDirty = true;
    private string m_stringValue;
    private static byte[] ZeroSize;
		static PgSqlRow()
		{
      // Length prefix written for a null attribute in binary form: -1 as four big-endian bytes, FF
      // FF FF FF.
      ZeroSize = new byte[4];
      Buffer.BlockCopy(BitConverter.GetBytes(
           IPAddress.HostToNetworkOrder(-1)), 0, ZeroSize, 0, 4);
		}
		/// <summary>
		/// Initializes a new instance of the PgSqlRow class with the specified type name and connection.
		/// </summary>
		/// <param name="typeName">Name of the row type to create.</param>
		/// <param name="connection">The PgSqlConnection to use.</param>
		public PgSqlRow(string typeName, PgSqlConnection connection)
			: this(PgSqlRowType.GetRowType(typeName, connection))
		{}
		/// <summary>
		/// Initializes a new instance of the PgSqlRow class with the specified RowType.
		/// </summary>
		/// <param name="rowType">A RowType that represents the Row to create.</param>
		public PgSqlRow(PgSqlRowType rowType)
			: this(rowType, true)
		{}
		// The hash table of attribute values
		private Hashtable _attributeValues = new Hashtable();
		/// <summary>
		/// Throws ArgumentException when rowType is null, which is also what happens when the
		/// name-based constructor finds no type. The generateDefaults argument is not read.
		/// </summary>
		internal PgSqlRow(PgSqlRowType rowType, bool generateDefaults)
		{
			// Verify input args
			if (rowType == null)
				throw new ArgumentException();
			
			m_rowType = rowType;

			m_connection = rowType.Connection;
		}
		
		/// <summary>
		/// Determines whether the specified object is equal to the current object.
		/// </summary>
		/// <param name="obj">The object to compare with the current object.</param>
		/// <returns>true if the objects are equal; otherwise, false.</returns>
		public override bool Equals(object obj)
		{
			if (!(obj is PgSqlRow))
				return false;

			PgSqlRow other = (PgSqlRow)obj;
			if ((object)other == (object)this)
				return true;

			// make sure we're talking about the same type
			if ((object)other.RowType != (object)RowType)
				return false;

			// compare the field vals
			for (int idx = 0; idx < m_rowType.Attributes.Count; ++idx)
			{
				if (!(this[idx].Equals(other[idx])))
					return false;
			}

			return true;
		}
		/// <summary>
		/// Returns a hash code for the current object.
		/// </summary>
		/// <returns>A hash code for the current object.</returns>
		public override int GetHashCode()
		{
			return m_rowType.GetHashCode();
		}
		/// <summary>
		/// Gets or sets the value of the attribute with the given name.
		/// </summary>
		public object this[string Name]
		{
			get { return this[m_rowType.Attributes[Name]]; }
			set { this[m_rowType.Attributes[Name]] = value; }
		}

		/// <summary>
		/// Gets or sets the value of the attribute at the given index.
		/// </summary>
		public object this[int index]
		{
			get { return this[m_rowType.Attributes[index]]; }
			set { this[m_rowType.Attributes[index]] = value; }
		}

		/// <summary>
		/// Gets or sets the value of the indicated attribute. Handles type mapping.
		/// </summary>
		public object this[PgSqlAttribute attribute]
		{
			get 
			{ 
				// A read registers the attribute with a null value.
				object value = _attributeValues[attribute];
				if (!_attributeValues.Contains(attribute)) 
					_attributeValues.Add(attribute, null);
				return PgSqlConverter.ToProviderValue(value);
			}
			set 
			{ 
				// Any assignment, even of an equal value, invalidates the cached text from
				// FormatText.
				m_isDirty = true;
				if (!_attributeValues.Contains(attribute)) 
					_attributeValues.Add(attribute, value);
				else
					_attributeValues[attribute] = value; 
			}
		}
		/// <summary>
		/// Represents the RowType object.
		/// </summary>
		/// <value>A RowType object.</value>
		public PgSqlRowType RowType
		{
			get
			{
				return m_rowType;
			}
		}

    /// <summary>
    /// Gets a value indicating the PostgreSQL value of the specified attribute.
    /// </summary>
    /// <param name="name">The specified name of the attribute.</param>
    /// <returns>The value of the specified attribute.</returns>
    public object GetPgSqlValue(string name)
    {
      return GetPgSqlValue(m_rowType.Attributes[name]);
    }

    /// <summary>
    /// Gets a value indicating the PostgreSQL value of the specified attribute.
    /// </summary>
    /// <param name="index">The specified index of attribute.</param>
    /// <returns>The value of the specified attribute.</returns>
    public object GetPgSqlValue(int index)
    {
      return GetPgSqlValue(m_rowType.Attributes[index]);
    }
    /// <summary>
    /// Gets a value indicating the PostgreSQL value of the specified attribute.
    /// </summary>
    /// <param name="attribute">The specified PgSqlAttribute object.</param>
    /// <returns>The value of the specified attribute.</returns>
    public object GetPgSqlValue(PgSqlAttribute attribute)
    {
      object value = _attributeValues[attribute];
      if (!_attributeValues.Contains(attribute))
        _attributeValues.Add(attribute, null);
      // A missing or null value is reported as DBNull.Value.
      if (value == null)
        return DBNull.Value;
      return value; 
    }
		/// <summary>
		///  Removes all cashed attribute values.
		/// </summary>
		public void Clear()
		{
			m_isDirty = true;
			_attributeValues.Clear();
		}

    /// <summary>
    /// Parses the specified PostgreSQL row value and returns a new PgSqlRow object.
    /// </summary>
    /// <param name="rowType">The PgSqlRowType object that describes the value.</param>
    /// <param name="value">A PostgreSQL row value.</param>
    /// <returns>A PgSqlRow object.</returns>
    public static PgSqlRow Parse(PgSqlRowType rowType, string value)
    {
      // Text is converted with Encoding.Default here, not with the connection's encoding.
      Encoding encoding = Encoding.Default;
      byte[] buffer = encoding.GetBytes(value);
      return ParseValues(rowType, buffer, 0, buffer.Length, encoding, 0, true);
    }

		internal static PgSqlRow ParseRaw(PgSqlRowType rowType, byte[] bytes, int offset, int size, Encoding encoding, int level)
		{
			return ParseValues(rowType, bytes, offset, size, encoding, level, false);
		}

    /// <summary>
    /// Rewrites a row literal for ParseValues. Tokens that contain commas, and quoted identifiers
    /// that contain quotes, are wrapped in single quotes, and empty positions such as "(,1)"
    /// become NULL.
    /// </summary>
    private static void Parse(StringBuilder sb, string str)
    {
      Lexer lexer = new Lexer(str, LexerBehavior.OmitComment | LexerBehavior.IdentDoubleQuote);
      lexer.StringQuote = "'";
      lexer.IdentQuote = "\"";
      lexer.IdentQuoteBegin = "\"";
      lexer.IdentQuoteEnd = "\"";

      bool closeCompExpression = false;
      Token token = lexer.Current;
      while (token.Type != TokenType.End)
      {
        TokenType type = token.Type;
        string text = token.ToString();

        bool quote = false;
        if (type == TokenType.String)
        {
          for (int i = 0; i < text.Length; ++i)
          {
            if (text[i] == ',')
            {
              quote = true;
              break;
            }
          }
        }

        if ( type == TokenType.Identifier)
        {
          if (text.IndexOf(lexer.IdentQuote) != -1 || text.IndexOf(",") != -1)
            quote = true;
        }

        token = lexer.GetNextToken();

        bool last = false;
        if (token.ToString() != string.Empty)
          last = ((token.ToString()[0] == ',') || (token.ToString()[0] == ')'));

        if (text != string.Empty)
        {
          if (quote)
            sb.Append("'");

          sb.Append(text);

          bool nullAppended = false;
          if (last)
          {
            if (text.ToString()[0] == ',' || text.ToString() == "}" || text.ToString() == ")")
            {
              sb.Append("NULL");
              nullAppended = true;
            }
          }

          if (!nullAppended && type == TokenType.Blank)
          {
            if (closeCompExpression)
            {
              if (last)
                sb.Append("NULL");
            }
          }

          if (quote)
            sb.Append("'");

          if (type != TokenType.Blank || token.Type != TokenType.Blank)
            closeCompExpression = text[0] == ',' || text == "(";
        }
      }
    }

		internal static PgSqlRow ParseValues(PgSqlRowType rowType, byte[] bytes, int offset, int size, Encoding encoding, int level, bool parseLiteral)
		{
			// Returns null for empty input rather than a row with no values.
			if (size <= 0)
				return null;

      if (parseLiteral)
      {
        string str = encoding.GetString(bytes, offset, size);
        StringBuilder sb = new StringBuilder();

        Parse(sb, str);
        str = sb.ToString();
        bytes = encoding.GetBytes(str);
        offset = 0;
        size = bytes.Length;
      }

			level++;

			// Outer parentheses are stripped: for "(1,2)", offset moves up by one and size shrinks
			// by 2, leaving "1,2".
			if (bytes[offset] == '(' && bytes[offset + size - 1] == ')')
			{
				offset++;				
				size -= 2;
			}

			PgSqlRow row = new PgSqlRow(rowType);

			bool integerDatetimes = false;
			if (rowType.Connection != null && rowType.Connection.InnerConnection != null && (rowType.Connection.InnerConnection) is PgSqlConnectionInternal)
				integerDatetimes = rowType.Connection.GetInnerConnection().IntegerDatetimes;

			// The server's record text has its own quoting (see SplitRecordText).
			if (!parseLiteral)
			{
				byte[][] fields = SplitRecordText(bytes, offset, size);
				for (int f = 0; f < rowType.Attributes.Count; f++)
				{
					PgSqlAttribute attribute = rowType.Attributes[f];
					if (f >= fields.Length || fields[f] == null)
						row[attribute] = null;
					else
						row[attribute] = PgSqlValueConverter.Create(rowType.Connection, OidTypeMapper.GetSqlTypeForConnection(attribute.TypeOid, rowType.Connection),
							attribute.TypeOid, true, encoding, integerDatetimes).ReadTypedValue(fields[f], 0, fields[f].Length);
				}
				return row;
			}

			// Size+1 slots always cover every comma-separated field. Indexes that reach past the
			// last slot are clamped.
			int[] offsets = new int[size + 1];
			int[] ends = new int[size + 1];

			int index = offset;
			int i = 0;
			offsets[0] = index;

			int end = offset + size;
      bool quote = false;
      int qid = 0;
      int ws = 1;
      char quoteSym = '\0';
			// Throws when the type has no attributes, because the first attribute is read before
			// the scan.
			PgSqlAttribute attr = rowType.Attributes[i];
      PgSqlType dbType = attr.DbType;
      bool noQuote = false;
			for (; index < end; ++index)
			{
        char ch = (char)bytes[index];
        switch (ch)
        {
          case '\'':
          case '"':
            if (!quote)
            {
              quote = true;
              quoteSym = ch;
              noQuote = true;
            }
            else if (quoteSym != ch)
              break;

            // qid counts quote nesting: it rises on opening quotes and falls on closing quotes
            // once other text has been seen (ws = -1). The quote ends when the count returns to 0.
            qid += ws;
            if (qid == 0)
            {
              ws = 1;
              quote = false;
            }
						break;
					case ',':
            if (!quote)
            {
              ends[i] = index;
              i++;
              if (i < offsets.Length)
                offsets[i] = index + 1;
              else
                i--;
            }
						break;
				}

        // The first character after an opening quote that is not the same quote switches later
        // quotes to closing.
        if (noQuote && ch != quoteSym)
        {
          ws = -1;
          noQuote = false;
        }
			}

      ends[i] = index;
			i = 0;
			// get the quoting and delimiter info out of the way
			for (; i < rowType.Attributes.Count; i++)
			{
				attr = rowType.Attributes[i];
				// An empty field leaves the attribute null.
				if (offsets[i] != ends[i])
				{
					int subOff = ends[i];
					int off = offsets[i];
					// Leading spaces are skipped, then trailing spaces and balanced double and
					// single quote pairs are trimmed from both ends.
					int subLength = MatchingChars(bytes, off, subOff, (byte)' ', false);
					off += subLength;
					if (off != subOff)
					{
            subLength = MatchingChars(bytes, off, subOff, (byte)' ', true);
						subOff -= subLength;
            subLength = CountEnclosingChars(bytes, off, subOff, (byte)'"');
						off += subLength;
						subOff -= subLength;
            subLength = CountEnclosingChars(bytes, off, subOff, (byte)'\'');
						off += subLength;
						subOff -= subLength;
					}
					int length = subOff - off;

					string rawString = encoding.GetString(bytes, off, length);
          // Matches the NULL marker inserted by the literal rewrite, so a bare NULL in the text
          // also becomes a null value.
          if (rawString == "NULL")
          {
            row[attr] = null;
            continue;
          }

          bool IsNetworkSqlType = integerDatetimes;

          PgSqlValueConverter info = PgSqlValueConverter.Create(rowType.Connection, OidTypeMapper.GetSqlTypeForConnection(attr.TypeOid, rowType.Connection), attr.TypeOid, true, encoding, IsNetworkSqlType);
          row[attr] = info.ReadTypedValue(bytes, off, length);
        }
        else
          row[attr] = null;
      }

      return row;
    }

		/// <summary>
		/// Splits a record as the server writes it: fields apart by commas; a field in double
		/// quotes may hold commas, a doubled quote in it stands for one quote, and a backslash
		/// takes the next character as it is. An empty unquoted field (null) gives null.
		/// </summary>
		private static byte[][] SplitRecordText(byte[] bytes, int offset, int size)
		{
			ArrayList fields = new ArrayList();
			System.IO.MemoryStream field = new System.IO.MemoryStream();
			bool quoted = false;
			bool inQuotes = false;
			int end = offset + size;
			for (int i = offset; i <= end; i++)
			{
				if (i == end || (!inQuotes && bytes[i] == ','))
				{
					fields.Add(field.Length == 0 && !quoted ? null : field.ToArray());
					field.SetLength(0);
					quoted = false;
				}
				else if (bytes[i] == '\\' && i + 1 < end)
					field.WriteByte(bytes[++i]);
				else if (bytes[i] == '"' && inQuotes && i + 1 < end && bytes[i + 1] == '"')
					field.WriteByte(bytes[++i]);
				else if (bytes[i] == '"')
				{
					inQuotes = !inQuotes;
					quoted = true;
				}
				else
					field.WriteByte(bytes[i]);
			}
			return (byte[][])fields.ToArray(typeof(byte[]));
		}

		#region Writing methods

		/// <summary>
		/// Counts how many times sym appears both at the front and, mirrored, at the back, until
		/// the two meet. The mirror is taken as data[end - i], which is absolute only when index is 0.
		/// </summary>
		private static int CountEnclosingChars(byte[] data, int index, int length, byte sym)
		{
			int end = index + length - 1;
			int count = 0;
			for (int i = index; i < end - i; i++)
			{
				if (data[i] != sym || data[end - i] != sym)
					break;
				count++;
			}

			return count;
		}

    /// <summary>
    /// Counts consecutive sym bytes from the start, or from the end when backward. The backward
    /// index, end - i - 1, is likewise exact only for index 0.
    /// </summary>
    private static int MatchingChars(byte[] data, int index, int length, byte begin, bool backward)
    {
      int end = index + length;
      int count = 0;
      for (int i = index; i <= end - 1; i++)
      {
        if (backward)
        {
          if (data[end - i - 1] != begin)
            break;
          count++;
        }
        else
        {
          if (data[i] != begin)
            break;
          count++;
        }
      }

      return count;
    }

		internal byte[] GetBytes(Encoding encoding)
		{
			int count = m_rowType.Attributes.Count;			
			
			// Text format is chosen when any attribute has a plain type. The result comes from
			// FormatText, not from the builder filled in this loop.
			if (m_rowType.IsTextFormat)
			{
				StringBuilder sb = new StringBuilder();
				sb.Append("(");

				for (int i = 0; i < count; ++i)
				{
					if (i > 0)
						sb.Append(",");
					PgSqlAttribute attribute = m_rowType.Attributes[i];
          object value = this[attribute];
          
          sb.Append(PgSqlConverter.FormatSqlLiteral(encoding, attribute.DbType, value, false));
				}

				sb.Append(")");

        string str = this.FormatText(encoding);

        return encoding.GetBytes(str);
			}
			else
			{
				byte[][] attrBytes = new byte[count][];
				int[] attrOids = new int[count];
				// Binary layout: a 4-byte field count, then for each field a 4-byte OID, a 4-byte
				// length (-1 for null), and the data. Two non-null 4-byte fields take 4 + 2*8 + 8
				// = 28 bytes.
				int length = 4; // number of fields

				for (int i = 0; i < count; ++i)
				{
					PgSqlAttribute attribute = m_rowType.Attributes[i];
					attrOids[i] = attribute.TypeOid;
					object value = this[attribute];
					// String values are unquoted as identifiers before binary encoding.
					if (value is string)
          {
            string str = (string)value;
            str = PgSqlConverter.UnquoteIdentifier(str);
            value = str;
          }

          attrBytes[i] = PgSqlConverter.GetBinaryValue(m_connection.InnerConnection.ServerVersionNormalized, encoding, 
            attribute.DbType, value, attribute.TypeOid, m_connection.GetInnerConnection().IntegerDatetimes);
          if (attrBytes[i] != null)
            length += attrBytes[i].Length;
				}

        byte[] resultBytes = new Byte[length + count * 8];
        Buffer.BlockCopy(BitConverter.GetBytes(
          IPAddress.HostToNetworkOrder(count)), 0, resultBytes, 0, 4);

        int offset = 4;
				for (int i = 0; i < count; ++i)
				{
          Buffer.BlockCopy(BitConverter.GetBytes(
            IPAddress.HostToNetworkOrder(attrOids[i])), 0, resultBytes, offset, 4);
          offset += 4;
          if (attrBytes[i] != null)
            Buffer.BlockCopy(BitConverter.GetBytes(
              IPAddress.HostToNetworkOrder(attrBytes[i].Length)), 0, resultBytes, offset, 4);
          else
            Buffer.BlockCopy(ZeroSize, 0, resultBytes, offset, 4);
          offset += 4;
          if (attrBytes[i] != null)
					{
						Buffer.BlockCopy(attrBytes[i], 0, resultBytes, offset, attrBytes[i].Length);
						offset += attrBytes[i].Length;
					}
				}

				return resultBytes;
			}	
		}

		public override string ToString()
		{
			return FormatText(Encoding.Default);
		}

		/// <summary>
		/// Returns the cached text until a value is set. Null attributes leave an empty slot, so
		/// two null fields give "(,)".
		/// </summary>
		internal string FormatText(Encoding encoding)
		{
			if (!m_isDirty)
				return m_stringValue;

			StringBuilder sb = new StringBuilder();
			sb.Append("(");

			for (int i = 0; i < m_rowType.Attributes.Count; ++i)
			{
				if (i > 0)
					sb.Append(",");
				PgSqlAttribute attribute = m_rowType.Attributes[i];
				bool needsQuoting = false;
        object value = GetPgSqlValue(attribute);
        if (value == null || value == DBNull.Value)
          continue;
        string res = PgSqlConverter.FormatSqlLiteral(encoding, attribute.DbType, value, m_connection.ProtocolVersion == ProtocolVersion.Ver20);
				// remove the '' if they were added
        if (res.Length > 1 && res.StartsWith("'") && res.EndsWith("'"))
				{
          res = res.Substring(1, res.Length - 2);
				}

        // Nested rows are always double-quoted, and so are non-numeric values that need quoting;
        // embedded double quotes are doubled.
        needsQuoting = attribute.DbType == PgSqlType.Row ||
          (!Utils.IsNumber(res) && Utils.NeedQuote(res, ReservedWordCatalog.QuoteChars,
          ReservedWordCatalog.IdentBeginQuote, ReservedWordCatalog.IdentEndQuote,  false));
				if (needsQuoting)
				{
          res = res.Replace("\"", "\"\"");
					sb.Append("\"");
					sb.Append(res);
					sb.Append("\"");
				}
				else
				{
					sb.Append(res);
				}
			}

			sb.Append(")");
			m_stringValue = sb.ToString();
			m_isDirty = false;
			return m_stringValue;
		}
		#endregion
	}
}
