/*
 * Extends ADO.NET with provider helpers that mostly stand alone rather than calling one another.
 * The adapter sends each reader-based fill through one overridable LoadTable. Its FillPage opens a
 * closed connection only for the length of the call, and its schema fills remove column length
 * limits. The lexer classes hold shared static code tables whose ranges stay apart: symbols
 * 1001–1010, keywords 2001–2034, and quote or comment markers 10001–10009. The property descriptor
 * maps a designer property onto a DbConnectionStringBuilder key, and the converter lets designers
 * rebuild ProxyOptions through its four-argument constructor.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Text;
using System.ComponentModel;

namespace Devart.Common
{
	#region DbDataAdapter

  /// <summary>
  /// Base abstract adapter class for the SQL server.
  /// </summary>
  /// <seealso cref="System.Data.Common.DataAdapter"/>
  [System.Runtime.InteropServices.ComVisible(true)]
  public abstract class DbDataAdapter : System.Data.Common.DbDataAdapter, System.Data.IDbDataAdapter
  {
    /// <summary>
    /// Internal entry point used to fill a table from an already open reader. The cast requires the
    /// reader to be a DbDataReader, or an InvalidCastException is thrown. Going through the virtual
    /// LoadTable lets a subclass change how every reader-based fill loads rows.
    /// </summary>
    internal int FillFromReader(DataTable table, IDataReader dataReader)
    {
      return LoadTable(table,(DbDataReader)dataReader);
    }

    /// <summary>
    /// Runs Fill method of underlying classes.
    /// </summary>
    /// <param name="table">a <see cref="T:DataTable"/>where reading result must be saved.</param>
    /// <param name="dataReader"><see cref="T:DbDataReader"/> instance prepared to read.</param>
    protected virtual int LoadTable(DataTable table,  DbDataReader dataReader)
    {
      // Delegates to DataAdapter.Fill(DataTable, IDataReader), which reads the remaining rows of
      // the current result and returns how many rows were added to the table.
      return base.Fill(table, dataReader);
    }

    /// <summary>
    /// Reads part of result set into provided <see cref="T:DataTable">dataTable</see>,
    /// starting from provided position and the number of records provided.
    /// </summary>
    /// <param name="dataTable">A <see cref="T:DataTable"/> to place records in.</param>
    /// <param name="startRecord">Number of the first record to return.</param>
    /// <param name="maxRecords">Number of the maximum records to return.</param>
    /// <returns>Number of the records returned.</returns>
    public int FillPage(DataTable dataTable, int startRecord, int maxRecords)
    {
      // Default behavior leaves the connection as the caller had it. The value changes only when
      // this method opens the connection itself.
      CommandBehavior cb = CommandBehavior.Default;
	    // SelectCommand must be a DbCommandBase, because paging is done by its ExecutePageReader
	    // rather than by the adapter skipping rows.
	    DbCommandBase c = (DbCommandBase)SelectCommand;
	    // Only a closed connection is opened here. An already open connection stays open after the
	    // call, and a command with no connection runs with Default behavior.
	    if (c.Connection != null && c.Connection.State == ConnectionState.Closed)
	    {
        c.Connection.Open();
        cb = CommandBehavior.CloseConnection;
      }
      DbDataReader reader = null;
      try
      {
        // startRecord and maxRecords are passed unchanged to the command, which decides how the
        // page is produced.
        reader = c.ExecutePageReader(cb, startRecord, maxRecords);
        // The returned count comes from LoadTable, so it is the number of rows added to dataTable
        // for this page.
        return LoadTable(dataTable, reader);
      }
      finally
      {
        // This runs even when ExecutePageReader or LoadTable throws, so the reader is always
        // closed. With CloseConnection, the connection this method opened is closed too, also
        // when no reader was returned.
        if (reader != null)
          reader.Close();
        else if (cb == CommandBehavior.CloseConnection)
          c.Connection.Close();
      }
    }

	  /// <summary>
	  /// After the base builds schema tables from the reader, every column of each returned table
	  /// loses its length limit.
	  /// </summary>
	  protected override DataTable[] FillSchema(DataSet dataSet, SchemaType schemaType, string srcTable, IDataReader dataReader)
	  {
	    DataTable[] res = base.FillSchema(dataSet, schemaType, srcTable, dataReader);
	    FillSchemaInternal(res);
	    return res;
	  }

	  /// <summary>
	  /// The length limits are removed from the table passed in, while the value returned is
	  /// whatever the base FillSchema produced.
	  /// </summary>
	  protected override DataTable FillSchema(DataTable dataTable, SchemaType schemaType, IDataReader dataReader)
	  {
	    DataTable res = base.FillSchema(dataTable, schemaType, dataReader);
      FillSchemaInternal(new DataTable[]{dataTable});
	    return res;
	  }

	  /// <summary>
	  /// -1 is the DataColumn value for no maximum length, and any column type accepts it. Later
	  /// edits to string columns are therefore not rejected for exceeding the length the schema
	  /// reported. An empty array leaves nothing to change.
	  /// </summary>
	  private void FillSchemaInternal(DataTable[] tables)
	  {
      foreach (DataTable table in tables)
      {
        foreach (DataColumn column in table.Columns)
          column.MaxLength = -1;
      }
	  }
  }
  #endregion DbDataAdapter

	#region ConnectionLostEventArgs
  /// <summary>
  /// Provide arguments for ConnectionLost event.
  /// </summary>
  [System.Runtime.InteropServices.ComVisible(true)]
  public class ConnectionLostEventArgs : EventArgs
  {
    /// <summary>
    /// These three values describe what happened and are fixed at construction.
    /// </summary>
    private readonly object component;
    private readonly ConnectionLostCause cause;

    private readonly int attemptNumber;
    /// <summary>
    /// RetryMode and Context stay writable through their properties. A handler that changes them
    /// alters this same object, which the raiser can read after the event returns.
    /// </summary>
    private RetryMode retryMode;
    private ConnectionLostContext context;

    /// <summary>
    /// Initializes new ConnectionLostEventArgs object with provided params.
    /// </summary>
    /// <param name="component">Component which reports problems with connection.</param>
    /// <param name="cause">Cause, the connection is lost by</param>
    /// <param name="context">Point in connection lifecycle where the connection is lost.</param>
    /// <param name="retryMode">Retry mode to use when trying to restore the connection.</param>
    /// <param name="attemptNumber">Ordinal number of attempt to restore the connection.</param>
    public ConnectionLostEventArgs(object component, ConnectionLostCause cause, ConnectionLostContext context, RetryMode retryMode, int attemptNumber)
    {
      // Arguments are stored as given, with no validation. A null component or a zero
      // attemptNumber is kept unchanged.
      this.component = component;
      this.retryMode = retryMode;
      this.attemptNumber = attemptNumber;
      this.cause = cause;
      this.context = context;
    }

    /// <summary>
    /// Returns component which reports about lost connection.
    /// </summary>
    public object Component { get { return component; } }

    /// <summary>
    /// Returns the caause by which connection is lost.
    /// </summary>
    public ConnectionLostCause Cause { get { return cause; } }

    /// <summary>
    /// Returns the ordinal number of the attempt to restore lost connection.
    /// </summary>
    public int AttemptNumber { get { return attemptNumber; } }

    /// <summary>
    /// Retry mode which will be used to try restore the connection. Can be changed by event consumers.
    /// </summary>
    public RetryMode RetryMode { get { return retryMode; } set { retryMode = value; } }

    /// <summary>
    /// Returns point in connection lifecycle where the connection is lost or sets point of connection lifecycle
    /// from which the retry must be started.
    /// </summary>
    public ConnectionLostContext Context { get { return context; } set { context = value; } }
  }
  #endregion ConnectionLostEventArgs

  #region CommonLexem
  /// <summary>
  /// Shared lexer constants. The 10001–10009 markers sit above both TokenCodes ranges, so they
  /// cannot be mistaken for a symbol or keyword code.
  /// </summary>
  [System.Runtime.InteropServices.ComVisible(true)]
  public class CommonLexem
  {
    /// <summary>
    /// Both tables start empty and are public static fields, so every user shares and may change
    /// them. With the default Hashtable comparer, lookups are case-sensitive, unlike the TokenCodes
    /// tables.
    /// </summary>
    public static Hashtable symbols = new Hashtable();
    public static Hashtable keywords = new Hashtable();

    public const int StringQuote = 10001;
    public const int IdentQuote = 10002;
    public const int IdentQuoteBegin = 10003;
    public const int IdentQuoteEnd = 10004;
    public const int InlineComment = 10005;
    public const int CommentBegin = 10006;
    public const int CommentEnd = 10007;
    public const int IdentPrefix = 10008;
    public const int CommentExtBegin = 10009;
  }
  #endregion CommonLexem

  #region ValueConverter2
	/// <summary>
	/// The private constructor below prevents instances, so the class is used only through its
	/// static methods.
	/// </summary>
	internal sealed class ValueConverter2
	{
    private ValueConverter2() { }

    #region Conversion routines

    /// <summary>
    /// Strings are matched against true, yes, false and no, first as given and then trimmed. For
    /// example, " yes " fails the first test and then matches "yes" after trimming, giving true.
    /// Any other object goes through IConvertible.
    /// </summary>
    internal static bool ToBoolean(object value)
    {
      Utils.CheckArgumentNull(value, "value");
      
      string svalue = value as string;
      if (svalue != null)
      {
        if (Utils.CompareInvariant(svalue, "true") ||
            Utils.CompareInvariant(svalue, "yes"))
          return true;
        if (Utils.CompareInvariant(svalue, "false") ||
            Utils.CompareInvariant(svalue, "no"))
          return false;

        string trimmed = svalue.Trim();
        if (Utils.CompareInvariant(trimmed, "true") ||
            Utils.CompareInvariant(trimmed, "yes"))
          return true;
        if (Utils.CompareInvariant(trimmed, "false") ||
            Utils.CompareInvariant(trimmed, "no"))
          return false;

        // Reached only when no word matched. bool.Parse accepts true or false in any case with
        // surrounding whitespace. Other text such as "1" throws FormatException, which leaves this
        // method unwrapped because it is outside the try.
        return bool.Parse(svalue);
      }
      try
      {
        // A null provider means the current culture's format is used. For numbers, zero gives
        // false and any other value gives true, for example 5 gives true.
        return ((IConvertible)value).ToBoolean(null);
      }
      catch (Exception ex)
      {
        // Objects that are not IConvertible, or refuse the conversion, end up here. The original
        // exception is kept as the inner exception.
        throw new InvalidOperationException(
          ErrorMessages.GetString("ConvertFailed", value.GetType(), typeof(bool)), ex);
      }
    }

    internal static int ToInt32(object value)
    {
      Utils.CheckArgumentNull(value, "value");

      try
      {
        // Floating-point values are rounded to the nearest integer, with halves going to the even
        // neighbour: 2.5 gives 2 and 3.5 gives 4. Out-of-range values such as a long above
        // Int32.MaxValue raise OverflowException, which is wrapped below. Strings are parsed with
        // the current culture.
        return ((IConvertible)value).ToInt32(null);
      }
      catch (Exception ex)
      {
        throw new InvalidOperationException(
          ErrorMessages.GetString("ConvertFailed", value.GetType(), typeof(int)), ex);
      }
    }

    internal static string ToText(object value)
    {
      Utils.CheckArgumentNull(value, "value");

      try
      {
        // Any IConvertible value is formatted with the current culture. Other objects fail the
        // cast and are wrapped below rather than falling back to ToString().
        return ((IConvertible)value).ToString(null);
      }
      catch (Exception ex)
      {
        throw new InvalidOperationException(
          ErrorMessages.GetString("ConvertFailed", value.GetType(), typeof(string)), ex);
      }
    }
    #endregion
	}
  #endregion ValueConverter2

  #region PositionedToken
  /// <summary>
  /// The line and position values still go to the base constructor unchanged. Only StartOffset,
  /// EndOffset and Length are answered from the column values.
  /// </summary>
  internal class PositionedToken : Token
  {
    private readonly int posEndOnLine;
    private readonly int posStartOnLine;

    /// <summary>
    /// startColumn and endColumn replace the base offsets. Length is their difference, e.g.
    /// startColumn 4 and endColumn 10 give 6.
    /// </summary>
    public PositionedToken(TokenType type, object val, int startLine, int endLine, int startPosition, int endPosition, int lineCount, int startColumn, int endColumn)
      : base(type, val, startLine, endLine, startPosition, endPosition, lineCount)
    {
      this.posStartOnLine = startColumn;
      this.posEndOnLine = endColumn;
    }

    public override int StartOffset { get { return posStartOnLine; } }

    public override int EndOffset { get { return posEndOnLine; } }

    public override int Length { get { return posEndOnLine - posStartOnLine; } }
  }
  #endregion PositionedToken
  #region TokenCodes
  /// <summary>
  /// Symbols use codes 1001–1010 and keywords 2001–2034. The static constructor registers each of
  /// these constants exactly once, under its text.
  /// </summary>
  internal class TokenCodes
  {
    public const int Asterisk = 1001;
    public const int EqualSign = 1002;
    public const int Colon = 1003;
    public const int Comma = 1004;
    public const int Minus = 1005;
    public const int Dot = 1006;
    public const int Slash = 1007;
    public const int CloseParen = 1008;
    public const int OpenParen = 1009;
    public const int Semicolon = 1010;
    public const int From = 2001;
    public const int Where = 2002;
    public const int Order = 2003;
    public const int By = 2004;
    public const int Group = 2005;
    public const int Union = 2006;
    public const int As = 2007;
    public const int All = 2008;
    public const int Distinct = 2009;
    public const int Unique = 2010;
    public const int On = 2011;
    public const int Inner = 2012;
    public const int Left = 2013;
    public const int Right = 2014;
    public const int Outer = 2015;
    public const int Join = 2016;
    public const int Cross = 2017;
    public const int Null = 2018;
    public const int Or = 2019;
    public const int And = 2020;
    public const int Into = 2021;
    public const int Having = 2022;
    public const int Full = 2023;
    public const int Using = 2024;
    public const int Alter = 2025;
    public const int Create = 2026;
    public const int Drop = 2027;
    public const int Select = 2028;
    public const int Insert = 2029;
    public const int Delete = 2030;
    public const int Update = 2031;
    public const int With = 2032;
    public const int Commit = 2033;
    public const int Rollback = 2034;

    /// <summary>
    /// Public static fields filled once by the static constructor. Code that adds to them later
    /// changes the lookup for every user.
    /// </summary>
    public static Hashtable SymbolCodes;
    public static Hashtable KeywordCodes;

    static TokenCodes()
    {
      // With the invariant ignore-case comparer, "select", "Select" and "SELECT" all find code
      // 2028.
      SymbolCodes = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
      KeywordCodes = new Hashtable(StringComparer.InvariantCultureIgnoreCase);

      // Hashtable.Add throws on a key that is already present. A repeated entry here would fail
      // the static constructor, and the first use of TokenCodes would then raise
      // TypeInitializationException.
      SymbolCodes.Add("*", Asterisk);
      SymbolCodes.Add("=", EqualSign);
      SymbolCodes.Add(":", Colon);
      SymbolCodes.Add(",", Comma);
      SymbolCodes.Add("-", Minus);
      SymbolCodes.Add(".", Dot);
      SymbolCodes.Add("/", Slash);
      SymbolCodes.Add("(", OpenParen);
      SymbolCodes.Add(")", CloseParen);
      SymbolCodes.Add(";", Semicolon);

      KeywordCodes.Add("SELECT", Select);
      KeywordCodes.Add("INSERT", Insert);
      KeywordCodes.Add("DELETE", Delete);
      KeywordCodes.Add("UPDATE", Update);
      KeywordCodes.Add("WITH", With);
      KeywordCodes.Add("COMMIT", Commit);
      KeywordCodes.Add("ROLLBACK", Rollback);

      KeywordCodes.Add("ALTER", Alter);
      KeywordCodes.Add("CREATE", Create);
      KeywordCodes.Add("DROP", Drop);

      // Multi-word clauses such as ORDER BY and GROUP BY are registered as separate words, so a
      // tokenizer sees them as two codes.
      KeywordCodes.Add("FROM", From);
      KeywordCodes.Add("WHERE", Where);
      KeywordCodes.Add("ORDER", Order);
      KeywordCodes.Add("BY", By);
      KeywordCodes.Add("GROUP", Group);
      KeywordCodes.Add("UNION", Union);
      KeywordCodes.Add("AS", As);
      KeywordCodes.Add("ALL", All);
      KeywordCodes.Add("DISTINCT", Distinct);
      KeywordCodes.Add("UNIQUE", Unique);
      KeywordCodes.Add("INNER", Inner);
      KeywordCodes.Add("FULL", Full);
      KeywordCodes.Add("LEFT", Left);
      KeywordCodes.Add("RIGHT", Right);
      KeywordCodes.Add("OUTER", Outer);
      KeywordCodes.Add("CROSS", Cross);
      KeywordCodes.Add("JOIN", Join);
      KeywordCodes.Add("NULL", Null);
      KeywordCodes.Add("OR", Or);
      KeywordCodes.Add("ON", On);
      KeywordCodes.Add("AND", And);
      KeywordCodes.Add("INTO", Into);
      KeywordCodes.Add("HAVING", Having);
      KeywordCodes.Add("USING", Using);
    }
}
  #endregion

  #region ConnectionStringPropertyDescriptor2
    /// <summary>
    /// Exposes one connection string option as a designer property. Values are read and written
    /// under the DisplayName key of a DbConnectionStringBuilder, not under the property Name. For
    /// any other component, getters return null or false and setters do nothing.
    /// </summary>
    internal class ConnectionStringPropertyDescriptor2 : PropertyDescriptor
    {
      private System.Type componentType;
      private System.Type propertyType;
      private bool isReadOnly;
      /// <summary>
      /// Defaults to false. Only when it is set through SetPersistOnChange do SetValue and
      /// ResetValue call OnValueChanged.
      /// </summary>
      private bool persistOnChange;
      public ConnectionStringPropertyDescriptor2(string propName, System.Type componentType, System.Type propType, bool isReadOnly, Attribute[] attrs)
        : base(propName, attrs)
      {
        this.componentType = componentType;
        this.propertyType = propType;
        this.isReadOnly = isReadOnly;
        // Starts from the base display name; the first DisplayNameAttribute in attrs then replaces
        // it. attrs must not be null, because the loop reads its Length.
        this.displayName = base.DisplayName;
        for (int i=0; i<attrs.Length; i++)
        {
          Attribute attr = attrs[i];
          if (attr is DisplayNameAttribute)
          {
            this.displayName = ((DisplayNameAttribute)attr).DisplayName;
            break;
          }
        }
      }

      /// <summary>
      /// True only while the builder holds the key, so resetting means removing an option that is
      /// present.
      /// </summary>
      public override bool CanResetValue(object component)
      {
        DbConnectionStringBuilder builder = component as DbConnectionStringBuilder;
        return builder != null && builder.ShouldSerialize(this.DisplayName);
      }

      public override object GetValue(object component)
      {
        DbConnectionStringBuilder builder = component as DbConnectionStringBuilder;
        object value;
        // A missing key gives null rather than a default value, so an option that was never set
        // reads as null.
        if (builder != null && builder.TryGetValue(this.DisplayName, out value))
        {
          return value;
        }
        return null;
      }
      
      public override void ResetValue(object component)
      {
        DbConnectionStringBuilder builder = component as DbConnectionStringBuilder;
        if (builder != null)
        {
          // Removing the key returns the option to the builder's default and drops it from the
          // connection string.
          builder.Remove(this.DisplayName);
          if (GetPersistOnChange())
          {
            OnValueChanged(builder);
          }
        }
      }

      public override void SetValue(object component, object val)
      {
        DbConnectionStringBuilder builder = component as DbConnectionStringBuilder;
        if (builder == null)
        {
          return;
        }
        // Setting null on a DbConnectionStringBuilder removes the key, so an empty string, like
        // null, clears the option instead of storing an empty value.
        if (PropertyType == typeof(string) && val != null && val.Equals(String.Empty))
          val = null;

        // The assignment uses DisplayName as the key, like the other accessors. Setting null here
        // removes the option instead of storing a value.
        builder[this.DisplayName] = val;

        // Notification comes after the write, so an override of OnValueChanged sees the new value
        // in the builder.
        if (GetPersistOnChange())
          OnValueChanged(builder);
      }

      // Can be overridden in child classes
      protected virtual void OnValueChanged(DbConnectionStringBuilder builder)
      {
      }

      /// <summary>
      /// Uses the same test as CanResetValue, so an option is serialized exactly when it is present
      /// in the builder.
      /// </summary>
      public override bool ShouldSerializeValue(object component)
      {
        DbConnectionStringBuilder builder = component as DbConnectionStringBuilder;
        return builder != null && builder.ShouldSerialize(this.DisplayName);
      }

      public override System.Type ComponentType
      {
        get { return this.componentType; }
      }
      public override bool IsReadOnly
      {
        get { return this.isReadOnly; }
      }
      public override System.Type PropertyType
      {
        get { return this.propertyType; }
      }

      /// <summary>
      /// Read by SetValue and ResetValue on every change. The value is not set by the constructor,
      /// only by SetPersistOnChange.
      /// </summary>
      internal bool GetPersistOnChange()
      {
        return persistOnChange;
      }

      internal void SetPersistOnChange(bool value)
      {
        persistOnChange = value;
      }

      string displayName;
      public override string DisplayName
      {
        get { return this.displayName; }
      }
    }
  #endregion

  #region ProxyOptionsConverter
  /// <summary>
  /// Lets designers serialize a ProxyOptions value as a constructor call, in addition to the
  /// expandable property grid behavior inherited from the base.
  /// </summary>
  internal class ProxyOptionsConverter : ExpandableObjectConverter
  {
    public override bool CanConvertTo(ITypeDescriptorContext context, System.Type destinationType)
    {
      if (destinationType == typeof(System.ComponentModel.Design.Serialization.InstanceDescriptor))
        return true;
      return base.CanConvertTo(context, destinationType);
    }

    public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, System.Type destinationType)
    {
      // A null destination type raises ArgumentException here, before any conversion is attempted.
      if (destinationType == null)
        throw new ArgumentException("Invalid destination type");
      if (destinationType == typeof(System.ComponentModel.Design.Serialization.InstanceDescriptor) && value is ProxyOptions)
      {
        ProxyOptions opt = (ProxyOptions)value;
        // The constructor is looked up by its exact signature (string, int, string, string) on
        // each call. When it is not found, or value is not ProxyOptions, the base converter
        // handles the request.
        System.Reflection.ConstructorInfo c = typeof(ProxyOptions).GetConstructor(new System.Type[] { typeof(string), typeof(int), typeof(string), typeof(string) });
        if (c != null)
          return new System.ComponentModel.Design.Serialization.InstanceDescriptor(c, new object[] { opt.Host, opt.Port, opt.User, opt.Password });
      }
      return base.ConvertTo(context, culture, value, destinationType);
    }
  }
  #endregion ProxyOptionsConverter

  #region ProxyException
    /// <summary>
  /// Exception in work with proxy server
  /// </summary>

  [Serializable()]
  [System.Runtime.InteropServices.ComVisible(true)]
  public class ProxyException : Exception
  {
    /// <summary>
    /// Create ProxyException instance
    /// </summary>
    public ProxyException(string message) : base(message)
    { }

    /// <summary>
    /// Create ProxyException instance
    /// </summary>
    public ProxyException(Exception inner) : base(inner.Message)
    { }

    /// <summary>
    /// Create ProxyException instance
    /// </summary>
    protected ProxyException(System.Runtime.Serialization.SerializationInfo info,
      System.Runtime.Serialization.StreamingContext context) :
      base(info, context)
    { }

  }
  #endregion
}
