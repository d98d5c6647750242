using System;
using System.Collections;
using Devart.Common;

namespace Devart.Data.PostgreSql
{
	/// <summary>
	/// PostgreSQL word tables: the keyword and symbol tables of the SELECT parser (the codes of
	/// TokenCodes plus the PostgreSQL clause words 3001-3019), the reserved key words and the
	/// identifier quoting characters.
	/// </summary>
	internal static class ReservedWordCatalog
	{
		#region Fields

		public const int Asc = 3001;
		public const int Desc = 3002;
		public const int For = 3003;
		public const int Natural = 3004;
		public const int Except = 3005;
		public const int Window = 3006;
		public const int Returning = 3007;
		public const int Lateral = 3008;
		public const int Offset = 3014;
		public const int Limit = 3017;
		public const int Intersect = 3018;
		public const int Fetch = 3019;

		/// <summary>
		/// Double quotes delimit identifiers.
		/// </summary>
		public const char IdentBeginQuote = '"';
		public const char IdentEndQuote = '"';

		/// <summary>
		/// Characters that force a value to be quoted inside a row literal.
		/// </summary>
		public static readonly char[] QuoteChars = new char[] { ' ', '\t', '\r', '\n', ',', '(', ')', '"', '\\' };

		private static readonly Hashtable pureParse;
		private static readonly Hashtable reservedKeywords;

		#endregion

		#region Constructors

		static ReservedWordCatalog()
		{
			pureParse = new Hashtable(TokenCodes.KeywordCodes, StringComparer.InvariantCultureIgnoreCase);
			pureParse.Add("ASC", Asc);
			pureParse.Add("DESC", Desc);
			pureParse.Add("FOR", For);
			pureParse.Add("NATURAL", Natural);
			pureParse.Add("EXCEPT", Except);
			pureParse.Add("WINDOW", Window);
			pureParse.Add("RETURNING", Returning);
			pureParse.Add("LATERAL", Lateral);
			pureParse.Add("OFFSET", Offset);
			pureParse.Add("LIMIT", Limit);
			pureParse.Add("INTERSECT", Intersect);
			pureParse.Add("FETCH", Fetch);

			reservedKeywords = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
			string[] words = new string[] {
				"ALL", "ANALYSE", "ANALYZE", "AND", "ANY", "ARRAY", "AS", "ASC", "ASYMMETRIC", "AUTHORIZATION",
				"BINARY", "BOTH", "CASE", "CAST", "CHECK", "COLLATE", "COLLATION", "COLUMN", "CONCURRENTLY",
				"CONSTRAINT", "CREATE", "CROSS", "CURRENT_CATALOG", "CURRENT_DATE", "CURRENT_ROLE",
				"CURRENT_SCHEMA", "CURRENT_TIME", "CURRENT_TIMESTAMP", "CURRENT_USER", "DEFAULT", "DEFERRABLE",
				"DESC", "DISTINCT", "DO", "ELSE", "END", "EXCEPT", "FALSE", "FETCH", "FOR", "FOREIGN", "FREEZE",
				"FROM", "FULL", "GRANT", "GROUP", "HAVING", "ILIKE", "IN", "INITIALLY", "INNER", "INTERSECT",
				"INTO", "IS", "ISNULL", "JOIN", "LATERAL", "LEADING", "LEFT", "LIKE", "LIMIT", "LOCALTIME",
				"LOCALTIMESTAMP", "NATURAL", "NOT", "NOTNULL", "NULL", "OFFSET", "ON", "ONLY", "OR", "ORDER",
				"OUTER", "OVERLAPS", "PLACING", "PRIMARY", "REFERENCES", "RETURNING", "RIGHT", "SELECT",
				"SESSION_USER", "SIMILAR", "SOME", "SYMMETRIC", "TABLE", "TABLESAMPLE", "THEN", "TO", "TRAILING",
				"TRUE", "UNION", "UNIQUE", "USER", "USING", "VARIADIC", "VERBOSE", "WHEN", "WHERE", "WINDOW", "WITH"
			};
			foreach (string word in words)
				reservedKeywords.Add(word, word);
		}

		#endregion

		#region Properties

		/// <summary>
		/// Keyword table of the SELECT parser (case-insensitive, word to code).
		/// </summary>
		public static Hashtable PureParse
		{
			get { return pureParse; }
		}

		/// <summary>
		/// Symbol table of the SELECT parser.
		/// </summary>
		public static Hashtable MultiStatement
		{
			get { return TokenCodes.SymbolCodes; }
		}

		/// <summary>
		/// The reserved key words of PostgreSQL (case-insensitive, word to word).
		/// </summary>
		public static Hashtable ReservedKeywords
		{
			get { return reservedKeywords; }
		}

		#endregion
	}
}
