/*
 * Splits a SELECT text into select list, FROM items, WHERE, GROUP BY, HAVING and ORDER BY in one
 * forward pass over the provider's lexer, recording each part's source span so PrepareColumns can
 * splice edited lists back. ParseStatement drives the pass: ParseList, ReadItem and CreateColumn
 * build column lists, ParseTables and ParseOnlyKeyword build the table list, ParseCondition
 * records condition spans, and ParseStatementEnd gets the remaining tokens. Token end positions
 * are exclusive while stored spans are inclusive, hence the recurring minus one. The BuildNode
 * overloads carry an offset from source to rebuilt positions, which only stays correct when parts
 * are built in source order.
 */
using System;
using System.Collections;
using System.Text;

namespace Devart.Common
{
    /// <summary>
    /// Parts of a SELECT that the parser fills.
    /// </summary>
    [Flags]
    internal enum ParserBehavior
    {
        /// <summary>
        /// When behavior equals Tables alone, ParseStatement returns right after the FROM list; the
        /// select list is still walked to reach FROM, but its items are not stored.
        /// </summary>
        Tables = 1,
        /// <summary>
        /// Decides only whether select list items go into Columns; GROUP BY and ORDER BY items are
        /// stored whenever parsing reaches them.
        /// </summary>
        Columns = 2,
        All = Tables | Columns
    }

    /// <summary>
    /// Parses a SELECT into its select list, FROM tables, WHERE, GROUP BY, HAVING and ORDER BY.
    /// Every part keeps its span in FText (inclusive positions), so edited parts can be written
    /// back into the text. The provider supplies the lexer and the clauses it knows beyond these.
    /// </summary>
    internal abstract class SelectStatement
    {
        #region Fields

        /// <summary>
        /// Source text that every span and token position refers to; CreateLexer reads it and
        /// PrepareColumns replaces it.
        /// </summary>
        protected string FText;
        protected bool FParseMacros;

        // WHERE: keyword, condition and the place after the FROM list.
        protected SelectStatementNode FHeadPart;
        protected SelectStatementNode FTailPart;
        /// <summary>
        /// Only StartPosition is set: the exclusive end of the last FROM item, or of the select
        /// list when there is no FROM.
        /// </summary>
        protected SelectStatementNode FJoinPart;
        // HAVING: keyword, condition and the place after the GROUP BY list.
        protected SelectStatementNode FHavingHeadPart;
        protected SelectStatementNode FHavingTailPart;
        /// <summary>
        /// Only StartPosition is set: the start of the token after the WHERE condition (or after
        /// FROM), moved to the exclusive end of the GROUP BY list when there is one.
        /// </summary>
        protected SelectStatementNode FExtraPart;

        private readonly string quoteStart;
        private readonly string quoteEnd;

        private SelectColumnCollection columns;
        private SelectTableCollection tables;
        private SelectColumnCollection groupBy;
        private SelectColumnCollection orderBy;
        /// <summary>
        /// Stays null when the statement has no WHERE.
        /// </summary>
        private string where;
        private bool distinct;
        private bool all;

        #endregion

        /// <summary>
        /// Calls Reset rather than the virtual Clear, so no subclass override runs before the
        /// derived constructor has.
        /// </summary>
        protected SelectStatement(string quoteStart, string quoteEnd)
        {
            this.quoteStart = quoteStart;
            this.quoteEnd = quoteEnd;
            Reset();
        }

        #region Properties

        internal string QuoteStart { get { return quoteStart; } }

        internal string QuoteEnd { get { return quoteEnd; } }

        public SelectColumnCollection Columns { get { return columns; } }

        public SelectTableCollection Tables { get { return tables; } }

        public SelectColumnCollection GroupBy { get { return groupBy; } }

        public SelectColumnCollection OrderBy { get { return orderBy; } }

        /// <summary>
        /// The WHERE condition without the keyword, or null.
        /// </summary>
        public string Where { get { return where; } }

        public bool Distinct { get { return distinct; } }

        public bool All { get { return all; } }

        /// <summary>
        /// Separator put between an expression and its alias in the select list.
        /// </summary>
        protected virtual string AsKeyword { get { return " AS "; } }

        #endregion

        #region Provider hooks

        /// <summary>
        /// Returns the Lexer over FText.
        /// </summary>
        protected abstract object CreateLexer();

        /// <summary>
        /// Called with Current on the first token after the parsed clauses.
        /// </summary>
        protected abstract bool ParseStatementEnd(object lexer);

        /// <summary>
        /// Called with Current on WHERE (whereIsAlreadyGot) or HAVING; leaves Current on the token
        /// that ends the condition.
        /// </summary>
        protected abstract bool SkipToClauseEnd(object lexer, bool whereIsAlreadyGot);

        /// <summary>
        /// Rewrites FText from the parts.
        /// </summary>
        protected abstract bool PrepareColumns();

        /// <summary>
        /// Whether a keyword that is not a clause of its own may stay inside a list item. A keyword
        /// that may not ends the list.
        /// </summary>
        protected virtual bool IsSkippableToken(int id)
        {
            // The default keeps every such keyword inside the item, so only the clause keywords
            // handled in EndsList end a list.
            return true;
        }

        /// <summary>
        /// Asked for a skippable keyword inside a list item; true ends the list at it anyway.
        /// </summary>
        protected virtual bool RemoveSkippedToken(int id)
        {
            return false;
        }

        /// <summary>
        /// Parses one FROM item. Current is the token before it (FROM, comma, JOIN); afterwards it
        /// is the token after the item. parseByGuiltyLexem tells that a JOIN introduced the item.
        /// </summary>
        protected virtual bool ParseOnlyKeyword(object lexerBase, bool parseByGuiltyLexem)
        {
            // lexerBase must be the Lexer that CreateLexer returned; the parameter is typed object
            // like the other hooks.
            Lexer lexer = (Lexer)lexerBase;
            // Steps from the preceding FROM, comma or JOIN onto the first token of the item.
            Token token = lexer.GetNextToken();
            int start = token.StartPosition;
            int end;
            string[] parts = new string[0];
            string subQuery = null;

            if (IsSymbol(token, TokenCodes.OpenParen))
            {
                // SkipBrackets leaves Current on the matching ')' and returns the offset after it,
                // so for "(select 1) s" subQuery is "(select 1)" and no name parts are set.
                end = SkipBrackets(lexer);
                subQuery = FText.Substring(start, end - start);
            }
            else
            {
                // Collects a dotted name: for "db.dbo.orders" names becomes db, dbo, orders; a dot
                // followed by anything but an identifier fails the parse.
                ArrayList names = new ArrayList();
                while (true)
                {
                    if (token.Type != TokenType.Identifier)
                        return SetError("SelectStatement_TableExpected");
                    names.Add(token.Value.ToString());
                    end = token.EndPosition;
                    if (!IsSymbol(lexer.PeekNextToken(), TokenCodes.Dot))
                        break;
                    // Consumes the dot, then moves to the next name part.
                    lexer.GetNextToken();
                    token = lexer.GetNextToken();
                }
                // A function in FROM is kept whole, like a sub-query.
                if (IsSymbol(lexer.PeekNextToken(), TokenCodes.OpenParen))
                {
                    // Moves onto '(' so SkipBrackets counts it; the whole "name(args)" text
                    // becomes subQuery and parts stay empty.
                    lexer.GetNextToken();
                    end = SkipBrackets(lexer);
                    subQuery = FText.Substring(start, end - start);
                }
                else
                    parts = (string[])names.ToArray(typeof(string));
            }

            string alias = string.Empty;
            // Current moves to the token after the item, which may be AS, an alias or whatever
            // follows.
            token = lexer.GetNextToken();
            if (token.Type == TokenType.Keyword && token.Id == TokenCodes.As)
                token = lexer.GetNextToken();
            // A join word is never taken as an alias, so in "orders LEFT JOIN x" LEFT is left for
            // ParseTables even when it comes as an identifier token.
            if (token.Type == TokenType.Identifier && !IsJoinWord(token))
            {
                alias = token.Value.ToString();
                end = token.EndPosition;
                token = lexer.GetNextToken();
                // Column aliases: "AS x(a, b)".
                if (IsSymbol(token, TokenCodes.OpenParen))
                {
                    end = SkipBrackets(lexer);
                    // Steps past ')' so Current ends on the token after the item, as the caller
                    // expects.
                    lexer.GetNextToken();
                }
            }

            // Only the last three name parts are kept, filled from the right: "t" gives "", "",
            // "t" and "a.b.c.d" drops a. end is exclusive, so end - 1 stores the inclusive span.
            int count = parts.Length;
            SelectTable table = new SelectTable(
                count > 2 ? parts[count - 3] : string.Empty,
                count > 1 ? parts[count - 2] : string.Empty,
                count > 0 ? parts[count - 1] : string.Empty,
                alias, subQuery, start, end - 1);
            tables.Add(table);
            return true;
        }

        #endregion

        #region Parsing

        /// <summary>
        /// Fails the parse; message tells why.
        /// </summary>
        protected bool SetError(string message)
        {
            return false;
        }

        public virtual void Clear()
        {
            // ParseStatement calls this virtual method first, so an override can reset provider
            // state along with Reset.
            Reset();
        }

        private void Reset()
        {
            // New collections and nodes from each Reset mean a failed or partial parse keeps no
            // items from an earlier text.
            columns = new SelectColumnCollection(this, "select ", true);
            tables = new SelectTableCollection(this, "from ");
            groupBy = new SelectColumnCollection(this, "group by ", false);
            orderBy = new SelectColumnCollection(this, "order by ", false);
            where = null;
            distinct = all = false;
            FHeadPart = new SelectStatementNode();
            FTailPart = new SelectStatementNode();
            FJoinPart = new SelectStatementNode();
            FHavingHeadPart = new SelectStatementNode();
            FHavingTailPart = new SelectStatementNode();
            FExtraPart = new SelectStatementNode();
        }

        /// <summary>
        /// Parses FText. Returns false when it is not a SELECT this parser understands.
        /// </summary>
        internal bool ParseStatement(ParserBehavior behavior)
        {
            Clear();
            Lexer lexer = (Lexer)CreateLexer();
            // The lexer must already stand on the first token; anything but SELECT fails the
            // parse.
            Token token = lexer.Current;
            if (token.Type != TokenType.Keyword || token.Id != TokenCodes.Select)
                return SetError("SelectStatement_SelectExpected");

            token = lexer.GetNextToken();
            if (token.Type == TokenType.Keyword && token.Id == TokenCodes.Distinct)
            {
                distinct = true;
                token = lexer.GetNextToken();
                // DISTINCT ON (...)
                if (token.Type == TokenType.Keyword && token.Id == TokenCodes.On && IsSymbol(lexer.PeekNextToken(), TokenCodes.OpenParen))
                {
                    // Moves onto '(', skips to its match, then past it, so the DISTINCT ON list is
                    // not read as select items.
                    lexer.GetNextToken();
                    SkipBrackets(lexer);
                    lexer.GetNextToken();
                }
            }
            else if (token.Type == TokenType.Keyword && token.Id == TokenCodes.All)
            {
                all = true;
                // Only the lexer moves here: ParseList starts from lexer.Current, not from token.
                lexer.GetNextToken();
            }

            // ParseList returns the exclusive end of the select list, or -1 after an error.
            int position = ParseList(lexer, columns, true, (behavior & ParserBehavior.Columns) != 0);
            if (position < 0)
                return false;
            // Default for the place after the FROM part, kept when no FROM item is found.
            FJoinPart.StartPosition = position;

            token = lexer.Current;
            if (token.Type == TokenType.Keyword && token.Id == TokenCodes.From)
            {
                if (!ParseTables(lexer))
                    return false;
                if (tables.Count > 0)
                {
                    // The table list span runs from the first item (a join item starts at its join
                    // words) to the end of the last, so BuildNode replaces the list as one block.
                    tables.CollectionNode.Node.StartPosition = tables[0].StartPosition;
                    tables.CollectionNode.Node.EndPosition = tables[tables.Count - 1].EndPosition;
                    tables.CollectionNode.ResetSqlPrefix();
                    // Adding 1 turns the inclusive end back into the exclusive position after the
                    // last item.
                    FJoinPart.StartPosition = tables[tables.Count - 1].EndPosition + 1;
                }
            }
            // Exact equality: All also has the Tables bit but goes on parsing.
            if (behavior == ParserBehavior.Tables)
                return true;

            token = lexer.Current;
            if (token.Type == TokenType.Keyword && token.Id == TokenCodes.Where)
            {
                where = ParseCondition(lexer, true, FHeadPart, FTailPart);
                if (where == null)
                    return false;
            }
            // Where the text after FROM or WHERE continues; a GROUP BY moves it to the end of its
            // list.
            FExtraPart.StartPosition = lexer.Current.StartPosition;

            if (IsClause(lexer, TokenCodes.Group))
            {
                // Skips GROUP and BY; IsClause has already checked that BY follows.
                lexer.GetNextToken();
                lexer.GetNextToken();
                position = ParseList(lexer, groupBy, false, true);
                if (position < 0)
                    return false;
                FExtraPart.StartPosition = position;
            }

            token = lexer.Current;
            if (token.Type == TokenType.Keyword && token.Id == TokenCodes.Having)
            {
                // HAVING is parsed only for its head and tail spans; the condition text itself is
                // not kept.
                if (ParseCondition(lexer, false, FHavingHeadPart, FHavingTailPart) == null)
                    return false;
            }

            if (IsClause(lexer, TokenCodes.Order))
            {
                lexer.GetNextToken();
                lexer.GetNextToken();
                if (ParseList(lexer, orderBy, false, true) < 0)
                    return false;
            }

            // Current is now the first token after the parsed clauses; the provider decides
            // whether the rest is acceptable.
            return ParseStatementEnd(lexer);
        }

        /// <summary>
        /// Parses a comma list starting at Current into collection. Returns the position just after
        /// the list, or -1 on error.
        /// </summary>
        private int ParseList(Lexer lexer, SelectColumnCollection collection, bool selectList, bool fill)
        {
            // Example: for "a, b + 1 FROM t" the first item is a, the second b + 1, ReadItem stops
            // at FROM, and the list span ends after 1.
            int listStart = lexer.Current.StartPosition;
            int listEnd = listStart;
            while (true)
            {
                ArrayList item = ReadItem(lexer, false);
                if (item.Count == 0)
                {
                    // An empty item means a clause keyword, comma or ')' came where an item was
                    // due, as in "SELECT FROM t" or "a, FROM t".
                    SetError("SelectStatement_ColumnExpected");
                    return -1;
                }
                if (fill)
                    collection.Add(CreateColumn(item, selectList));
                listEnd = ((Token)item[item.Count - 1]).EndPosition;
                if (!IsSymbol(lexer.Current, TokenCodes.Comma))
                    break;
                // Steps past the comma; ReadItem begins at Current.
                lexer.GetNextToken();
            }

            if (fill)
            {
                SelectStatementCollection node = collection.CollectionNode;
                node.Node.StartPosition = listStart;
                // Stored inclusive; listEnd itself is returned as the exclusive end.
                node.Node.EndPosition = listEnd - 1;
                node.ResetSqlPrefix();
            }
            return listEnd;
        }

        /// <summary>
        /// Collects the tokens of one list item; Current is left on the token after it.
        /// </summary>
        private ArrayList ReadItem(Lexer lexer, bool stopAtJoin)
        {
            ArrayList item = new ArrayList();
            // Depth of brackets opened inside this item; commas and keywords only end the item at
            // depth 0, so "f(a, b)" stays one item.
            int depth = 0;
            Token token = lexer.Current;
            while (token.Type != TokenType.End)
            {
                if (token.Type == TokenType.Symbol)
                {
                    if (token.Id == TokenCodes.OpenParen)
                        depth++;
                    else if (token.Id == TokenCodes.CloseParen)
                    {
                        // A ')' with no '(' opened in this item belongs to an enclosing bracket
                        // and ends the item without being added.
                        if (depth == 0)
                            break;
                        depth--;
                    }
                    else if (depth == 0 && (token.Id == TokenCodes.Comma || token.Id == TokenCodes.Semicolon))
                        break;
                }
                else if (depth == 0 && ((token.Type == TokenType.Keyword && EndsList(lexer, token)) ||
                    (stopAtJoin && IsJoinWord(token))))
                    break;
                item.Add(token);
                token = lexer.GetNextToken();
            }
            return item;
        }

        private bool EndsList(Lexer lexer, Token token)
        {
            switch (token.Id)
            {
                case TokenCodes.From:
                case TokenCodes.Where:
                case TokenCodes.Having:
                case TokenCodes.Union:
                case TokenCodes.Into:
                    return true;
                case TokenCodes.Group:
                case TokenCodes.Order:
                    // GROUP and ORDER end a list only when BY follows.
                    return IsBy(lexer.PeekNextToken());
            }
            // Any other keyword ends the list when the provider does not allow it in an item, or
            // allows it but asks to stop there.
            return !IsSkippableToken(token.Id) || RemoveSkippedToken(token.Id);
        }

        /// <summary>
        /// A select list item is "[[[db.]schema.]table.]name [[AS] alias]" or an expression with an
        /// optional alias. Missing name parts are empty strings.
        /// </summary>
        private SelectColumn CreateColumn(ArrayList item, bool selectList)
        {
            int count = item.Count;
            Token first = (Token)item[0];
            Token last = (Token)item[count - 1];
            string alias = string.Empty;

            // Alias detection, select list only: "x AS y" drops two tokens; "x y", "f(a) y", "1 y"
            // or "'s' y" drop one. After an operator, as in "a + b", or a dot, as in "t.c", the
            // last identifier stays part of the item.
            if (selectList && count > 1 && last.Type == TokenType.Identifier)
            {
                Token previous = (Token)item[count - 2];
                if (previous.Type == TokenType.Keyword && previous.Id == TokenCodes.As)
                {
                    alias = last.Value.ToString();
                    count -= 2;
                }
                else if (previous.Type == TokenType.Identifier || previous.Type == TokenType.Number ||
                    previous.Type == TokenType.String || IsSymbol(previous, TokenCodes.CloseParen))
                {
                    alias = last.Value.ToString();
                    count -= 1;
                }
            }

            string[] parts = new string[4];
            // A plain name has an odd token count up to 7: identifiers at even indexes, dots at
            // odd ones, so at most four parts, with '*' allowed only as the last part, as in
            // "t.*".
            bool isName = count > 0 && count % 2 == 1 && count <= 7;
            for (int i = 0; isName && i < count; i++)
            {
                Token token = (Token)item[i];
                if (i % 2 == 1)
                    isName = IsSymbol(token, TokenCodes.Dot);
                else
                    isName = token.Type == TokenType.Identifier || (i == count - 1 && IsSymbol(token, TokenCodes.Asterisk));
            }

            if (!isName)
            {
                // count is 0 only for an item that is just "AS y"; then the whole item becomes the
                // expression.
                int end = count > 0 ? ((Token)item[count - 1]).EndPosition : last.EndPosition;
                string expression = FText.Substring(first.StartPosition, end - first.StartPosition);
                // The expression text stops before the alias, while the stored span ends at the
                // last token, alias included.
                return new SelectColumn(string.Empty, string.Empty, string.Empty, string.Empty, alias, expression,
                    first.StartPosition, last.EndPosition - 1);
            }

            // Parts are filled from the right: for "s.t.c AS n" count is 5, n = 3, parts become c,
            // t, s, "" and are passed outermost first, with alias n.
            int n = (count + 1) / 2;
            for (int i = 0; i < 4; i++)
                parts[i] = i < n ? ((Token)item[(n - 1 - i) * 2]).Value.ToString() : string.Empty;
            return new SelectColumn(parts[3], parts[2], parts[1], parts[0], alias, null,
                first.StartPosition, last.EndPosition - 1);
        }

        /// <summary>
        /// Parses the FROM list; Current is FROM.
        /// </summary>
        private bool ParseTables(Lexer lexer)
        {
            // The first item follows FROM; each later one follows a comma or a JOIN.
            if (!ParseOnlyKeyword(lexer, false))
                return false;
            while (true)
            {
                Token token = lexer.Current;
                if (IsSymbol(token, TokenCodes.Comma))
                {
                    if (!ParseOnlyKeyword(lexer, false))
                        return false;
                    continue;
                }
                // Any token that is neither a comma nor a join word ends the FROM list and stays
                // Current for ParseStatement.
                if (!IsJoinWord(token))
                    return true;

                int joinStart = token.StartPosition;
                // Consumes join words up to JOIN: for "LEFT OUTER JOIN" joinText is that whole
                // text; a non-join word before JOIN fails the parse.
                while (!(token.Type == TokenType.Keyword && token.Id == TokenCodes.Join))
                {
                    if (!IsJoinWord(token))
                        return SetError("SelectStatement_JoinExpected");
                    token = lexer.GetNextToken();
                }
                string joinText = FText.Substring(joinStart, token.EndPosition - joinStart);
                if (!ParseOnlyKeyword(lexer, true))
                    return false;

                // ParseOnlyKeyword has just added the joined table last; its span is moved back to
                // cover the join words.
                SelectTable table = tables[tables.Count - 1];
                table.joinClauseText = joinText;
                table.StartPosition = joinStart;
                token = lexer.Current;
                // Without ON or USING, as in CROSS JOIN, the table keeps the end set by
                // ParseOnlyKeyword.
                if (token.Type == TokenType.Keyword && (token.Id == TokenCodes.On || token.Id == TokenCodes.Using))
                {
                    int conditionStart = token.StartPosition;
                    int end = token.EndPosition;
                    lexer.GetNextToken();
                    // Reads the condition with stopAtJoin, so the next join word ends it as well
                    // as clause keywords and top-level commas; joinConditionText includes the ON
                    // or USING keyword.
                    ArrayList condition = ReadItem(lexer, true);
                    if (condition.Count > 0)
                        end = ((Token)condition[condition.Count - 1]).EndPosition;
                    table.joinConditionText = FText.Substring(conditionStart, end - conditionStart);
                    table.EndPosition = end - 1;
                }
            }
        }

        private static bool IsJoinWord(Token token)
        {
            // Identifier tokens are accepted too when their Id is a join code; NATURAL is matched
            // by its text whatever its Id.
            if (token.Type != TokenType.Keyword && token.Type != TokenType.Identifier)
                return false;
            switch (token.Id)
            {
                case TokenCodes.Join:
                case TokenCodes.Inner:
                case TokenCodes.Left:
                case TokenCodes.Right:
                case TokenCodes.Full:
                case TokenCodes.Outer:
                case TokenCodes.Cross:
                    return true;
            }
            return string.Compare(token.Value.ToString(), "NATURAL", StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Parses a WHERE or HAVING condition; Current is the keyword. Returns the condition text or
        /// null on error.
        /// </summary>
        private string ParseCondition(Lexer lexer, bool isWhere, SelectStatementNode head, SelectStatementNode tail)
        {
            Token token = lexer.Current;
            // head covers the keyword itself, inclusive.
            head.StartPosition = token.StartPosition;
            head.EndPosition = token.EndPosition - 1;
            // The condition starts right after the keyword, so leading blanks are inside the tail
            // span.
            int start = token.EndPosition;
            if (!SkipToClauseEnd(lexer, isWhere))
                return null;
            // At end of input the condition runs to the end of the text.
            int end = lexer.Current.Type == TokenType.End ? FText.Length : lexer.Current.StartPosition;
            // Trailing whitespace is left out of the tail; for "WHERE a = 1 ORDER BY x" the tail
            // is " a = 1" and the result "a = 1".
            while (end > start && char.IsWhiteSpace(FText[end - 1]))
                end--;
            tail.StartPosition = start;
            tail.EndPosition = end - 1;
            return FText.Substring(start, end - start).Trim();
        }

        /// <summary>
        /// Current is "("; moves to the matching ")" and returns the position after it.
        /// </summary>
        private static int SkipBrackets(Lexer lexer)
        {
            // The opening '(' raises depth to 1, so nested brackets are matched before returning.
            int depth = 0;
            Token token = lexer.Current;
            while (token.Type != TokenType.End)
            {
                if (IsSymbol(token, TokenCodes.OpenParen))
                    depth++;
                else if (IsSymbol(token, TokenCodes.CloseParen) && --depth == 0)
                    return token.EndPosition;
                token = lexer.GetNextToken();
            }
            // Unbalanced brackets reach End, whose start is the text length, so callers take the
            // text up to its end.
            return token.StartPosition;
        }

        private static bool IsSymbol(Token token, int id)
        {
            // A null token counts as no match.
            return token != null && token.Type == TokenType.Symbol && token.Id == id;
        }

        private static bool IsBy(Token token)
        {
            return token.Type == TokenType.Keyword && token.Id == TokenCodes.By;
        }

        private static bool IsClause(Lexer lexer, int id)
        {
            // Looks ahead one token without consuming it, so a lone GROUP or ORDER is not taken as
            // a clause.
            return lexer.Current.Type == TokenType.Keyword && lexer.Current.Id == id && IsBy(lexer.PeekNextToken());
        }

        #endregion

        #region Building

        /// <summary>
        /// Writes the list back into text. offset is the length change made so far (source to
        /// text positions); position is where the previous part ends in text.
        /// </summary>
        protected void BuildNode(SelectStatementCollection collection, StringBuilder text, ref int offset, ref int position, string asKeyword)
        {
            SelectStatementNode node = collection.Node;
            // Rebuild when the list node, any item or the removed items show a change; otherwise
            // the source text stands.
            bool changed = !node.Current || collection.Removed.Count > 0;
            StringBuilder rendered = new StringBuilder();
            foreach (SelectStatementNode item in collection.List)
            {
                if (!item.Current)
                    changed = true;
                if (rendered.Length > 0)
                    rendered.Append(item is SelectTable && !Utils.IsEmpty(((SelectTable)item).JoinClause) ? " " : ", ");
                rendered.Append(item.Render(asKeyword));
            }

            // A list with no source span is inserted at position, after a space and the
            // collection's prefix, and only when it has items.
            if (!node.Binded)
            {
                if (collection.List.Count > 0)
                {
                    string part = " " + collection.SqlPrefix + rendered.ToString();
                    text.Insert(position, part);
                    position += part.Length;
                    offset += part.Length;
                }
                return;
            }

            // The source span shifted by offset into the text built so far.
            int start = node.StartPosition + offset;
            int length = node.EndPosition - node.StartPosition + 1;
            if (changed)
            {
                text.Remove(start, length);
                text.Insert(start, rendered.ToString());
                // Example: a span of 10 characters replaced by 14 adds 4 to offset, so later
                // source positions land 4 further on.
                offset += rendered.Length - length;
                position = start + rendered.Length;
            }
            else
                position = start + length;
        }

        /// <summary>
        /// Moves position past a WHERE or HAVING part. The condition is read-only, so its text is
        /// kept as written.
        /// </summary>
        protected void BuildNode(SelectStatementNode tail, SelectStatementNode head, SelectStatementNode join,
            StringBuilder text, ref int offset, ref int position, string keyword)
        {
            // Condition text is never rewritten; position just moves past the tail, or past the
            // keyword when only the head is set, shifted by offset, and stays put when neither is
            // set.
            if (tail.Binded)
                position = tail.EndPosition + 1 + offset;
            else if (head.Binded)
                position = head.EndPosition + 1 + offset;
        }

        #endregion
    }
}
