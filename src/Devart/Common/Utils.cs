using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Net;
using System.Text;

namespace Devart.Common
{
  /// <summary>
  /// Small shared helpers: argument and state checks, string compares, hashtables and weak
  /// references.
  /// </summary>
  internal static class Utils
  {
    /// <summary>
    /// True when running on Mono, where the builder must wire the adapter's RowUpdating itself.
    /// </summary>
    public static readonly bool MonoDetected = Type.GetType("Mono.Runtime") != null;

    public static bool IsEmpty(string value)
    {
      return value == null || value.Length == 0;
    }

    public static bool IsNull(object value)
    {
      return value == null || value == DBNull.Value;
    }

    public static void CheckArgumentNull(object value, string paramName)
    {
      if (value == null)
        throw new ArgumentNullException(paramName);
    }

    public static void CheckConnectionOpen(DbConnection connection)
    {
      if (connection == null || connection.State != ConnectionState.Open)
        throw new InvalidOperationException(ErrorMessages.GetString("ConnMustOpen"));
    }

    /// <summary>
    /// Equality ignoring case under the invariant culture.
    /// </summary>
    public static bool CompareInvariant(string value1, string value2)
    {
      return Compare(value1, value2, true);
    }

    /// <summary>
    /// Equality (not ordering) of two strings.
    /// </summary>
    public static bool Compare(string value1, string value2, bool ignoreCase)
    {
      return string.Compare(value1, value2, ignoreCase, CultureInfo.InvariantCulture) == 0;
    }

    public static Hashtable CreateHashtable(bool caseInsensitive)
    {
      if (caseInsensitive)
        return new Hashtable(StringComparer.InvariantCultureIgnoreCase);
      return new Hashtable();
    }

    public static bool TryGetValue(Hashtable table, string key, out object value)
    {
      value = table[key];
      return value != null;
    }

    public static object GetWeakTarget(WeakReference reference)
    {
      if (reference == null)
        return null;
      return reference.Target;
    }

    /// <summary>
    /// Points the reference at the target, creating it on first use; null detaches it.
    /// </summary>
    public static void SetWeakTarget(ref WeakReference reference, object target)
    {
      if (reference == null)
      {
        if (target != null)
          reference = new WeakReference(target);
      }
      else
        reference.Target = target;
    }

    public static bool IsIpAddress(string host)
    {
      IPAddress address;
      return IPAddress.TryParse(host, out address);
    }

    /// <summary>
    /// True for a non-empty string of decimal digits.
    /// </summary>
    public static bool IsNumber(string value)
    {
      if (IsEmpty(value))
        return false;
      for (int i = 0; i < value.Length; i++)
        if (!char.IsDigit(value[i]))
          return false;
      return true;
    }

    /// <summary>
    /// True when the value must be quoted: it is empty, or holds one of quoteChars or an
    /// identifier quote. With allowQuoted a value already enclosed in the quotes is left as is.
    /// </summary>
    public static bool NeedQuote(string value, char[] quoteChars, char beginQuote, char endQuote, bool allowQuoted)
    {
      if (IsEmpty(value))
        return true;
      if (allowQuoted && value.Length > 1 && value[0] == beginQuote && value[value.Length - 1] == endQuote)
        return false;
      if (value.IndexOfAny(quoteChars) >= 0)
        return true;
      return value.IndexOf(beginQuote) >= 0 || value.IndexOf(endQuote) >= 0;
    }

    /// <summary>
    /// Reads the digits starting at index and leaves index on the first character after them;
    /// no digits give 0.
    /// </summary>
    public static int TryParseInt(string value, ref int index)
    {
      int result = 0;
      while (index < value.Length && value[index] >= '0' && value[index] <= '9')
      {
        result = result * 10 + (value[index] - '0');
        index++;
      }
      return result;
    }

    /// <summary>
    /// Splits a list on ',' and ';', keeping separators that stand inside quotes; the items are
    /// trimmed and empty ones dropped.
    /// </summary>
    public static string[] SplitItems(string value, char[] quoteSymbols)
    {
      List<string> items = new List<string>();
      StringBuilder item = new StringBuilder();
      char quote = '\0';
      foreach (char c in value)
      {
        if (quote != '\0')
        {
          if (c == quote)
            quote = '\0';
        }
        else if (quoteSymbols != null && Array.IndexOf(quoteSymbols, c) >= 0)
          quote = c;
        else if (c == ',' || c == ';')
        {
          AddItem(items, item);
          continue;
        }
        item.Append(c);
      }
      AddItem(items, item);
      return items.ToArray();
    }

    private static void AddItem(List<string> items, StringBuilder item)
    {
      string text = item.ToString().Trim();
      if (text.Length > 0)
        items.Add(text);
      item.Length = 0;
    }
  }
}
