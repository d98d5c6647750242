using System;
using System.Data.SqlTypes;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace Devart.Data.PostgreSql
{
	/// <summary>
	/// A PostgreSQL date, timestamp or timestamp with time zone, including BC dates and the
	/// values infinity and -infinity. The value is kept as a Julian day number and the
	/// microseconds since midnight; a value with time zone is held in local time.
	/// </summary>
	[Serializable]
	[ComVisible(true)]
	public struct PgSqlTimeStamp : INullable
	{
		#region Fields

		private const long MicrosecondsPerDay = 86400000000L;

		// 0 null (also the default value), 1 finite, 2 infinity, 3 -infinity
		private byte kind;
		private int julianDay;
		private long time;
		private bool withTimeZone;
		private bool date;

		public static readonly PgSqlTimeStamp Null = new PgSqlTimeStamp();
		public static readonly PgSqlTimeStamp PositiveInfinity = new PgSqlTimeStamp(2);
		public static readonly PgSqlTimeStamp NegativeInfinity = new PgSqlTimeStamp(3);
		public static readonly PgSqlTimeStamp Epoch = new PgSqlTimeStamp(1970, 1, 1);

		#endregion

		#region Constructors

		private PgSqlTimeStamp(byte kind)
		{
			this.kind = kind;
			julianDay = 0;
			time = 0;
			withTimeZone = false;
			date = false;
		}

		private PgSqlTimeStamp(int julianDay, long time)
		{
			// time may lie outside one day; whole days move into the day number
			long days = time >= 0 ? time / MicrosecondsPerDay : -((-time + MicrosecondsPerDay - 1) / MicrosecondsPerDay);
			kind = 1;
			this.julianDay = checked(julianDay + (int)days);
			this.time = time - days * MicrosecondsPerDay;
			withTimeZone = false;
			date = false;
		}

		public PgSqlTimeStamp(DateTime value)
			: this(ToJulianDay(value.Year, value.Month, value.Day), value.TimeOfDay.Ticks / 10)
		{
		}

		/// <summary>
		/// Midnight of a day of the year AD.
		/// </summary>
		public PgSqlTimeStamp(int year, int month, int day)
			: this(ToJulianDay(year, month, day), 0)
		{
		}

		#endregion

		#region Properties

		public bool IsNull
		{
			get { return kind == 0; }
		}

		/// <summary>
		/// Marks a timestamp with time zone; such a value is in local time.
		/// </summary>
		public bool WithTimeZone
		{
			get { return withTimeZone; }
			set { withTimeZone = value; }
		}

		/// <summary>
		/// Marks a date without time of day.
		/// </summary>
		public bool Date
		{
			get { return date; }
			set { date = value; }
		}

		/// <summary>
		/// Day number counted from 24 November 4714 BC (Julian day).
		/// </summary>
		public int Days
		{
			get { CheckFinite(); return julianDay; }
		}

		/// <summary>
		/// Microseconds since midnight.
		/// </summary>
		public long TimeTicks
		{
			get { CheckFinite(); return time; }
		}

		public int Month
		{
			get { int y, m, d; FromJulianDay(Days, out y, out m, out d); return m; }
		}

		public int Day
		{
			get { int y, m, d; FromJulianDay(Days, out y, out m, out d); return d; }
		}

		public int Hour
		{
			get { return (int)(TimeTicks / 3600000000L); }
		}

		public int Minute
		{
			get { return (int)(TimeTicks / 60000000L % 60); }
		}

		public int Second
		{
			get { return (int)(TimeTicks / 1000000L % 60); }
		}

		public int Microsecond
		{
			get { return (int)(TimeTicks % 1000000L); }
		}

		public TimeSpan TimeOfDay
		{
			get { return new TimeSpan(TimeTicks * 10); }
		}

		/// <summary>
		/// The value as DateTime. Infinity and values after year 9999 give DateTime.MaxValue,
		/// -infinity and values before year 1 give DateTime.MinValue.
		/// </summary>
		public DateTime Value
		{
			get
			{
				if (kind == 0)
					throw new SqlNullValueException();
				if (kind == 2)
					return DateTime.MaxValue;
				if (kind == 3)
					return DateTime.MinValue;

				int y, m, d;
				FromJulianDay(julianDay, out y, out m, out d);
				if (y < 1)
					return DateTime.MinValue;
				if (y > 9999)
					return DateTime.MaxValue;
				return new DateTime(y, m, d).AddTicks(time * 10);
			}
		}

		#endregion

		#region Methods

		public PgSqlTimeStamp AddDays(int days)
		{
			if (kind != 1)
				return this;
			PgSqlTimeStamp result = new PgSqlTimeStamp(julianDay + days, time);
			result.withTimeZone = withTimeZone;
			result.date = date;
			return result;
		}

		public PgSqlTimeStamp AddSeconds(double seconds)
		{
			if (kind != 1)
				return this;
			PgSqlTimeStamp result = new PgSqlTimeStamp(julianDay, time + (long)Math.Round(seconds * 1000000d));
			result.withTimeZone = withTimeZone;
			result.date = date;
			return result;
		}

		private void CheckFinite()
		{
			if (kind == 0)
				throw new SqlNullValueException();
			if (kind != 1)
				throw new InvalidOperationException("The value is infinite.");
		}

		public override bool Equals(object obj)
		{
			return obj is PgSqlTimeStamp && this == (PgSqlTimeStamp)obj;
		}

		public override int GetHashCode()
		{
			return kind ^ julianDay ^ time.GetHashCode();
		}

		public static bool operator ==(PgSqlTimeStamp left, PgSqlTimeStamp right)
		{
			if (left.kind != right.kind)
				return false;
			return left.kind != 1 || (left.julianDay == right.julianDay && left.time == right.time);
		}

		public static bool operator !=(PgSqlTimeStamp left, PgSqlTimeStamp right)
		{
			return !(left == right);
		}

		public static explicit operator PgSqlTimeStamp(DateTime value)
		{
			return new PgSqlTimeStamp(value);
		}

		#endregion

		#region Calendar

		private static int DaysInMonth(int year, int month)
		{
			if (month == 2)
				return (year % 4 == 0 && (year % 100 != 0 || year % 400 == 0)) ? 29 : 28;
			return (month == 4 || month == 6 || month == 9 || month == 11) ? 30 : 31;
		}

		/// <summary>
		/// Julian day of a proleptic Gregorian date; the year is astronomical (1 BC is 0).
		/// </summary>
		private static int ToJulianDay(int year, int month, int day)
		{
			long y = year, m = month;
			if (m > 2)
			{
				m += 1;
				y += 4800;
			}
			else
			{
				m += 13;
				y += 4799;
			}
			long century = y / 100;
			long julian = y * 365 - 32167;
			julian += y / 4 - century + century / 4;
			julian += 7834 * m / 256 + day;
			return (int)julian;
		}

		private static void FromJulianDay(int julianDay, out int year, out int month, out int day)
		{
			long julian = julianDay + 32044L;
			long quad = julian / 146097;
			long extra = (julian - quad * 146097) * 4 + 3;
			julian += 60 + quad * 3 + extra / 146097;
			quad = julian / 1461;
			julian -= quad * 1461;
			long y = julian * 4 / 1461;
			julian = ((y != 0) ? ((julian + 305) % 365) : ((julian + 306) % 366)) + 123;
			y += quad * 4;
			year = (int)(y - 4800);
			quad = julian * 2141 / 65536;
			day = (int)(julian - 7834 * quad / 256);
			month = (int)((quad + 10) % 12 + 1);
		}

		#endregion

		#region Time zones

		/// <summary>
		/// Converts a zone offset written as +hh, +hh:mm, +hh:mm:ss or +hhmm to seconds east of
		/// UTC.
		/// </summary>
		public static int convert_tz(string tz)
		{
			int pos = 0;
			int seconds;
			if (!TryParseZone(tz.Trim(), ref pos, out seconds) || pos != tz.Trim().Length)
				throw new FormatException();
			return seconds;
		}

		private static bool TryParseZone(string s, ref int pos, out int seconds)
		{
			seconds = 0;
			if (pos < s.Length && (s[pos] == 'Z' || s[pos] == 'z'))
			{
				pos++;
				return true;
			}
			if (pos >= s.Length || (s[pos] != '+' && s[pos] != '-'))
				return false;
			int sign = s[pos] == '-' ? -1 : 1;
			pos++;
			int start = pos;
			int h = ReadNumber(s, ref pos, 4);
			if (h < 0)
				return false;
			int m = 0, sec = 0;
			if (pos - start == 4)
			{
				m = h % 100;
				h /= 100;
			}
			else if (pos - start > 2)
				return false;
			else if (pos < s.Length && s[pos] == ':')
			{
				pos++;
				if ((m = ReadNumber(s, ref pos, 2)) < 0)
					return false;
				if (pos < s.Length && s[pos] == ':')
				{
					pos++;
					if ((sec = ReadNumber(s, ref pos, 2)) < 0)
						return false;
				}
			}
			if (m > 59 || sec > 59)
				return false;
			seconds = sign * (h * 3600 + m * 60 + sec);
			return true;
		}

		/// <summary>
		/// The local UTC offset at a local (or UTC) time; outside the DateTime range the same day
		/// of year 2000 stands in.
		/// </summary>
		private static TimeSpan LocalOffset(PgSqlTimeStamp value, bool isUtc)
		{
			int y, m, d;
			FromJulianDay(value.julianDay, out y, out m, out d);
			DateTime dt = new DateTime(y < 1 || y > 9999 ? 2000 : y, m, d).AddTicks(value.time * 10);
			return TimeZoneInfo.Local.GetUtcOffset(isUtc ? DateTime.SpecifyKind(dt, DateTimeKind.Utc) : dt);
		}

		/// <summary>
		/// Moves a wall-clock value with the given zone (seconds east of UTC) to local time.
		/// </summary>
		private PgSqlTimeStamp ZoneToLocal(int zoneSeconds, bool timeOnly)
		{
			PgSqlTimeStamp utc = AddSeconds(-zoneSeconds);
			PgSqlTimeStamp result = utc.AddSeconds(LocalOffset(utc, true).TotalSeconds);
			if (timeOnly)
				result = new PgSqlTimeStamp(julianDay, result.time);
			result.withTimeZone = true;
			result.date = date;
			return result;
		}

		#endregion

		#region Parse

		private static int ReadNumber(string s, ref int pos, int maxDigits)
		{
			int value = 0, count = 0;
			while (pos < s.Length && count < maxDigits && s[pos] >= '0' && s[pos] <= '9')
			{
				value = checked(value * 10 + (s[pos] - '0'));
				pos++;
				count++;
			}
			return count == 0 ? -1 : value;
		}

		/// <summary>
		/// Reads a fraction of a second and gives it in microseconds (rounded).
		/// </summary>
		private static int ReadFraction(string s, ref int pos)
		{
			int start = pos;
			long value = 0;
			int digits = 0;
			while (pos < s.Length && s[pos] >= '0' && s[pos] <= '9')
			{
				if (digits < 7)
				{
					value = value * 10 + (s[pos] - '0');
					digits++;
				}
				pos++;
			}
			if (pos == start)
				return -1;
			for (; digits < 7; digits++)
				value *= 10;
			return (int)((value + 5) / 10);
		}

		private static bool ReadEra(string s, ref int pos, ref bool bc)
		{
			if (pos + 1 < s.Length)
			{
				string era = s.Substring(pos, 2).ToUpperInvariant();
				if (era == "BC" || era == "AD")
				{
					bc = era == "BC";
					pos += 2;
					return true;
				}
			}
			return false;
		}

		private static void SkipSpaces(string s, ref int pos)
		{
			while (pos < s.Length && char.IsWhiteSpace(s[pos]))
				pos++;
		}

		private static PgSqlTimeStamp Special(string s)
		{
			switch (s.ToLowerInvariant())
			{
				case "infinity":
				case "+infinity":
					return PositiveInfinity;
				case "-infinity":
					return NegativeInfinity;
				case "epoch":
					return Epoch;
			}
			return Null;
		}

		private static PgSqlTimeStamp Build(bool hasDate, int year, int month, int day, bool bc, int hour, int minute, int second, int microsecond)
		{
			if (bc)
				year = 1 - year;
			if (!hasDate)
			{
				year = 1;
				month = 1;
				day = 1;
			}
			if (month < 1 || month > 12 || day < 1 || day > DaysInMonth(year, month))
				throw new FormatException();
			if (hour > 24 || minute > 59 || second > 60 || (hour == 24 && (minute != 0 || second != 0 || microsecond != 0)))
				throw new FormatException();
			return new PgSqlTimeStamp(ToJulianDay(year, month, day), ((hour * 60L + minute) * 60L + second) * 1000000L + microsecond);
		}

		/// <summary>
		/// Parses a date or timestamp in ISO form (as the server writes it with DateStyle ISO), or
		/// else in the form of the current culture.
		/// </summary>
		public static PgSqlTimeStamp Parse(string s)
		{
			return Parse(s, false);
		}

		/// <summary>
		/// Parses yyyy-mm-dd[ hh:mi[:ss[.ffffff]]][zone][ BC|AD] (also with 'T' before the time),
		/// infinity, -infinity and epoch; other text is parsed as DateTime in the current culture.
		/// A value with a zone, or any value when withTimeZone is set, is a timestamp with time
		/// zone in local time.
		/// </summary>
		public static PgSqlTimeStamp Parse(string s, bool withTimeZone)
		{
			s = s.Trim();
			PgSqlTimeStamp special = Special(s);
			if (!special.IsNull)
			{
				special.withTimeZone = withTimeZone;
				return special;
			}

			int pos = 0;
			int year = ReadNumber(s, ref pos, 9);
			int month = -1, day = -1;
			if (year >= 0 && pos < s.Length && s[pos] == '-')
			{
				pos++;
				month = ReadNumber(s, ref pos, 2);
				if (month >= 0 && pos < s.Length && s[pos] == '-')
				{
					pos++;
					day = ReadNumber(s, ref pos, 2);
				}
			}
			if (day < 0)
			{
				DateTime dt;
				if (!DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out dt))
					throw new FormatException();
				PgSqlTimeStamp result = new PgSqlTimeStamp(dt);
				result.withTimeZone = withTimeZone;
				return result;
			}

			int hour = 0, minute = 0, second = 0, microsecond = 0;
			bool hasTime = false, hasZone = false, bc = false;
			int zone = 0;
			int save = pos;
			SkipSpaces(s, ref pos);
			if (pos < s.Length && (s[pos] == 'T' || s[pos] == 't'))
				pos++;
			int timeStart = pos;
			hour = ReadNumber(s, ref pos, 2);
			if (hour >= 0 && pos < s.Length && s[pos] == ':')
			{
				hasTime = true;
				pos++;
				if ((minute = ReadNumber(s, ref pos, 2)) < 0)
					throw new FormatException();
				if (pos < s.Length && s[pos] == ':')
				{
					pos++;
					if ((second = ReadNumber(s, ref pos, 2)) < 0)
						throw new FormatException();
					if (pos < s.Length && s[pos] == '.')
					{
						pos++;
						if ((microsecond = ReadFraction(s, ref pos)) < 0)
							throw new FormatException();
					}
				}
				SkipSpaces(s, ref pos);
				hasZone = TryParseZone(s, ref pos, out zone);
			}
			else
			{
				hour = 0;
				pos = save;
			}
			SkipSpaces(s, ref pos);
			ReadEra(s, ref pos, ref bc);
			SkipSpaces(s, ref pos);
			if (pos != s.Length)
				throw new FormatException();

			PgSqlTimeStamp value = Build(true, year, month, day, bc, hour, minute, second, microsecond);
			value.date = !hasTime;
			if (hasZone)
				return value.ZoneToLocal(zone, false);
			value.withTimeZone = withTimeZone;
			return value;
		}

		private static readonly string[] tokens = {
			"HH24", "YYYY", "TZH", "TZM", "MM", "MI", "DD", "SS", "US", "TZ", "BC", "AD" };

		private static string TokenAt(string format, int pos)
		{
			foreach (string token in tokens)
				if (string.Compare(format, pos, token, 0, token.Length, StringComparison.OrdinalIgnoreCase) == 0)
					return token;
			return null;
		}

		/// <summary>
		/// Parses text by a format of the tokens YYYY, MM, DD, HH24, MI, SS, US (microseconds),
		/// TZ (zone), TZH and TZM (zone hours and minutes), BC or AD (era, optional); tokens are
		/// case-insensitive, a space matches any run of white space and other characters match
		/// themselves.
		/// </summary>
		public static PgSqlTimeStamp Parse(string s, string format)
		{
			s = s.Trim();
			PgSqlTimeStamp special = Special(s);
			if (!special.IsNull)
				return special;

			int year = 1, month = 1, day = 1, hour = 0, minute = 0, second = 0, microsecond = 0;
			int zoneSeconds = 0, zoneSign = 1;
			bool hasDate = false, hasTime = false, hasZone = false, bc = false;
			int pos = 0;
			int f = 0;
			while (f < format.Length)
			{
				string token = TokenAt(format, f);
				if (token == null)
				{
					char c = format[f++];
					if (char.IsWhiteSpace(c))
						SkipSpaces(s, ref pos);
					else if (pos < s.Length && s[pos] == c)
						pos++;
					else
						throw new FormatException();
					continue;
				}

				f += token.Length;
				int n = 0;
				switch (token)
				{
					case "YYYY": n = year = ReadNumber(s, ref pos, 9); hasDate = true; break;
					case "MM": n = month = ReadNumber(s, ref pos, 2); hasDate = true; break;
					case "DD": n = day = ReadNumber(s, ref pos, 2); hasDate = true; break;
					case "HH24": n = hour = ReadNumber(s, ref pos, 2); hasTime = true; break;
					case "MI": n = minute = ReadNumber(s, ref pos, 2); hasTime = true; break;
					case "SS": n = second = ReadNumber(s, ref pos, 2); hasTime = true; break;
					case "US": n = microsecond = ReadFraction(s, ref pos); break;
					case "TZ":
						if (!TryParseZone(s, ref pos, out zoneSeconds))
							throw new FormatException();
						hasZone = true;
						break;
					case "TZH":
						if (pos < s.Length && (s[pos] == '+' || s[pos] == '-'))
							zoneSign = s[pos++] == '-' ? -1 : 1;
						n = ReadNumber(s, ref pos, 2);
						zoneSeconds = zoneSign * n * 3600;
						hasZone = true;
						break;
					case "TZM":
						n = ReadNumber(s, ref pos, 2);
						zoneSeconds += zoneSign * n * 60;
						break;
					case "BC":
					case "AD":
						ReadEra(s, ref pos, ref bc);
						break;
				}
				if (n < 0)
					throw new FormatException();
			}
			if (pos != s.Length)
				throw new FormatException();

			PgSqlTimeStamp value = Build(hasDate, year, month, day, bc, hour, minute, second, microsecond);
			value.date = !hasTime;
			if (hasZone)
				return value.ZoneToLocal(zoneSeconds, !hasDate);
			return value;
		}

		/// <summary>
		/// Turns a .NET date pattern (the culture's ShortDatePattern; callers pass addTime false)
		/// into a format for Parse(string, string).
		/// </summary>
		public static string GetFormatForParse(string pattern, bool addTime)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < pattern.Length; i++)
			{
				char c = pattern[i];
				int run = 1;
				while (i + run < pattern.Length && pattern[i + run] == c)
					run++;
				switch (c)
				{
					case 'y': sb.Append("YYYY"); break;
					case 'M': sb.Append("MM"); break;
					case 'd': sb.Append("DD"); break;
					case '\'':
					case '"':
						int end = pattern.IndexOf(c, i + 1);
						if (end < 0)
							end = pattern.Length;
						sb.Append(pattern, i + 1, end - i - 1);
						run = end - i + 1;
						break;
					case '\\':
						if (i + 1 < pattern.Length)
							sb.Append(pattern[i + 1]);
						run = 2;
						break;
					default: sb.Append(c, run); break;
				}
				i += run - 1;
			}
			return sb.ToString();
		}

		#endregion

		#region ToString

		/// <summary>
		/// Appends the local zone offset of the value: sign and hours, minutes, or both as
		/// +hh[:mm] (minutes only when not zero).
		/// </summary>
		private void AppendZone(StringBuilder sb, bool hours, bool minutes)
		{
			int total = (int)LocalOffset(this, false).TotalMinutes;
			if (hours)
				sb.Append(total < 0 ? '-' : '+').Append((Math.Abs(total) / 60).ToString("00", CultureInfo.InvariantCulture));
			if (hours && minutes)
			{
				if (total % 60 != 0)
					sb.Append(':').Append((Math.Abs(total) % 60).ToString("00", CultureInfo.InvariantCulture));
			}
			else if (minutes)
				sb.Append((Math.Abs(total) % 60).ToString("00", CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Writes the value by a format of the tokens YYYY, MM, DD, HH24, MI, SS, US (six digits),
		/// TZ (+hh[:mm]), TZH and TZM (local zone hours and minutes), BC or AD (the era of the
		/// value); tokens are case-insensitive and other characters are copied. Infinite values
		/// give infinity or -infinity.
		/// </summary>
		public string ToString(string format)
		{
			if (kind == 0)
				return string.Empty;
			if (kind == 2)
				return "infinity";
			if (kind == 3)
				return "-infinity";

			int y, m, d;
			FromJulianDay(julianDay, out y, out m, out d);
			bool bc = y <= 0;
			StringBuilder sb = new StringBuilder();
			int f = 0;
			while (f < format.Length)
			{
				string token = TokenAt(format, f);
				if (token == null)
				{
					sb.Append(format[f++]);
					continue;
				}
				f += token.Length;
				switch (token)
				{
					case "YYYY": sb.Append((bc ? 1 - y : y).ToString("0000", CultureInfo.InvariantCulture)); break;
					case "MM": sb.Append(m.ToString("00", CultureInfo.InvariantCulture)); break;
					case "DD": sb.Append(d.ToString("00", CultureInfo.InvariantCulture)); break;
					case "HH24": sb.Append(Hour.ToString("00", CultureInfo.InvariantCulture)); break;
					case "MI": sb.Append(Minute.ToString("00", CultureInfo.InvariantCulture)); break;
					case "SS": sb.Append(Second.ToString("00", CultureInfo.InvariantCulture)); break;
					case "US": sb.Append(Microsecond.ToString("000000", CultureInfo.InvariantCulture)); break;
					case "TZ": AppendZone(sb, true, true); break;
					case "TZH": AppendZone(sb, true, false); break;
					case "TZM": AppendZone(sb, false, true); break;
					case "BC":
					case "AD": sb.Append(bc ? "BC" : "AD"); break;
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// The value as the server writes it with DateStyle ISO: yyyy-mm-dd for a date, else
		/// yyyy-mm-dd hh:mi:ss[.ffffff] with the local zone for a value with time zone, then " BC"
		/// for a year BC.
		/// </summary>
		public override string ToString()
		{
			if (kind != 1)
				return ToString("");

			int y, m, d;
			FromJulianDay(julianDay, out y, out m, out d);
			StringBuilder sb = new StringBuilder(ToString(date ? "YYYY-MM-DD" : "YYYY-MM-DD HH24:MI:SS"));
			if (!date)
			{
				if (Microsecond != 0)
					sb.Append('.').Append(Microsecond.ToString("000000", CultureInfo.InvariantCulture).TrimEnd('0'));
				if (withTimeZone)
					AppendZone(sb, true, true);
			}
			if (y <= 0)
				sb.Append(" BC");
			return sb.ToString();
		}

		#endregion
	}
}
