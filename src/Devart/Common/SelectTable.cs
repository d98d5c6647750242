/*
 * Represents one entry of a FROM list: either a named table with optional database, schema and
 * alias, or a subquery with an alias, plus optional join text around it. Every public setter calls
 * MarkChanged, which flags the node so the owning statement rebuilds its text. ToString produces
 * the SQL fragment that PgSqlSelectStatement.RegenerateQuery joins with commas. Public
 * constructors set both positions to -1, which the collection indexer reads as "not tied to source
 * text".
 */
namespace Devart.Common
{
  sealed class SelectTable : SelectStatementNode
  {
    /// <summary>
    /// Passes empty strings for the other parts, so ToString renders only the name.
    /// </summary>
    public SelectTable(string name)
      : this(string.Empty, string.Empty, name, string.Empty)
    { }

    public SelectTable(string schema, string name, string alias)
      : this(string.Empty, schema, name, alias, null, -1, -1)
    { }
    public SelectTable(string database, string schema, string name, string alias)
      : this(database, schema, name, alias, null, -1, -1)
    { }

    /// <summary>
    /// The start and end positions locate the entry in the statement text; -1 means it has no place
    /// there.
    /// </summary>
    internal SelectTable(
      string database, string schema, string name, string alias, string subQuery
      , int startPosition, int endPosition)
    {
      FDatabase = database;
      FSchema = schema;
      FName = name;
      FAlias = alias;
      FSubQuery = subQuery;
      StartPosition = startPosition;
      EndPosition = endPosition;
    }

    private string FDatabase;
    private string FSchema;
    private string FName;
    private string FAlias;
    private string FSubQuery;
    /// <summary>
    /// Join clause text is written before the table and join condition text after it.
    /// </summary>
    internal string joinClauseText;
    internal string joinConditionText;


    public string Database
    {
      get { return FDatabase; }
      set { FDatabase = value; MarkChanged(); }
    }

    public string Schema
    {
      get { return FSchema; }
      set { FSchema = value; MarkChanged(); }
    }

    public string Name
    {
      get { return FName; }
      set { FName = value; MarkChanged(); }
    }

    public string Alias
    {
      get { return FAlias; }
      set { FAlias = value; MarkChanged(); }
    }

    public string SubQuery
    {
      get { return FSubQuery; }
      set
      {
        // A non-null subquery clears database, name and schema but keeps the alias; assigning null
        // clears nothing.
        FSubQuery = value;
        if (FSubQuery != null)
          FDatabase = FName = FSchema = null;
        MarkChanged();
      }
    }

    public string JoinClause
    { get { return joinClauseText; } set { joinClauseText = value; MarkChanged(); } }
    public string JoinCondition
    { get { return joinConditionText; } set { joinConditionText = value; MarkChanged(); } }

    public override string ToString()
    {
      // Null instead of an empty string, so appending it adds nothing when there is no alias.
      string a = (Utils.IsEmpty(FAlias)) ? null : " " + FAlias;

      string result = "";
      if (!Utils.IsEmpty(FSubQuery))
      {
        result = FSubQuery + a;
        if (!Utils.IsEmpty(joinClauseText))
          result = joinClauseText + " " + result + " " + joinConditionText;
        return result;
      }

      // With database "d", schema "s", name "t" and alias "x" this gives "d.s.t x"; the database
      // is added only when a schema is present, so "d" with no schema gives "t x".
      result = (Utils.IsEmpty(FSchema)) ? FName + a : FSchema + "." + FName + a;
      if (!Utils.IsEmpty(FSchema) && !Utils.IsEmpty(FDatabase))
        result = FDatabase + "." + result;

      if (!Utils.IsEmpty(joinClauseText))
        result = joinClauseText + " " + result + " " + joinConditionText;
      return result;
    }

    public override bool Equals(object obj)
    {
      if (obj == null || GetType() != obj.GetType())
        return false;

      SelectTable t = (SelectTable)obj;
      // Only alias, name, schema and database are compared; subquery and join texts do not take
      // part.
      return t.FAlias == FAlias
          && t.FName == FName
          && t.FSchema == FSchema
          && t.FDatabase == FDatabase
      ;
    }

    public override int GetHashCode()
    {
      // Nulls hash to 0, and the same four fields as Equals are combined with XOR.
      return Hash(FDatabase) ^ Hash(FSchema) ^ Hash(FName) ^ Hash(FAlias);
    }

    private static int Hash(string value)
    {
      return value == null ? 0 : value.GetHashCode();
    }
  }
}
