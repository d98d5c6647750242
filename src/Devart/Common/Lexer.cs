/*
 * Turns SQL text into a list of tokens in one pass, then lets a parser walk that list with a
 * cursor. Scan runs on the first navigation call and reads tokens with ReadToken until an End
 * token, dropping blanks and comments when the behavior flags say so. ReadToken chooses the kind
 * of lexeme from its first characters and uses helpers for quoted text and numbers. It also
 * records start and end positions, lines and columns. Quote strings and the decimal separator are
 * read only during that scan, so changing them afterwards has no effect.
 */
using System;
using System.Collections;

namespace Devart.Common
{
    /// <summary>
    /// Options of the Lexer. QuotedString and QuotedIdent keep the quotes in the value of string
    /// and quoted identifier tokens; without them the value is the unquoted text.
    /// </summary>
    [Flags]
    internal enum LexerBehavior
    {
        /// <summary>
        /// The values are powers of two so they combine with |. HandleEscaping lets a backslash
        /// hide the next character in string literals. IdentDoubleQuote turns a doubled closing
        /// quote in an unquoted identifier value into one quote.
        /// </summary>
        OmitBlank = 1,
        OmitComment = 2,
        QuotedString = 4,
        QuotedIdent = 8,
        HandleEscaping = 16,
        IdentDoubleQuote = 32
    }

    /// <summary>
    /// Splits SQL text into tokens. Words found in the keyword table become keywords and symbols
    /// found in the symbol table get their code as Id. The text is read on the first access, so
    /// the quote strings may be set after construction.
    /// </summary>
    internal class Lexer
    {
        private readonly string text;
        private readonly Hashtable keywords;
        private readonly Hashtable symbols;
        private readonly LexerBehavior behavior;

        private string stringQuote = "'";
        private string identQuote = "\"";
        private string identQuoteBegin = "\"";
        private string identQuoteEnd = "\"";
        private string decimalSeparator = ".";

        /// <summary>
        /// Filled once by Scan and never rescanned. index is the cursor into this list and stays at
        /// -1 until the first Current or GetNextToken call.
        /// </summary>
        private ArrayList tokens;
        private int index = -1;

        /// <summary>
        /// Scan state: pos is the next character to read, line is the zero-based line number, and
        /// lineStart is the position of that line's first character, so a column is pos -
        /// lineStart.
        /// </summary>
        private int pos;
        private int line;
        private int lineStart;

        public Lexer(string text, LexerBehavior behavior)
            : this(text, CommonLexem.keywords, CommonLexem.symbols, behavior)
        {
        }

        public Lexer(string text, Hashtable keywords, Hashtable symbols, LexerBehavior behavior)
        {
            // Null text is treated as empty, which scans to a single End token.
            this.text = text == null ? string.Empty : text;
            this.keywords = keywords;
            this.symbols = symbols;
            this.behavior = behavior;
        }

        #region Properties

        public string StringQuote
        {
            get { return stringQuote; }
            set { stringQuote = value; }
        }

        /// <summary>
        /// Setting it sets both IdentQuoteBegin and IdentQuoteEnd.
        /// </summary>
        public string IdentQuote
        {
            get { return identQuote; }
            set { identQuote = identQuoteBegin = identQuoteEnd = value; }
        }

        public string IdentQuoteBegin
        {
            get { return identQuoteBegin; }
            set { identQuoteBegin = value; }
        }

        public string IdentQuoteEnd
        {
            get { return identQuoteEnd; }
            set { identQuoteEnd = value; }
        }

        public string DecimalSeparator
        {
            get { return decimalSeparator; }
            set { decimalSeparator = value; }
        }

        /// <summary>
        /// The current token; right after construction it is the first token.
        /// </summary>
        public Token Current
        {
            get
            {
                Scan();
                // Moving the cursor off -1 means a later GetNextToken returns the second token,
                // not the first one again.
                if (index < 0)
                    index = 0;
                return (Token)tokens[index];
            }
        }

        #endregion

        #region Navigation

        /// <summary>
        /// Moves to the next token and returns it. The first call returns the first token; at the
        /// end of input the End token is returned again.
        /// </summary>
        public Token GetNextToken()
        {
            Scan();
            // Scan always ends the list with End, so the list is never empty and the cursor,
            // clamped to the last entry, always indexes a real token.
            if (index < tokens.Count - 1)
                index++;
            return (Token)tokens[index];
        }

        /// <summary>
        /// Returns the token GetNextToken would return, without moving.
        /// </summary>
        public Token PeekNextToken()
        {
            Scan();
            // From the initial index of -1 this is the first token.
            int i = index + 1;
            if (i >= tokens.Count)
                i = tokens.Count - 1;
            return (Token)tokens[i];
        }

        /// <summary>
        /// Returns the token before Current, or null at the first token.
        /// </summary>
        public Token PeekPreviousToken()
        {
            Scan();
            return index > 0 ? (Token)tokens[index - 1] : null;
        }

        #endregion

        #region Scanning

        private bool Has(LexerBehavior flag)
        {
            return (behavior & flag) != 0;
        }

        private void Scan()
        {
            // Scans only once; later calls reuse the list.
            if (tokens != null)
                return;

            tokens = new ArrayList();
            pos = line = lineStart = 0;
            Token token;
            do
            {
                token = ReadToken();
                // End is neither Blank nor Comment, so it is always kept and it ends the loop.
                if ((token.Type == TokenType.Blank && Has(LexerBehavior.OmitBlank)) ||
                    (token.Type == TokenType.Comment && Has(LexerBehavior.OmitComment)))
                    continue;
                tokens.Add(token);
            } while (token.Type != TokenType.End);
        }

        private bool At(int offset, string s)
        {
            // An empty or null pattern never matches, so setting a quote or the separator to empty
            // turns off the branch that tests for it. The comparison is ordinal.
            return !string.IsNullOrEmpty(s) && string.CompareOrdinal(text, offset, s, 0, s.Length) == 0;
        }

        private void Skip(int count)
        {
            // Never advances past the end of the text. Each newline passed is counted, so line and
            // column stay correct across multi-line comments and strings.
            for (int i = 0; i < count && pos < text.Length; i++)
            {
                if (text[pos] == '\n')
                {
                    line++;
                    lineStart = pos + 1;
                }
                pos++;
            }
        }

        private Token ReadToken()
        {
            int start = pos;
            int startLine = line;
            int startColumn = pos - lineStart;
            TokenType type;
            object value = null;
            int id = 0;

            // The End token has an empty value and zero length.
            if (pos >= text.Length)
            {
                type = TokenType.End;
                value = string.Empty;
            }
            else
            {
                char c = text[pos];
                if (char.IsWhiteSpace(c))
                {
                    while (pos < text.Length && char.IsWhiteSpace(text[pos]))
                        Skip(1);
                    type = TokenType.Blank;
                }
                else if (At(pos, "--"))
                {
                    // A line comment stops before the newline, which then begins the following
                    // Blank token.
                    while (pos < text.Length && text[pos] != '\n')
                        Skip(1);
                    type = TokenType.Comment;
                }
                else if (At(pos, "/*"))
                {
                    int end = text.IndexOf("*/", pos + 2, StringComparison.Ordinal);
                    Skip(end < 0 ? text.Length - pos : end + 2 - pos);
                    type = TokenType.Comment;
                }
                else if (At(pos, stringQuote))
                {
                    // The string quote is tested before the identifier quote, so if both are the
                    // same string the lexeme becomes a String token. Backslash escaping applies
                    // only here, never to identifiers.
                    SkipQuoted(stringQuote, stringQuote, Has(LexerBehavior.HandleEscaping));
                    type = TokenType.String;
                    // The unquoted value always collapses doubled quotes, so 'it''s' gives it's. A
                    // backslash escape is left in the value as written.
                    if (!Has(LexerBehavior.QuotedString))
                        value = Unquote(text.Substring(start, pos - start), stringQuote, stringQuote, true);
                }
                else if (At(pos, identQuoteBegin))
                {
                    SkipQuoted(identQuoteBegin, identQuoteEnd, false);
                    type = TokenType.Identifier;
                    // Doubled closing quotes are collapsed only with IdentDoubleQuote; otherwise
                    // the inner text is kept as written.
                    if (!Has(LexerBehavior.QuotedIdent))
                        value = Unquote(text.Substring(start, pos - start), identQuoteBegin, identQuoteEnd,
                            Has(LexerBehavior.IdentDoubleQuote));
                }
                else if (char.IsDigit(c) || (At(pos, decimalSeparator) && pos + decimalSeparator.Length < text.Length
                    && char.IsDigit(text[pos + decimalSeparator.Length])))
                {
                    // Entered at a digit, or at a separator followed by a digit, so ".5" is a
                    // number while a lone "." falls through to the symbol branch.
                    SkipNumber();
                    type = TokenType.Number;
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    // A word starts with a letter or underscore and may go on with letters,
                    // digits, underscores and dollar signs, so "a$1" is one word.
                    while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_' || text[pos] == '$'))
                        Skip(1);
                    string word = text.Substring(start, pos - start);
                    // The word is looked up exactly as written. A hit's value becomes the token
                    // Id, so the table's values must be boxed ints.
                    object code = keywords[word];
                    if (code != null)
                    {
                        type = TokenType.Keyword;
                        id = (int)code;
                    }
                    else
                        type = TokenType.Identifier;
                }
                else if (c == '?' || c == '@' || c == '$')
                {
                    // Only the marker character is taken: in "@id" the name id follows as a
                    // separate Identifier token.
                    Skip(1);
                    type = TokenType.Parameter;
                }
                else
                {
                    type = TokenType.Symbol;
                    int length = 1;
                    // Tries the longest candidate first, up to three characters. With "<" and "<="
                    // in the table, the text "<=1" tries "<=1" and then matches "<=" with length
                    // 2. A character that matches no entry becomes a one-character Symbol with Id
                    // 0.
                    for (int l = Math.Min(3, text.Length - pos); l > 0; l--)
                    {
                        object code = symbols[text.Substring(pos, l)];
                        if (code != null)
                        {
                            length = l;
                            id = (int)code;
                            break;
                        }
                    }
                    Skip(length);
                }
            }

            // Tokens that set no unquoted value keep their raw text, quotes included.
            if (value == null)
                value = text.Substring(start, pos - start);

            // Records the start and end lines, the number of lines spanned, and zero-based start
            // and end columns measured from line starts.
            Token token = new PositionedToken(type, value, startLine, line, start, pos, line - startLine + 1,
                startColumn, pos - lineStart);
            token.Id = id;
            return token;
        }

        /// <summary>
        /// Skips a quoted lexeme. A doubled closing quote stands for the quote itself; with
        /// escaping a backslash also hides the next character. An unclosed quote runs to the end.
        /// </summary>
        private void SkipQuoted(string begin, string end, bool escaping)
        {
            // With ' as both quotes, in 'it''s' the first inner quote is followed by another, so
            // both are skipped and scanning goes on. The quote after s is not doubled, so the
            // method returns just past it.
            Skip(begin.Length);
            while (pos < text.Length)
            {
                // Skipping two characters means a backslash-quote pair never closes the string.
                if (escaping && text[pos] == '\\')
                    Skip(2);
                else if (At(pos, end))
                {
                    Skip(end.Length);
                    if (!At(pos, end))
                        return;
                    Skip(end.Length);
                }
                else
                    Skip(1);
            }
        }

        private static string Unquote(string raw, string begin, string end, bool collapse)
        {
            // Strips the opening quote, and the closing one only when the text ends with it, so an
            // unclosed lexeme keeps its tail. The clamp keeps the length at zero or more.
            int from = begin.Length;
            int length = raw.Length - from;
            if (length >= end.Length && raw.EndsWith(end, StringComparison.Ordinal))
                length -= end.Length;
            if (length < 0)
                length = 0;
            string inner = raw.Substring(from, length);
            return collapse ? inner.Replace(end + end, end) : inner;
        }

        private void SkipNumber()
        {
            // The integer part is read first. A fraction follows only when a digit comes after the
            // separator, so in "1.x" the dot is left for the next token.
            while (pos < text.Length && char.IsDigit(text[pos]))
                Skip(1);
            if (At(pos, decimalSeparator) && pos + decimalSeparator.Length < text.Length
                && char.IsDigit(text[pos + decimalSeparator.Length]))
            {
                Skip(decimalSeparator.Length);
                while (pos < text.Length && char.IsDigit(text[pos]))
                    Skip(1);
            }
            // The exponent is taken only when a digit follows e or E, optionally after a sign.
            // "2E+3" is one number, while in "1e" or "1ex" the number ends at 1 and e starts a
            // word.
            if (pos + 1 < text.Length && (text[pos] == 'e' || text[pos] == 'E'))
            {
                int p = pos + 1;
                // The bound p < text.Length - 1 stops a sign at the very end from moving p past
                // the text before the digit test.
                if (p < text.Length - 1 && (text[p] == '+' || text[p] == '-'))
                    p++;
                if (char.IsDigit(text[p]))
                {
                    Skip(p - pos);
                    while (pos < text.Length && char.IsDigit(text[pos]))
                        Skip(1);
                }
            }
        }

        #endregion
    }
}
