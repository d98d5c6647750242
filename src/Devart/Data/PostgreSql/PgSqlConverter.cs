/*
 * Converts values between .NET types and PostgreSQL's text and binary forms for the provider. One
 * group of methods maps type codes to CLR types, provider types and DbType, and back. ConvertValue
 * brings parameter values into the expected .NET form. FormatSqlLiteral then writes them as SQL
 * text, or GetBinaryValue writes them as big-endian binary buffers, reusing
 * ToTimeStampDataTypeOID, GetBitsDecimal, GetValueSize and WritePoints along the way. In the other
 * direction, text from the server for booleans, timestamps, intervals, bytea and bit strings is
 * decoded, and integers are parsed straight from byte buffers. Identifier quoting, splitting of
 * qualified or overloaded names, and server version normalisation complete the set; the methods
 * keep no state between calls.
 */
using System;
using System.Data;
using System.Data.SqlTypes;
using System.Text;
using System.IO;
using System.Globalization;
using System.Net;
using System.Collections;
using System.Xml;
using System.Data.Common;

namespace Devart.Data.PostgreSql
{
	/// <summary>
	/// Every member is static, so the class is used as a set of helpers and no instance carries any
	/// state.
	/// </summary>
	internal class PgSqlConverter
	{
		/// <summary>
		/// Type codes used in the switch statements below; the raw numbers are cast to PgSqlType so
		/// they can be listed beside named enum members in the same switch.
		/// </summary>
		private const PgSqlType OidType = PgSqlType.Oid;
		private const PgSqlType RealAltType = (PgSqlType)188;
		private const PgSqlType CidrType = (PgSqlType)650;
		private const PgSqlType AbsTimeType = (PgSqlType)702;
		private const PgSqlType MacAddrType = (PgSqlType)829;
		private const PgSqlType InetType = (PgSqlType)869;

		/// <summary>
		/// Plain int codes, compared only against int type codes in GetClrTypeByOid and
		/// GetPgSqlTypeByOid.
		/// </summary>
		private const int Int2VectorOid = 22;
		private const int OidVectorOid = 30;
		private const int OidArrayOid = 1028;
		private const int RefCursorOid = 1790;
		private const int IntervalAltOid = 10000;
		private const int IntArrayAltOid = 10001;

		/// <summary>
		/// Entry n holds 10 to the power n for n from 0 to 19. ParseIntervalParts divides parsed
		/// fraction digits by the entry for their digit count, so the digits 25 become 25 / 100 =
		/// 0.25; a count above 19 falls outside the table.
		/// </summary>
		internal static decimal[] PowersOfTen = new decimal[]
		{
			1m, 10m, 100m, 1000m, 10000m, 100000m, 1000000m, 10000000m, 100000000m, 1000000000m,
			10000000000m, 100000000000m, 1000000000000m, 10000000000000m, 100000000000000m,
			1000000000000000m, 10000000000000000m, 100000000000000000m, 1000000000000000000m,
			10000000000000000000m
		};

		/// <summary>
		/// Maps the severity word of a server message by exact, case-sensitive match. Any other
		/// word, a lower-case 'error' or null included, falls to the default and reads as Error.
		/// </summary>
		public static Severity ParseSeverity(string s)
		{
			switch(s)
			{
				case "ERROR" : return Severity.Error;
				case "FATAL" : return Severity.Fatal;
				case "PANIC" : return Severity.Panic;
				case "WARNING" : return Severity.Warning;
				case "NOTICE" : return Severity.Notice;
				case "DEBUG" : return Severity.Debug;
				case "INFO" : return Severity.Info;
				case "LOG" : return Severity.Log;
				default: return Severity.Error;
			}
		}

		/// <summary>
		/// Check if name is not quoted and contains case sensitive symbols
		/// </summary>
		/// <param name="name">non quoted string to quoting</param>
		/// <returns>whether the name must be quoted</returns>
		public static bool NeedsQuoting(string name)
		{
			// Same as RequiresQuoting with the reserved-keyword check turned on.
			return RequiresQuoting(name, true);
		}

		/// <summary>
		/// Check if name is not quoted and contains case sensitive symbols
		/// </summary>
		/// <param name="name">non quoted string to quoting</param>
		/// <returns>whether the name must be quoted</returns>
		public static bool RequiresQuoting(string name, bool checkReservedKeywords)
		{
			// Unlike IsQuoted, a null name is an error here rather than a false result.
			if (name == null)
				throw new ArgumentNullException("name");

			int count = name.Length;

			// A name longer than two chars that is wrapped in backticks or in double quotes counts
			// as already quoted; a two-char name such as "" is not caught here and goes on to the
			// checks below.
			if (count > 2)
				if ((name[0]=='`' && name[count-1]=='`') || (name[0]=='"' && name[count-1]=='"'))
					// string already quoted
					return false;

			char stick = '`';
			char quote = '\"';
			char symbol = '\0';
			string trimmedName = name.Trim();

			// Leading or trailing whitespace forces quoting, because only then does the trimmed
			// name differ from the original.
			if (trimmedName != name)
				return true;

			// The keyword lookup uses the upper-cased name, and any non-null entry counts as
			// reserved, so 'select' and 'SELECT' are treated the same.
			if (checkReservedKeywords && ReservedWordCatalog.ReservedKeywords[trimmedName.ToUpper()] != null)
				return true;

			count = trimmedName.Length;
			if (count > 0)
			{
				// Names still wrapped at this point are only one or two chars long, since longer
				// ones returned earlier; they skip the character checks and end up returning
				// false.
				if ( (trimmedName[0]!=stick || trimmedName[count-1]!=stick) &&
					(trimmedName[0]!=quote || trimmedName[count-1]!=quote) )
				{
					// PostgreSQL folds unquoted identifiers to lower case, so any upper-case
					// letter, as in 'MyTable', needs quotes to keep its case.
					if (trimmedName.ToLower() != trimmedName)
						return true;

					// isDigit stays true only while every char seen so far is a digit. Any char
					// other than a letter, a digit, '_' or '$' returns true at once, e.g. 'a-b' at
					// the dash.
					bool isDigit = true;
					for (int i=0; i<count; i++)
					{
						symbol = trimmedName[i];
						if (isDigit && !Char.IsDigit(symbol))
							isDigit = false;
						if (!Char.IsLetterOrDigit(symbol) && symbol != '_' && symbol != '$')
							return true;
					}
					// if string contains only digits - quoting
					if (isDigit)
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Uses the same rule as RequiresQuoting: more than two chars, with matching backticks or
		/// double quotes at both ends. Null gives false.
		/// </summary>
		public static bool IsQuoted(string name)
		{
			if (name == null)
				return false;
			int count = name.Length;

			if (count > 2)
				if ((name[0]=='`' && name[count-1]=='`') || (name[0]=='"' && name[count-1]=='"'))
					return true;

			return false;
		}

		public static string QuoteIfNeeded(string value)
		{
			return QuoteIdentifierIfNeeded(value, true);
		}

		/// <summary>
		/// Wraps the value in double quotes only. A value already wrapped in backticks and longer
		/// than two chars is returned as is, because RequiresQuoting reports it as quoted. Null and
		/// empty strings come back unchanged.
		/// </summary>
		public static string QuoteIdentifierIfNeeded(string value, bool checkReservedKeywords)
		{
			if (value==null || value.Length==0)
				return value;
			
			if (RequiresQuoting(value, checkReservedKeywords))
				return "\"" + value + "\"";

			return value;
		}
		
		public static string FormatLikeLiteral(string value, DbConnection connection)
		{
			// Backslashes and single quotes are escaped before the underscore escape is added, so
			// the backslashes added for '_' are not doubled again.
			string escaped = value.Replace("\\", "\\\\").Replace("'", "''");
			// Servers at or above 08.01 get the E'' escape-string form, where the two backslashes
			// before '_' reduce to one before LIKE sees it; a_b becomes E'a\\_b'. Older servers
			// get a single backslash in a plain literal. The check is a string comparison, which
			// orders versions correctly only when every part is zero-padded as NormalizeVersion
			// produces. The connection must be a PgSqlConnection or the cast throws.
			if (string.Compare(((PgSqlConnection)connection).InnerConnection.ServerVersionNormalized, "08.01") >= 0)
				return string.Format("E'{0}'", escaped.Replace("_", "\\\\_"));
			return string.Format("'{0}'", escaped.Replace("_", "\\_"));
		}

		/// <summary>
		/// Splits a trailing 1-based overload number off a function name, e.g. 'public.myfunc:3'
		/// returns 'public.myfunc' with index 3; index stays 0 when there is no number. Only the
		/// first dot splits off the schema, and any parts after the second are dropped.
		/// </summary>
		public static string SplitOverloadIndex(string name, out int index)
		{
			index = 0;
			if (name == null || name.Length == 0)
				return name;

			string s = "";
			string schema=null;
			string[] parts = name.Split(new char[]{'.'});
			if (parts.Length > 1)
			{
				schema = parts[0];
				name = parts[1];
			}

			// The name opens with a double quote but does not end with one, so text follows the
			// closing quote and must start with ':'. For example '"F" :2' gives s = '"F"' and
			// index 2.
			if (name.IndexOf("\"")==0 && name.LastIndexOf("\"")!=(name.Length-1))
			{
				s = name.Substring(0, name.LastIndexOf("\"")+1);
				string func_index = name.Substring(name.LastIndexOf("\"")+1).Trim();
				if (func_index.IndexOf(":") != 0)
					throw new FormatException("Incorect function name");
				// int.Parse throws FormatException on text that is not a number; zero and negative
				// numbers are rejected because the numbering starts at 1.
				index = int.Parse(func_index.Substring(1));
				if (index <= 0)
					throw new InvalidOperationException("Wrong overload index. The numeration is 1-based.");
			}
			else
			{
				int count = name.Length;
				// An unquoted name containing a colon is split on it, and more than one colon is a
				// format error. A name without a colon, or one fully wrapped in quotes, is kept
				// whole with index 0.
				if (count > 0 && name.IndexOf(":")!=-1 &&
					(name[0]!='`' || name[count-1]!='`') && (name[0]!='"' || name[count-1]!='"'))
				{
					parts = name.Split(new char[]{':'});
					if (parts.Length > 2)
						throw new FormatException("Incorect function name");
					s = parts[0].Trim();
					if (parts.Length > 1)
					{
						index = int.Parse(parts[1].Trim());
						if (index <= 0)
							throw new InvalidOperationException("Wrong overload index. The numeration is 1-based.");
					}
				}
				else
					s = name;
			}
			// The schema goes back in front with a dot, so the result differs from the input only
			// by the removed ':n' suffix.
			if (schema!=null)
				return schema+"."+s;

			return s;
		}

		/// <summary>
		/// Turns the provider's own value types into plain values: null becomes DBNull, the
		/// geometric types and PgSqlText become their ToString text, and blob, interval, timestamp
		/// and cursor give their inner byte data, TimeSpan, DateTime or cursor name.
		/// </summary>
		internal static object ToProviderValue(object value) 
		{// convert special classes to object
			if (value == null)
				return DBNull.Value;
			// Types are compared exactly with GetType, so a derived type matches no branch and is
			// returned unchanged.
			if (value.GetType() == typeof(PgSqlBox) || value.GetType() == typeof(PgSqlCircle) || 
						value.GetType() == typeof(PgSqlLSeg) || value.GetType() == typeof(PgSqlPath) ||
						value.GetType() == typeof(PgSqlPoint) || value.GetType() == typeof(PgSqlPolygon) ||
						value.GetType() == typeof(PgSqlText))
				return value.ToString();
			else
				if (value.GetType() == typeof(PgSqlBlob))
					return ((PgSqlBlob)value).Value;
				else
					if (value.GetType() == typeof(PgSqlInterval))
						return (TimeSpan)(PgSqlInterval)value;
					else
						if (value.GetType() == typeof(PgSqlTimeStamp))
							return ((PgSqlTimeStamp)value).Value;
						else
							if (value.GetType() == typeof(PgSqlCursor))
								return ((PgSqlCursor)value).CursorName;
							return value;
		}

		/// <summary>
		/// Maps a type code to the plain CLR type a reader would return. Geometric types and
		/// refcursor have no case here, so they fall to the default and read as string.
		/// </summary>
		public static Type GetClrTypeByOid(int dataTypeOID)
		{
		    switch (dataTypeOID)
			{
				case (int)PgSqlType.Row : return typeof(object);
				case (int)PgSqlType.Boolean : return typeof(bool);
				case (int)PgSqlType.ByteA : return typeof(byte[]);
				case (int)PgSqlType.BigInt : return typeof(long);
				case (int)PgSqlType.SmallInt : return typeof(short);
				case Int2VectorOid : return typeof(short[]);
				case (int)PgSqlType.Int : return typeof(int);
				case (int)PgSqlType.Text : return typeof(string);
				case (int)OidType : return typeof(int);
				case OidVectorOid : return typeof(int[]);
				case (int)PgSqlType.Xml : return typeof(string);
				case (int)CidrType : return typeof(string);
				case (int)PgSqlType.Real : return typeof(float);
				case (int)PgSqlType.Double : return typeof(double);
				case (int)PgSqlType.Money : return typeof(double);
				case (int)MacAddrType : return typeof(string);
				case (int)InetType : return typeof(string);
				case OidArrayOid : return typeof(int[]);
				case (int)PgSqlType.Char : return typeof(string);
				case (int)PgSqlType.VarChar : return typeof(string);
				case (int)PgSqlType.Date : return typeof(DateTime);
				case (int)PgSqlType.Time : return typeof(TimeSpan);
				case (int)PgSqlType.TimeStamp : return typeof(DateTime);
				case (int)PgSqlType.TimeStampTZ : return typeof(DateTime);
				case (int)PgSqlType.Interval : return typeof(TimeSpan);
				case (int)PgSqlType.TimeTZ : return typeof(TimeSpan);
				case (int)PgSqlType.Bit : return typeof(BitArray);
				case (int)PgSqlType.VarBit : return typeof(BitArray);
				case (int)PgSqlType.Numeric : return typeof(decimal);
				case (int)PgSqlType.Uuid : return typeof(Guid);
				case IntervalAltOid : return typeof(TimeSpan);
				case IntArrayAltOid : return typeof(int[]);
				default:
					// Unknown codes are looked up among cached composite row types, which must
					// already have been loaded for the match to succeed; a found row type gives
					// object, anything else string.
					if (PgSqlRowType.GetCachedRowTypeByOid(dataTypeOID) != null)
						return typeof(object);
					return typeof(string);
			}
		}
 
		/// <summary>
		/// Same mapping as GetClrTypeByOid, but returning the provider's own types where they
		/// exist: PgSqlBlob, PgSqlText, PgSqlTimeStamp for date and both timestamps, PgSqlInterval,
		/// the geometric structs and PgSqlRow. time and timetz stay TimeSpan, and numeric stays
		/// decimal.
		/// </summary>
		public static Type GetPgSqlTypeByOid(int dataTypeOID)
		{
			switch (dataTypeOID)
			{
				case (int)PgSqlType.Row : return typeof(PgSqlRow);
				case (int)PgSqlType.Boolean : return typeof(bool);
				case (int)PgSqlType.ByteA : return typeof(PgSqlBlob);
				case (int)PgSqlType.BigInt : return typeof(long);
				case (int)PgSqlType.SmallInt : return typeof(short);
				case Int2VectorOid : return typeof(short[]);
				case (int)PgSqlType.Int : return typeof(int);
				case (int)PgSqlType.Text : return typeof(PgSqlText);
				case (int)OidType : return typeof(int);
				case OidVectorOid : return typeof(int[]);
				case (int)PgSqlType.Xml : return typeof(string);
				case (int)PgSqlType.Point : return typeof(PgSqlPoint);
				case (int)PgSqlType.LSeg : return typeof(PgSqlLSeg);
				case (int)PgSqlType.Path : return typeof(PgSqlPath);
				case (int)PgSqlType.Box : return typeof(PgSqlBox);
				case (int)PgSqlType.Polygon : return typeof(PgSqlPolygon);
				case (int)CidrType : return typeof(string);
				case (int)PgSqlType.Real : return typeof(float);
				case (int)PgSqlType.Double : return typeof(double);
				case (int)PgSqlType.Circle : return typeof(PgSqlCircle);
				case (int)PgSqlType.Money : return typeof(double);
				case (int)MacAddrType : return typeof(string);
				case (int)InetType : return typeof(string);
				case OidArrayOid : return typeof(int[]);
				case (int)PgSqlType.Char : return typeof(string);
				case (int)PgSqlType.VarChar : return typeof(string);
				case (int)PgSqlType.Date : return typeof(PgSqlTimeStamp);
				case (int)PgSqlType.Time : return typeof(TimeSpan);
				case (int)PgSqlType.TimeStamp : return typeof(PgSqlTimeStamp);
				case (int)PgSqlType.TimeStampTZ : return typeof(PgSqlTimeStamp);
				case (int)PgSqlType.Interval : return typeof(PgSqlInterval);
				case (int)PgSqlType.TimeTZ : return typeof(TimeSpan);
				case (int)PgSqlType.Bit : return typeof(BitArray);
				case (int)PgSqlType.VarBit : return typeof(BitArray);
				case (int)PgSqlType.Numeric : return typeof(decimal);
				case RefCursorOid : return typeof(string);
				case (int)PgSqlType.Uuid : return typeof(Guid);
				case IntervalAltOid : return typeof(PgSqlInterval);
				case IntArrayAltOid : return typeof(int[]);
				default:                        
					// A cached composite type code still gives object here; only the Row code
					// itself gives PgSqlRow.
					if (PgSqlRowType.GetCachedRowTypeByOid(dataTypeOID) != null)
						return typeof(object);
					return typeof(string);
			}
		}

		/// <summary>
		/// Infers a server type from a CLR type, widening each unsigned type one step: ushort to
		/// Int, uint to BigInt and ulong to Numeric, while sbyte and byte go to SmallInt. Types
		/// without a TypeCode case are matched by identity below, and an unmatched type throws
		/// NotSupportedException.
		/// </summary>
		internal static PgSqlType GetPgSqlTypeFromClr(Type type)
		{
			switch (Type.GetTypeCode(type))
			{
				case TypeCode.String: return PgSqlType.VarChar;
				case TypeCode.UInt32:
				case TypeCode.Int64: return PgSqlType.BigInt;
				case TypeCode.Boolean: return PgSqlType.Boolean;
				case TypeCode.Double: return PgSqlType.Double;
				case TypeCode.UInt16:
				case TypeCode.Int32: return PgSqlType.Int;
				case TypeCode.DateTime: return PgSqlType.TimeStamp;
				case TypeCode.Single: return PgSqlType.Real;
				case TypeCode.UInt64:
				case TypeCode.Decimal: return PgSqlType.Numeric;
				case TypeCode.SByte:
				case TypeCode.Byte:
				case TypeCode.Int16: return PgSqlType.SmallInt;
				default:
					
					// byte[], PgSqlBlob and char[] all become bytea, so char[] data is sent as
					// bytes rather than text.
					if (type == typeof(byte[]) || 
						type == typeof(PgSqlBlob) ||
						type == typeof(char[])) return PgSqlType.ByteA;
					
                    // A bare TimeSpan maps to time with time zone, not to interval; only
                    // PgSqlInterval gives Interval.
                    if (type == typeof(TimeSpan)) return PgSqlType.TimeTZ;
                  
                    if (type == typeof(PgSqlBox)) return PgSqlType.Box;
                  
                    if (type == typeof(PgSqlCircle)) return PgSqlType.Circle;
                    
                    if (type == typeof(PgSqlLSeg)) return PgSqlType.LSeg;
                    
					// A cursor maps to varchar, which matches ToProviderValue passing a cursor on
					// as its name.
					if (type == typeof(PgSqlCursor)) return PgSqlType.VarChar;
                    
                    if (type == typeof(PgSqlPath)) return PgSqlType.Path;
                    
                    if (type == typeof(PgSqlPoint)) return PgSqlType.Point;
                    
                    if (type == typeof(PgSqlPolygon)) return PgSqlType.Polygon;
                    
					if (type == typeof(PgSqlInterval)) return PgSqlType.Interval;
                    
					if (type == typeof(PgSqlTimeStamp)) return PgSqlType.TimeStamp;

					if (type == typeof(PgSqlText)) return PgSqlType.VarChar;
                    
					if (type == typeof(BitArray)) return PgSqlType.VarBit;
                    
					if (type == typeof(Guid)) return PgSqlType.Uuid;

					if (type == typeof(PgSqlRow))
						return PgSqlType.Row;

					if (type == typeof(PgSqlLargeObject))
						return PgSqlType.LargeObject;
                    
					throw new NotSupportedException();               
			}                                                                  
		}

		/// <summary>
		/// Maps a server type to the closest DbType. Text, xml, varchar and varbit all report
		/// AnsiString, char and bit report AnsiStringFixedLength, and interval reports DateTime.
		/// Codes without a case, the geometric types among them, report String.
		/// </summary>
		internal static DbType ToDbType(PgSqlType dataTypeOID)
		{ 
			switch (dataTypeOID)
			{
				case PgSqlType.Row : return DbType.Object;
				case PgSqlType.Boolean : return DbType.Boolean;
				case PgSqlType.ByteA : return DbType.Binary;
				case PgSqlType.BigInt : return DbType.Int64;
				case PgSqlType.SmallInt : return DbType.Int16;
				case PgSqlType.Int :
				case OidType : return DbType.Int32;
				case PgSqlType.Text :
				case PgSqlType.Xml :
				case PgSqlType.VarChar :
				case PgSqlType.VarBit : return DbType.AnsiString;
				case PgSqlType.Real : return DbType.Single;
				case PgSqlType.Double : return DbType.Double;
				case PgSqlType.Money : return DbType.Currency;
				case PgSqlType.Char :
				case PgSqlType.Bit : return DbType.AnsiStringFixedLength;
				case PgSqlType.Date : return DbType.Date;
				case PgSqlType.Time :
				case PgSqlType.TimeTZ : return DbType.Time;
				case PgSqlType.TimeStamp :
				case PgSqlType.TimeStampTZ :
				case PgSqlType.Interval : return DbType.DateTime;
				case PgSqlType.Numeric : return DbType.Decimal;
				case PgSqlType.Uuid : return DbType.Guid;
			}                                                                  
			return DbType.String;
		}

		/// <summary>
		/// Maps a DbType back to a server type for parameters set by DbType. It is not the inverse
		/// of ToDbType: Time gives Interval, and DateTimeOffset gives timestamptz. DbTypes without
		/// a case, such as Byte, UInt32 or VarNumeric, throw NotSupportedException.
		/// </summary>
		internal static PgSqlType FromDbType(DbType type)
		{
			switch (type)
			{
				case DbType.Int64: return PgSqlType.BigInt;
				case DbType.AnsiStringFixedLength:
				case DbType.StringFixedLength: return PgSqlType.Char;
                case DbType.AnsiString:
                case DbType.String: return PgSqlType.VarChar;
				case DbType.Boolean: return PgSqlType.Boolean;
				case DbType.Binary: return PgSqlType.ByteA;
                case DbType.Guid: return PgSqlType.Uuid;
                case DbType.Date: return PgSqlType.Date;
                case DbType.Double: return PgSqlType.Double;
                case DbType.Int32: return PgSqlType.Int;
                case DbType.Time: return PgSqlType.Interval;
				case DbType.Currency: return PgSqlType.Money;
				case DbType.Decimal: return PgSqlType.Numeric;
                case DbType.Single: return PgSqlType.Real;
                case DbType.Int16: return PgSqlType.SmallInt;
                case DbType.DateTime: return PgSqlType.TimeStamp;
				case DbType.DateTimeOffset: return PgSqlType.TimeStampTZ;
				case DbType.Object: return PgSqlType.Row;
				case DbType.Xml: return PgSqlType.Xml;
			}
			throw new NotSupportedException();
		}


		/// <summary>
		/// Gives the byte size a value takes once encoded; GetBinaryValue uses it to size array
		/// buffers before writing them. Fixed-size types report their binary width, and
		/// unrecognised types report 0.
		/// </summary>
		internal static int GetValueSize(object val, PgSqlType dataTypeOID, string serverVersion, Encoding encoding)
		{
			if (val == null)
				return 0;

			// Strings count encoded bytes in the connection's encoding, while any array reports
			// its element count, which for byte[] is its byte count.
			if (val is string)
				return encoding.GetByteCount((string)val);

			if (val is Array)
				return ((Array)val).Length;

			if (val is bool)
				return 1;

			if (val is short || val is byte)
				return 2;

			if (val is int)
				return 4;

			if (val is float)
				return 4;

			if (val is long ||
				val is double ||
				val is TimeSpan ||
				val is DateTime)
			{
				// money on servers below 08.03 takes 4 bytes, and timetz takes 12, 8 for the time
				// and 4 for the zone. Both match what GetBinaryValue writes for those types.
				if (dataTypeOID == PgSqlType.Money && string.Compare(serverVersion, "08.03") == -1)
					return 4;
				if (dataTypeOID == PgSqlType.TimeTZ)
					return 12;
				else
					return 8;
			}

			// A decimal's size comes from encoding it in full with GetBitsDecimal, so asking for
			// it costs a complete encode.
			if (val is decimal)
				return GetBitsDecimal((decimal)val).Length;

			if (val is PgSqlInterval)
				return 16;

			// A PgSqlTimeStamp takes 8 bytes for the two timestamp types and 4 for any other type,
			// date included.
			if (val is PgSqlTimeStamp)
				if (dataTypeOID == PgSqlType.TimeStamp || dataTypeOID == PgSqlType.TimeStampTZ)
					return 8;
				else
					return 4;

			if (val is PgSqlLSeg || val is PgSqlBox)
				return 32;
			
			if (val is PgSqlPoint)
				return 16;
			
			if (val is PgSqlCircle)
				return 24;

			// A path is 1 flag byte, a 4-byte point count and 16 bytes per point; a polygon lacks
			// the flag byte. Three points give 53 and 52 bytes.
			if (val is PgSqlPath)
				return  ((PgSqlPath)val).Points.Length * 16 + 5;

			if (val is PgSqlPolygon)
				return ((PgSqlPolygon)val).Points.Length * 16 + 4;

			if (val is PgSqlBlob)
				return ((PgSqlBlob)val).GetRawBytes().Length;

			return 0;
		}

		/// <summary>
		/// Converts a value to raw bytes by its exact runtime type t. Byte data passes through,
		/// text types are encoded with the given encoding, and numbers use BitConverter in machine
		/// byte order, not network order. Any other type throws ArgumentException.
		/// </summary>
		private static byte[] ToByteDataTypeOID(object val, Type t,
			Encoding encoding)
		{
			// A byte[] comes back as the very same array, so changes to the result show in the
			// caller's value.
			if (t == typeof(byte[]))
				return (byte[])val;
			if (t == typeof(PgSqlBlob))
			    return ((PgSqlBlob)val).GetRawBytes();
			if (t == typeof(char[]))
				return encoding.GetBytes((char[])val);
			if (t == typeof(string))
				return encoding.GetBytes((string)val);
			if (t == typeof(PgSqlText))
				return encoding.GetBytes(((PgSqlText)val).Value);

			if (t == typeof(int))
				return BitConverter.GetBytes((int)val);
			if (t == typeof(short))
				return BitConverter.GetBytes((short)val);

			if (t == typeof(long))
				return BitConverter.GetBytes((long)val);

			if (t == typeof(double))
				return BitConverter.GetBytes((double)val);

			if (t == typeof(ushort))
				return BitConverter.GetBytes((ushort)val);

			if (t == typeof(uint))
				return BitConverter.GetBytes((uint)val);

			if (t == typeof(ulong))
				return BitConverter.GetBytes((ulong)val);

			if (t == typeof(float))
				return BitConverter.GetBytes((float)val);
		
			if (t == typeof(bool))
				return BitConverter.GetBytes((bool)val);

			if (t == typeof(char))
				return BitConverter.GetBytes((char)val);

			if (t == typeof(decimal))
			{
				// Decimal.GetBits gives four ints (low, middle and high 32 bits of the mantissa,
				// then the scale and sign flags); they are copied into 16 bytes in memory order.
				int[] intArray = Decimal.GetBits((decimal)val);
				byte[] decArray = new byte[intArray.Length * 4];

				Buffer.BlockCopy(intArray, 0, decArray, 0, decArray.Length);
				return decArray;
			}

			if (t == typeof(BitArray))
			{
				// The buffer is four bytes per bit, while BitArray.CopyTo into a byte[] packs
				// eight bits per byte, so only the first (Count + 7) / 8 bytes carry data and the
				// rest stay zero.
				BitArray ba = (BitArray)val;
				byte[] ret = new byte[ba.Count * 4];
				ba.CopyTo(ret, 0);
				return ret;
			}

			throw new ArgumentException(Devart.Common.ErrorMessages.GetString("CannotConvert"));
		}

		/// <summary>
		/// Accepts a TimeSpan, interval text or an existing PgSqlInterval; any other type throws
		/// ArgumentException.
		/// </summary>
		private static PgSqlInterval ToIntervalDataTypeOID(object val, Type t)
		{
			if (t == typeof(TimeSpan))
				return new PgSqlInterval((TimeSpan)val);
			else if (t == typeof(string))
				return PgSqlInterval.Parse((string)val);
			else if (t == typeof(PgSqlInterval))
				return (PgSqlInterval)val;

			throw new ArgumentException(Devart.Common.ErrorMessages.GetString("CannotConvert"));
		}

		private static PgSqlTimeStamp ToTimeStampDataTypeOID(object val, Type t, PgSqlType dataTypeOID)
		{
			// A TimeSpan is taken as the ticks of a DateTime.
			if (t == typeof(TimeSpan))
				if (dataTypeOID == PgSqlType.TimeStampTZ)
					return new PgSqlTimeStamp(new DateTime(((TimeSpan)val).Ticks)) {WithTimeZone = true};
				else
					return new PgSqlTimeStamp(new DateTime(((TimeSpan)val).Ticks));
            
			// For timestamptz the result is flagged WithTimeZone; for timestamp and date the
			// DateTime is wrapped unchanged.
			if (t == typeof(DateTime))
				if (dataTypeOID == PgSqlType.TimeStampTZ)
					return new PgSqlTimeStamp((DateTime)val) {WithTimeZone = true};
				else
					return new PgSqlTimeStamp((DateTime)val);

			if (t == typeof(PgSqlTimeStamp))
				if (dataTypeOID == PgSqlType.TimeStampTZ)
				{
					PgSqlTimeStamp ts = (PgSqlTimeStamp)val;
					ts.WithTimeZone = true;
					return ts;
				}
				else
					return (PgSqlTimeStamp)val;

			if (t == typeof(string))
			{
				// Text is trimmed and tried against several parses in turn, each failure caught so
				// the next can be tried. For timestamptz: the zone-aware parse, then the parse
				// without zone with the flag set afterwards, then the culture's short date
				// pattern. timestamp tries the default parse before the short date pattern; date
				// tries them the other way round.
				string s = val.ToString().Trim();

				try
				{
					if (dataTypeOID == PgSqlType.TimeStampTZ)
					{
						try
						{
							try
							{
								return PgSqlTimeStamp.Parse(s, true);
							}
							catch
							{
								PgSqlTimeStamp timeStamp = PgSqlTimeStamp.Parse(s, false);
								timeStamp.WithTimeZone = true;
								return timeStamp;
							}
						}
						catch
						{
							PgSqlTimeStamp timeStamp = PgSqlTimeStamp.Parse(s, PgSqlTimeStamp.GetFormatForParse(DateTimeFormatInfo.CurrentInfo.ShortDatePattern, false));
							timeStamp.WithTimeZone = true;
							return timeStamp;
						}
					}
					else if (dataTypeOID == PgSqlType.TimeStamp)
					{
						try
						{
							return PgSqlTimeStamp.Parse(s, false);
						}
						catch
						{
							return PgSqlTimeStamp.Parse(s, PgSqlTimeStamp.GetFormatForParse(DateTimeFormatInfo.CurrentInfo.ShortDatePattern, false));
						}
					}
					else if (dataTypeOID == PgSqlType.Date)
					{
						try
						{
							PgSqlTimeStamp timeStamp = PgSqlTimeStamp.Parse(s, PgSqlTimeStamp.GetFormatForParse(DateTimeFormatInfo.CurrentInfo.ShortDatePattern, false));
							timeStamp.Date = true;
							return timeStamp;
						}
						catch
						{
							PgSqlTimeStamp timeStamp = PgSqlTimeStamp.Parse(s, false);
							timeStamp.Date = true;
							return timeStamp;
						}
					}
				}
				catch
				{
					// When every attempt fails, ParseTimeStampText reads the server's ISO text
					// form, which throws for types it does not handle. Text for any type other
					// than these three leaves the try without a result and reaches the throw
					// below.
					return ParseTimeStampText(s, dataTypeOID);
				}
			}

			throw new ArgumentException(Devart.Common.ErrorMessages.GetString("CannotConvert"));
		}

		/// <summary>
		/// Circle, box and lseg convert only from the matching struct or its text; these three test
		/// the exact type t.
		/// </summary>
		private static PgSqlCircle ToCircleDataTypeOID(object val, Type t)
		{
			if (t == typeof(PgSqlCircle))
				return (PgSqlCircle)val;
			else if (t == typeof(string))
				return PgSqlCircle.Parse((string)val);

			throw new ArgumentException(Devart.Common.ErrorMessages.GetString("CannotConvert"));
		}

		private static PgSqlBox ToBoxDataTypeOID(object val, Type t)
		{
			if (t == typeof(PgSqlBox))
				return (PgSqlBox)val;
			else if (t == typeof(string))
				return PgSqlBox.Parse((string)val);

			throw new ArgumentException(Devart.Common.ErrorMessages.GetString("CannotConvert"));
		}

		private static PgSqlLSeg ToLSegDataTypeOID(object val, Type t)
		{
			if (t == typeof(PgSqlLSeg))
				return (PgSqlLSeg)val;
			else if (t == typeof(string))
				return PgSqlLSeg.Parse((string)val);

			throw new ArgumentException(Devart.Common.ErrorMessages.GetString("CannotConvert"));
		}

		/// <summary>
		/// Path, point and polygon test the value itself with 'is' rather than t, but accept the
		/// same two forms: the struct or its text.
		/// </summary>
		private static PgSqlPath ToPathDataTypeOID(object val, Type t)
		{
			if (val is PgSqlPath)
				return (PgSqlPath)val;
			else if (val is string)
				return PgSqlPath.Parse((string)val);

			throw new ArgumentException(Devart.Common.ErrorMessages.GetString("CannotConvert"));
		}

		private static PgSqlPoint ToPointDataTypeOID(object val, Type t)
		{
			if (val is PgSqlPoint)
				return (PgSqlPoint)val;
			else if (val is string)
				return PgSqlPoint.Parse((string)val);

			throw new ArgumentException(Devart.Common.ErrorMessages.GetString("CannotConvert"));
		}

		private static PgSqlPolygon ToPolygonDataTypeOID(object val, Type t)
		{
			if (val is PgSqlPolygon)
				return (PgSqlPolygon)val;
			else if (val is string)
				return PgSqlPolygon.Parse((string)val);

			throw new ArgumentException(Devart.Common.ErrorMessages.GetString("CannotConvert"));
		}

		/// <summary>
		/// Produces a time of day as a TimeSpan. A DateTime gives its TimeOfDay, a PgSqlInterval
		/// its TimeSpan and a PgSqlTimeStamp its time part; text is parsed, and anything else
		/// throws.
		/// </summary>
		private static TimeSpan ToTimeDataTypeOID(object val, Type t, PgSqlType dataTypeOID)
		{
			TimeSpan result;

			if (t == typeof(TimeSpan))
				result = (TimeSpan)val;
			else if (t == typeof(DateTime))
				result = ((DateTime)val).TimeOfDay;
			else
			{
				string str = val as string;
				if (str != null)
				{
					// For timetz text the first '+', or failing that the first '-', starts the
					// zone. The time before it is parsed and the seconds returned by convert_tz
					// are taken off it, e.g. '10:00:00+02' is parsed as 10:00:00 less the
					// converted '+02'. Text without a sign, and all text for plain time, goes
					// straight to TimeSpan.Parse.
					if (dataTypeOID == PgSqlType.TimeTZ)
						if (str.IndexOf("+") > -1 || str.IndexOf("-") > -1)
						{
							int pos = str.IndexOf("+");
							if (pos == -1)
								pos = str.IndexOf("-");
							string tzs = str.Substring(pos);
							int tz = PgSqlTimeStamp.convert_tz(tzs);
							result = TimeSpan.Parse(str.Remove(pos, str.Length - pos));
							result -= new TimeSpan(0, 0, tz);
						}
						else
							result = TimeSpan.Parse(str);
					else
						result = TimeSpan.Parse(str);
				}
				else
					if (val is PgSqlInterval)
                        return (TimeSpan)(PgSqlInterval)val;
					else 
						if (val is PgSqlTimeStamp)
							return ((PgSqlTimeStamp)val).TimeOfDay;
						else
							throw new ArgumentException(Devart.Common.ErrorMessages.GetString("CannotConvert"));
			}
			return result;
		}

		private static PgSqlLargeObject ToLargeObjectDataTypeOID(object val, Type t)
		{			
			if (val is PgSqlLargeObject)
				return (PgSqlLargeObject)val;
			throw new ArgumentException(Devart.Common.ErrorMessages.GetString("CannotConvert"));
		}

		/// <summary>
		/// Brings a parameter value into the .NET form expected for the server type before it is
		/// formatted or encoded. Null, DBNull and PgSqlRow pass through. Text-like types take the
		/// invariant string of any value, and every other type dispatches to a To... helper or to
		/// Convert.
		/// </summary>
		internal static object ConvertValue(object val, PgSqlType dataTypeOID) 
		{
			if (val == null || val == DBNull.Value || val is PgSqlRow)
				return val;

			Type t = val.GetType();

			// Text, xml and the network address types always become strings, formatted with the
			// invariant culture so that 1.5 stays '1.5' under any locale.
			if (dataTypeOID == PgSqlType.VarChar ||
                dataTypeOID == PgSqlType.Char ||
                dataTypeOID == PgSqlType.Text ||
                dataTypeOID == PgSqlType.Xml ||
                dataTypeOID == MacAddrType ||
                dataTypeOID == InetType ||
                dataTypeOID == CidrType)
					return Convert.ToString(val, CultureInfo.InvariantCulture);

            // This runs after the text check, so '' stays '' for varchar but becomes null for,
            // say, int or date.
            if (val is string && ((string)val) == "")
                    return null;

            switch (dataTypeOID)
			{
				case PgSqlType.LargeObject : return ToLargeObjectDataTypeOID(val, t);
				case PgSqlType.Boolean :
					// A BitArray gives its first bit, and text goes through ParseBoolText, which
					// accepts 't' or 'yes' where Convert.ToBoolean would throw.
					if (val.GetType() == typeof(BitArray))
						return ((BitArray)val)[0];
					if (val.GetType() == typeof(string))
						return ParseBoolText((string)val);
					return Convert.ToBoolean(val);
				// bytea text is encoded with Encoding.Default here, not with the connection's
				// encoding.
				case PgSqlType.ByteA : return ToByteDataTypeOID(val, t, System.Text.Encoding.Default);
				case PgSqlType.BigInt : return Convert.ToInt64(val);
				case PgSqlType.SmallInt : return Convert.ToInt16(val);
				case PgSqlType.Int :
				case OidType :
					// For Int and Oid a PgSqlLargeObject is kept as is, so GetBinaryValue can
					// later send its Oid.
					return val is PgSqlLargeObject ? ToLargeObjectDataTypeOID(val, t) : (object)Convert.ToInt32(val);
				case RealAltType :
				case PgSqlType.Real :
					if (val is string)
						return Convert.ToSingle((string)val, CultureInfo.InvariantCulture);
					else
						return Convert.ToSingle(val, CultureInfo.InvariantCulture);
				case PgSqlType.Double :
					if (val is string)
						return Convert.ToDouble((string)val, CultureInfo.InvariantCulture);
					else
						return Convert.ToDouble(val, CultureInfo.InvariantCulture);
				case PgSqlType.Money :
					// A leading '$' on money text is dropped before parsing, so ' $12.50 ' gives
					// 12.5.
					if (val is string && ((string)val).Trim().StartsWith("$"))
						return Convert.ToDouble(((string)val).Trim().Substring(1), CultureInfo.InvariantCulture);
					return Convert.ToDouble(val, CultureInfo.InvariantCulture);
				case PgSqlType.Date :
				case PgSqlType.TimeStamp :
				case PgSqlType.TimeStampTZ : return ToTimeStampDataTypeOID(val, t, dataTypeOID);
				case PgSqlType.Time :
				case PgSqlType.TimeTZ : return ToTimeDataTypeOID(val, t, dataTypeOID);
				case PgSqlType.Interval : return ToIntervalDataTypeOID(val, t);
				case PgSqlType.Circle : return ToCircleDataTypeOID(val, t);
				case PgSqlType.Box : return ToBoxDataTypeOID(val, t);
				case PgSqlType.LSeg :
				case PgSqlType.Line : return ToLSegDataTypeOID(val, t);
				case PgSqlType.Path : return ToPathDataTypeOID(val, t);
				case PgSqlType.Point : return ToPointDataTypeOID(val, t);
				case PgSqlType.Polygon : return ToPolygonDataTypeOID(val, t);
				case PgSqlType.Bit :
				case PgSqlType.VarBit : return val;
				case PgSqlType.Uuid:
					// new Guid(string) throws FormatException on malformed text, and unboxing a
					// value that is not a Guid throws InvalidCastException.
					if (val is string)
						return new Guid((string)val);
					else
						return (Guid)val;
				case PgSqlType.Numeric:
					if (val is string)
						return Convert.ToDecimal((string)val, CultureInfo.InvariantCulture);
					else
						return Convert.ToDecimal(val, CultureInfo.InvariantCulture);
				// Bit and varbit values above and types without a case, arrays among them, are
				// returned as given.
				default :  return val;
			}
		}

		/// <summary>
		/// Reads the whole buffer as text, so it expects the text form of a boolean such as 't' or
		/// 'f'.
		/// </summary>
		internal static bool DecodeBool(Encoding encoding, byte[] value)
		{
			string obj = encoding.GetString(value, 0, value.Length);
			return ParseBoolText(obj);
		}

		/// <summary>
		/// Matching is exact: surrounding spaces or other casings such as 'Yes' or 'tRUE' throw
		/// PgSqlException.
		/// </summary>
		internal  static bool ParseBoolText(string value)
		{
			switch (value)
			{
				case "TRUE" :
				case "True" :
				case "t" :
				case "true" :
				case "y" :
				case "yes" :
				case "1" :
					return true;
				case "FALSE" : 
				case "False" :
				case "f" :
				case "false" :
				case "n" : 
				case "no" :
				case "0" :
					return false;
				default:
					throw new PgSqlException(Devart.Common.ErrorMessages.GetString("Can_Not_Convert_To_Bool"));
			}
		}

		/// <summary>
		/// Decodes strLen bytes at index as text and returns the DateTime of the parsed timestamp;
		/// the special words come back as the Value of the matching PgSqlTimeStamp constant.
		/// </summary>
		internal static DateTime DecodeDateTime(byte[] bytes, int index, int strLen, PgSqlType dataTypeOID, Encoding encoding)
		{
			return ParseTimeStampText(encoding.GetString(bytes, index, strLen), dataTypeOID).Value;
		}

		/// <summary>
		/// Parses the server's text output for date and time types with the provider's format
		/// codes. The format is picked by the type and the shape of the text: a '.' adds the
		/// microseconds field, and 'BC' or 'AD' in either case adds the era field. Null, empty,
		/// 'NULL' in any casing, epoch and the two infinities map to constants first.
		/// </summary>
		internal static PgSqlTimeStamp ParseTimeStampText(string value, PgSqlType dataTypeOID)
		{
			if (value == null || value == string.Empty || value.ToUpper() == "NULL")
				return PgSqlTimeStamp.Null;
			if (value == "epoch")
				return PgSqlTimeStamp.Epoch;
			if (value == "infinity")
				return PgSqlTimeStamp.PositiveInfinity;
			if (value == "-infinity")
				return PgSqlTimeStamp.NegativeInfinity;

			string format = "";

			switch (dataTypeOID)
			{
				// Dates use 'YYYY-MM-DD', with ' BC' appended when an era marker appears, and the
				// result is flagged as a date.
				case PgSqlType.Date :
					if(value.IndexOf("BC") > -1 || value.IndexOf("bc") > -1 || value.IndexOf("AD") > -1 || value.IndexOf("ad") > -1)
					{
						PgSqlTimeStamp d = PgSqlTimeStamp.Parse(value.ToString(), "YYYY-MM-DD BC");
						d.Date = true;
						return d;
					}
					else
					{
						PgSqlTimeStamp d = PgSqlTimeStamp.Parse(value, "YYYY-MM-DD");
						d.Date = true;
						return d;
					}
				case PgSqlType.TimeStamp :
					// e.g. '2020-01-02 03:04:05.123' contains a dot and gets the US field, while
					// '2020-01-02 03:04:05' does not.
					if (value.IndexOf(".") > -1)
						format = "YYYY-MM-DD HH24:MI:SS.US";
					else
						format = "YYYY-MM-DD HH24:MI:SS";
					if(value.IndexOf("BC") > -1 || value.IndexOf("bc") > -1 || value.IndexOf("AD") > -1 || value.IndexOf("ad") > -1)
						format += " BC";
					return PgSqlTimeStamp.Parse(value.ToString(), format);
				// AbsTimeType shares the timestamptz formats, which end in the TZ field for the
				// zone suffix, as in '2020-01-02 03:04:05+02'.
				case AbsTimeType :
				case PgSqlType.TimeStampTZ :
					if (value.IndexOf(".") > -1)
						format = "YYYY-MM-DD HH24:MI:SS.USTZ";
					else
						format = "YYYY-MM-DD HH24:MI:SSTZ";
					if(value.IndexOf("BC") > -1 || value.IndexOf("bc") > -1 || value.IndexOf("AD") > -1 || value.IndexOf("ad") > -1)
						format += " BC";
					return PgSqlTimeStamp.Parse(value.ToString(), format);
				// Times are also parsed into a PgSqlTimeStamp, using only the clock fields; no era
				// check is made for them.
				case PgSqlType.Time :
					if (value.IndexOf(".") > -1)
						format = "HH24:MI:SS.US";
					else
						format = "HH24:MI:SS";
					return PgSqlTimeStamp.Parse(value.ToString(), format);
				case PgSqlType.TimeTZ :
					if (value.IndexOf(".") > -1)
						format = "HH24:MI:SS.USTZ";
					else
						format = "HH24:MI:SSTZ";
					return PgSqlTimeStamp.Parse(value.ToString(), format);
				// Any other type throws, with the type and DateTime named in the message.
				default : throw new PgSqlException(string.Format(Devart.Common.ErrorMessages.GetString("CannotConvert"), dataTypeOID.ToString(), typeof(DateTime).ToString()));
			}
		}

		/// <summary>
		/// Reads interval text such as '3 days 04:05:06.25' into a TimeSpan. Words are split on
		/// single spaces. A word starting with 'day' adds the number before it as days, and the
		/// first word containing ':' is read as the time and ends the loop, so year and month words
		/// add nothing.
		/// </summary>
		internal static TimeSpan DecodeInterval(Encoding encoding, byte[] value)
		{
			string str = encoding.GetString(value, 0, value.Length);
			string[] vals = str.Split(' ');
			TimeSpan result = TimeSpan.Zero;

			for (int i = 0; i < vals.Length; i++)
			{
				if (vals[i].StartsWith("day"))
				{
					// The day count is the previous word, so '-1 days' subtracts one day.
					int days = int.Parse(vals[i - 1]);
					result = result.Add(new TimeSpan(days, 0, 0, 0, 0));
				}
				else if (vals[i].IndexOf(':') != -1)
				{
					int timeZone = 0;
					int indexTimeZone = vals[i].IndexOfAny(new char[]{'+','-'});
					if (indexTimeZone!=-1)
					{
						string str2 = vals[i].Substring(indexTimeZone, vals[i].Length - indexTimeZone);
						timeZone = int.Parse(str2);
					}
					// Fields are read at fixed offsets 0, 3 and 6, so the time must have two-digit
					// hours, minutes and seconds; seconds are read only when the word is longer
					// than five chars.
					int hours = int.Parse(vals[i].Substring(0, 2));
					int mins = int.Parse(vals[i].Substring(3, 2 ));
					int secs = 0;
					if (vals[i].Length > 5)
						secs = int.Parse(vals[i].Substring(6, 2));
					string millisecs = "0";
					int indexMicroSeconds = vals[i].IndexOf('.');
					if (indexMicroSeconds != -1)
					{
						string str3;
						// At most six fractional digits are taken, ending at a zone sign if there
						// is one. The digits are kept as written, leading zeros included.
						if (indexTimeZone!=-1 && indexTimeZone-indexMicroSeconds-1 > 6)
							str3 = vals[i].Substring(indexMicroSeconds + 1, 6);
						else 
							if (indexTimeZone != -1 && indexTimeZone-indexMicroSeconds-1 <= 6)
							str3 = vals[i].Substring(indexMicroSeconds + 1, indexTimeZone-indexMicroSeconds-1);
						else
							if (indexTimeZone == -1 && vals[i].Length-indexMicroSeconds-1 > 6)
							str3 = vals[i].Substring(indexMicroSeconds + 1, 6);
						else
							str3 = vals[i].Substring(indexMicroSeconds + 1, vals[i].Length-indexMicroSeconds-1);
						millisecs = str3;
					}
					// A non-zero zone, in whole hours, is taken off the hours, and a result above
					// 24 is brought down by 24.
					if (timeZone != 0)
					{
						hours -= timeZone;
						if(hours > 24)
							hours -= 24;
					}
					// The parts are rebuilt as 'h:m:s.frac' for TimeSpan.Parse, so 04:05:06.25
					// becomes '4:5:6.25', which reads as 0.25 of a second on top of 4:05:06.
					string str1 = string.Format("{0}:{1}:{2}.{3}", hours, mins, secs, millisecs);
					result = result.Add(TimeSpan.Parse(str1));
					break;
				}
			}

			return result;
		}

		/// <summary>
		/// Escapes text for a single-quoted SQL literal: backslashes and single quotes are doubled,
		/// so O'Brien becomes O''Brien. NUL, CR, LF and tab get a backslash in front while the char
		/// itself is kept. The result is a StringBuilder so FormatSqlLiteral can insert quotes into
		/// it directly.
		/// </summary>
		internal static StringBuilder EscapeString(string value)
		{
			int length = value.Length;
			StringBuilder sb = new StringBuilder();

			for (int i = 0; i < length; i++)
			{
				switch (value[i])
				{
					case '\\':
						sb.Append('\\');
						sb.Append('\\');
						break;
					case '\'':
						sb.Append('\'');
						sb.Append('\'');
						break;
					case '\0':
						sb.Append('\\');
						sb.Append('\0');
						break;
					case '\r':
						sb.Append('\\');
						sb.Append('\r');
						break;
					case '\n':
						sb.Append('\\');
						sb.Append('\n');
						break;
					case '\t':
						sb.Append('\\');
						sb.Append('\t');
						break;
					default:
						sb.Append(value[i]);
						break;
				}
			}
			return sb;
		}

		/// <summary>
		/// Decodes bytea text from the server. In escape form '\\' is one backslash and a backslash
		/// plus three octal digits is one byte, e.g. \101 gives 65. Every other char is kept as its
		/// low byte.
		/// </summary>
		internal static byte[] UnescapeBytea(byte[] buffer, int offset, int length, Encoding encoding)
		{
			if (buffer == null)
				return null;
			string str = encoding.GetString(buffer, offset, length);
			if (str == null)
				return null;
			// From 9.0 the server writes bytea in hex format by default: "\x" and two hex
			// digits per byte.
			if (str.StartsWith("\\x"))
				return Convert.FromHexString(str.Substring(2));

			int count = str.Length;
			// The output is never longer than the text, so a buffer of the text's length is filled
			// and then trimmed to the count actually written.
			byte[] bytes = new byte[count];
			int index = 0;
			for (int i = 0; i < count; i++)
			{
				char c = str[i];
			
				if (c == '\\')
				{
					char c1 = str[++i];
					if (c1 == '\\')
						bytes[index++] = (byte)'\\';
					else
					{
						// Three octal digits give first × 64 + second × 8 + third, and the cast
						// keeps the low 8 bits.
						int intc = (c1 - '0') * 64 + (str[++i] - '0') * 8;
						intc = intc + (str[++i] - '0');
						bytes[index++] = (byte)intc;
					}
				}
				else
					bytes[index++] = (byte)c;
			}
			byte[] result = new byte[index];
			Buffer.BlockCopy(bytes, 0, result, 0, index);

			return result;
		}

		/// <summary>
		/// Like the escape branch of UnescapeBytea, but for text in which each escape backslash is
		/// itself doubled: two backslashes and 101 give byte 65, and three backslashes give one
		/// backslash byte.
		/// </summary>
		internal static byte[] ParseByteaText(string value)
		{
			if (value == null)
				return null;
			int count = value.Length;
			byte[] bytes = new byte[count];
			int index = 0;
				
			for (int i = 0; i < count; i++)
			{
				char c = value[i];

				if (c == '\\')
				{
					if (value[++i] == '\\')
					{
						char c1 = value[++i];

						if (c1 == '\\')
						{
							bytes[index++] = (byte)'\\';
							continue;
						}
						else
						{
							int intc = (c1 - '0') * 64 + (value[++i] - '0') * 8;
							intc = intc + (value[++i] - '0');
							bytes[index++] = (byte)intc;
							continue;
						}
					}
				}
				bytes[index++] = (byte)c;
			}

			byte[] result = new byte[index];
			Buffer.BlockCopy(bytes, 0, result, 0, index);

			return result;
		}

	    /// <summary>
	    /// Returns the SQL type name for a code. Codes without a case give 'composite' when they
	    /// match a cached row type and 'varchar' otherwise.
	    /// </summary>
	    internal static string GetSqlTypeName(PgSqlType dataTypeOID)
		{	
			string mp;
			switch (dataTypeOID)
			{
				case PgSqlType.BigInt : mp = "bigint"; break;
				case PgSqlType.Boolean : mp = "boolean"; break;
				case PgSqlType.Box : mp = "box"; break;
				case PgSqlType.ByteA: mp = "bytea"; break;
				case PgSqlType.Char : mp = "char"; break;
				case CidrType : mp = "cidr"; break;
				case PgSqlType.Circle : mp = "circle"; break;
				case PgSqlType.Date : mp = "date"; break;
				case PgSqlType.Double : mp = "double precision"; break;
				case InetType : mp = "inet"; break;
				case PgSqlType.Int : mp = "integer"; break;
				case PgSqlType.Interval : mp = "interval"; break;
				case PgSqlType.Line : mp = "line"; break;
				case PgSqlType.LSeg : mp = "lseg"; break;
				case MacAddrType : mp = "macaddr"; break;
				case PgSqlType.Money : mp = "money"; break;
				case PgSqlType.Numeric : mp = "numeric"; break;
				case PgSqlType.Path : mp = "path"; break;
				case PgSqlType.Point : mp = "point"; break;
				case PgSqlType.Polygon : mp = "polygon"; break;
				case PgSqlType.Real : mp = "real"; break;
				case PgSqlType.SmallInt : mp = "smallint"; break;
				case PgSqlType.Text : mp = "text"; break;
				case PgSqlType.Xml : mp = "xml"; break;
				case PgSqlType.Time : mp = "time"; break;
				case PgSqlType.TimeStamp : mp = "timestamp"; break;
				case PgSqlType.TimeStampTZ: mp = "timestamp with time zone"; break;
				case PgSqlType.TimeTZ : mp = "time with time zone"; break;
				case PgSqlType.Uuid: mp = "uuid"; break;
				case PgSqlType.Bit : mp = "bit"; break;
				case PgSqlType.VarBit : mp = "bit varying"; break;                    
				case PgSqlType.VarChar : mp = "varchar"; break;
				default:
					if (PgSqlRowType.GetCachedRowTypeByOid((int)dataTypeOID) != null)
						mp = "composite";
					else
						mp = "varchar";
					break;
			} 
			return mp;
        }

		internal static string EscapeBytes(byte[] data)
		{
			return EscapeBytesWriter(data, null);
		}

		/// <summary>
		/// Escapes bytes for a quoted bytea literal, appending to a StringBuilder or, when writer
		/// is given, writing to it directly; with a writer the returned string is empty because
		/// nothing goes into sb.
		/// </summary>
		internal static string EscapeBytesWriter(byte[] data, TextWriter writer)
		{
			if (data == null)
				return null;

			StringBuilder sb = new StringBuilder();

			for (int i = 0; i < data.Length; i++)
			{
				int b = data[i];

				// Bytes outside 32..126 become two backslashes and three octal digits, e.g. 10
				// becomes \\012. A backslash becomes four backslashes, and a single quote becomes
				// \\047; other bytes are written as the char of the same code.
				if (b < 32 || b > 126)
				{
					if (writer == null)
					{
						sb.Append("\\\\");
						sb.Append((char)(((b >> 6) & 3) + '0'));
						sb.Append((char)(((b >> 3) & 7) + '0'));
						sb.Append((char)((b & 7) + '0'));
					}
					else
					{
						writer.Write("\\\\");
						writer.Write((char)(((b >> 6) & 3) + '0'));
						writer.Write((char)(((b >> 3) & 7) + '0'));
						writer.Write((char)((b & 7) + '0'));					
					}
				}
				else
					if (data[i] == '\\')
				{
					if (writer == null)
						sb.Append("\\\\\\\\");
					else
						writer.Write("\\\\\\\\");
				}
				else
					if (data[i] == '\'')
				{
					if (writer == null)
						sb.Append("\\\\047");
					else
						writer.Write("\\\\047");
				}
				else
				{
					if (writer == null)
						sb.Append((char)data[i]);
					else
						writer.Write((char)data[i]);
				}
						
			}
			return sb.ToString();
		}

		/// <summary>
		/// Reads a text bit string into a BitArray with the last char as bit 0: '110' sets bits 2
		/// and 1. Any char other than '1' leaves its bit clear.
		/// </summary>
		internal static BitArray BitStringToBitArray(byte[] bytes)
		{
			BitArray result = new BitArray(bytes.Length);
			int length = bytes.Length - 1;
			for (int i = 0; i <= length; i++)
				if (bytes[i] == '1')
					result.Set(length-i, true);

			return result;
		}

		/// <summary>
		/// Encodes a text bit string in the binary bit format: a 4-byte bit count, then the bits
		/// packed eight to a byte, first char in the high bit. Any char other than '0' or '1'
		/// throws with its position.
		/// </summary>
		internal static byte[] BitStringToBytes(string data)
		{
			int count = data.Length;
			// The size is 4 plus the byte count rounded up: 10 bits give 1 + 5 = 6 bytes and 8
			// bits give 1 + 4 = 5.
			double m = count / 8.0;
			int i = (int)m;
			m -= (double)i;
			i += (m > 0.0) ? 5 : 4;

			byte[] res = new byte[i];
			
			// The count is turned to network order first, and DoubleToByte then writes that int
			// low byte first, so on a little-endian host the four bytes come out big-endian.
			DoubleToByte(res, IPAddress.HostToNetworkOrder(count));

			int skipLen = count - 1;
			int ind = 4;
			byte realpos = 0;

			for (int targetpos = 0; targetpos <= skipLen; targetpos++)
			{
				if (realpos > 7)
				{
					realpos = 0;
					ind++;
				}
				// Bit i lands in byte 4 + i / 8 at mask 0x80 >> (i mod 8), so '101' gives 0x80 +
				// 0x20 = 0xA0.
				if (data[targetpos] == '1')
					res[ind] += (byte)(1 << 7 - realpos);
				else 
					if (data[targetpos] != '0')
					throw new PgSqlException(string.Format("Wrong BIT value at position {0}", targetpos));

				realpos++;
			}

			return res;
		}
		
		/// <summary>
		/// Encodes a decimal in the numeric binary layout: four 16-bit big-endian header fields,
		/// then base-10000 digit groups, most significant first.
		/// </summary>
		private static byte[] GetBitsDecimal(decimal val)
		{
			// Zero is eight zero bytes: no groups, zero header fields and a positive sign.
			if (val == 0)
				return new byte[8];

			const decimal tenThousands = 10000;
			ArrayList bytesDigits = new ArrayList();
			byte[] currNum = null;
			ushort currDigit = 0;
			int numDigits = 0;

			bool isNegative = false;
			if (val < 0)
			{
				val = Decimal.Negate(val);
				isNegative = true;
			}
			decimal integralPart = Decimal.Truncate(val);
			decimal frct = Decimal.Subtract(val, integralPart);
			ushort dScale = 0;

			if (integralPart == 0)
				dScale = ushort.MaxValue;
	
			// The integer part is cut into base-10000 groups from the least significant end: each
			// pass divides by 10000, and the remainder times 10000 is the group. Each group is
			// kept as a 4-byte big-endian int whose last two bytes are copied out later.
			while (Math.Abs(integralPart) >= 1)
			{
				decimal temp = Decimal.Divide(integralPart, tenThousands);
				integralPart = Decimal.Truncate(temp);
				decimal diff = Decimal.Subtract(temp, integralPart);

				diff = Decimal.Multiply(diff, tenThousands);
				currDigit = Decimal.ToUInt16(diff);

				currNum = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)currDigit));
				bytesDigits.Add(currNum);
				numDigits++;
			}

			ushort dWeight = 0;
			ushort dFractionalDigitCount = 0; 

			// dWeight ends as the count of decimal digits in the integer part, four per lower
			// group plus the digits of the top group. For 12345 the groups are 2345 and 1, giving
			// 4 + 1 = 5.
			if (numDigits != 0)
			{
				dWeight = (ushort)((numDigits - 1) * 4);

				if (currDigit >= 10000)
					dWeight += 5;
				else if (currDigit >= 1000)
					dWeight += 4;
				else if (currDigit >= 100)
					dWeight += 3;
				else if (currDigit >= 10)
					dWeight += 2;
                else if (dScale == 0)
			        dWeight++;
			}

			// Reversing puts the integer groups most significant first, before the fraction groups
			// are appended.
			bytesDigits.Reverse();
			numDigits = 0;
			// The fraction is multiplied by 10000 per pass and its integer part taken as the next
			// group. Decimal arithmetic is exact, so this ends when the fraction's digits run out;
			// 0.6789 gives the single group 6789.
			while (Math.Abs(frct) > 0)
			{
				decimal temp = Decimal.Multiply(frct, tenThousands);
				integralPart = Decimal.Truncate(temp);
				frct = Decimal.Subtract(temp, integralPart);

				currDigit = Decimal.ToUInt16(integralPart);

				currNum = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)currDigit));
				bytesDigits.Add(currNum);
				numDigits++;
			}
			ushort exp = dWeight;

			if (numDigits != 0)
			{
				dWeight += (ushort)((numDigits - 1) * 4);

				if (currDigit >= 10000)
					dWeight += 5;
				else if (currDigit >= 1000)
					dWeight += 4;
				else if (currDigit >= 100)
					dWeight += 3;
				else if (currDigit >= 10)
					dWeight += 2;
				else
					dWeight++;

				// Four digits for each fraction group but the last, then the digits of the last
				// group up to its last non-zero digit: 0050 (in 1.005) counts 3.
				int lastGroupDigits = 4;
				for (int d = currDigit; d % 10 == 0; d /= 10)
					lastGroupDigits--;
				dFractionalDigitCount = (ushort)((numDigits - 1) * 4 + lastGroupDigits);
			}

			// dScale comes from the integer digit count, e.g. (5 - 1) / 4 = 1 for 12345.6789,
			// putting the top group at 10000 to the power 1. For a value below 1 it stays
			// ushort.MaxValue, the 16-bit pattern of -1.
			if (dScale == 0)
				dScale = (ushort)((exp-1)/4);

			// Trailing zero groups are dropped; 10000 gives groups 1 and 0 and keeps only 1, which
			// dScale of 1 still places at 10000.
			numDigits = bytesDigits.Count - 1;
			for (; numDigits > -1; numDigits--)
			{
				byte[] digit = (byte[])bytesDigits[numDigits];
				if (digit[2] != 0 || digit[3] != 0)
					break;
				bytesDigits.RemoveAt(numDigits);
			}

			ushort digit_count = (ushort)bytesDigits.Count;
			// Layout: 8 header bytes, then 2 bytes per group. Bytes 0-1 hold the group count, 2-3
			// dScale, 4-5 the sign and 6-7 dFractionalDigitCount; 12345.6789 gives groups 1, 2345
			// and 6789 with header 3, 1, 0 and 4.
			byte[] bin = new byte[digit_count * 2 + 8];

			currNum = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)digit_count));
			Buffer.BlockCopy(currNum, 2, bin, 0, 2);
			currNum = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)dScale));
			Buffer.BlockCopy(currNum, 2, bin, 2, 2);

			// Only the high byte of the sign field is set, 64 for a negative value.
			if (isNegative)
				bin[4] = 64;
			
			currNum = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)dFractionalDigitCount));
			Buffer.BlockCopy(currNum, 2, bin, 6, 2);


			for (numDigits = 0; numDigits < bytesDigits.Count; numDigits++)
				Buffer.BlockCopy(((byte[])bytesDigits[numDigits]), 2, bin, numDigits * 2 + 8, 2);

			return bin;
		}

		/// <summary>
		/// Writes an int's four bytes into res[0..3], lowest byte first. Callers pass a value
		/// already run through HostToNetworkOrder, so on a little-endian host the bytes land in
		/// big-endian order.
		/// </summary>
		private static void DoubleToByte(byte[] res, int val)
		{
			for (int i = 0; i < 4; i++)
				{
					res[i] = (byte)val;
					val >>= 8;
				}
		}

		/// <summary>
		/// Encodes a value in the server's binary format for the given type. Null, DBNull and
		/// INullable nulls give null. integerDatetimes picks 64-bit microsecond integers over
		/// double seconds for time types, and serverVersion switches the layouts of money and
		/// interval.
		/// </summary>
		internal static byte[] GetBinaryValue(string serverVersion, Encoding encoding, PgSqlType dataTypeOID, object val, int typeOid, bool integerDatetimes)
		{
			if (val == null || val == DBNull.Value || val is INullable && ((INullable)val).IsNull) 
				return null;

			switch (dataTypeOID)
			{
				// Writes the binary array layout: the dimension count, a null flag written as 0,
				// the element type code, then a length and lower bound per dimension, then each
				// element as a 4-byte length and its bytes.
				case PgSqlType.Array :
				{
					PgSqlArray ps;
					// Array text is parsed with the element type that OidTypeMapper resolves from
					// typeOid.
					if (val is string)
						ps = PgSqlArray.Parse((string)val, OidTypeMapper.GetPrimitiveSqlType(typeOid));
					else
						ps = ((PgSqlArray)val);

					int ind = 0;
					int nullVal = 0;

					// The header is 12 bytes plus 8 per dimension, i.e. 4 × (3 + 2 × Rank). A
					// one-dimensional array of two ints needs 20 + 2 × (4 + 4) = 36 bytes.
					int length2 = 4 * (3 + 2 * ps.Rank);
					for (int j = 0; j < ps.elements.Length; j++)
					{
						// adding length of element (int) and element
						length2 += 4;
						// Bit elements are sized by their own encoding, a 4-byte bit count plus the
						// data bytes. A null element has no data.
						if (ps.elements[j] == null)
							continue;
						if (ps.PgSqlType == PgSqlType.Bit || ps.PgSqlType == PgSqlType.VarBit)
							length2 += GetBinaryValue(serverVersion, encoding, ps.PgSqlType, ps.elements[j], (int)ps.PgSqlType, integerDatetimes).Length;
						else if (ps.PgSqlType == PgSqlType.Uuid)
							length2 += 16;
						else
							length2 += GetValueSize(ps.elements[j], ps.PgSqlType, serverVersion, encoding);
					}

					byte[] arr = new byte[length2];
					byte[] il;

					// Each header int is made big-endian by HostToNetworkOrder before BitConverter
					// writes it.
					il = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(ps.Rank));
					Buffer.BlockCopy(il, 0, arr, ind, 4 );
					ind += 4;

					il = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(nullVal));
					Buffer.BlockCopy(il, 0, arr, ind, 4);
					ind  += 4;

					il = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)ps.PgSqlType));
					Buffer.BlockCopy(il, 0, arr, ind, 4);
					ind += 4;

					// GetLength and GetLowerBound are called with dimensions numbered from 1 here.
					for (int j = 1; j < ps.Rank + 1; j++)
					{

						il = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(ps.GetLength(j)));
						Buffer.BlockCopy(il, 0, arr, ind, 4);
						ind += 4;

						il = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(ps.GetLowerBound(j)));
						Buffer.BlockCopy(il, 0, arr, ind, 4);
						ind += 4;
					}

					for (int j = 0; j < ps.elements.Length; j++)
					{
						// Elements are encoded recursively with the element type; a null element
						// is written as length -1 with no data.
						byte[] res = GetBinaryValue(serverVersion, encoding, ps.PgSqlType, ps.elements[j], (int)ps.PgSqlType, integerDatetimes);
						if (res == null)
						{
							Buffer.BlockCopy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(-1)), 0, arr, ind, 4);
							ind += 4;
							continue;
						}
						// A uuid element is sent as its 16 bytes in the order of its text.
						if (ps.PgSqlType == PgSqlType.Uuid)
						{
							res = new Guid(encoding.GetString(res)).ToByteArray();
							// Guid.ToByteArray stores its first three fields little-endian, so
							// reversing bytes 0-3, 4-5 and 6-7 restores the order in which the hex
							// appears in the text written by the Uuid case.
							Array.Reverse(res, 0, 4);
							Array.Reverse(res, 4, 2);
							Array.Reverse(res, 6, 2);
						}

						il = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(res.Length));
						Buffer.BlockCopy(il, 0, arr, ind, 4);
						ind += 4;
					
						Buffer.BlockCopy(res, 0, arr, ind, res.Length);
						ind += res.Length;
					}

					return arr;
				}
				// A PgSqlRow encodes itself. Text is first parsed against the cached row type for
				// typeOid, and a parse that gives null sends null.
				case PgSqlType.Row :
				{
					if (val is PgSqlRow)
						return ((PgSqlRow)val).GetBytes(encoding);

					if (val is string)
					{
						PgSqlRowType rowType = PgSqlRowType.GetCachedRowTypeByOid(typeOid);
						PgSqlRow row = PgSqlRow.Parse(rowType, (string)val);
						if (row != null)
							return row.GetBytes(encoding);

						return null;
					}

					throw new PgSqlException(Devart.Common.ErrorMessages.GetString("CannotConvert"));
				}
                default :
				{
					// Types OidTypeMapper does not know accept only a string, sent as its encoded
					// text; every other value reaching the default throws.
					if (!OidTypeMapper.IsKnownType((int)dataTypeOID))
					{
						if (val.GetType() == typeof(string))
						{
							string strVal = (string)val;
							return encoding.GetBytes(strVal);
						}
					}

					throw new PgSqlException(Devart.Common.ErrorMessages.GetString("CannotConvert"));
				}

				case PgSqlType.Char :
				case PgSqlType.VarChar :
				case PgSqlType.Text :
				case PgSqlType.Xml :
				{
					string res = null;
				
                    // A string is sent as encoded text. A BitArray becomes a '0'/'1' string with
                    // its last bit first, a null PgSqlText gives null, and any other value gives
                    // its invariant-culture string.
                    if (val.GetType() == typeof(string))
						res = (string)val;
					else if (val.GetType() == typeof(BitArray))
						res = BitArrayToString((BitArray)val, true);
					else if (val.GetType() == typeof(PgSqlText))
					{
						PgSqlText ptemp = (PgSqlText)val; 
						if(ptemp.IsNull)
							res = null;
						else
							res = ptemp.Value;
					}
					else
						res = Convert.ToString(val, CultureInfo.InvariantCulture);

					if (res == null)
						return null;
					return encoding.GetBytes(res);
				}

				case PgSqlType.Uuid :
				{
					string res = null;
					// uuid goes out as the text of the Guid's default hyphenated format; any type
					// other than string or Guid gives null.
					if (val.GetType() == typeof(string))
						res = (string)val;
					else if (val.GetType() == typeof(Guid))
						res = ((Guid)val).ToString();

					if (res == null)
						return null;
					return encoding.GetBytes(res);
				}

				case PgSqlType.Numeric :
				{
					// Convert.ToDecimal reads text in the current culture.
					return GetBitsDecimal(Convert.ToDecimal(val));
				}

				case PgSqlType.Bit :
				case PgSqlType.VarBit :
				{
					// A BitArray is packed after a 4-byte bit count, and a bool is first turned
					// into a one-bit array.
					BitArray array = (val as BitArray);
					if (array == null && val.GetType() == typeof(bool))
					{
						array = new BitArray(1);
						array.Set(0, (bool) val);
					}

					if(array  != null) 
					{
						// The division and remainder round the byte count up: 10 bits give 2
						// bytes.
						double m = array.Count / 8.0;
						int i = (int)m;
						m -= (double)i;
						i += (m > 0.0) ? 1 : 0;

						byte[] bytes = new byte[i + 4];
						// CopyTo puts bit 0 in the low bit of the first data byte;
						// ReverseBitsOrBytes then mirrors each data byte, so bit 0 lands in the
						// high bit, the same place BitStringToBytes puts the first char.
						array.CopyTo(bytes, 4);
						DoubleToByte(bytes, IPAddress.HostToNetworkOrder(array.Length));

						return ReverseBitsOrBytes(bytes, 4, bytes.Length - 4, false, true);
					}
					else
					{
						// A byte[] is taken as whole bytes with a bit count of eight times its
						// length; text goes through BitStringToBytes.
						byte[] bytes = val as byte[];
						if (bytes == null)
						{
							if (val is string)
								return BitStringToBytes((string)val);

							throw new PgSqlException(Devart.Common.ErrorMessages.GetString("CannotConvert"));
						}

						byte[] res = new byte[bytes.Length + 4];
                        DoubleToByte(res, IPAddress.HostToNetworkOrder(bytes.Length * 8));
						Buffer.BlockCopy(bytes, 0, res, 4, bytes.Length);

						return res;
					}
				}

				case PgSqlType.ByteA :
				{
					return ToByteDataTypeOID(val, val.GetType(), encoding);
				}

				case PgSqlType.Boolean :
				{
					// One byte, 1 for true and 0 for false. A BitArray gives its first bit; other
					// values go through Convert.ToBoolean, which takes 'True' or 'False' text but
					// throws on 't' or 'yes'.
					bool ret = false;
					if(val.GetType() == typeof(BitArray))
						ret = ((BitArray)val)[0];
					else
						ret = Convert.ToBoolean(val);

					if (ret)
					{
						byte[] val1 = new byte[1];
						val1[0] = 1;
						return val1;
					}
					else
					{
						return new byte[1];
					}
				}

				case PgSqlType.BigInt :
				{
					// HostToNetworkOrder followed by BitConverter gives big-endian bytes on any
					// host.
					return BitConverter.GetBytes(IPAddress.HostToNetworkOrder((long)Convert.ToInt64(val)));
				}

				case PgSqlType.Int :
				case OidType :
				{
					// A large object is sent as its Oid number.
					if (val is PgSqlLargeObject)
					{
						int Oid = ((PgSqlLargeObject)val).Oid;
						return BitConverter.GetBytes(IPAddress.HostToNetworkOrder(Oid));
					}
					else
						return BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)Convert.ToInt32(val)));
				}

				case PgSqlType.SmallInt :
				{
					// The int is cast to short without a range check, so values outside the short
					// range wrap instead of throwing: 40000 becomes -25536.
					return BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)Convert.ToInt32(val)));
				}

				case PgSqlType.Real :
				{
					// BitConverter writes host order, and the unconditional reversal gives
					// big-endian bytes on a little-endian host.
					byte[] result = BitConverter.GetBytes(Convert.ToSingle(val));
					return ReverseByteOrder(result, 0, result.Length, false);
				}

				case PgSqlType.Double :
				{
					byte[] result = BitConverter.GetBytes(Convert.ToDouble(val));
					ReverseByteOrder(result, 0, result.Length, false);
					return result;
				}

				case PgSqlType.Money :
				{
					// money is sent as whole cents rounded with Math.Round's default to-even rule,
					// so 0.125 gives 12.5, which rounds to 12.
					double dmVal = 0;
					if (val is string)
					{
						if (((string)val).Trim().StartsWith("$"))
							dmVal = Convert.ToDouble(((string)val).Trim().Substring(1), CultureInfo.InvariantCulture);
						else
							dmVal = Convert.ToDouble(((string)val).Trim(), CultureInfo.InvariantCulture);
					}
					else
						dmVal = Convert.ToDouble(val, CultureInfo.InvariantCulture);
					
					// From 08.03 the cents are an 8-byte long; earlier servers take a 4-byte int.
					byte[] ret = new byte[0];
					if (string.Compare(serverVersion, "08.03") >= 0)
						ret = BitConverter.GetBytes((long)Math.Round(dmVal * 100));
                    else
						ret = BitConverter.GetBytes((int)Math.Round(dmVal * 100));

					ReverseByteOrder(ret, 0, ret.Length, false);
					return ret;
				}

				// A date is a 4-byte day count from 2000-01-01. Text is tried with the culture's
				// short date pattern first and then with the default parse.
				case PgSqlType.Date :
				{
					PgSqlTimeStamp pdt;

					if (val.GetType() == typeof(PgSqlTimeStamp))
						pdt = ((PgSqlTimeStamp)val);
					else if (val.GetType() == typeof(DateTime))
						pdt = new PgSqlTimeStamp((DateTime)val);
					else if (val.GetType() == typeof(string))
					{
						try
						{
							pdt = PgSqlTimeStamp.Parse((string)val, PgSqlTimeStamp.GetFormatForParse(DateTimeFormatInfo.CurrentInfo.ShortDatePattern, false));
						}
						catch
						{
							pdt = PgSqlTimeStamp.Parse((string)val, false);
						}
					} 
					else
						throw new PgSqlException(Devart.Common.ErrorMessages.GetString("CannotConvert"));

					// The infinities become int.MinValue and int.MaxValue; they are tested before
					// Null, and a null timestamp sends null.
					if (pdt == PgSqlTimeStamp.NegativeInfinity || pdt == PgSqlTimeStamp.PositiveInfinity)
					{
						byte[] ret = BitConverter.GetBytes(
							pdt == PgSqlTimeStamp.NegativeInfinity ? int.MinValue : int.MaxValue);
						ReverseByteOrder(ret, 0, ret.Length, false);
						return ret;
					}

					if (pdt == PgSqlTimeStamp.Null)
						return null;

					PgSqlTimeStamp bdate = new PgSqlTimeStamp(2000, 1, 1);
					// Subtracting the day numbers counts days since 2000-01-01, so 2000-01-31
					// gives 30.
					return BitConverter.GetBytes(IPAddress.HostToNetworkOrder(pdt.Days-bdate.Days));
				}
				case PgSqlType.Time :
				case PgSqlType.TimeTZ :
				{
					// timeZone starts as the local UTC offset in seconds with its sign flipped,
					// e.g. -3600 at UTC+1; timetz text with a '+' or '-' replaces it with the
					// negated convert_tz result for its suffix.
					int timeZone = -(TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).Hours * 60 + TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).Minutes) * 60;

					TimeSpan ts;

					if (val.GetType() == typeof(TimeSpan))
						ts = (TimeSpan)val;
					else
						if (val.GetType() == typeof(DateTime))
					{
						DateTime dt = (DateTime)val;
						ts = dt.TimeOfDay;
					}
					else
					{
						string str = val as string;
						if (str != null)
						{
							if (dataTypeOID == PgSqlType.TimeTZ)
								if (str.IndexOf("+") > -1 || str.IndexOf("-") > -1)
								{
									int pos = str.IndexOf("+");
									if (pos == -1)
										pos = str.IndexOf("-");
									string tzs = str.Substring(pos);
									timeZone = -PgSqlTimeStamp.convert_tz(tzs);
									ts = TimeSpan.Parse(str.Remove(pos, str.Length - pos));
								}
								else
									ts = TimeSpan.Parse(str);
							else
								ts = TimeSpan.Parse(str);
						}
						else
						{
							if (val is PgSqlInterval)
								ts = (TimeSpan)(PgSqlInterval)val;
							else
							{
								if (val is PgSqlTimeStamp)
								{
									PgSqlTimeStamp pd = (PgSqlTimeStamp)val;
									ts = pd.TimeOfDay;
								}
								else
									throw new PgSqlException(Devart.Common.ErrorMessages.GetString("CannotConvert"));
							}
						}
					}
					double tms = 0;
					long tmms = 0;

                    // Both forms are worked out, and integerDatetimes picks one: microseconds as
                    // an 8-byte integer (Ticks / 10) or seconds as an 8-byte double. 01:00:00
                    // gives 3600000000 or 3600.0.
                    tms = ts.TotalSeconds;
					tmms = ts.Ticks / 10;

					byte[] ret;

					if (integerDatetimes)
						ret = BitConverter.GetBytes(tmms);
					else
						ret = BitConverter.GetBytes(tms);
					ReverseByteOrder(ret, 0, ret.Length, false);

					// timetz appends the 4-byte zone, big-endian, after the 8-byte time, making
					// the 12 bytes GetValueSize reports.
					if (dataTypeOID == PgSqlType.TimeTZ)
					{
						byte[] tmp = new byte[12];
						Buffer.BlockCopy(ret, 0, tmp, 0, 8);
						ret = tmp;
						byte[] time = BitConverter.GetBytes(timeZone);
						ReverseByteOrder(time, 0, time.Length, false);
						Buffer.BlockCopy(time, 0, ret, 8, 4);
					}
                    
					return ret;
				}

				case PgSqlType.TimeStamp :
				case PgSqlType.TimeStampTZ :
				{
					// Values are normalised by the same helper ConvertValue uses, so TimeSpan,
					// DateTime, PgSqlTimeStamp and text are all accepted.
					PgSqlTimeStamp ts = ToTimeStampDataTypeOID(val, val.GetType(), dataTypeOID);

					long tmms = 0;
					double tms = 0;

					// The infinities become long.MaxValue and long.MinValue, or the double
					// infinities, depending on integerDatetimes.
					if (ts == PgSqlTimeStamp.PositiveInfinity)
					{
						tms = double.PositiveInfinity;
						tmms = long.MaxValue;
					}
					else 
						if (ts == PgSqlTimeStamp.NegativeInfinity)
					{
						tms = double.NegativeInfinity;
						tmms = long.MinValue;
					}
					else if (ts == PgSqlTimeStamp.Null)
							return null;
						else
						{
							PgSqlTimeStamp bdate = new PgSqlTimeStamp(2000, 1, 1);

							// Days since 2000-01-01 are scaled by 86400 seconds and 1000000, with
							// TimeTicks added for the time of day; the double form divides the
							// total back to seconds.
							if (integerDatetimes)
								tmms = Convert.ToInt64((Math.Abs(ts.Days) - Math.Abs(bdate.Days)) * 86400d) * 1000000L + ts.TimeTicks;
							else
							{
								tms = ((Math.Abs(ts.Days) - Math.Abs(bdate.Days)) * 86400d) * 1000000d + (ts.TimeTicks-bdate.TimeTicks);
								tms /= 1000000d;
							}
							if (dataTypeOID == PgSqlType.TimeStampTZ)
							{
								// For timestamptz the local UTC offset at that moment is taken
								// off, turning local time into UTC. DateTime.MinValue and MaxValue
								// are first replaced by the same month, day and time in year 2000
								// or in the last year, so GetUtcOffset gets a date it can handle.
								DateTime dt = ts.Value == DateTime.MinValue ? new DateTime(2000, ts.Month, ts.Day, ts.Hour, ts.Minute, ts.Second, ts.Microsecond/1000) : (ts.Value == DateTime.MaxValue ? new DateTime(DateTime.MaxValue.Year, ts.Month, ts.Day, ts.Hour, ts.Minute, ts.Second, ts.Microsecond/1000) : ts.Value);
								TimeSpan time = TimeZone.CurrentTimeZone.GetUtcOffset(dt);
								if (integerDatetimes)
									tmms -= Convert.ToInt64(time.TotalSeconds * 1000000);
								else
                                    tms -= time.TotalSeconds;
							}
						}
					
					byte[] val1 = null;
					if (integerDatetimes)
						val1 = BitConverter.GetBytes(tmms);
					else
						val1 = BitConverter.GetBytes(tms);

					ReverseByteOrder(val1, 0, val1.Length, false);
					return val1;
				}
				
				case PgSqlType.Interval :
				{					

					// Intervals are months, days and time. Before 08.01 there is no days field, so
					// days are folded into the seconds at 86400 each, giving 12 bytes instead of
					// 16.
					byte[] vals = null;
					int months = 0;
					int days = 0;

					double sec = 0;
					Type t = val.GetType();
					long tmms = 0;

					if (string.Compare(serverVersion, "08.01") >= 0)
						vals = new byte[16];
					else
						vals = new byte[12];

					if (t == typeof(TimeSpan))
					{
						TimeSpan ts = (TimeSpan)val;

						// A TimeSpan has no months; its whole days go to days and the rest to
						// seconds, so 1.02:00:00 gives 1 day and 7200 seconds.
						days = (int)ts.TotalDays;
						TimeSpan time = ts - new TimeSpan(days, 0, 0, 0);
						sec = time.TotalSeconds;
					}
					else
					{
						if (t == typeof(PgSqlInterval))
						{
							PgSqlInterval pi = (PgSqlInterval)val;
							months = pi.TotalMonths;
							days = pi.TotalDays;
							sec = pi.TotalSeconds;
						}
						else
						{
							if (t == typeof(string))
							{
								PgSqlInterval pi = PgSqlInterval.Parse((string)val);
								months = pi.TotalMonths;
								days = pi.TotalDays;
								sec = pi.TotalSeconds;
							}
							else
								throw new PgSqlException(Devart.Common.ErrorMessages.GetString("CannotConvert"));
						}
					}
					int ind = 0;
					Buffer.BlockCopy(BitConverter.GetBytes(months), 0, vals, ind, 4);
					ind += 4;
					// Fields are written months, days, time in host order.
					if (string.Compare(serverVersion, "08.01") >= 0)
					{
						Buffer.BlockCopy(BitConverter.GetBytes(days), 0, vals, ind, 4);
						ind += 4;
					}
					else
						sec += days * 86400;

					tmms = (long)(sec * 1000000);
					if (integerDatetimes)
						Buffer.BlockCopy(BitConverter.GetBytes(tmms), 0, vals, ind, 8);
					else
						Buffer.BlockCopy(BitConverter.GetBytes(sec), 0, vals, ind, 8);

					// Reversing the whole buffer turns each field big-endian and also reverses
					// their order to time, days, months, which is why they were written the other
					// way round.
					ReverseByteOrder(vals, 0, vals.Length, false);
					return vals;
				}

				case PgSqlType.Circle :
				{
					PgSqlCircle pmp;
					if (val is string)
						pmp = PgSqlCircle.Parse((string)val);
					else
						pmp = (PgSqlCircle)val;
					
					double x1 = pmp.Center.X;
					double y1 = pmp.Center.Y;
					double r = pmp.Radius;
					byte[] res = new byte[24];
					// The same trick as for interval: writing r, y, x and reversing the buffer
					// gives x, y, r, each big-endian.
					byte[] val2 = BitConverter.GetBytes(r);
					Buffer.BlockCopy(val2, 0, res, 0, 8);
					val2 = BitConverter.GetBytes(y1);
					Buffer.BlockCopy(val2, 0, res, 8, 8);
					val2 = BitConverter.GetBytes(x1);
					Buffer.BlockCopy(val2, 0, res, 16, 8);

					ReverseByteOrder(res, 0, res.Length, false);
					return res;
				}

				case PgSqlType.Point :
				{
					PgSqlPoint pp;
					if (val is string)
						pp = PgSqlPoint.Parse((string)val);
					else
						pp = (PgSqlPoint)val;
					
					double x = pp.X;
					double y = pp.Y;
					byte[] res = new byte[16];
					// Writing y, then x, and reversing gives x then y in big-endian order.
					byte[] val2 = BitConverter.GetBytes(y);
					Buffer.BlockCopy(val2, 0, res, 0, 8);
					val2 = BitConverter.GetBytes(x);
					Buffer.BlockCopy(val2, 0, res, 8, 8);

					ReverseByteOrder(res, 0, res.Length, false);
					return res;
				}

				case PgSqlType.Box :
				{
					PgSqlBox pl;
					PgSqlPoint p1;
					PgSqlPoint p2;
					if (val is string)
					{
						pl = PgSqlBox.Parse((string)val);
						p1 = pl.LowerLeft;
						p2 = pl.UpperRight;
					}
					else
					{
						pl = (PgSqlBox)val;
						p1 = pl.LowerLeft;
						p2 = pl.UpperRight;
					}
					// Box and lseg are both two points, 32 bytes, written by WritePoints.
					byte[] result = new byte[32];

                    WritePoints(new PgSqlPoint[] {p1, p2}, result, 0);
					return result;
				}

				case PgSqlType.LSeg :
				case PgSqlType.Line :
				{
					PgSqlLSeg ps;
					PgSqlPoint p1, p2;
					if (val is string)
					{
						ps = PgSqlLSeg.Parse((string)val);
						p1 = ps.StartPoint;
						p2 = ps.EndPoint;
					}
					else
					{
						ps = (PgSqlLSeg)val;
						p1 = ps.StartPoint;
						p2 = ps.EndPoint;
					}
					byte[] result = new byte[32];

                    WritePoints(new PgSqlPoint[] {p1, p2}, result, 0);
					return result;
				}

				case PgSqlType.Path :
				{
					PgSqlPath ppt; 
					if (val is string)
						ppt = PgSqlPath.Parse((string)val);
					else
						ppt = (PgSqlPath)val;
					
					int count = ppt.Points.Length;
					// Path layout: a closed-flag byte, a 4-byte point count, then 16 bytes per
					// point.
					byte[] res = new byte[ppt.Points.Length * 16 + 5];
				
					WritePoints(ppt.Points, res, 5);

					// The header is written only after WritePoints, because its whole-buffer
					// reversal would otherwise scramble it.
					res[0] = (byte)(ppt.IsClosedPath ? 1 : 0);
					byte[] val2 = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(count));
					Buffer.BlockCopy(val2, 0, res, 1, 4);
					return res;
				}

				case PgSqlType.Polygon :
				{
					PgSqlPolygon ppt; 
					if (val is string)
						ppt = PgSqlPolygon.Parse((string)val);
					else
						ppt = (PgSqlPolygon)val;
					int count = ppt.Points.Length;
					// Polygon has the same layout without the flag byte, the count taking bytes
					// 0-3 after the points are in place.
					byte[] res = new byte[ppt.Points.Length * 16 + 4];
				
					WritePoints(ppt.Points, res, 4);

					byte[] val2 = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(count));
					Buffer.BlockCopy(val2, 0, res, 0, 4);
					return res;
				}
			}
		}

		/// <summary>
		/// Takes a tick count (100 ns) and returns the seconds fraction for time text. With seven
		/// or more digits it returns six: the last seven less the final digit, so 12345670 ticks
		/// gives '234567'. Shorter counts are left-padded to seven digits, so 50 ticks gives
		/// '0000050'.
		/// </summary>
		private static string FormatMicroseconds(long val)
		{
			string result = val.ToString();

			if (result.Length >= 7)
				return result.Substring(result.Length-7, 6);
			
			return new string('0', 7-(int)result.Length) + result;
		}

		/// <summary>
		/// With an empty quote string the value is returned without escaping; otherwise it is
		/// escaped by EscapeString and wrapped in q.
		/// </summary>
		private static string QuoteValue(string value, string q)
		{
			if (q.Length == 0)
				return value;
			return q + EscapeString(value).ToString() + q;
		}

		/// <summary>
		/// Renders a value as SQL text for the given type. With NeedQuoting the result is a full
		/// literal, quoted and escaped where needed and NULL spelled out. Without it the bare text
		/// is returned, and a null value gives null.
		/// </summary>
		internal static string FormatSqlLiteral(Encoding encoding, PgSqlType dataTypeOID, object val, bool NeedQuoting) 
		{
			string ret = null;

			if (val == null || Convert.IsDBNull(val) || val is INullable && ((INullable)val).IsNull)
			{
				if (NeedQuoting)
					return "NULL";
				else
					return null;
			}

			// q is the quote wrapped around text-like results; numbers are never wrapped, apart
			// from the special float forms and money.
			string q = string.Empty; 
			if (NeedQuoting)
				q = "\'";

			switch  (dataTypeOID)
			{
				case PgSqlType.Char :
				case PgSqlType.VarChar :
				case PgSqlType.Text :
				case PgSqlType.Xml :
				{
					if (NeedQuoting)
					{
						// Text types accept byte[] and char[] written with bytea escapes, a
						// BitArray as a bit string with bit 0 first, PgSqlText, or the ToString of
						// any other value.
						byte[] bytes = val as byte[];
						if (bytes != null)
							ret = q + EscapeBytes(bytes) + q;
						else if (val.GetType() == typeof(BitArray))
							ret = q + BitArrayToString((BitArray)val, false) + q;
						else if (val.GetType() == typeof(PgSqlText))
						{
							PgSqlText text = (PgSqlText)val;
							if (text.IsNull)
								ret = "NULL";
							else
								ret = QuoteValue(text.ToString(), q);
						}
						else if (val.GetType() == typeof(char[]))
							ret = q + EscapeBytes(encoding.GetBytes((char[])val)) + q;
						else
						{
							StringBuilder sb = EscapeString(val.ToString());
							sb.Insert(0, q);
							sb.Append(q);
							ret = sb.ToString();
						}
					}
					else
						ret = EscapeString(val.ToString()).ToString();
					break;
				}

				case PgSqlType.VarBit :
				case PgSqlType.Bit :
				{
					// Bit text is escaped and quoted as given, and a bool becomes '1' or '0'.
					if (val is String)						
						ret = QuoteValue((string)val, q);
					else if (val is BitArray)
						ret = q + BitArrayToString((BitArray)val, false) + q;
					else
                        if (val.GetType() == typeof(bool))
						ret = q + ((bool)val ? "1" : "0") + q;
						else
                            throw new PgSqlException(Devart.Common.ErrorMessages.GetString("CannotConvert"));
					break;
				}

				case PgSqlType.ByteA :
				{
					val = ToByteDataTypeOID(val, val.GetType(), encoding);
					ret = q + EscapeBytes((byte[])val) + q;
					break;
				}

				case PgSqlType.Boolean :
				{
					try
					{
                        bool resultb;
						if (val.GetType() == typeof(BitArray))
						    resultb = ((BitArray)val)[0];
						else
						    resultb = Convert.ToBoolean(val);

						// A bool concatenates as 'True' or 'False', which the server reads as a
						// boolean.
						ret = q +resultb +q;
					}
					catch(Exception e)
					{
						throw new PgSqlException(Devart.Common.ErrorMessages.GetString("CannotConvert"), e);						
					}
					break;
				}

				case PgSqlType.BigInt :
				{
					try
					{
						long res = Convert.ToInt64(val);
						ret = res.ToString(CultureInfo.InvariantCulture);
					}
					catch(Exception e)
					{
						throw new PgSqlException(Devart.Common.ErrorMessages.GetString("CannotConvert"), e);						
					}
					break;
				}

				case PgSqlType.Int :
				{
					try
					{
						int res = Convert.ToInt32(val);
						ret = res.ToString(CultureInfo.InvariantCulture);
					}
					catch(Exception e)
					{
						throw new PgSqlException(Devart.Common.ErrorMessages.GetString("CannotConvert"), e);						
					}
					break;
				}

				case PgSqlType.LargeObject :
				{
					try
					{
                        int res;
                        if (val is PgSqlLargeObject)
                            res = Convert.ToInt32(((PgSqlLargeObject)val).Oid);
                        else
						    res = Convert.ToInt32(val);
						ret = res.ToString(CultureInfo.InvariantCulture);
					}
					catch(Exception e)
					{
						throw new PgSqlException(Devart.Common.ErrorMessages.GetString("CannotConvert"), e);						
					}
					break;
				}

				case PgSqlType.SmallInt :
				{
					try
					{
						// The int is cast to short without a range check, so out-of-range values
						// wrap rather than throw.
						short res = (short)Convert.ToInt32(val);
						ret = res.ToString(CultureInfo.InvariantCulture);
					}
					catch(Exception e)
					{
						throw new PgSqlException(Devart.Common.ErrorMessages.GetString("CannotConvert"), e);						
					}
					break;
				}

				case PgSqlType.Real :
				{
					try
					{
						float res = Convert.ToSingle(val);
						ret = res.ToString(CultureInfo.InvariantCulture);
						// Exponent forms such as "1E+20", NaN and Infinity are quoted so the server
						// reads them as a typed literal.
						if (ret.IndexOf("E", StringComparison.InvariantCultureIgnoreCase) != -1 || float.IsNaN(res) || float.IsInfinity(res))
							ret = q + ret + q;
					}
					catch(Exception e)
					{
						throw new PgSqlException(Devart.Common.ErrorMessages.GetString("CannotConvert"), e);						
					}
					break;
				}

				case PgSqlType.Double :
				{
					try
					{
						// The 'R' round-trip format keeps every digit needed to read back the same
						// value. A float is formatted as a float so 0.1f gives '0.1' rather than
						// its widened double digits.
						if (val.GetType() == typeof(float))
							ret = ((float)val).ToString("R", NumberFormatInfo.InvariantInfo);
						else
							ret = Convert.ToDouble(val).ToString("R", NumberFormatInfo.InvariantInfo);

						if (ret.IndexOf("E", StringComparison.InvariantCultureIgnoreCase) != -1 || ret == "NaN" || ret.EndsWith("Infinity"))
							ret = q + ret + q;
					}
					catch(Exception e)
					{
						throw new PgSqlException(Devart.Common.ErrorMessages.GetString("CannotConvert"), e);						
					}
					break;
				}

				case PgSqlType.Money :
				{
					try
					{
						// Money text loses a leading '$' and is read with the invariant culture;
						// other values use the current culture. The result is quoted whenever
						// NeedQuoting is set.
						double money;
						if (val != null && val is string) 
						{
							if (((string)val).Trim().StartsWith("$"))
								val = ((string)val).Trim().Substring(1);

							money = Convert.ToDouble((string)val, CultureInfo.InvariantCulture);
						}
						else
							money = Convert.ToDouble(val);

						ret = q + money.ToString(CultureInfo.InvariantCulture) + q;
					}
					catch(Exception e)
					{
						throw new PgSqlException(Devart.Common.ErrorMessages.GetString("CannotConvert"), e);						
					}
					break;
				}

				case PgSqlType.Numeric :
				{
					try
					{
						decimal res = Convert.ToDecimal(val);
						// An empty format with invariant info prints the decimal with its stored
						// scale, so 1.50m gives '1.50'.
						ret = res.ToString("", NumberFormatInfo.InvariantInfo);
					}
					catch(Exception e)
					{
						throw new PgSqlException(Devart.Common.ErrorMessages.GetString("CannotConvert"), e);
					}
					break;
				}

				case PgSqlType.Uuid :
				{
					if (val is string)
						ret = QuoteValue((string)val, q);
					else if (val is Guid)
						ret = q + ((Guid)val).ToString() + q;
					else
						throw new PgSqlException(Devart.Common.ErrorMessages.GetString("CannotConvert"));
					break;
				}

				case PgSqlType.Date :
				{ 
					PgSqlTimeStamp pdt;

					if (val.GetType() == typeof(PgSqlTimeStamp))
						pdt = (PgSqlTimeStamp)val;
					else if (val.GetType() == typeof(DateTime))
						pdt = new PgSqlTimeStamp((DateTime)val);
					else if (val.GetType() == typeof(string))
						pdt = PgSqlTimeStamp.Parse((string)val, PgSqlTimeStamp.GetFormatForParse(DateTimeFormatInfo.CurrentInfo.ShortDatePattern, false));
					else
						throw new PgSqlException(Devart.Common.ErrorMessages.GetString("CannotConvert"));

					// A null timestamp gives an unquoted lower-case 'null' even when NeedQuoting
					// is false.
					if (pdt.IsNull)
					{
						ret = "null";
						break;
					}
                    ret = q + pdt.ToString("yyyy-MM-dd AD") + q;
					break;
				}

				case PgSqlType.TimeStampTZ :
				case PgSqlType.TimeStamp :
				{ 
					PgSqlTimeStamp pdt = ToTimeStampDataTypeOID(val, val.GetType(), dataTypeOID);

					if (pdt.IsNull)
					{
						ret = "null";
						break;
					}
					// Both forms carry microseconds and the era field; timestamptz adds the zone
					// hours and minutes.
					if (dataTypeOID == PgSqlType.TimeStampTZ)
						ret = q + pdt.ToString("yyyy-MM-dd HH24:MI:SS.USTZH:TZM BC") + q;
					else
						ret = q + pdt.ToString("yyyy-MM-dd HH24:MI:SS.US BC") + q;
					break;
				}
				case PgSqlType.Time :
				case PgSqlType.TimeTZ :
				{
					// TimeSpan and DateTime are written as h:m:s.fraction with unpadded fields;
					// 9:05:03 gives '9:5:3.000000'.
					if (val is TimeSpan)
					{
						TimeSpan tms = (TimeSpan)val;
						ret = q + String.Format("{0}:{1}:{2}.{3}", 
							tms.Hours, tms.Minutes, tms.Seconds, FormatMicroseconds(tms.Ticks)) + q;
					}
					else
						if (val is DateTime)
					{
						DateTime dt = (DateTime)val;
						TimeSpan tms = dt.TimeOfDay;
						ret = q + String.Format("{0}:{1}:{2}.{3}", 
							tms.Hours, tms.Minutes, tms.Seconds, FormatMicroseconds(tms.Ticks)) + q;
					}
					else
						if (val is PgSqlTimeStamp)
                        {
                            if (dataTypeOID == PgSqlType.Time)
                            {
                                ret = q + ((PgSqlTimeStamp)val).ToString("HH24:MI:SS.US") + q;
                            }
                            else
                            {
                                ret = q + ((PgSqlTimeStamp)val).ToString("HH24:MI:SS.USTZH:TZM") + q;
                            }
						}
					else
						if (val is string)
						ret = QuoteValue((string)val, q);
					else
						throw new PgSqlException(Devart.Common.ErrorMessages.GetString("CannotConvert"));
					break;
				}
				case PgSqlType.Interval :
				{
					PgSqlInterval pi;
					Type t = val.GetType();
					if (t == typeof(PgSqlInterval))
						pi = (PgSqlInterval)val;
					else if(t == typeof(TimeSpan))
						pi = new PgSqlInterval((TimeSpan)val);
					else if (t == typeof(string))
					    pi = PgSqlInterval.Parse((string)val);
					else
						throw new PgSqlException(Devart.Common.ErrorMessages.GetString("CannotConvert"));
					
					if (pi.IsNull)
					{
						ret = "null";
						break;
					}
					ret = q + pi.ToString() + q;
					break;
				}

				case PgSqlType.Array :
				case PgSqlType.Circle :
				case PgSqlType.Box :
				case PgSqlType.LSeg :
				case PgSqlType.Line :
				case PgSqlType.Path :
				case PgSqlType.Point :
				case PgSqlType.Polygon :
				{
					// Arrays and geometric values rely on their own ToString for the text form,
					// which is then escaped and quoted.
					ret = QuoteValue(val.ToString(), q);
					break;
				}

				case PgSqlType.Row :
				{
                    if (val is PgSqlRow)
                    {
                        PgSqlRow row = (PgSqlRow)val;
                        string str = row.ToString();
                        // A row whose text is empty is written as an unquoted 'null'.
                        if (!Devart.Common.Utils.IsEmpty(str))
                            ret = QuoteValue(str, q);
                        else
                            ret = "null";
                    }
                    else
                        if (val is string)
                            ret = QuoteValue((string)val, q);
                        else
                            throw new PgSqlException(Devart.Common.ErrorMessages.GetString("CannotConvert"));
                    break;
				}

				default:
				{
					ret = QuoteValue(val.ToString(), q);
					break;
				}
			}
			return ret;
		}
    
		/// <summary>
		/// Parses a simple '{1,2,3}' text into an array of the given type by stripping one brace
		/// from each end and splitting on commas and spaces. Each item goes through
		/// Convert.ChangeType, so every item must be in a form that conversion accepts.
		/// </summary>
		internal static Array ParseArray(string value, Type type)
		{			
			if (value[0] == '{')
				value = value.Remove(0, 1);
			if (value[value.Length - 1] == '}')
				value = value.Remove(value.Length - 1, 1);

			string[] values = value.Split(new char[]{',', ' '});
			Array ret = Array.CreateInstance(type, values.Length);			

			for (int i = 0; i < ret.Length; i++)
				ret.SetValue(Convert.ChangeType(values[i], type), i);

			return ret;
		}

		/// <summary>
		/// Takes the second space-separated word of a version banner, e.g. 'PostgreSQL 9.6.3 on
		/// x86_64' gives '9.6.3'. Null throws PgSqlException.
		/// </summary>
		internal static string NormalizeVersion(string value)
		{
			if (value== null)
				throw new PgSqlException(Devart.Common.ErrorMessages.GetString("CONNECTION FAILURE"));

			int ind1 = value.IndexOf(' ');
			int ind2 = value.IndexOf(' ', ind1+1);
			value = value.Substring(ind1+1, ind2-ind1-1);

			int index = 0;
			int major = Devart.Common.Utils.TryParseInt(value, ref index);
			index++;
			int minor = Devart.Common.Utils.TryParseInt(value, ref index);
			index++;
			int version = Devart.Common.Utils.TryParseInt(value, ref index);

			// Zero-padding each part, '09.06.03' here, lets plain string comparison against values
			// such as '08.01' order versions correctly.
			return major.ToString("00") + "." + minor.ToString("00") + "." + version.ToString("00");
		}

		/// <summary>
		/// Parses a decimal int straight from ASCII bytes with an optional sign, throwing
		/// FormatException on any other byte. There is no overflow check, so too many digits wrap.
		/// </summary>
		public static int ParseDigits(byte[] buf, int start, int length)
		{	
			int end = length + start;

			bool isNegative; 
			if (buf[start] == '-')
			{
				isNegative = true;
				start++;
			}
			else
			{
				isNegative = false;
				if (buf[start] == '+')
					start++;
			}

			int val = 0;
			for (int i = start; i < end; i++)
			{
				if (buf[i] < '0' || buf[i] > '9')
					throw new FormatException("IncorrectFormat");
				val = (val * 10) + buf[i] - '0';
			}
			if (isNegative)
				return -val;

			return val;
		}

		/// <summary>
		/// Parses up to 19 digits while keeping most of the work in 32-bit values. For
		/// '12345678901', val = 1, val2 = 234567890 and the last digit is 1, giving 1 × 10^10 +
		/// 234567890 × 10 + 1.
		/// </summary>
		public static long ParseInt64(byte[] buf, int start, int length)
		{	
			int end = length + start;

			bool isNegative; 
			if (buf[start] == '-')
			{
				isNegative = true;
				start++;
			}
			else
			{
				isNegative = false;
				if (buf[start] == '+')
					start++;
			}

			// All but the last ten digits go into val; the loop below takes the next nine into
			// val2, and the final digit is added on its own.
			int end1 = end - 10;
			if (end1 < start) end1 = start;

			uint val = 0;
			int i;
			for (i = start; i < end1; i ++)
			{
				if (buf[i] < '0' || buf[i] > '9')
					throw new FormatException("IncorrectFormat");
				val = (val * 10) + (uint)buf[i] - '0';
			}
			
			uint val2 = 0;
			end --;
			for (; i < end; i ++)
			{
				if (buf[i] < '0' || buf[i] > '9')
					throw new FormatException("IncorrectFormat");
				val2 = (val2 * 10) + (uint)buf[i] - '0';
			}
			long lval = 0;
			lval = (((long)val) * 10000000000L) + (((long)val2) * 10) + (((long)buf[end]) - '0');

			if (isNegative)
				return -lval;
			return lval;
		}

		/// <summary>
		/// Wraps the name in double quotes unless its first or last char already is one; null and
		/// empty pass through.
		/// </summary>
		public static string QuoteString(string name)
		{
			if(name != null && name != string.Empty && name[0]!='"' && name[name.Length-1]!='"')
				return "\"" + name + "\"";
			return name;
		}

		/// <summary>
		/// Removes one pair of matching backticks or double quotes around the name; anything else
		/// is returned as is.
		/// </summary>
		public static string UnquoteIdentifier(string name)
		{
			if (name == null || name.Length == 0)
				return name;
			
			int lastIndex = name.Length-1;

			if (name[0]=='`' && name[lastIndex]=='`')
			{
				name = name.Remove(lastIndex, 1);
				name = name.Remove(0, 1);
				return name;
			}
				
			if (name[0]=='"' && name[lastIndex]=='"')
			{
				name = name.Remove(lastIndex, 1);
				name = name.Remove(0, 1);
				return name;
			}

			return name;
		}

		/// <summary>
		/// Splits 'a.b.c' from the right: the last part goes to sInfoName, the one before to
		/// schemaName and the one before that to objectName. Dots inside double quotes or backticks
		/// do not split, and each part is trimmed and unquoted. 's.t' sets only the first two; with
		/// four or more parts each extra part overwrites objectName, leaving the leftmost.
		/// </summary>
		public static void SplitQualifiedName(string queryName, out string objectName, out string schemaName, out string sInfoName)
		{
			queryName = queryName.Trim();
			int count = queryName.Length;
			char quote = '\0';
			int flag = count - 1;
			int tmp = flag;
			int setNamesPass = 0;

			objectName = null;
			schemaName = null;
			sInfoName = null;

			while (flag > -1)
			{
				flag = tmp;
				for (; flag > -1 && quote != 's'; flag--)
				{
					char id = queryName[flag];

					switch (id)
					{
						case '"': 
							quote = (quote == '"') ? '\0' : '"'; 
							break;
						case '.':
							if (quote == 0)
								quote = 's';
							break;
						case '`':
							quote = (quote == '`') ? '\0' : '`';
							break;
					}
				}
				// The loop's decrement after the dot leaves flag one before it, so the part starts
				// at flag + 2; when no dot was found flag is -1 and the part starts at 0.
				int saveFrom = (flag < 0) ? 0 : (flag+2);
				// count symbols to save
				int saveCount = tmp-saveFrom+1;
				setNamesPass ++;
				quote = '\0';
				tmp = flag;

				// Parts are assigned in the order they are found, right to left, so the pass
				// counter decides which out parameter each one fills.
				if (setNamesPass == 1)
					sInfoName = UnquoteIdentifier(queryName.Substring(saveFrom, saveCount).Trim());
				else if (setNamesPass == 2)
					schemaName = UnquoteIdentifier(queryName.Substring(saveFrom, saveCount).Trim());
				else
					objectName = UnquoteIdentifier(queryName.Substring(saveFrom, saveCount).Trim());
			}
		}

		/// <summary>
		/// With copy the slice goes into a new array of its own length and is reversed there;
		/// without it the slice of buf is reversed in place and buf itself is returned.
		/// </summary>
		public static byte[] ReverseByteOrder(byte[] buf, int index, int length, bool copy)
		{
			if (copy)
			{
				byte[] ret = new byte[length];
				Buffer.BlockCopy(buf, index, ret, 0, length);
				Array.Reverse(ret, 0, length);
				return ret;
			}
			else
			{
				Array.Reverse(buf, index, length);
				return buf;
			}
		}	
	
		/// <summary>
		/// With needTransform each byte in the range has its bit order mirrored; otherwise the
		/// order of the bytes in the range is reversed. copy works as in ReverseByteOrder, and a
		/// copied result starts at index 0.
		/// </summary>
		public static byte[] ReverseBitsOrBytes(byte[] buf, int index, int length, bool copy, bool needTransform)
		{
			int ind = 0;
			int endOfIndex = length;

			byte[] res;

			if (copy)
			{
				res = new byte[length];
				Buffer.BlockCopy(buf, index, res, 0, length);
			}
			else
			{
				endOfIndex += index;
				ind = index;
				res = buf;
			}

			// Reading each byte from its high bit and adding 1 << j builds the mirror: 0x01
			// becomes 0x80 and 0x06 becomes 0x60.
			if (needTransform)
				for (int i = ind; i < endOfIndex; i++)
				{
					byte ch = res[i];
					byte c = 0;
					for (byte j = 0; j < 8; j++)
					{
						if ((ch & 0x80) > 0)
							c += (byte)(1 << j);

						ch = (byte)(ch << 1);
					}
					res[i] = c;
				}
			else
				Array.Reverse(res, ind, length);

			return res;
		}

		/// <summary>
		/// SQLSTATE 08006 is the standard connection_failure code; no other code in the 08 class
		/// counts here.
		/// </summary>
		internal static bool IsConnectionFailure(PgSqlException e)
		{
			if (e.ErrorCode == "08006")
                return true;
			return false;
		}

		/// <summary>
		/// Writes points as x then y doubles, 16 bytes per point, starting at index and in
		/// big-endian order.
		/// </summary>
		private static void WritePoints(PgSqlPoint[] points, byte[] buf, int index)
		{
			int length = buf.Length;
			double x;
			double y;
			byte[] val;

			for (int i = 0; i < points.Length; i++)
			{
				x = points[i].X;
				y = points[i].Y;
			
				// Each point is written from the buffer's end with y before x, so the final
				// whole-buffer reversal both swaps the bytes to big-endian and puts point i at
				// index + 16 × i with x first.
				int newpos = (i + 1) * 16 + index;
				val = BitConverter.GetBytes(y);
				Buffer.BlockCopy(val, 0, buf, length - newpos, 8);
				val = BitConverter.GetBytes(x);
				Buffer.BlockCopy(val, 0, buf, length - (newpos - 8), 8);
			}

			// The first index bytes come out of this reversal as zeros, so callers write any
			// header there afterwards.
			ReverseByteOrder(buf, 0, buf.Length, false);
		}

		/// <summary>
		/// With needTransform each bit is inserted at the front, so the last bit comes first;
		/// otherwise bit 0 comes first. Bits {1,0,0} give '001' and '100' respectively.
		/// </summary>
		public static string BitArrayToString(BitArray bitArray, bool needTransform)
		{
			StringBuilder result = new StringBuilder(bitArray.Length);

			for(int i = 0; i < bitArray.Length; i++)
			{
				if(needTransform)
					result.Insert(0, bitArray[i]?"1":"0", 1);
				else
					result.Append(bitArray[i]?"1":"0");
			}

			return result.ToString();
		}

		/// <summary>
		/// Converts a value read from the server to a requested type, covering three cases: int[]
		/// to a ';'-terminated list such as '1;2;', byte[] to chars in the given encoding, and
		/// byte[] to a PgSqlBlob. Any other mismatch returns the value unchanged instead of
		/// throwing.
		/// </summary>
		public static object ConvertToTargetType(Type type, object value, System.Text.Encoding encoding)
		{
			if (value == null)
				return null;

			Type t_Current = value.GetType();

			if (t_Current == type)
				return value;
			else 
				if (type == typeof(string) && t_Current == typeof(int[]))
			{
				int[] ia = (int[])value;
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				for (int i = 0; i < ia.Length; i ++)
				{
					sb.Append(ia[i]);
					sb.Append(";");
				}
				return sb.ToString();
			}
			else
				if (type == typeof(char[]) && t_Current == typeof(byte[]))
				return DecodeChars(encoding, (byte[])value);
			else
				if (type == typeof(PgSqlBlob) && t_Current == typeof(byte[]))
				return new PgSqlBlob((byte[])value);

			return value;
		}

		public static char[] DecodeChars(Encoding encoding, byte[] value)
		{
			return encoding.GetChars(value);
		}

	    /// <summary>
	    /// Scans interval text in a byte buffer, such as '1 year 2 mons 3 days 04:05:06.25+02',
	    /// into its parts. The digits of a number are remembered from currstart, and the number is
	    /// assigned once the next non-space char names its unit or separator. A number still open
	    /// at the end goes where the last separator says.
	    /// </summary>
	    internal static void ParseIntervalParts(byte[] buf, int start, int length, out int year, out int month, out int week, out int day, ref int[] times, out double fractional_secs, out int timezone)
		{
			year = 0; month = 0; day = 0; week = 0; fractional_secs = 0;
			times = new int[3]; // 0 - hour, 1 - min, 2 - sec
			// timezone keeps int.MaxValue when the text carries no zone.
			timezone = int.MaxValue;

			byte timePart = 0;
			bool pastDate = true;
			bool isNegative = false;

			int curr_pos = start;
			int currstart = -1;
			int currend = -1;
			int end = length + start;

			try
			{
				char prevSym = '\0';
				for (; curr_pos < end; curr_pos++)
				{
					bool isDigit = buf[curr_pos] >= '0' && buf[curr_pos] <= '9';
					// A digit or sign starts a number. A sign met while a number is open ends the
					// time: the open digits become the fraction after a '.', otherwise the
					// seconds, and the loop stops with currstart just past the sign, ready for the
					// zone.
					if (isDigit || buf[curr_pos] == '-' || buf[curr_pos] == '+')
					{
						if (currstart < 0)
						{
							currstart = curr_pos;
							continue;
						}
						if (isDigit)
							continue;

						// For '06.25+02' the '+' arrives with prevSym '.', so 25 over 10 to the
						// power 2 gives 0.25 seconds.
						if (prevSym == '.')
						{
							fractional_secs = ParseDigits(buf, currstart, curr_pos - currstart);
							fractional_secs = fractional_secs / (double)PowersOfTen[curr_pos - currstart];
							currend = -1;
						}
						else 
							times[2] = (int)ParseDigits(buf, currstart, curr_pos - currstart);

						prevSym = (char)buf[curr_pos];
						currstart = curr_pos + 1;
						break;
					}

					// The first char that is neither a digit nor a sign ends the number, so spaces
					// between a number and its unit word are allowed.
					if (currstart >= 0 && currend < 0)
						currend = curr_pos;

					if (buf[curr_pos] != ' ')
					{
						prevSym = (char)buf[curr_pos];
						if (currend > 0 && currstart >= 0)
							switch (prevSym)
							{
								case 'Y':
								case 'y':
									year = ParseDigits(buf, currstart, currend - currstart);
									currend = -1;
									currstart = -1;
									break;
								// An 'm' followed by 'il' reads milliseconds and one followed by
								// 'i' reads minutes; any other 'm', as in 'mons', reads months.
								case 'M':
								case 'm':
                                    // milliseconds
                                    if (buf[curr_pos + 1] == 'i' && buf[curr_pos + 2] == 'l')
                                    {
                                        fractional_secs = ParseDigits(buf, currstart, currend - currstart);
                                        fractional_secs = fractional_secs / (double)PowersOfTen[curr_pos - currstart];
                                        if (buf[currstart] == '-')
                                            isNegative = true;
                                    }
                                    // minutes
                                    else if (buf[curr_pos + 1] == 'i')
                                    {
                                        times[1] = (int)ParseDigits(buf, currstart, currend - currstart);
                                        if (buf[currstart] == '-')
                                            isNegative = true;
                                    }
									else
                                        month = ParseDigits(buf, currstart, currend - currstart);
                                            
                                    currend = -1;
									currstart = -1;
									break;
								case 'W':
								case 'w':
									week = ParseDigits(buf, currstart, currend - currstart);
									currend = -1;
									currstart = -1;
									break;
								case 'D':
								case 'd':
									day = ParseDigits(buf, currstart, currend - currstart);
									currend = -1;
									currstart = -1;
									pastDate = false;
									break;
								case 'S':
								case 's':
									times[2] = (int)ParseDigits(buf, currstart, currend - currstart);
									if (buf[currstart] == '-')
										isNegative = true;
									currend = -1;
									currstart = -1;									
									pastDate = false;									
									break;
								case 'H':
								case 'h':
									times[0] = (int)ParseDigits(buf, currstart, currend - currstart);
									if (buf[currstart] == '-')
										isNegative = true;
									currend = -1;
									currstart = -1;
									pastDate = false;
									break;
								// Each ':' fills the next slot of times, hour first, so '04:05:06'
								// sets 4 and 5 here and 6 at the end of the text.
								case ':':
									times[timePart] = (int)ParseDigits(buf, currstart, currend - currstart);
									if (buf[currstart] == '-')
										isNegative = true;
									timePart ++;
									currend = -1;
									currstart = -1;
									pastDate = false; 
									break;
								// A '.' before any day or time field reads the number as days;
								// after one it ends the seconds, whose fraction follows.
								case '.':
									if (pastDate)
									{
										day = ParseDigits(buf, currstart, currend - currstart);
										pastDate = false;
									}
									else
										times[2] = (int)ParseDigits(buf, currstart, currend - currstart);
									currend = -1;
									currstart = -1;

									break;
							}
					}
				}

				// At the end, an open number after '.' is the fraction, after ':' the seconds, and
				// after a sign the zone.
				if (currstart >= 0)
				{
					if (currend < 0)
						currend = end;

					switch (prevSym)
					{
						case ',':
							break;
						case '.' :
							fractional_secs = ParseInt64(buf, currstart, currend - currstart);
							fractional_secs = fractional_secs / (double)PowersOfTen[currend - currstart];
							if (buf[currstart] == '-')
								isNegative = true;
							break;
						case ':' :
							times[2] = (int)ParseDigits(buf, currstart, currend - currstart);
							if (buf[currstart] == '-')
								isNegative = true;
							break;
						// The zone is hours × 3600 plus any ':mm' minutes × 60, negated only for
						// '+': '+02' gives -7200 and '-05:30' gives 19800.
						case '-':
						case '+' :
							if (buf.Length > currstart + 1)
								timezone = ParseDigits(buf, currstart, 2) * 3600;
							else
								timezone = ParseDigits(buf, currstart, 1) * 3600;
							if (buf.Length > currstart + 2 && buf[currstart + 2] == 0x3a)
								timezone = timezone + ParseDigits(buf, currstart + 3, currend - currstart - 3) * 60;
							if (prevSym == '+')
								timezone = -timezone;
							break;
					}
				}
			}
			finally
			{
				// Running in finally, this applies even when parsing throws partway. A minus sign
				// seen on any time field or on the fraction makes every time part negative, so
				// '-04:05:06' gives -4, -5 and -6; year, month, week and day keep their own signs.
				if (isNegative)
				{
					fractional_secs = (fractional_secs <= 0.0) ? fractional_secs : -fractional_secs;
					times[0] = (int)(-Math.Abs(times[0]));
					times[1] = (int)(-Math.Abs(times[1]));
					times[2] = (int)(-Math.Abs(times[2]));
				}
			}
		}
		
		/// <summary>
		/// Marks an XML element as null with the standard xsi:nil="true" attribute.
		/// </summary>
		internal static void WriteNilAttribute(System.Xml.XmlWriter xmlWriter)
		{
			xmlWriter.WriteAttributeString("xsi", "nil", "http://www.w3.org/2001/XMLSchema-instance", "true");
		}

		/// <summary>
		/// When xsi:nil is true the element is consumed with ReadElementString, so the reader moves
		/// past it; otherwise the reader stays on the element for the caller to read its value. A
		/// value that XmlConvert.ToBoolean rejects throws FormatException.
		/// </summary>
		internal static bool ReadNilAttribute(System.Xml.XmlReader xmlReader)
		{
			string nullAttr = xmlReader.GetAttribute("nil", "http://www.w3.org/2001/XMLSchema-instance");
			bool isNull = (nullAttr != null) && System.Xml.XmlConvert.ToBoolean(nullAttr);
			if (isNull)
				xmlReader.ReadElementString();
			return isNull;
		}
	}
}
