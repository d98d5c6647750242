using System;
using System.ComponentModel;
using System.Collections;
using System.Runtime.InteropServices;

using ErrorMessages = Devart.Common.ErrorMessages;
using LocalizedDescription = Devart.Common.LocalizedDescriptionAttribute;

namespace Devart.Data.PostgreSql
{
  /// <summary>
  /// Provides a simple way to create and manage the contents of connection strings used by the <see cref="PgSqlConnection"/> class.
  /// </summary>
  [ComVisible(true)]
  public class PgSqlConnectionStringBuilder : Devart.Common.DbConnectionStringBuilder
  {
    /// <summary>
    /// Each value is an index into _Keywords, so the numbers must match that array's order.
    /// Charset2 is 6 and Unicode2 is 5 because "Unicode" comes before "Character Set" in the array.
    /// Clear and Values cast 0..Length-1 to this enum, so the values must stay contiguous from 0.
    /// </summary>
    private enum Keyword
    {
      UserId = 0,
      Password = 1,
      Host = 2,
      Port = 3,
      Database = 4,
      Charset = 6,
      Unicode = 5,
      Protocol = 7,
      ConnectionTimeout = 8,
      DefaultCommandTimeout = 9,
      Pooling = 10,
      MinPoolSize = 11,
      MaxPoolSize = 12,
      ConnectionLifetime = 13,
      Schema = 16,
      PersistSecurityInfo = 14,
      IntegratedSecurity = 15,
      Enlist = 17,
      TransactionScopeLocal = 18,
      UnpreparedExecute = 19,
      ValidateConnection = 20,
    }

    #region Fields

    /// <summary>
    /// Holds the canonical keyword names in enum order. The builder always stores entries in the
    /// base dictionary under these names, whatever alias the caller used.
    /// </summary>
    private static readonly string[] _Keywords;
    /// <summary>
    /// Maps every accepted spelling, canonical names and aliases alike, to its Keyword.
    /// </summary>
    private static readonly Hashtable _KeywordsMap;
    private bool _Pooling;
    private int _MinPoolSize;
    private int _MaxPoolSize;
    private int _ConnectionLifetime;
    private string _UserId;
    private string _Password;
    private string _Host;
    private string _Database;
    private int _Port;
    private int _ConnectionTimeout;
    private int _DefaultCommandTimeout;
    private string _Charset;
    private bool _Unicode;
    private ProtocolVersion _Protocol;
    private string _Schema;
    private bool _KerberosPersistSecurityInfo;
    private bool _KerberosIntegratedSecurity;
    private bool _Enlist;
    private bool _TransactionScopeLocal;


    private bool _UnpreparedExecute;
    private bool _ValidateConnection;
    #endregion

    #region Constructors

    static PgSqlConnectionStringBuilder()
    {
      // Entry order must match the Keyword values. For example, _Keywords[16] must be "Schema"
      // because Schema is 16.
      _Keywords = new string[] {
        "User Id",
        "Password",
        "Host",
        "Port",
        "Database",
        "Unicode",
        "Character Set",
        "Protocol",
        "Connection Timeout",
        "Default Command Timeout",
        "Pooling",
        "Min Pool Size",
        "Max Pool Size",
        "Connection Lifetime",
        "Persist Security Info",
        "Integrated Security",
        "Schema",
        "Enlist",
        "Transaction Scope Local",
        "Unprepared Execute",
        "Validate Connection",
      };

      // Lookups ignore case, so "HOST" and "host" both resolve to Host2. The initial capacity is
      // only a hint, and the table grows past it. Adding the same name twice, even in a different
      // case, would throw here.
      Hashtable hash = new Hashtable(22, StringComparer.InvariantCultureIgnoreCase);
      hash.Add("User Id", Keyword.UserId);
      hash.Add("UserId", Keyword.UserId);
      hash.Add("Password", Keyword.Password);
      hash.Add("Host", Keyword.Host);
      hash.Add("Database", Keyword.Database);
      hash.Add("Port", Keyword.Port);
      hash.Add("Connection Timeout", Keyword.ConnectionTimeout);
      hash.Add("Default Command Timeout", Keyword.DefaultCommandTimeout);
      hash.Add("Character Set", Keyword.Charset);
      hash.Add("Unicode", Keyword.Unicode);
      hash.Add("Protocol", Keyword.Protocol);
      hash.Add("Pooling", Keyword.Pooling);
      hash.Add("Min Pool Size", Keyword.MinPoolSize);
      hash.Add("Max Pool Size", Keyword.MaxPoolSize);
      hash.Add("Connection Lifetime", Keyword.ConnectionLifetime);
      // These aliases resolve to the same keyword as the canonical name. The value is still
      // written under the canonical name, so "server=x" and "Host=x" produce the same entry.
      hash.Add("user", Keyword.UserId);
      hash.Add("uid", Keyword.UserId);
      hash.Add("pwd", Keyword.Password);
      hash.Add("data source", Keyword.Host);
      hash.Add("server", Keyword.Host);
      hash.Add("connect timeout", Keyword.ConnectionTimeout);
      hash.Add("charset", Keyword.Charset);
      hash.Add("Schema", Keyword.Schema);
      hash.Add("initial schema", Keyword.Schema);
      hash.Add("Persist Security Info", Keyword.PersistSecurityInfo);
      hash.Add("Integrated Security", Keyword.IntegratedSecurity);
      hash.Add("IntegratedSecurity", Keyword.IntegratedSecurity);
      hash.Add("Enlist", Keyword.Enlist);
      hash.Add("Transaction Scope Local", Keyword.TransactionScopeLocal);
      hash.Add("TransactionScopeLocal", Keyword.TransactionScopeLocal);
      hash.Add("UnpreparedExecute", Keyword.UnpreparedExecute);
      hash.Add("Unprepared Execute", Keyword.UnpreparedExecute);
      hash.Add("Validate Connection", Keyword.ValidateConnection);
      hash.Add("ValidateConnection", Keyword.ValidateConnection);

      _KeywordsMap = hash;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PgSqlConnectionStringBuilder"/> class.
    /// </summary>
    public PgSqlConnectionStringBuilder() : this(null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PgSqlConnectionStringBuilder"/> class.
    /// </summary>
    /// <param name="connectionString">A connection string to use for initialization.</param>
    public PgSqlConnectionStringBuilder(string connectionString)
    {
      // These defaults must equal the ones in DoReset so that a fresh builder and a cleared one
      // agree. The fields are assigned directly rather than through the properties, so no default
      // is written into the connection string.
      _Pooling = true;
      _MinPoolSize = 0;
      _MaxPoolSize = 100;
      _ConnectionLifetime = 0;
      _UserId = "";
      _Password = "";
      _Host = "";
      _Database  = "";
      _Port = 5432;
      _ConnectionTimeout = 15;
      _DefaultCommandTimeout = 30;
      _Charset = "";
      _Unicode = false;
      _Protocol = ProtocolVersion.Undefined;
      _Schema = String.Empty;
      _KerberosPersistSecurityInfo = false;
      _KerberosIntegratedSecurity = false;
      _Enlist = true;
      _TransactionScopeLocal = false;
      _UnpreparedExecute = false;
      _ValidateConnection = false;

      // A null or empty string leaves every default untouched. Otherwise the base parser runs and
      // each pair goes through the indexer setter.
      if ((connectionString != null) && connectionString != "")
        ConnectionString = connectionString;
    }
    #endregion

    #region Methods

  /// <summary>
  /// Clears the <see cref="PgSqlConnectionStringBuilder"/> instance and resets all properties to their default values.
  /// </summary>
  public override void Clear()
    {
      // The base dictionary is emptied first, then every field is reset. This relies on the enum
      // covering 0.._Keywords.Length-1 with no gaps.
      base.Clear();

      for (int i = 0; i < _Keywords.Length; ++i)
        DoReset((Keyword)i);
    }

    internal void ClearDescriptors()
    {
      ClearPropertyDescriptors();
    }

    /// <summary>
    /// Determines whether the <see cref="PgSqlConnectionStringBuilder"/> contains a specific key.
    /// </summary>
    /// <param name="keyword"> The key to check for.</param>
    public override bool ContainsKey(string keyword)
    {
      Devart.Common.Utils.CheckArgumentNull(keyword, "keyword");

      // This is true for any accepted spelling, alias included, even when the key has never been
      // set.
      return _KeywordsMap.ContainsKey(keyword);
    }

    /// <summary>
    /// Indicates whether the current <see cref="PgSqlConnectionStringBuilder"/>
    /// is equivalent to the specified instance of <see cref="PgSqlConnectionStringBuilder"/>.
    /// </summary>
    /// <param name="connectionStringBuilder">The <see cref="PgSqlConnectionStringBuilder"/> to compare with the current instance of <see cref="PgSqlConnectionStringBuilder"/></param>
    /// <param name="loginOnly">if <b>loginOnly</b> is <b>false</b> - compares all properties of both instances,
    /// else - only <b>Password</b>, <b>UserId</b>, <b>Host</b>, <b>Port</b> and <b>Database</b> properties are compared.</param>
    /// <returns><b>true</b> if connection strings are equivalent, otherwise <b>false</b>.</returns>
    public override bool EquivalentTo(Devart.Common.DbConnectionStringBuilder connectionStringBuilder, bool loginOnly)
    {
      // The types must match exactly, so an instance of a derived builder type is never equivalent
      // to this one.
      if (connectionStringBuilder.GetType() != typeof(PgSqlConnectionStringBuilder))
        return false;

      PgSqlConnectionStringBuilder csb = (PgSqlConnectionStringBuilder)connectionStringBuilder;

      // In login mode only the password, user, host, port and database are compared. The password
      // is compared with ==, while the other three strings go through Utils.Compare.
      if (loginOnly) {
        return this.Password == csb.Password && Devart.Common.Utils.Compare(this.UserId, csb.UserId, true) &&
          Devart.Common.Utils.Compare(this.Host, csb.Host, true) && this.Port == csb.Port &&
          Devart.Common.Utils.Compare(this.Database, csb.Database, true);
      }
      else
        return base.EquivalentTo(connectionStringBuilder);
    }

    /// <summary>
    /// This returns the field, which holds the default when the key was never set, so it never
    /// reports a key as absent.
    /// </summary>
    private object DoGetValue(Keyword value)
    {
      switch (value)
      {
        case Keyword.UserId: return UserId;
        case Keyword.Password: return Password;
        case Keyword.Host: return Host;
        case Keyword.Database: return Database;
        case Keyword.Port: return Port;
        case Keyword.ConnectionTimeout: return ConnectionTimeout;
        case Keyword.DefaultCommandTimeout: return DefaultCommandTimeout;
        case Keyword.Charset: return Charset;
        case Keyword.Unicode: return Unicode;
        case Keyword.Protocol: return Protocol;
        case Keyword.Pooling: return Pooling;
        case Keyword.MinPoolSize: return MinPoolSize;
        case Keyword.MaxPoolSize: return MaxPoolSize;
        case Keyword.ConnectionLifetime: return ConnectionLifetime;
        case Keyword.Schema: return _Schema;
        case Keyword.PersistSecurityInfo : return PersistSecurityInfo;
        case Keyword.IntegratedSecurity : return IntegratedSecurity;
        case Keyword.Enlist : return Enlist;
        case Keyword.TransactionScopeLocal : return TransactionScopeLocal;
        case Keyword.UnpreparedExecute: return UnpreparedExecute;
        case Keyword.ValidateConnection: return ValidateConnection;
      }
      // This is reached only for a Keyword with no case above. The message uses the canonical name
      // from _Keywords.
      throw new NotSupportedException(ErrorMessages.GetString("KeywordNotSupported", _Keywords[(int)value]));
    }

    /// <summary>
    /// This copies the descriptor's attributes so the rebuilt descriptor keeps them, including
    /// PasswordPropertyText on Password.
    /// </summary>
    private Attribute[] PropertyAttributesToArray(AttributeCollection attributes)
    {
      Attribute[] attrs = new Attribute[attributes.Count];
      attributes.CopyTo(attrs, 0);
      return attrs;
    }

    /// <summary>
    /// This resolves an alias to its Keyword. An unknown name throws NotSupportedException instead
    /// of returning false.
    /// </summary>
    private Keyword GetIndex(string keyword)
    {
      Devart.Common.Utils.CheckArgumentNull(keyword, "keyword");
      object value;
      if (Devart.Common.Utils.TryGetValue(_KeywordsMap, keyword, out value))
        return (Keyword)value;

      throw new NotSupportedException(ErrorMessages.GetString("KeywordNotSupported", keyword));
    }

    /// <exclude/>
    protected override void GetProperties(Hashtable propertyDescriptors)
    {
      // Only "Integrated Security", "Password" and "User Id" get a custom descriptor; every other
      // property is skipped. The third argument, true, excludes custom type descriptors.
      PropertyDescriptorCollection propDescriptors = TypeDescriptor.GetProperties(this, true);
      foreach (PropertyDescriptor propertyDescriptor in propDescriptors)
      {
        bool implicitToAdo = false;
        bool isReadOnly = false;
        string displayName = propertyDescriptor.DisplayName;
        if (displayName == "Integrated Security")
        {
          // Integrated Security keeps the original read-only state and is the only one that raises
          // change notification. Password and User Id are always editable.
          implicitToAdo = true;
          isReadOnly = propertyDescriptor.IsReadOnly;
        }
        else if (displayName == "Password" || displayName == "User Id")
        {
          isReadOnly = false;
        }
        else
          continue;

        Devart.Common.ConnectionStringPropertyDescriptor newPropertyDescriptor = new Devart.Common.ConnectionStringPropertyDescriptor(
          propertyDescriptor.Name,
          propertyDescriptor.ComponentType,
          propertyDescriptor.PropertyType,
          isReadOnly,
          PropertyAttributesToArray(propertyDescriptor.Attributes));

        newPropertyDescriptor.SetNotifyOnChange(implicitToAdo);

        // Entries are keyed by display name, which is also the canonical keyword.
        propertyDescriptors[displayName] = newPropertyDescriptor;
      }

      // The base pass runs after the custom entries have been placed in the table.
      base.GetProperties(propertyDescriptors);
    }

    /// <summary>
    /// Removes the specified key from the <see cref="PgSqlConnectionStringBuilder"/> instance.
    /// </summary>
    /// <param name="keyword"> The key to remove.</param>
    /// <returns>true if key existed, otherwise false.</returns>
    public override bool Remove(string keyword)
    {
      Devart.Common.Utils.CheckArgumentNull(keyword, "keyword");
      object value;
      if (Devart.Common.Utils.TryGetValue(_KeywordsMap, keyword, out value))
      {
        // The entry is stored under the canonical name, so an alias such as "pwd" must be
        // translated before removal. The field is then reset so the getter reports the default
        // again.
        base.Remove(_Keywords[(int)value]);
        DoReset((Keyword)value);
        return true;
      }
      // An unknown keyword returns false here, whereas the indexer throws for one.
      return false;
    }

    /// <summary>
    /// Every default here must match the constructor. A Keyword with no case throws.
    /// </summary>
    private void DoReset(Keyword index)
    {
      switch (index)
      {
        case Keyword.Pooling:
          _Pooling = true;
          break;
        case Keyword.MinPoolSize:
          _MinPoolSize = 0;
          break;
        case Keyword.MaxPoolSize:
          _MaxPoolSize = 100;
          break;
        case Keyword.ConnectionLifetime:
          _ConnectionLifetime = 0;
          break;
        case Keyword.UserId:
          _UserId = "";
          break;
        case Keyword.Password:
          _Password = "";
          break;
        case Keyword.Host:
          _Host = "";
          break;
        case Keyword.Database:
          _Database = "";
          break;
        case Keyword.Port:
          _Port = 5432;
          break;
        case Keyword.ConnectionTimeout:
          _ConnectionTimeout = 15;
          break;
        case Keyword.DefaultCommandTimeout:
          _DefaultCommandTimeout = 30;
          break;
        case Keyword.Charset:
          _Charset = "";
          break;
        case Keyword.Unicode:
          _Unicode = false;
          break;
        case Keyword.Protocol:
          _Protocol = ProtocolVersion.Undefined;
          break;
        case Keyword.PersistSecurityInfo:
          _KerberosPersistSecurityInfo = false;
          break;
        case Keyword.IntegratedSecurity:
          _KerberosIntegratedSecurity = false;
          break;
        case Keyword.Enlist:
          _Enlist = true;
          break;
        case Keyword.TransactionScopeLocal:
          _TransactionScopeLocal = false;
          break;
        case Keyword.Schema:
          _Schema = "";
          break;
        case Keyword.UnpreparedExecute:
          _UnpreparedExecute = false;
          break;
        case Keyword.ValidateConnection:
          _ValidateConnection = false;
          break;
        default:
          throw new NotSupportedException(ErrorMessages.GetString("KeywordNotSupported", _Keywords[(int)index]));
      }
    }

    /// <summary>
    /// A bool is stored as text, for example "True" or "False".
    /// </summary>
    private void SetValue(string keyword, bool value)
    {
      base[keyword] = value.ToString(null);
    }

    private void SetValue(string keyword, int value)
    {
      // An int is stored as text, for example Port 5432 becomes "5432".
      base[keyword] = value.ToString((IFormatProvider)null);
    }

    private void SetValue(string keyword, string value)
    {
      // A null string throws before anything is written, so the base entry and the field stay as
      // they were.
      Devart.Common.Utils.CheckArgumentNull(value, keyword);
      base[keyword] = value;
    }

    /// <summary>
    /// Determines whether the connection string builder contains a specific key, and, if so, gets a value indicating whether it
    /// is appropriate to include value for this key into the <see cref="PgSqlConnectionStringBuilder"/> .
    /// </summary>
    /// <param name="keyword"> The key to check for.</param>
    public override bool ShouldSerialize(string keyword)
    {
      Devart.Common.Utils.CheckArgumentNull(keyword, "keyword");
      object value;
      // An alias is checked under its canonical name, because that is the only form kept in the
      // base dictionary. An unknown key returns false rather than throwing.
      if (Devart.Common.Utils.TryGetValue(_KeywordsMap, keyword, out value))
        return base.ShouldSerialize(_Keywords[(int)value]);
      return false;
    }

    /// <summary>
    /// When overridden in a derived class, retrieves a value corresponding to the supplied key from the <see cref="DbConnectionStringBuilder"/>
    /// </summary>
    /// <remarks>
    /// If keyword does not exist in the connection string builder, function ignores
    /// the <i>out</i> parameter, returns false, and <b>PgSqlConnectionStringBuilder</b> does not
    /// add the specified key and value to the connection string.
    /// </remarks>
    /// <param name="keyword"> The key of the item to retrieve. </param>
    /// <param name="value">When this method returns, contains the value assigned to keyword,
    /// if the requested key is found; otherwise, a null reference (Nothing in Visual Basic).
    /// This parameter is passed uninitialized, if keyword is not found in the connection string builder.</param>
    /// <returns>This method returns true if keyword was found in PgSqlConnectionStringBuilder instance,
    /// otherwise false.</returns>
    public override bool TryGetValue(string keyword, out object value)
    {
      object index;
      // Unlike ContainsKey on the base dictionary, this succeeds for every known keyword and
      // yields its current or default value. A null keyword is not checked here.
      if (Devart.Common.Utils.TryGetValue(_KeywordsMap, keyword, out index))
      {
        value = DoGetValue((Keyword)index);
        return true;
      }
      else
      {
        value = null;
        return false;
      }
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets an <see cref="ICollection"/> containing the keys of the <see cref="PgSqlConnectionStringBuilder"/>.
    /// </summary>
    public override ICollection Keys
    {
      // This returns the fixed canonical list regardless of which keys are set. The order matches
      // Values.
      get { return _Keywords; }
    }

    /// <summary>
    /// Gets an <see cref="ICollection"/> containing the values of the <see cref="PgSqlConnectionStringBuilder"/>.
    /// </summary>
    public override ICollection Values
    {
      get
      {
        // The element at i is the value for _Keywords[i], so Keys and Values line up pairwise.
        object[] array = new object[_Keywords.Length];
        for (int i = 0; i < _Keywords.Length; ++i)
          array[i] = DoGetValue((Keyword)i);
        return array;
      }
    }

    internal static ProtocolVersion ParseProtocol(object value)
    {
      // An enum value passes through unchanged. Any other input is treated as text,
      // case-insensitively.
      if (value is ProtocolVersion)
        return (ProtocolVersion)value;

      // "" and "undefined" give Undefined, "2"/"ver20" give Ver20, and "3"/"ver30" give Ver30.
      // Anything else throws ArgumentException.
      switch (Devart.Common.ValueConverter.ToText(value).ToLower())
      {
        case "":
        case "undefined":
          return ProtocolVersion.Undefined;
        case "2":
        case "ver20":
          return ProtocolVersion.Ver20;
        case "3":
        case "ver30":
          return ProtocolVersion.Ver30;
        default:
          throw new ArgumentException(ErrorMessages.GetString("InvalidProtocol"));
      }
    }

    /// <summary>
    /// This is the inverse of ParseProtocol. Undefined is written as "", which ParseProtocol maps
    /// back to Undefined, so the value round-trips.
    /// </summary>
    internal static string FormatProtocol(ProtocolVersion value)
    {
      switch (value)
      {
        case ProtocolVersion.Undefined:
          return "";
        case ProtocolVersion.Ver20:
          return "2";
        case ProtocolVersion.Ver30:
          return "3";
        default:
          throw new System.ArgumentException(ErrorMessages.GetString("InvalidProtocolValue"));
      }
    }

    /// <summary>
    /// Gets or sets the value associated with the specified key. In C#, this property is the indexer.
    /// </summary>
    /// <value> The value associated with the specified key.</value>
    /// <param name="keyword"> The key of the item to get or set.</param>
    /// <remarks>
    /// If the value of the key is Null, <b>this</b> remove's the key.
    /// </remarks>
    /// <exception cref="NotSupportedException">
    /// If the specified key is not supported, this exception is generated.
    /// </exception>

    public override object this[string keyword]
    {
      get
      {
        Keyword index = GetIndex(keyword);
        return DoGetValue(index);
      }
      set
      {
        // Assigning null removes the key and resets its default; it never stores null.
        if (value != null)
        {
          // GetIndex throws for an unknown keyword before any conversion. Each case converts the
          // value and then goes through the property setter, so the base entry and the field are
          // updated together.
          switch (GetIndex(keyword))
          {
            case Keyword.Pooling:
              Pooling = Devart.Common.ValueConverter.ToBoolean(value);
              return;
            case Keyword.MinPoolSize:
              MinPoolSize = Devart.Common.ValueConverter.ToInt32(value);
              return;
            case Keyword.MaxPoolSize:
              MaxPoolSize = Devart.Common.ValueConverter.ToInt32(value);
              return;
            case Keyword.ConnectionLifetime:
              ConnectionLifetime = Devart.Common.ValueConverter.ToInt32(value);
              return;
            case Keyword.UserId:
              UserId = Devart.Common.ValueConverter.ToText(value);
              return;
            case Keyword.Password:
              Password = Devart.Common.ValueConverter.ToText(value);
              return;
            case Keyword.Host:
              Host = Devart.Common.ValueConverter.ToText(value);
              return;
            case Keyword.Database:
              Database = Devart.Common.ValueConverter.ToText(value);
              return;
            case Keyword.Port:
              Port = Devart.Common.ValueConverter.ToInt32(value);
              return;
            case Keyword.ConnectionTimeout:
              ConnectionTimeout = Devart.Common.ValueConverter.ToInt32(value);
              return;
            case Keyword.DefaultCommandTimeout:
              DefaultCommandTimeout = Devart.Common.ValueConverter.ToInt32(value);
              return;
            case Keyword.Charset:
              Charset = Devart.Common.ValueConverter.ToText(value);
              return;
            case Keyword.Unicode:
              Unicode = Devart.Common.ValueConverter.ToBoolean(value);
              return;
            case Keyword.Protocol:
              Protocol = ParseProtocol(value);
              return;
            case Keyword.Schema:
              Schema = Devart.Common.ValueConverter.ToText(value);
              return;
            case Keyword.PersistSecurityInfo:
              PersistSecurityInfo = Devart.Common.ValueConverter.ToBoolean(value);
              return;
            case Keyword.IntegratedSecurity:
              IntegratedSecurity = Devart.Common.ValueConverter.ToBoolean(value);
              return;
            case Keyword.Enlist:
              Enlist = Devart.Common.ValueConverter.ToBoolean(value);
              return;
            case Keyword.TransactionScopeLocal:
              TransactionScopeLocal = Devart.Common.ValueConverter.ToBoolean(value);
              return;
            case Keyword.UnpreparedExecute:
              UnpreparedExecute = Devart.Common.ValueConverter.ToBoolean(value);
              return;
            case Keyword.ValidateConnection:
              ValidateConnection = Devart.Common.ValueConverter.ToBoolean(value);
              return;
          }
          // This is reached only for a Keyword the switch does not handle.
          throw new NotSupportedException(ErrorMessages.GetString("KeywordNotSupported", keyword));
        }
        Remove(keyword);
      }
    }

    /// <summary>
    /// Gets a value indicating whether the <see cref="PgSqlConnectionStringBuilder"/> has a fixed size.
    /// </summary>
    [Browsable(false)]
    public override bool IsFixedSize
    {
      // The keyword set is fixed by _Keywords, and names outside _KeywordsMap are rejected.
      get { return true; }
    }

    /// <summary>
    /// Gets or sets a value indicating whether connection pooling will be used.
    /// If it is true, upon closing the connection
    /// is not destroyed, but returned to the pool for future use.
    /// Connections are pooled against the connection string.
    /// </summary>
    [Category("Pooling"), LocalizedDescription("DbConnectionString_Pooling"), DisplayName("Pooling"), RefreshProperties(RefreshProperties.All)]
    public bool Pooling
    {
      get { return _Pooling; }
      // Each setter writes the base entry first, then the field. If the write throws, the field
      // keeps its old value.
      set { SetValue("Pooling", value); _Pooling = value; }
    }

    /// <summary>
    /// Gets or sets the minimum number of pooled connection allowed.
    /// </summary>
    [Category("Pooling"), LocalizedDescription("DbConnectionString_MinPoolSize"), DisplayName("Min Pool Size"), RefreshProperties(RefreshProperties.All)]
    public int MinPoolSize
    {
      get { return _MinPoolSize; }
      set { SetValue("Min Pool Size", value); _MinPoolSize = value; }
    }

    /// <summary>
    /// Gets or sets the maximum number of connections allowed in the pool.
    /// </summary>
    [Category("Pooling"), LocalizedDescription("DbConnectionString_MaxPoolSize"), DisplayName("Max Pool Size"), RefreshProperties(RefreshProperties.All)]
    public int MaxPoolSize
    {
      get { return _MaxPoolSize; }
      set { SetValue("Max Pool Size", value); _MaxPoolSize = value; }
    }

    /// <summary>
    /// Gets or sets the lifetime (in seconds) of the connection.
    /// When a connection is returned to the pool, its creation time is compared
    /// with the current time and the connection is destroyed,
    /// if that time span (in seconds) exceeds the value specified by Connection Lifetime (0 - endless lifetime).
    /// </summary>
    [Category("Pooling"), LocalizedDescription("DbConnectionString_ConnectionLifetime"), DisplayName("Connection Lifetime"), RefreshProperties(RefreshProperties.All)]
    public int ConnectionLifetime
    {
      get { return _ConnectionLifetime; }
      set { SetValue("Connection Lifetime", value); _ConnectionLifetime = value; }
    }

    /// <summary>
    /// Gets or sets the user name used to open the connection.
    /// </summary>
    [Category("Security"), LocalizedDescription("DbConnectionString_UserId"), DisplayName("User Id"), RefreshProperties(RefreshProperties.All)]
    public string UserId
    {
      get { return _UserId; }
      set { SetValue("User Id", value); _UserId = value;}
    }
    /// <summary>
    /// Gets or sets the password for the user account.
    /// </summary>
    [Category("Security"), LocalizedDescription("DbConnectionString_Password"), DisplayName("Password"), PasswordPropertyText(true), RefreshProperties(RefreshProperties.All)]
    public string Password
    {
      get { return _Password; }
      set { SetValue("Password", value); _Password = value; }
    }

    /// <summary>
    /// Gets or sets the name of the computer running PostgreSQL Server.
    /// </summary>
    [Category("Source"), LocalizedDescription("DbConnectionString_Host"), DisplayName("Host"), RefreshProperties(RefreshProperties.All)]
    public string Host
    {
      get { return _Host; }
      set { SetValue("Host", value); _Host = value; }
    }

    /// <summary>
    /// Gets or sets the name of the database.
    /// </summary>
    [Category("Source"), LocalizedDescription("DbConnectionString_Database"), DisplayName("Database"), RefreshProperties(RefreshProperties.All)]
    public string Database
    {
      get { return _Database; }
      set { SetValue("Database", value); _Database = value; }
    }

    /// <summary>
    /// Gets or sets the TCP port number PostgreSQL Server to connect to.
    /// </summary>
    [Category("Source"), LocalizedDescription("DbConnectionString_Port"), DisplayName("Port"), DefaultValue(5432), RefreshProperties(RefreshProperties.All)]
    public int Port
    {
      get { return _Port; }
      set { SetValue("Port", value); _Port = value; }
    }

    /// <summary>
    /// Gets or sets a value indicating the length of time (in seconds) to wait for a
    /// connection to PostgreSQL Server before terminating the attempt and generating an error.
    /// </summary>
    [Category("Initialization"), LocalizedDescription("DbConnectionString_ConnectionTimeout"), DisplayName("Connection Timeout"), RefreshProperties(RefreshProperties.All)]
    public int ConnectionTimeout
    {
      get { return _ConnectionTimeout; }
      set { SetValue("Connection Timeout", value); _ConnectionTimeout = value; }
    }

    /// <summary>
    /// Gets or sets a value indicating the default wait time (in seconds) upon attempting to execute a command.
    /// This value applies until <see cref="PgSqlCommand.CommandTimeout"/> property is explicitly set.
    /// </summary>
    [Category("Initialization"), LocalizedDescription("DbConnectionString_DefaultCommandTimeout"), DisplayName("Default Command Timeout"), RefreshProperties(RefreshProperties.All)]
    public int DefaultCommandTimeout
    {
      get { return _DefaultCommandTimeout; }
      set { SetValue("Default Command Timeout", value); _DefaultCommandTimeout = value; }
    }

    /// <summary>
    /// Gets or sets the encoding of the client.
    /// </summary>
    [Category("Initialization"), LocalizedDescription("DbConnectionString_CharSet"), DisplayName("Character Set"), RefreshProperties(RefreshProperties.All)]
    public string Charset
    {
      get { return _Charset; }
      set { SetValue("Character Set", value); _Charset = value; }
    }

    /// <summary>
    /// Gets or sets the value indicating version of the protocol used to connect to the server.
    /// </summary>
    [RefreshProperties(RefreshProperties.All)]
    [Category("Initialization"), LocalizedDescription("DbConnectionString_Protocol"), DisplayName("Protocol")]
    public ProtocolVersion Protocol
    {
      get { return _Protocol; }
      // FormatProtocol runs first, so a value it does not recognise throws and leaves both the
      // entry and the field unchanged.
      set { SetValue("Protocol", FormatProtocol(value)); _Protocol = value; }
    }

    /// <summary>
    /// Gets or sets a value indicating if the Unicode format should be used to transfer parameters to the database.
    /// </summary>
    [Category("Initialization"),
    LocalizedDescription("DbConnectionString_Unicode"),
    DisplayName("Unicode"),
    RefreshProperties(RefreshProperties.All)]
    public bool Unicode
    {
      get { return _Unicode; }
      set { SetValue("Unicode", value); _Unicode = value; }
    }

    /// <summary>
    /// Gets or sets the initial schema, that will be searched when an unqualified name is used.
    /// </summary>
    [Category("Source"), LocalizedDescription("DbConnectionString_InitialSchema"), DisplayName("Schema"), RefreshProperties(RefreshProperties.All)]
    public string Schema
    {
      get { return _Schema; }
      set { SetValue("Schema", value); _Schema = value; }
    }

    /// <summary>
    /// The getter and setter read and write _KerberosPersistSecurityInfo under this keyword.
    /// </summary>
    [Category("Security"), LocalizedDescription("DbConnectionString_PersistSecurityInfo"), DisplayName("Persist Security Info"), RefreshProperties(RefreshProperties.All)]
    public bool PersistSecurityInfo
    {
      get { return _KerberosPersistSecurityInfo; }
      set { SetValue("Persist Security Info", value); _KerberosPersistSecurityInfo = value; }
    }

    /// <summary>
    /// Gets or sets a value indicating whether integrated security is to be used when connecting to the database.
    /// </summary>
    [Category("Security"), LocalizedDescription("PgSqlConnectionString_IntegratedSecurity"), DisplayName("Integrated Security"), RefreshProperties(RefreshProperties.All)]
    public bool IntegratedSecurity
    {
      get { return _KerberosIntegratedSecurity; }
      set { SetValue("Integrated Security", value); _KerberosIntegratedSecurity = value; }
    }

    /// <summary>
    /// Gets or sets value indicating whether connections created by
    /// <b>PgSqlConnection</b> automatically enlist in the calling thread's
    /// transaction, if any.
    /// In order to support transaction scopes this option
    /// must be set to <see langword="true"/>.
    /// </summary>
    [Category("Initialization"), LocalizedDescription("DbConnectionString_Enlist"), DisplayName("Enlist"), RefreshProperties(RefreshProperties.All)]
    public bool Enlist
    {
      get { return _Enlist; }
      set { SetValue("Enlist", value); _Enlist = value; }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the <see cref="PgSqlConnection"/> uses local or distributed transactions.
    /// </summary>
    [Category("Initialization"), LocalizedDescription("DbConnectionString_TransactionScopeLocal"), DisplayName("Transaction Scope Local"), RefreshProperties(RefreshProperties.All)]
    public bool TransactionScopeLocal
    {
      get { return _TransactionScopeLocal; }
      set { SetValue("Transaction Scope Local", value); _TransactionScopeLocal = value; }
    }

    /// <summary>
    /// Gets or sets a value indicating
    /// whether the query should be prepared at server in cases when it is possible or like an unprepared
    /// statement otherwise.
    /// </summary>
    [RefreshProperties(RefreshProperties.All), DisplayName("Unprepared Execute"), Category("Initialization"), LocalizedDescription("PgSqlConnectionString_UnpreparedExecute")]
    public bool UnpreparedExecute
    {
      get
      {
        return this._UnpreparedExecute;
      }
      set
      {
        this.SetValue("Unprepared Execute", value);
        this._UnpreparedExecute = value;
      }
    }

    /// <summary>
    /// Gets or sets a value that determines whether the connection to PostgreSQL Server should be validated when the connection is opened.
    /// </summary>
    [Category("Initialization"), LocalizedDescription("DbConnectionString_ValidateConnection"), DisplayName("Validate Connection"), RefreshProperties(RefreshProperties.All)]
    public bool ValidateConnection
    {
      get { return _ValidateConnection; }
      set { this.SetValue("Validate Connection", value); _ValidateConnection = value; }
    }

    /// <summary>
    /// This lets a designer turn a builder into an InstanceDescriptor, so code serialization emits
    /// a constructor call with the connection string.
    /// </summary>
    internal sealed class ConnectionStringBuilderConverter : ExpandableObjectConverter
    {
      /// <exclude/>
      public ConnectionStringBuilderConverter()
      {
      }

      /// <exclude/>
      public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
      {
        // InstanceDescriptor is claimed before deferring to the base, because the expandable base
        // converter does not report support for it.
        if (typeof(System.ComponentModel.Design.Serialization.InstanceDescriptor) == destinationType)
          return true;
        return base.CanConvertTo(context, destinationType);
      }

      /// <exclude/>
      public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value,
          Type destinationType)
      {
        if (destinationType == null)
          throw new ArgumentNullException("destinationType");

        if (typeof(System.ComponentModel.Design.Serialization.InstanceDescriptor) == destinationType)
        {
          PgSqlConnectionStringBuilder connectionString = value as PgSqlConnectionStringBuilder;
          // A value that is not this builder type falls through to the base conversion.
          if (connectionString != null)
            return ConvertToInstanceDescriptor(connectionString);
        }
        return base.ConvertTo(context, culture, value, destinationType);
      }

      private System.ComponentModel.Design.Serialization.InstanceDescriptor ConvertToInstanceDescriptor(PgSqlConnectionStringBuilder value)
      {
        // The (string) constructor is chosen, so the whole state must survive through
        // ConnectionString alone.
        Type[] constructorArgumentTypes = new Type[] { typeof(string) };
        object[] constructorArgumentValues = new object[] { value.ConnectionString };
        System.Reflection.ConstructorInfo constructor = typeof(PgSqlConnectionStringBuilder).GetConstructor(constructorArgumentTypes);

        return new System.ComponentModel.Design.Serialization.InstanceDescriptor(constructor, constructorArgumentValues);
      }
    }
    #endregion
  }
}
