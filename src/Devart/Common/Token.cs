namespace Devart.Common
{
    /// <summary>
    /// Kind of a lexeme produced by the Lexer.
    /// </summary>
    internal enum TokenType
    {
        End,
        Blank,
        Comment,
        Symbol,
        Keyword,
        Identifier,
        String,
        Number,
        Parameter
    }

    /// <summary>
    /// A lexeme of a SQL text. StartPosition is the offset of its first character and EndPosition
    /// the offset just after its last one; at the end of input both equal the text length.
    /// </summary>
    internal class Token
    {
        private readonly TokenType type;
        private readonly object value;
        private readonly int startPosition;
        private readonly int endPosition;
        private int id;

        /// <summary>
        /// startLine, endLine and lineCount are given by PositionedToken and not kept.
        /// </summary>
        public Token(TokenType type, object val, int startLine, int endLine, int startPosition, int endPosition, int lineCount)
        {
            this.type = type;
            this.value = val;
            this.startPosition = startPosition;
            this.endPosition = endPosition;
        }

        public TokenType Type { get { return type; } }

        /// <summary>
        /// The token text ("" at the end of input).
        /// </summary>
        public object Value { get { return value; } }

        /// <summary>
        /// Code of the keyword or symbol from the lexer tables; 0 for other tokens.
        /// </summary>
        public int Id
        {
            get { return id; }
            set { id = value; }
        }

        public int StartPosition { get { return startPosition; } }

        public int EndPosition { get { return endPosition; } }

        public virtual int StartOffset { get { return startPosition; } }

        public virtual int EndOffset { get { return endPosition; } }

        public virtual int Length { get { return endPosition - startPosition; } }

        public override string ToString()
        {
            return value == null ? string.Empty : value.ToString();
        }
    }
}
