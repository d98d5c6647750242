namespace Devart.Common
{
  /// <summary>
  /// A column of the select, GROUP BY or ORDER BY list. Positions of -1 mean it is not tied to the
  /// parsed text.
  /// </summary>
  sealed class SelectColumn : SelectStatementNode
  {

    /// <summary>
    /// Initializes a new instance of the SelectItem class with specified column
    /// </summary>

    public SelectColumn(string name)
      : this(string.Empty, string.Empty, string.Empty, name, string.Empty)
    {
    }

    /// <summary>
    /// Initializes a new instance of the SelectItem class with specified column and table
    /// </summary>
    public SelectColumn(string schema, string table, string name, string alias)
      : this(string.Empty, schema, table, name, alias, null, -1, -1)
    { }

    /// <summary>
    /// Initializes a new instance of the SelectItem class with specified column, table and database
    /// </summary>
    public SelectColumn(string database, string schema, string table, string name, string alias)
      : this(database, schema, table, name, alias, null, -1, -1)
    { }

    /// <summary>
    /// Internal constructor
    /// </summary>

    internal SelectColumn(string database, string schema, string table, string name
      , string alias, string expression, int startPosition, int endPosition)
    {
      FDatabase = database;
      FSchema = schema;
      FTable = table;
      FName = name;
      FExpression = expression;
      StartPosition = startPosition;
      EndPosition = endPosition;
      FAlias = alias;
    }

    #region fields

    private string FDatabase;
    private string FSchema;
    private string FTable;
    private string FName;
    private string FAlias;
    private string FExpression;

    #endregion

    #region propeties

    /// <summary>
    /// Database that contains column
    /// </summary>
    public string Database
    {
      get { return FDatabase; }
      set { FDatabase = value; MarkChanged(); }
    }

    /// <summary>
    /// Schema that contains column
    /// </summary>
    public string Schema
    {
      get { return FSchema; }
      set { FSchema = value; MarkChanged(); }
    }

    /// <summary>
    /// Table that contains column
    /// </summary>
    public string Table
    {
      get { return FTable; }
      set { FTable = value; MarkChanged(); }
    }

    /// <summary>
    /// Name of column
    /// </summary>
    public string Name
    {
      get { return FName; }
      set { FName = value; MarkChanged(); }
    }

    /// <summary>
    /// Alias of column
    /// </summary>
    public string Alias
    {
      get { return FAlias; }
      set { FAlias = value; MarkChanged(); }
    }

    /// <summary>
    /// Expression
    /// </summary>
    public string Expression
    {
      get { return FExpression; }
      set
      {
        // A non-null expression clears all name parts. The alias stays.
        FExpression = value;
        if (FExpression != null)
        {
          FName = FTable = FSchema = FDatabase = null;
        }
        MarkChanged();
      }
    }

    #endregion

    /// <summary>
    /// Uses a plain space before the alias instead of " AS ".
    /// </summary>
    public override string ToString()
    {
      return Render(" ");
    }


    /// <summary>
    /// The alias is added only when AsKeyword is non-null and the alias is non-empty. Concatenating
    /// the null tm adds nothing.
    /// </summary>
    internal override string Render(string AsKeyword)
    {
      string tm = (AsKeyword != null && !Utils.IsEmpty(FAlias)) ? AsKeyword + FAlias : null;

      // An expression takes precedence, and the name parts are ignored.
      if (!Utils.IsEmpty(Expression))
        return FExpression + tm;

      tm = FName + tm;

      // Schema and database are added only when a table is set. Table "t", schema "s", name "c",
      // alias "x" and " AS " give "s.t.c AS x".
      if (!Utils.IsEmpty(FTable))
      {
        tm = FTable + '.' + tm;

        if (!Utils.IsEmpty(FSchema))
          tm = FSchema + '.' + tm;

        if (!Utils.IsEmpty(FDatabase))
          tm = FDatabase + '.' + tm;
      }

      return tm;
    }

    /// <summary>
    /// Expression is not compared. Two expression columns with equal alias and name parts are
    /// equal.
    /// </summary>
    public override bool Equals(object obj)
    {
      if (obj == null || GetType() != obj.GetType())
        return false;

      SelectColumn c = (SelectColumn)obj;
      return c.FAlias == FAlias
          && c.FName == FName
          && c.FSchema == FSchema
          && c.FTable == FTable
          && c.FDatabase == FDatabase
      ;
    }

    public override int GetHashCode()
    {
      // Uses the same fields as Equals, with null hashing to 0, so equal columns hash alike.
      return Hash(FDatabase) ^ Hash(FSchema) ^ Hash(FTable)
          ^ Hash(FName) ^ Hash(FAlias);
    }

    private static int Hash(string value)
    {
      return value == null ? 0 : value.GetHashCode();
    }
  }
}
