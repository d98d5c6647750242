/*
 * Holds a PostgreSQL array value as a flat, row-major object array, with a length and a lower
 * bound for each dimension; the value is null when the element array is null. The static Parse
 * reads the server's text form. It counts the leading braces to get the rank, then the private
 * Parse recurses one brace level per dimension, splits each innermost list into element strings,
 * unquotes them and converts each with PgSqlConverter, recording each dimension's length. GetStr
 * does the reverse: it formats and quotes each element through GetStringBookmark and opens and
 * closes braces from the dimension lengths. GetValue, SetValue and the indexer address elements by
 * 1-based indices, and XML serialization round-trips through the same text form.
 */
using System;
using System.Data.SqlTypes;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Collections.Generic;
using Devart.Common;
using System.Collections;
using System.Runtime.InteropServices;

namespace Devart.Data.PostgreSql
{
  [Serializable()]
  [ComVisible(true)]
  public struct PgSqlArray : INullable, IEnumerable, IXmlSerializable
  {
    private int rank;
    private PgSqlType pgSqlType;
    /// <summary>
    /// Length of each dimension, outermost first; for arrays built by the public constructors their
    /// product is elements.Length.
    /// </summary>
    private int[] dimensions;
    /// <summary>
    /// Lower bound of each dimension, 1 unless given otherwise; indexing does not use it, since
    /// GetValue and SetValue always count from 1.
    /// </summary>
    private int[] leftBounds;
    /// <summary>
    /// A null reference here is the null state, which default(PgSqlArray) and Null have; an empty
    /// array is non-null with no elements.
    /// </summary>
    internal object[] elements;

    /// <summary>
    /// Takes the given arrays as they are, with no shape checks and no conversion; rank comes from
    /// the number of dimensions.
    /// </summary>
    internal PgSqlArray(object[] val, int[] dim, int[] left, PgSqlType type)
    {
      if (val == null)
        throw new ArgumentNullException("values");

      if (dim == null)
        throw new ArgumentNullException("dimensions");

      if (left == null)
        throw new ArgumentNullException("leftBounds");

      dimensions = dim;
      leftBounds = left;
      elements = val;
      pgSqlType = type;
      rank = dim.Length;
    }

    /// <summary>
    /// Builds a non-null array whose element slots all start as null.
    /// </summary>
    public PgSqlArray(PgSqlType elementType, int rank, params int[] dimensions)
      : this(null, elementType, rank, dimensions)
    {
    }

    /// <summary>
    /// Validates the shape, then lets SetValue allocate the product of the dimensions and convert
    /// as many given elements as fit, in row-major order. Example: rank 2 with dimensions 2 and 3
    /// allocates 6 slots; 4 items fill slots 0-3 and leave 4-5 null, while 8 items would drop the
    /// last 2. Rank 0 with no dimensions yields a non-null array of length 0.
    /// </summary>
    public PgSqlArray(object[] elements, PgSqlType elementType, int rank, params int[] dimensions)
    {
      if (rank < 0)
        throw new ArgumentOutOfRangeException("rank", "Index was outside the bounds of the array.");

      if (dimensions.Length != rank)
        throw new ArgumentException("dimentions", "Index was outside the bounds of the array.");

      // An array of arrays is not accepted; nesting is expressed through rank.
      if (elementType == PgSqlType.Array)
        throw new ArgumentException("elementType", "Type of elements can not be PgSqlType.Array.");

      for (int i = 0; i < dimensions.Length; i++)
      {
        if (dimensions[i] < 1)
          throw new ArgumentOutOfRangeException("dimensions", "Index was outside the bounds of the array.");
      }

      this.rank = rank;
      this.pgSqlType = elementType;
      this.dimensions = dimensions;
      this.leftBounds = null;
      this.elements = null;

      SetValue(elementType, rank, dimensions, null, elements);
    }

    /// <summary>
    /// The result is not null: IsNull is false and IsEmty is true.
    /// </summary>
    public static PgSqlArray CreateEmptyArray(PgSqlType type)
    {
      return new PgSqlArray(new object[] { }, new int[] { }, new int[] { }, type);
    }

    /// <summary>
    /// Indices are 1-based and checked against each dimension's length, not against the lower
    /// bounds. A full set of Rank indices returns one element. Fewer indices return a new
    /// PgSqlArray over the remaining dimensions; for example, GetValue(2) on a 2x3 array returns
    /// the 3-element row held in flat slots 3 to 5.
    /// </summary>
    public object GetValue(params int[] indices)
    {
      if (IsNull)
        throw new InvalidOperationException("Data is Null. This method or property cannot be called on Null values.");

      if (indices.Length > Rank)
        throw new ArgumentOutOfRangeException("Index was outside the bounds of the array.");

      for (int i = 0; i < indices.Length; i++)
      {
        if (indices[i] > dimensions[i] || indices[i] < 1)
          throw new ArgumentOutOfRangeException("Index was outside the bounds of the array.");
      }

      if (indices.Length == Rank)
      {
        return GetSingleValue(indices);
      }
      else
      {
        return GetArrayValue(indices);
      }
    }

    /// <summary>
    /// Needs exactly Rank 1-based indices on a non-null array; SetElementValue converts the value
    /// to the element type before storing it.
    /// </summary>
    public void SetValue(object value, params int[] indices)
    {
      if (IsNull)
        throw new InvalidOperationException("Data is Null. This method or property cannot be called on Null values.");

      for (int i = 0; i < indices.Length; i++)
      {
        if (indices[i] > dimensions[i] || indices[i] < 1)
          throw new ArgumentOutOfRangeException("Index was outside the bounds of the array.");
      }

      if (indices.Length != Rank)
        throw new ArgumentOutOfRangeException("Index was outside the bounds of the array.");

      SetElementValue(value, indices);
    }

    /// <summary>
    /// Dimensions are numbered from 1, so GetLength(1) is the outermost length.
    /// </summary>
    public int GetLength(int dimension)
    {
      if (dimension < 1 || dimension > rank)
        throw new ArgumentOutOfRangeException("Index was outside the bounds of the array.");

      return dimensions[dimension - 1];
    }

    public int GetLowerBound(int dimension)
    {
      if (dimension < 1 || dimension > rank)
        throw new ArgumentOutOfRangeException("Index was outside the bounds of the array.");

      return leftBounds[dimension - 1];
    }

    public int GetUpperBound(int dimension)
    {
      if (dimension < 1 || dimension > rank)
        throw new ArgumentOutOfRangeException("Index was outside the bounds of the array.");

      return dimensions[dimension - 1];
    }

    /// <summary>
    /// Read-only; writes go through SetValue.
    /// </summary>
    public object this[params int[] index]
    {
      get
      {
        return GetValue(index);
      }
    }

    public int Rank { get { return rank; } }
    /// <summary>
    /// The total element count across all dimensions; on a null array elements is null, so reading
    /// this throws.
    /// </summary>
    public int Length { get { return elements.Length; } }
    public PgSqlType PgSqlType { get { return pgSqlType; } }
    public bool IsNull { get { return elements == null; } }
    /// <summary>
    /// True only for the dimensionless non-null form, such as the one that CreateEmptyArray and
    /// Parse("{}") produce.
    /// </summary>
    public bool IsEmty { get { return !IsNull && elements.Length == 0 && rank == 0 && dimensions.Length == 0; } }

    /// <summary>
    /// Two null arrays are equal, and a null array never equals a non-null one; otherwise Equal
    /// compares shape, bounds and elements.
    /// </summary>
    public static bool operator ==(PgSqlArray left, PgSqlArray right)
    {
      if (left.IsNull)
        return right.IsNull;

      if (right.IsNull)
        return false;

      return left.Equal(right);
    }

    public static bool operator !=(PgSqlArray left, PgSqlArray right)
    {
      if (left.IsNull)
        return !right.IsNull;

      if (right.IsNull)
        return true;

      return !left.Equal(right);
    }

    /// <summary>
    /// The recursive step of the static Parse. s is one brace-enclosed list at depth rank (1 is
    /// outermost), dim has one slot per dimension, and vals collects the converted elements in
    /// row-major order. While level is above 0, the list holds sub-lists, so it is cut at the
    /// separator sb (level '}' characters, the delimiter, then level '{' characters) and each piece
    /// recurses one level deeper. At level 0 the list is split into element strings.
    /// </summary>
    private static void Parse(string s, int[] dim, int rank, ArrayList vals, PgSqlType pgSqlType)
    {
      if (s.Length < 2 || s[0] != '{' || s[s.Length - 1] != '}')
        throw new InvalidCastException("Incorrect string value.");

      // Box values contain commas themselves, so box arrays separate elements with a semicolon.
      char delim = pgSqlType == PgSqlType.Box ? ';' : ',';

      string str = s.Substring(1, s.Length - 2);
      // The number of nesting levels below this one; 0 means s holds elements rather than
      // sub-lists.
      int level = dim.Length - rank;

      int length = 0;

      StringBuilder sb = new StringBuilder();
      for (int i = 0; i < level; i++)
        sb.Append("}");
      sb.Append(delim);
      for (int i = 0; i < level; i++)
        sb.Append("{");

      if (level < 1)
      {

        string[] strArray;

        // Quoted geometric values (as the server and GetStr write them) and boxes split at the
        // delimiter outside quotes.
        if (NeedTwoBrackets(pgSqlType) && pgSqlType != PgSqlType.Box && str.IndexOf('"') < 0)
          strArray = SplitForTwoBrackets(str, pgSqlType);
        else
          strArray = SplitArrays(str, pgSqlType, delim);
        length = strArray.Length;
        // An unquoted NULL, in any case, is a null element.
        for (int i = 0; i < strArray.Length; i++)
          vals.Add(string.Compare(strArray[i].Trim(), "NULL", StringComparison.OrdinalIgnoreCase) == 0 ? null :
            PgSqlConverter.ConvertValue(GetPolygonPositionedStr(strArray[i], pgSqlType), pgSqlType));
      }
      else
      {

        int ind = 0;
        int indOld = 0;
        int indOldTo = 0;

        // Example: "{{1,2},{3,4}}" at rank 1 of 2 uses the separator "},{", found at 4 in
        // "{1,2},{3,4}", so the first piece is "{1,2}". The search resumes at 6 and finds nothing,
        // so the rest, "{3,4}", is the second piece and length ends at 2.
        while (ind > -1)
        {
          length++;

          ind = str.IndexOf(sb.ToString(), indOld);

          if (ind == -1)
          {
            indOldTo = str.Length;
          }
          else
          {
            // The piece keeps its own closing braces, which are level characters long; setting
            // indOld one past them skips the delimiter.
            indOldTo = ind + level;
          }
          string sNew = str.Substring(indOld, indOldTo - indOld);
          Parse(sNew, dim, rank + 1, vals, pgSqlType);
          indOld = indOldTo + 1;
        }
      }

      // All sub-lists at one depth must have the same length. The first one sets dim[rank - 1]
      // from 0, and any later mismatch is rejected.
      if (dim[rank - 1] != 0 && dim[rank - 1] != length)
        throw new InvalidCastException("Incorrect string value");
      dim[rank - 1] = length;
    }

    /// <summary>
    /// Splits an unquoted list of geometric values at the parentheses between them, after removing
    /// all spaces. Points and circles are split at "),(" and other types at ")),((", keeping the
    /// parentheses on each side. Example: for Point, "(1,2),(3,4)" finds "),(" at 4, takes "(1,2)",
    /// resumes at 6 and adds the rest, "(3,4)".
    /// </summary>
    private static string[] SplitForTwoBrackets(string s, PgSqlType pgSqlType)
    {
      if (string.IsNullOrEmpty(s))
        return new string[] { string.Empty };

      bool isPoint = pgSqlType == PgSqlType.Point || pgSqlType == PgSqlType.Circle;
      s = s.Replace(" ", "");
      string split = isPoint ? "),(" : ")),((";
      int index = 0;
      int prevIndex = 0;
      List<string> tmp = new List<string>();

      while (prevIndex > -1)
      {
        prevIndex = s.IndexOf(split, index);
        if (prevIndex != -1)
        {
          tmp.Add(s.Substring(index, isPoint ? prevIndex + 1 - index : prevIndex + 2 - index));
          index = isPoint ? prevIndex + 2 : prevIndex + 3;
        }
      }

      if (index < s.Length - 1)
        tmp.Add(s.Substring(index, s.Length - index));

      return tmp.ToArray();
    }

    /// <summary>
    /// For quoted types, a comma inside double quotes does not split. A backslash escapes the one
    /// character after it, so an escaped quote does not toggle the quoted state. An empty body
    /// yields one empty string, not an empty list.
    /// </summary>
    private static string[] SplitArrays(string s, PgSqlType pgSqlType, char delim)
    {
      List<string> vals = new List<string>();
      if (s != string.Empty)
      {
        if (NeedsQuotes(pgSqlType) || NeedTwoBrackets(pgSqlType))
        {
          int i = 0;
          bool needComma = false;
          int ind = 0;
          for (; i < s.Length; i++)
          {
            if (s[i] == '\\')
              i++;
            else if (s[i] == '"')
              needComma = !needComma;
            else if (s[i] == delim && !needComma)
            {
              vals.Add(s.Substring(ind, i - ind));
              ind = i + 1;
            }
          }
          // The last piece has no delimiter after it, so it is added after the loop; a trailing
          // delimiter adds no empty piece.
          if (ind < i)
            vals.Add(s.Substring(ind, i - ind));
        }
        else
        {
          // Other types are split at every delimiter character, regardless of quotes or
          // backslashes.
          vals.AddRange(s.Split(delim));
        }
      }
      else
      {
        vals.Add(string.Empty);
      }

      return vals.ToArray();
    }

    /// <summary>
    /// Geometric types, whose values are written inside double quotes and split at parentheses or
    /// with quote-aware scanning.
    /// </summary>
    private static bool NeedTwoBrackets(PgSqlType pgSqlType)
    {
      switch (pgSqlType)
      {
        case PgSqlType.Point:
        case PgSqlType.Circle:
        case PgSqlType.Box:
        case PgSqlType.Path:
        case PgSqlType.Polygon:
        case PgSqlType.LSeg:
        case PgSqlType.Line:
          return true;

        default:
          return false;
      }
    }

    /// <summary>
    /// Types whose values can contain the delimiter and so need quote-aware splitting; this
    /// includes every text type in NeedOwnQuotes.
    /// </summary>
    private static bool NeedsQuotes(PgSqlType pgSqlType)
    {
      switch (pgSqlType)
      {
        case PgSqlType.TimeStampTZ:
        case PgSqlType.TimeStamp:
        case PgSqlType.Row:
          return true;
      }
      return NeedOwnQuotes(pgSqlType);
    }

    /// <summary>
    /// Text types: GetStr and GetCorrectValue backslash-escape their elements, and
    /// GetPolygonPositionedStr removes the escapes.
    /// </summary>
    private static bool NeedOwnQuotes(PgSqlType pgSqlType)
    {
      return pgSqlType == PgSqlType.Char || pgSqlType == PgSqlType.Text ||
        pgSqlType == PgSqlType.VarChar || pgSqlType == PgSqlType.Xml;
    }

    /// <summary>
    /// Allocates elements as the product of the dimensions, or 0 slots when there are none. Lower
    /// bounds come from leftBonds, with 1 for any missing bound, and the leading values that fit
    /// are converted to the element type.
    /// </summary>
    private void SetValue(PgSqlType type, int rank, int[] dimensions, int[] leftBonds, object[] values)
    {
      this.rank = rank;
      this.pgSqlType = type;
      this.dimensions = dimensions;


      int size = 1;
      if (dimensions.Length > 0)
      {
        for (int i = 0; i < dimensions.Length; i++)
        {
          size *= this.dimensions[i];
        }
      }
      else
      {
        size = 0;
      }


      this.elements = new object[size];

      this.leftBounds = new int[rank];

      if (leftBonds != null)
      {
        for (int i = 0; i < rank; i++)
        {
          if (i < leftBonds.Length)
            this.leftBounds[i] = leftBonds[i];
          else
            this.leftBounds[i] = 1;
        }
      }
      else
      {
        for (int i = 0; i < rank; i++)
        {
          this.leftBounds[i] = 1;
        }
      }

      if (values != null)
      {
        int length = values.Length > size ? size : values.Length;                
        for (int i = 0; i < length; i++)
        {          
          this.elements[i] = PgSqlConverter.ConvertValue(values[i], type);                   
        }
      }
    }

    /// <summary>
    /// Maps 1-based indices to a flat row-major slot. Each outer index skips (index - 1) blocks of
    /// the remaining size, and the last index adds its own position. For a 2x3 array, (2,3) gives
    /// size 3 and ind 3 after the first step, then 3 + 3 = 6, so slot 5 is returned.
    /// </summary>
    private object GetSingleValue(int[] index)
    {
      int ind = 0;
      int size = elements.Length;

      for (int i = 0; i < index.Length - 1; i++)
      {
        size = size / dimensions[i];
        ind += (index[i] - 1) * size;
      }
      ind += index[rank - 1];

      return elements[ind - 1];
    }

    /// <summary>
    /// Copies the contiguous block selected by the leading indices into a new array, whose
    /// dimensions and lower bounds are the trailing ones of this array. The new array has its own
    /// slot array, so setting values in it leaves this array unchanged.
    /// </summary>
    private PgSqlArray GetArrayValue(int[] index)
    {
      int ind = 0;
      int size = elements.Length;
      int newRank = dimensions.Length;

      int i;
      for (i = 0; i < index.Length; i++)
      {
        size = size / dimensions[i];
        ind += (index[i] - 1) * size;
        newRank--;
      }

      object[] tstVal = new object[size];
      Array.Copy(elements, ind, tstVal, 0, size);

      int[] tstDim = new int[newRank];
      Array.Copy(dimensions, dimensions.Length - newRank, tstDim, 0, newRank);

      int[] tstLeft = new int[newRank];
      Array.Copy(leftBounds, leftBounds.Length - newRank, tstLeft, 0, newRank);
      return new PgSqlArray(tstVal, tstDim, tstLeft, pgSqlType);
    }

    /// <summary>
    /// Uses the same row-major offset as GetSingleValue. The value is converted to the element type
    /// before it is stored.
    /// </summary>
    private void SetElementValue(object value, int[] indices)
    {
      int ind = 0;
      int size = elements.Length;

      for (int i = 0; i < Rank - 1; i++)
      {
        size = size / dimensions[i];
        ind += (indices[i] - 1) * size;
      }
      ind += indices[Rank - 1];
      elements[ind - 1] = PgSqlConverter.ConvertValue(value, PgSqlType);
    }

    private int GetPosition(string[] index, ref int[] from, ref int[] to)
    {
      int len = -1;

      if (index.Length > Rank)
        throw new ArgumentOutOfRangeException("subscript", "Count of subscript must be equals or less then dimensional PgSqlArray");

      for (int i = 0; i < index.Length; i++)
      {
        string[] fromTo = index[i].Split(':');

        if (fromTo.Length != 1 && fromTo.Length != 2)
          throw new ArgumentException("Incorrect format parameter", index[i]);

        int n1 = 0;
        int n2 = 0;
        if (fromTo.Length == 2)
        {
          n1 = int.Parse(fromTo[0]);
          n2 = int.Parse(fromTo[1]);
        }
        else
        {
          n1 = 1;
          n2 = int.Parse(fromTo[0]);
        }

        len = n2 <= 0 ? -1 : 1;
        n2 = n2 > dimensions[i] ? dimensions[i] : n2;

        n1 = n1 <= 0 ? 1 : n1;

        len = n1 > n2 ? -1 : 1;

        from[i] = n1;
        to[i] = n2;
      }

      if (index.Length < Rank)
      {
        for (int i = index.Length; i < Rank; i++)
        {
          from[i] = 1;
          to[i] = dimensions[i];
        }
      }

      if (len == 1)
      {
        for (int i = 0; i < Rank; i++)
        {
          len *= to[i] - (from[i] - 1);
        }
      }

      return len;
    }

    /// <summary>
    /// Builds the text form: rank opening braces, then each element followed by either a delimiter
    /// or closing braces. After element i, the loop walks the dimensions from innermost out and
    /// closes a brace for each block that (i + 1) completes. At the first block it does not
    /// complete, it writes the delimiter and reopens the braces it closed. For a 2x2 array of 1..4
    /// this writes "{{1", ",2", "},{3" and ",4}}", which gives {{1,2},{3,4}}.
    /// </summary>
    private string GetStr()
    {
      StringBuilder result = new StringBuilder();
      char delim = this.PgSqlType == PgSqlType.Box ? ';' : ',';

      // A rank-0 array, including the empty one, prints as {}.
      if (rank == 0)
        return "{}";

      for (int i = 0; i < rank; i++)
        result.Append("{");

      for (int i = 0; i < elements.Length; i++)
      {
        if (elements[i] != null)
        {
          // Bit strings held as a BitArray are written as their 0 and 1 digits, without quoting.
          if ((pgSqlType == PgSqlType.Bit ||
               pgSqlType == PgSqlType.VarBit) &&
              elements[i] is System.Collections.BitArray)
          {
            foreach (bool bit in (System.Collections.BitArray)elements[i])
            {
              if (bit)
                result.Append(1);
              else
                result.Append(0);
            }
          }
          else
          {
            // Text elements take array escaping (a backslash before \ and "), not SQL escaping.
            string stringValue = NeedOwnQuotes(PgSqlType) ? elements[i].ToString().Replace("\\", "\\\\") :
              PgSqlConverter.FormatSqlLiteral(
              System.Text.Encoding.Default,
              PgSqlType,
              elements[i],
              false);

            // A null formatted string is also written as NULL.
            if (stringValue == null)
            {
              result.Append("NULL");
            }
            else
            {
              result.Append(GetStringBookmark(stringValue, PgSqlType));
            }
          }
        }
        else
        {
          result.Append("NULL");
        }

        int dimCoeff = 1;
        for (int j = dimensions.Length - 1; j > -1; j--)
        {
          if ((i + 1) % (dimCoeff * dimensions[j]) == 0)
          {
            result.Append("}");
            dimCoeff *= dimensions[j];
          }
          else
          {
            result.Append(delim);
            for (int n = j; n < dimensions.Length - 1; n++)
              result.Append("{");
            break;
          }
        }
      }

      return result.ToString();
    }

    /// <summary>
    /// Compares rank, each dimension length and lower bound, then every element with object.Equals,
    /// stopping at the first difference.
    /// </summary>
    private bool Equal(PgSqlArray x)
    {
      if (rank != x.rank)
        return false;

      for (int i = 0; i < rank; i++)
      {
        if (dimensions[i] != x.dimensions[i] || leftBounds[i] != x.leftBounds[i])
          return false;
      }

      for (int i = 0; i < elements.Length; i++)
      {
        if (!object.Equals(elements[i], x.elements[i]))
          return false;
      }

      return true;
    }

    /// <summary>
    /// Geometric values are always wrapped in double quotes. Row and timestamp values are quoted
    /// only when they contain a comma. Text values are escaped, then quoted when they are empty,
    /// the word NULL or contain a brace, comma or space.
    /// </summary>
    private static string GetStringBookmark(string result, PgSqlType pgSqlType)
    {
      if (result != null)
      {
        if (NeedTwoBrackets(pgSqlType))
        {
          result = string.Format("\"{0}\"", result);
        }
        else
        {
          switch (pgSqlType)
          {
            case PgSqlType.Row:
            case PgSqlType.TimeStampTZ:
            case PgSqlType.TimeStamp:
              if (result.IndexOf(',') != -1)
                result = string.Format("\"{0}\"", result);
              break;

            default:
              if (NeedOwnQuotes(pgSqlType))
              {
                result = GetCorrectValue(result, pgSqlType);
                if (result == string.Empty || result.IndexOfAny(new char[] { '{', '}', ',', ' ' }) != -1 ||
                  string.Compare(result, "NULL", StringComparison.OrdinalIgnoreCase) == 0)
                  result = string.Format("\"{0}\"", result);
              }
              break;
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Trims the value and strips one pair of surrounding quotes, either plain or
    /// backslash-escaped. Then a text value's array escapes (\" and \\) are undone.
    /// </summary>
    private static string GetPolygonPositionedStr(string result, PgSqlType pgSqlType)
    {
      if (result != null)
      {
        result = result.Trim();
        if (result.Length > 1 && result[0] == '"' && result[result.Length - 1] == '"')
        {
          result = result.Substring(1, result.Length - 2);
        }
        else if (result.Length > 3 && result[0] == '\\' && result[1] == '"' && result[result.Length - 2] == '\\' && result[result.Length - 1] == '"')
        {
          result = result.Substring(2, result.Length - 4);
        }
        if (NeedOwnQuotes(pgSqlType))
          result = Regex.Replace(result, @"\\(.)", "$1", RegexOptions.Singleline);
      }
      return result;
    }

    /// <summary>
    /// Puts a backslash before each double quote, then turns a double backslash followed by a quote
    /// into a single backslash and quote.
    /// </summary>
    private static string GetCorrectValue(string result, PgSqlType pgSqlType)
    {
      if (result != null)
      {
        result = result.Replace("\"", "\\\"");
        result = result.Replace("\\\\\"", "\\\"");
      }

      return result;
    }

    /// <summary>
    /// Reads the text form. A value that Utils.IsEmpty accepts gives Null, "{}" (spaces ignored)
    /// gives an empty non-null array, and any other value must start with a brace. The number of
    /// leading braces is the rank, for example 2 for "{{1,2},{3,4}}". The recursive Parse fills dim
    /// with each dimension's length, and the public constructor then checks the dimensions and
    /// stores the collected values.
    /// </summary>
    public static PgSqlArray Parse(string val, PgSqlType elementType)
    {
      if (Utils.IsEmpty(val))
        return PgSqlArray.Null;

      if (val.Replace(" ", "") == "{}")
      {
        return new PgSqlArray(new object[] { }, new int[] { }, new int[] { }, elementType);
      }
      if (val[0] != '{')
        throw new InvalidCastException("Incorrect string value");

      int d = 0;
      int i = 0;

      for (i = 0; i < val.Length; i++)
      {
        if (val[i] != '{')
          break;
        d++;
      }

      int[] dim = new int[d];
      ArrayList al = new ArrayList();
      Parse(val, dim, 1, al, elementType);
      return new PgSqlArray(al.ToArray(), elementType, d, dim);
    }

    /// <summary>
    /// A null array prints as an empty string, not as {}.
    /// </summary>
    public override string ToString()
    {
      if (IsNull)
        return string.Empty;

      return GetStr();
    }

    /// <summary>
    /// Combines rank, element type, dimension lengths, bounds and non-null elements with XOR, so
    /// null elements leave the hash unchanged.
    /// </summary>
    public override int GetHashCode()
    {
      if (IsNull)
        return 0;

      int r = Rank ^ this.PgSqlType.GetHashCode();
      for (int i = 0; i < Rank; i++)
      {
        r ^= dimensions[i] ^ leftBounds[i];
      }
      for (int i = 0; i < elements.Length; i++)
      {
        if (elements[i] != null)
          r ^= elements[i].GetHashCode();
      }

      return r;
    }

    /// <summary>
    /// Another PgSqlArray is compared through ==; DBNull equals this array only when the array is
    /// null.
    /// </summary>
    public override bool Equals(object obj)
    {
      if (obj is PgSqlArray)
        return (PgSqlArray)obj == this;
      else
        return DBNull.Value.Equals(obj) && IsNull;
    }

    public IEnumerator GetEnumerator()
    {
      return new ArrayEnumerator(this);
    }

    #region ArrayEnumerator

    /// <summary>
    /// Walks the first dimension only. After the k-th MoveNext, Current is this[k]: an element for
    /// a one-dimensional array and a sub-array for a deeper one. Current is valid only after
    /// MoveNext has returned true, because index 0 fails the 1-based bounds check. A rank-0 array
    /// yields nothing.
    /// </summary>
    private sealed class ArrayEnumerator : IEnumerator
    {
      int index;
      readonly PgSqlArray parentArray;

      internal ArrayEnumerator(PgSqlArray arr)
      {
        // PgSqlArray is a struct, so this field holds a copy, which still refers to the same
        // elements array.
        parentArray = arr;
        index = 0;
      }

      bool IEnumerator.MoveNext()
      {
        if (parentArray.Rank > 0 && index < parentArray.GetLength(1))
        {
          index++;
          return true;
        }

        return false;
      }

      void IEnumerator.Reset()
      {
        index = 0;
      }

      object IEnumerator.Current
      {
        get
        {
          return parentArray[index];
        }
      }
    }

    #endregion

    #region XML Serialization

    XmlSchema IXmlSerializable.GetSchema()
    {
      return null;
    }

    /// <summary>
    /// A nil element leaves the array null. Otherwise the pgsqltype attribute, matched
    /// case-insensitively, sets the element type: an unknown name falls back to VarChar, and a
    /// missing attribute keeps the current type. The element text is then parsed with that type,
    /// and the result's shape and elements are copied in.
    /// </summary>
    void IXmlSerializable.ReadXml(XmlReader reader)
    {
      if (PgSqlConverter.ReadNilAttribute(reader))
        elements = null;
      else
      {
        string pgsqlType = reader.GetAttribute("pgsqltype");

        if (pgsqlType != null)
        {
          try
          {
            this.pgSqlType = (PgSqlType)Enum.Parse(typeof(PgSqlType), pgsqlType, true);
          }
          catch
          {
            this.pgSqlType = PgSqlType.VarChar;
          }
        }

        PgSqlArray val = Parse(reader.ReadElementString(), this.pgSqlType);

        dimensions = val.dimensions;
        leftBounds = val.leftBounds;
        elements = val.elements;
        rank = dimensions.Length;
      }
    }

    /// <summary>
    /// Writes the element type as the pgsqltype attribute and the text form from ToString, which
    /// ReadXml reads back.
    /// </summary>
    void IXmlSerializable.WriteXml(XmlWriter writer)
    {
      if (IsNull)
      {
        PgSqlConverter.WriteNilAttribute(writer);
      }
      else
      {

        writer.WriteAttributeString("pgsqltype", this.pgSqlType.ToString());
        writer.WriteString(ToString());
      }
    }

		#endregion XmlSerialization

    /// <summary>
    /// The default struct value, whose elements array is null.
    /// </summary>
    public static PgSqlArray Null = new PgSqlArray();

  }
}
