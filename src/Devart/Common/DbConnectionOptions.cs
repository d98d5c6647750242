using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace Devart.Common
{
  /// <summary>
  /// A parsed connection string. Every keyword is mapped through the synonym table to its
  /// canonical name; an unknown keyword is refused. Subclasses read their values with the
  /// ConvertValueTo* methods by canonical name.
  /// </summary>
  internal abstract class DbConnectionOptions
  {
    private const string PasswordKey = "password";
    private const string PersistSecurityInfoKey = "persist security info";

    private string usersConnectionString;
    private readonly Hashtable synonyms;
    private readonly bool useOdbcRules;
    // Canonical name -> value.
    private Hashtable parsetable;
    // The keywords as written (in order), parallel to their values; used to rebuild the string.
    private ArrayList keys;
    private ArrayList values;

    protected DbConnectionOptions(string connectionString, Hashtable synonyms, bool useOdbcRules)
    {
      this.usersConnectionString = connectionString;
      this.synonyms = synonyms;
      this.useOdbcRules = useOdbcRules;
      this.parsetable = new Hashtable();
      this.keys = new ArrayList();
      this.values = new ArrayList();

      System.Data.Common.DbConnectionStringBuilder parser = new System.Data.Common.DbConnectionStringBuilder(useOdbcRules);
      parser.ConnectionString = usersConnectionString;
      foreach (string key in parser.Keys)
      {
        string canonical = GetCanonicalName(key);
        if (canonical == null)
          throw new ArgumentException(ErrorMessages.GetString("KeywordNotSupported", key));
        string value = Convert.ToString(parser[key], CultureInfo.InvariantCulture);
        parsetable[canonical] = value;
        keys.Add(key);
        values.Add(value);
      }
    }

    protected DbConnectionOptions(DbConnectionOptions source)
    {
      this.usersConnectionString = source.usersConnectionString;
      this.synonyms = source.synonyms;
      this.useOdbcRules = source.useOdbcRules;
      this.parsetable = (Hashtable)source.parsetable.Clone();
      this.keys = (ArrayList)source.keys.Clone();
      this.values = (ArrayList)source.values.Clone();
    }

    private string GetCanonicalName(string keyword)
    {
      return (string)synonyms[keyword];
    }

    #region Values

    protected string ConvertValueToString(string keyword, string defaultValue)
    {
      string value = (string)parsetable[keyword];
      return value ?? defaultValue;
    }

    protected bool ConvertValueToBoolean(string keyword, bool defaultValue)
    {
      string value = (string)parsetable[keyword];
      if (value == null)
        return defaultValue;

      string text = value.Trim();
      if (Utils.CompareInvariant(text, "true") || Utils.CompareInvariant(text, "yes"))
        return true;
      if (Utils.CompareInvariant(text, "false") || Utils.CompareInvariant(text, "no"))
        return false;
      throw new ArgumentException(ErrorMessages.GetString("InvalidConnectionOptionValue", keyword));
    }

    protected int ConvertValueToInt32(string keyword, int defaultValue)
    {
      string value = (string)parsetable[keyword];
      if (value == null)
        return defaultValue;

      int result;
      if (!int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
        throw new ArgumentException(ErrorMessages.GetString("InvalidConnectionOptionValue", keyword));
      return result;
    }

    #endregion

    /// <summary>
    /// True when the string has no password or allows it to persist (Persist Security Info).
    /// </summary>
    internal bool HasPersistablePassword
    {
      get
      {
        if (!parsetable.ContainsKey(PasswordKey))
          return true;
        return ConvertValueToBoolean(PersistSecurityInfoKey, false);
      }
    }

    /// <summary>
    /// Drops the keyword and all its synonyms from this instance and returns the connection
    /// string without them.
    /// </summary>
    public string Remove(string keyword)
    {
      string canonical = GetCanonicalName(keyword);
      if (canonical == null || !parsetable.ContainsKey(canonical))
        return usersConnectionString;

      parsetable.Remove(canonical);
      for (int i = keys.Count - 1; i >= 0; i--)
      {
        if (GetCanonicalName((string)keys[i]) == canonical)
        {
          keys.RemoveAt(i);
          values.RemoveAt(i);
        }
      }
      StringBuilder builder = new StringBuilder();
      for (int i = 0; i < keys.Count; i++)
        System.Data.Common.DbConnectionStringBuilder.AppendKeyValuePair(builder, (string)keys[i], (string)values[i], useOdbcRules);
      usersConnectionString = builder.ToString();
      return usersConnectionString;
    }

    /// <summary>
    /// The connection string as given, without the password when hidePassword is set and the
    /// password may not persist.
    /// </summary>
    public abstract string UsersConnectionString(bool hidePassword);

    public abstract bool Enlist { get; }

    public abstract bool TransactionScopeLocal { get; }

    public abstract bool ValidateConnection { get; }

    public override string ToString()
    {
      return usersConnectionString;
    }

    public override int GetHashCode()
    {
      int hash = 0;
      foreach (DictionaryEntry entry in parsetable)
        hash ^= entry.Key.GetHashCode() ^ ((string)entry.Value ?? "").ToLowerInvariant().GetHashCode();
      return hash;
    }
  }
}
