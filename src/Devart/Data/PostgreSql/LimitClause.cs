/*
 * Models a PostgreSQL LIMIT/OFFSET clause found in SQL text, so it can be read, changed and
 * written back. Parse starts from the lexer's current token and reads a number or parameter: the
 * limit after LIMIT, otherwise the offset. It then reads an optional OFFSET value, checks what
 * follows and records the source span. Setting Offset or Limit marks the clause changed. AppendSql
 * then either moves the recorded positions of an unchanged clause or replaces its span in the
 * builder with the rendered text.
 */
using System;
using System.Text;
using Devart.Common;


namespace Devart.Data.PostgreSql
{
	internal sealed class LimitClause : SelectStatementNode
	{
		#region Fields

		private const int LimitKeywordId = 3017;
		private const int OffsetKeywordId = 3014;
		private const int ForKeywordId = 3003;
		private const int OrderKeywordId = 3015;
		private const int GroupKeywordId = 3016;

		private LimitValue m_offsetNode;
		private LimitValue m_limitNode;

		#endregion

		#region Constructors
		public LimitClause()
		{
			m_offsetNode = new LimitValue();
			m_limitNode = new LimitValue();
		}

		public LimitClause(int start, int end) :
			this()
		{
			m_offsetNode.Value = start;
			m_limitNode.Value = end;
		}

		public LimitClause(string start, string end) :
			this()
		{
			m_offsetNode.Value = start;
			m_limitNode.Value = end;
		}

		/// <summary>
		/// Used by Parse. The change flags are cleared last because setting the values marked the
		/// nodes changed, so a freshly parsed clause counts as Current.
		/// </summary>
		private LimitClause(int bindStart, int bindEnd, LimitValue startNode, LimitValue endNode)
		{
			StartPosition = bindStart;
			EndPosition = bindEnd;

			m_offsetNode = startNode;
			m_limitNode = endNode;

			m_offsetNode.ClearChanged();
			m_limitNode.ClearChanged();

			ClearChanged();
		}

		#endregion

		#region Props

		public object Offset
		{
			get { return m_offsetNode.Value; }
			set
			{
				// The != compares object references, so an equal boxed number still passes and
				// marks the clause changed.
				if (m_offsetNode.Value != value)
				{
					m_offsetNode.Value = value;

					MarkChanged();
				}
			}
		}

		public object Limit
		{
			get { return m_limitNode.Value; }
			set
			{
				if (m_limitNode.Value != value)
				{
					m_limitNode.Value = value;

					MarkChanged();
				}
			}
		}

		#endregion

		#region Methods

		internal void AppendSql(StringBuilder builder, ref int offset)
		{
			// An unchanged, bound clause keeps its text and only shifts its positions; otherwise
			// the inclusive span StartPosition..EndPosition is swapped for the rendered clause.
			if (Current)
			{
				base.Shift(offset);
				m_limitNode.Shift(offset);
				m_offsetNode.Shift(offset);
			}
			else
			{
				builder.Remove(StartPosition, EndPosition - StartPosition + 1);
				builder.Insert(StartPosition, this.ToString());
			}
		}

		/// <summary>
		/// Example: limit 10 and offset 20 give LIMIT 10 OFFSET 20. A null or empty-string part is
		/// left out, and with both gone the result is empty.
		/// </summary>
		public override string ToString()
		{
			string res = string.Empty;
			if (m_limitNode != null && m_limitNode.Value != null)
			{
				if (!(m_limitNode.Value is string) || !Utils.IsEmpty((m_limitNode.Value as string))) 
					res += "LIMIT " + m_limitNode.ToString();
			}

			if (m_offsetNode != null && m_offsetNode.Value != null)
			{
				if (!(m_offsetNode.Value is string) || !Utils.IsEmpty((m_offsetNode.Value as string)))
				{
					if (res != string.Empty)
						res += " ";
					res += "OFFSET " + m_offsetNode.ToString();
				}
			}
			return res;
		}


		/// <summary>
		/// Accepts a number, a ':' symbol, or a parameter token '@', '?' or '$'.
		/// </summary>
		private static bool IsValue(Token token)
		{
			return token.Type == TokenType.Number ||
				(token.Type == TokenType.Symbol && token.Value.ToString() == ":") ||
				(token.Type == TokenType.Parameter && (token.Value.ToString() == "@" ||
				token.Value.ToString() == "?" ||
				token.Value.ToString() == "$"));
		}

		/// <summary>
		/// A number must fit in an int. A prefix other than '?' must be followed by an identifier
		/// and is joined to it, so ':' then id gives :id; a lone '?' is stored as is. The span runs
		/// from the first token to the last one read.
		/// </summary>
		private static bool ParseValue(Lexer lex, ref Token nextToken, LimitValue iLimitValueNode)
		{
			iLimitValueNode.StartPosition = nextToken.StartPosition;
			iLimitValueNode.EndPosition = -1;

			if (nextToken.Type == TokenType.Number)
			{
				// A literal that does not fit in an int is not taken.
				int value;
				if (!int.TryParse(nextToken.Value.ToString(), out value))
					return false;
				iLimitValueNode.Value = value;
			}
			else
			{
				string paramName = string.Empty;
				if (nextToken.Value.ToString() != "?")
				{
					paramName = nextToken.Value.ToString();
					nextToken = lex.GetNextToken();
					if (nextToken.Type != TokenType.Identifier)
						return false;
				}
				iLimitValueNode.Value = paramName + nextToken.Value.ToString();
			}
			iLimitValueNode.EndPosition = nextToken.EndPosition;
			return true;
		}

		internal static LimitClause Parse(Lexer lex)
		{
			int startPosition = lex.Current.StartPosition;
			int endPosition = 0;

			Token nextToken = lex.GetNextToken();

			LimitValue startWith = new LimitValue();
			LimitValue limitNode = new LimitValue();

			if (IsValue(nextToken) || nextToken.ToString().ToUpper() == "ALL")
			{
				// After LIMIT the value is the limit, and ALL leaves it null; after any other
				// keyword the first value is the offset.
				if (lex.PeekPreviousToken().Id == LimitKeywordId)
				{
					if (nextToken.ToString().ToUpper() != "ALL" && !ParseValue(lex, ref nextToken, limitNode))
					{
						return null;
					}
				}
				else if (!ParseValue(lex, ref nextToken, startWith)) 
				{
					return null;
				}

				nextToken = lex.GetNextToken();
				// Only an OFFSET value, the end of the text, or FOR, ORDER or GROUP may follow.
				// Anything else returns null, so the text is not treated as a limit clause.
				if (nextToken.Type == TokenType.Keyword && nextToken.Id == OffsetKeywordId)
				{
					nextToken = lex.GetNextToken();
					if (IsValue(nextToken))
					{
						if (!ParseValue(lex, ref nextToken, startWith))
							return null;
						endPosition = nextToken.EndPosition - 1;
					}
					else
						return null;
				}
				else if ((nextToken.Type == TokenType.End) ||
					(nextToken.Type == TokenType.Identifier && (nextToken.Id == ForKeywordId ||
					nextToken.Id == OrderKeywordId ||
					nextToken.Id == GroupKeywordId)))
				{
					endPosition = nextToken.EndPosition - 1;
				}
				else
					return null;
			}
			else
				return null;

			return new LimitClause(startPosition, endPosition, startWith, limitNode);
		}

		#endregion

		#region LimitValue

		private sealed class LimitValue : SelectStatementNode
		{
			private object m_value;
			
			#region Default properties

			public object Value
			{
				get { return m_value; }
				set
				{
					// Marks the node changed only on a real change by Equals; setting null over
					// null does nothing.
					if ((m_value == null && value != null) ||
						(m_value != null && !m_value.Equals(value)))
					{
						m_value = value;
						MarkChanged();
					}
				}
			}
	
			#endregion

			#region Default Methods

			public override string ToString()
			{
				if (m_value != null)
					return m_value.ToString();
				else
					return string.Empty;
			}

			#endregion

			#region New props

			public bool IsNull
			{
				get { return m_value == null; }
			}

			#endregion
		}
		#endregion
	}
}
