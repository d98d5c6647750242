/*
 * Parses a PostgreSQL SELECT and writes changes back into its text, specialising the shared
 * SelectStatement engine. Parsing runs through TryParse, which stores the lexer flags before
 * ParseStatement so that CreateLexer can use them, and the overrides add PostgreSQL rules: a
 * trailing semicolon, LIMIT/OFFSET, set operators and the ONLY keyword. After the statement is
 * edited, PrepareColumns either patches the parsed text in place or rebuilds it from the column
 * and table lists. The LIMIT clause keeps its own start and end positions within FText, and its
 * setter rewrites the text to match.
 */
using System;
using System.Collections;
using System.Text;
using System.Data;
using Devart.Common;

namespace Devart.Data.PostgreSql
{
  internal sealed class PgSqlSelectStatement : SelectStatement
  {
    /// <summary>
    /// Parsed or assigned LIMIT/OFFSET clause; its positions point into FText.
    /// </summary>
    private LimitClause FLimit;
    /// <summary>
    /// Read by CreateLexer, so it must be set before parsing starts.
    /// </summary>
    private LexerBehavior FLexerBehavior;

    /// <summary>
    /// The LIMIT id is treated specially only once. RemoveSkippedToken deletes it from this list
    /// on first use, so later calls for the same id go to the base class.
    /// </summary>
    ArrayList skippedOnceIds = new System.Collections.ArrayList(new int[] { ReservedWordCatalog.Limit });

    /// <summary>
    /// Double quotes are the identifier delimiters; the collections' quoted Add overloads use them,
    /// turning t into "t".
    /// </summary>
    public PgSqlSelectStatement()
      : base("\"", "\"")
    { }

    public static bool TryParse(string text, ParserBehavior behavior, out PgSqlSelectStatement statement)
    {
      // This entry point adds QuotedString and turns macro parsing off, unlike Parse.
      return TryParse(
        text, behavior
        , LexerBehavior.OmitBlank | LexerBehavior.OmitComment | LexerBehavior.QuotedString | LexerBehavior.QuotedIdent | LexerBehavior.HandleEscaping, false
        , out statement
      );
    }

    private static bool TryParse(string text, ParserBehavior behavior, LexerBehavior lexerBehavior, bool parseMacros, out PgSqlSelectStatement statement)
    {
      statement = new PgSqlSelectStatement();
      // Set before ParseStatement, which builds its lexer from these flags.
      statement.FLexerBehavior = lexerBehavior;

      statement.FText = text;
      statement.FParseMacros = parseMacros;
      return statement.ParseStatement(behavior);
    }

    public static PgSqlSelectStatement Parse(string text, ParserBehavior behavior)
    {
      return ParseInternal(
        text, behavior
        , LexerBehavior.OmitBlank | LexerBehavior.OmitComment | LexerBehavior.QuotedIdent | LexerBehavior.HandleEscaping
      );
    }

    /// <summary>
    /// A failed parse becomes an InvalidOperationException instead of a false result.
    /// </summary>
    internal static PgSqlSelectStatement ParseInternal(string text, ParserBehavior behavior, LexerBehavior lexerBehavior)
    {
      PgSqlSelectStatement statement;
      if (TryParse(text, behavior, lexerBehavior, true, out statement))
        return statement;
      else
        throw new InvalidOperationException("Result can not be false");
    }

    protected override object CreateLexer()
    {
      Lexer Lexer = new Lexer(this.FText, ReservedWordCatalog.PureParse, ReservedWordCatalog.MultiStatement, this.FLexerBehavior);
      // The invariant culture's decimal separator is used, so numeric literals such as 1.5 lex the
      // same under any locale.
      Lexer.DecimalSeparator = System.Globalization.NumberFormatInfo.InvariantInfo.NumberDecimalSeparator;
      return Lexer;
    }

    protected override bool ParseStatementEnd(object LexerBase)
    {
      Lexer Lexer = (Lexer)LexerBase;
      // A single trailing semicolon is consumed before the check for what follows.
      if (Lexer.Current.Type == TokenType.Symbol && Lexer.Current.ToString() == ";")
        Lexer.GetNextToken();
      // An empty current token means input ended, which counts as a valid end.
      if (Lexer.Current.ToString() != "")
        switch (Lexer.Current.Id)
        {
          case TokenCodes.Union:
          case TokenCodes.Having:
          case ReservedWordCatalog.For:
          case ReservedWordCatalog.Except:
          case ReservedWordCatalog.Intersect:
          case ReservedWordCatalog.Fetch:
            // Only the keyword itself is consumed; the statement is accepted without parsing the
            // rest.
            Lexer.GetNextToken();
            break;

          case ReservedWordCatalog.Offset:
          case ReservedWordCatalog.Limit:
            // Both OFFSET and LIMIT start a LimitClause; its parse result replaces any earlier
            // FLimit.
            FLimit = LimitClause.Parse(Lexer);
            Lexer.GetNextToken();
            break;

          default:
            // Any other token after the statement is reported as an error and fails the parse.
            return SetError("SelectStatement_EndExpected");
        }

      return true;
    }

    /// <summary>
    /// Runs only when the current token is WHERE (WhereIsAlreadyGot) or HAVING; otherwise returns true
    /// without moving. It stops on the listed keywords and does not consume them.
    /// </summary>
    protected override bool SkipToClauseEnd(object LexerBase, bool WhereIsAlreadyGot)
    {
      Lexer Lexer = (Lexer)LexerBase;
      Token Token;
      Token = Lexer.Current;
      // first element of where
      if (Token.Id == (WhereIsAlreadyGot ? TokenCodes.Where : TokenCodes.Having))
      {
        bool End = true;
        // Depth is held in a byte; in the default unchecked context a 256th nested open wraps it
        // to zero.
        byte CountBrackets = 0;
        string stopWord = string.Empty;
        Token = Lexer.GetNextToken();
        while (End)
        {
          // Reaching the end of input finishes the clause with success, even with brackets still
          // open.
          if (Token.Type == TokenType.End)
            return true;
          switch (Token.Type)
          {
            case TokenType.Keyword:
              if (CountBrackets == 0)
                switch (Token.Id)
                {
                  case TokenCodes.Having:
                  case ReservedWordCatalog.For:
                  case ReservedWordCatalog.Offset:
                  case ReservedWordCatalog.Limit:
                    return true;

                  // After ORDER or GROUP at depth zero, the loop stops once the next token reads
                  // "BY" in any case. Current is then left on the token before BY.
                  case TokenCodes.Order:
                  case TokenCodes.Group:
                    stopWord = "BY";
                    break;
                }

              break;

            case TokenType.Symbol:
              // OpenParen opens a level and CloseParen closes one. A close at depth zero means unbalanced
              // input and fails the parse.
              if (Token.Id == TokenCodes.OpenParen)
                CountBrackets++;
              else if (Token.Id == TokenCodes.CloseParen && (CountBrackets--) == 0) //закрывающая скобка
                return SetError("Error occurred while parsing condition: invalid parentheses count.");
              break;
          }
          // checking additional statements
          if (stopWord.Length != 0 && Lexer.PeekNextToken().Value is string
                                   && string.Compare(stopWord, (string)Lexer.PeekNextToken().Value, true) == 0)
            return true;
          // Advance only after the stop-word check, so a BY lookahead leaves Current on ORDER or
          // GROUP.
          Token = Lexer.GetNextToken();
        }
      }
      return true;
    }

    /// <summary>
    /// Every id except LIMIT and FOR may be skipped.
    /// </summary>
    protected override bool IsSkippableToken(int LexerId)
    {
      return LexerId != ReservedWordCatalog.Limit && LexerId != ReservedWordCatalog.For;
    }

    protected override bool ParseOnlyKeyword(object LexerBase, bool ParseByGuiltyLexem)
    {
      Lexer Lexer = (Lexer)LexerBase;
      // Peeked, not consumed, so the base parser still sees the table name when no ONLY is
      // present.
      Token Token = Lexer.PeekNextToken();
      //removing keyword only (not add to statement parts)
      if (Token.Value.ToString().ToUpper() == "ONLY")
        Lexer.GetNextToken();
      //parsing name of table
      return base.ParseOnlyKeyword(LexerBase, ParseByGuiltyLexem);
    }

    private void RegenerateQuery()
    {
      StringBuilder Result = new StringBuilder();
      Result.Append("SELECT ");
      if (this.Distinct)
        Result.Append(" DISTINCT ");
      // DISTINCT and ALL are tested separately, so both are written when both flags are set.
      if (this.All)
        Result.Append(" ALL ");
      foreach (SelectColumn Item in this.Columns)
        Result.Append(Item.Render(AsKeyword) + ",");
      // Drops the comma written after the last column.
      Result.Remove(Result.Length - 1, 1);
      Result.Append(" FROM ");
      foreach (SelectTable Item in this.Tables)
        Result.Append(Item.ToString() + ",");
      Result.Remove(Result.Length - 1, 1);

      if (Where != null && Where.Length != 0)
        Result.Append(" WHERE " + Where);

      if (this.GroupBy.Count > 0)
      {
        Result.Append(" GROUP BY ");
        foreach (SelectColumn Item in this.GroupBy)
          Result.Append(Item.Render(null) + ",");
        Result.Remove(Result.Length - 1, 1);
      }

      if (FHavingTailPart.Binded)
        Result.Append(" HAVING " + FText.Substring(FHavingTailPart.StartPosition, FHavingTailPart.EndPosition - FHavingTailPart.StartPosition + 1).Trim());

      if (this.OrderBy.Count > 0)
      {
        Result.Append(" ORDER BY ");
        foreach (SelectColumn Item in this.OrderBy)
          Result.Append(Item.Render(null) + ",");
        Result.Remove(Result.Length - 1, 1);
      }

      if (this.Limit != null && this.Limit.Length > 0)
        Result.Append(" " + this.Limit.ToString());

      // The rebuilt text replaces FText as a whole.
      this.FText = Result.ToString();
    }

    private void BuildQuery()
    {
      StringBuilder Result = new StringBuilder(this.FText);
      int TableBegin = 0, TailBegin = 0;
      // The two running offsets pass by ref through every call in clause order, so each later call
      // sees them as earlier calls left them.
      this.BuildNode(
        this.Columns.CollectionNode, Result, ref TableBegin, ref TailBegin, this.AsKeyword
      );
      this.BuildNode(
        this.Tables.CollectionNode, Result, ref TableBegin, ref TailBegin, " "
      );

      BuildNode(FTailPart, FHeadPart, FJoinPart, Result, ref TableBegin, ref TailBegin, "WHERE");

      this.BuildNode(
        this.GroupBy.CollectionNode, Result, ref TableBegin, ref TailBegin, null
      );

      BuildNode(FHavingTailPart, FHavingHeadPart, FExtraPart, Result, ref TableBegin, ref TailBegin, "HAVING");

      this.BuildNode(
        this.OrderBy.CollectionNode, Result, ref TableBegin, ref TailBegin, null
      );
      if (this.Limit != null)
        this.Limit.AppendSql(Result, ref TableBegin);
      this.FText = Result.ToString();
    }

    //override to provide tricky building
    protected override bool PrepareColumns()
    {
      // A bound column node means the columns came from parsed text, so that text is patched;
      // otherwise the query is built from scratch.
      if (this.Columns.CollectionNode.Node.Binded)
        this.BuildQuery();
      else
        this.RegenerateQuery();
      return true;
    }

    /// <summary>
    /// Returns true the first time the LIMIT id is seen. After that it defers to the base class.
    /// </summary>
    protected override bool RemoveSkippedToken(int LexId)
    {
      // ArrayList compares boxed ints by value, so IndexOf and Remove match the id.
      if (this.skippedOnceIds.IndexOf(LexId) != -1)
      {
        this.skippedOnceIds.Remove(LexId);
        return true;
      }

      return base.RemoveSkippedToken(LexId);
    }

    public LimitClause Limit
    {
      get { return FLimit; }
      set
      {
        if (FLimit != value)
        {
          // A null text is treated as empty so that Remove and Insert below can run.
          if (FText == null)
            FText = string.Empty;
          int Pos;
          if (FLimit != null)
          {
            Pos = FLimit.StartPosition;
            // The old clause is cut from its start through its inclusive end, and the new one goes
            // in at the same spot.
            FText = FText.Remove(FLimit.StartPosition, FLimit.EndPosition - FLimit.StartPosition + 1);
          }
          else if (FText != string.Empty)
            Pos = FText.Length;
          else Pos = 0;
          if (value != null)
            FText = FText.Insert(Pos, " " + value.ToString());
          FLimit = value;
          if (FLimit != null)
          {
            // Positions skip the inserted space: a 7-character clause at Pos 15 gets StartPosition
            // 16 and EndPosition 22, inclusive.
            FLimit.StartPosition = Pos + 1;
            FLimit.EndPosition = Pos + value.ToString().Length;
          }
        }
      }
    }

    public override void Clear()
    {
      base.Clear();
    }

    /// <summary>
    /// Used by RegenerateQuery and BuildQuery when rendering column aliases.
    /// </summary>
    protected override string AsKeyword { get { return " AS "; } }
  }
}
