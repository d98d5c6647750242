using System;
using System.Data.SqlTypes;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace Devart.Data.PostgreSql
{
	/// <summary>
	/// A PostgreSQL interval: months, days and a time part in microseconds, kept apart as the
	/// server keeps them (a month has no fixed number of days, nor a day of hours).
	/// </summary>
	[Serializable]
	[ComVisible(true)]
	public struct PgSqlInterval : INullable
	{
		#region Fields

		private const long MicrosecondsPerDay = 86400000000L;

		private bool notNull;
		private int months;
		private int days;
		private long time;

		public static readonly PgSqlInterval Null = new PgSqlInterval();
		public static readonly PgSqlInterval MaxValue = new PgSqlInterval(TimeSpan.MaxValue);
		public static readonly PgSqlInterval MinValue = new PgSqlInterval(TimeSpan.MinValue);

		#endregion

		#region Constructors

		private PgSqlInterval(int months, int days, long microseconds)
		{
			notNull = true;
			this.months = months;
			this.days = days;
			time = microseconds;
		}

		/// <summary>
		/// Whole days go to the days part, the rest to the time part.
		/// </summary>
		public PgSqlInterval(TimeSpan value)
			: this(0, value.Days, (value.Ticks - value.Days * TimeSpan.TicksPerDay) / 10)
		{
		}

		/// <summary>
		/// Creates an interval from its three parts as the server sends them.
		/// </summary>
		public PgSqlInterval(int months, int days, double seconds)
			: this(months, days, (long)Math.Round(seconds * 1000000d))
		{
		}

		/// <summary>
		/// Creates an interval from its parts; milliseconds may carry a fraction (microseconds).
		/// </summary>
		public PgSqlInterval(int years, int months, int days, int hours, int minutes, int seconds, double milliseconds)
			: this(years * 12 + months, days, ((hours * 60L + minutes) * 60L + seconds) * 1000000L + (long)Math.Round(milliseconds * 1000d))
		{
		}

		#endregion

		#region Properties

		public bool IsNull
		{
			get { return !notNull; }
		}

		/// <summary>The months part (years times 12 plus months).</summary>
		public int TotalMonths
		{
			get { CheckNull(); return months; }
		}

		/// <summary>The days part.</summary>
		public int TotalDays
		{
			get { CheckNull(); return days; }
		}

		/// <summary>The time part in seconds.</summary>
		public double TotalSeconds
		{
			get { CheckNull(); return time / 1000000d; }
		}

		#endregion

		#region Methods

		private void CheckNull()
		{
			if (!notNull)
				throw new SqlNullValueException();
		}

		/// <summary>
		/// A month counts as 30 days and a day as 24 hours, as the server counts them when it
		/// compares intervals.
		/// </summary>
		public static explicit operator TimeSpan(PgSqlInterval value)
		{
			value.CheckNull();
			decimal ticks = ((decimal)value.months * 30 + value.days) * TimeSpan.TicksPerDay + (decimal)value.time * 10;
			if (ticks >= TimeSpan.MaxValue.Ticks)
				return TimeSpan.MaxValue;
			if (ticks <= TimeSpan.MinValue.Ticks)
				return TimeSpan.MinValue;
			return new TimeSpan((long)ticks);
		}

		public static bool operator ==(PgSqlInterval left, PgSqlInterval right)
		{
			if (left.notNull != right.notNull)
				return false;
			return !left.notNull || (left.months == right.months && left.days == right.days && left.time == right.time);
		}

		public static bool operator !=(PgSqlInterval left, PgSqlInterval right)
		{
			return !(left == right);
		}

		public override bool Equals(object obj)
		{
			return obj is PgSqlInterval && this == (PgSqlInterval)obj;
		}

		public override int GetHashCode()
		{
			return months ^ (days << 8) ^ time.GetHashCode();
		}

		#endregion

		#region Parse

		/// <summary>
		/// Parses an interval as the server writes it (IntervalStyle postgres, such as
		/// "1 year 2 mons -3 days +04:05:06.789", or postgres_verbose, such as
		/// "@ 1 year 2 mons 3 hours ago"): numbers with units (year, month/mon, week, day, hour,
		/// minute/min, second/sec, millisecond/msec, microsecond/usec; singular, plural or
		/// abbreviated) and a time [-]h:mm[:ss[.ffffff]], optionally preceded by "d." for days.
		/// </summary>
		public static PgSqlInterval Parse(string s)
		{
			string text = s.Trim().ToLowerInvariant();
			if (text.StartsWith("@"))
				text = text.Substring(1);
			bool ago = false;
			if (text.EndsWith(" ago"))
			{
				ago = true;
				text = text.Substring(0, text.Length - 4);
			}

			string[] parts = text.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length == 0)
				throw new FormatException();

			decimal months = 0, days = 0, micro = 0;
			for (int i = 0; i < parts.Length; i++)
			{
				string part = parts[i];
				if (part.IndexOf(':') >= 0)
				{
					micro += ParseTime(part, ref days);
					continue;
				}

				// a number, then its unit either in the same part ("3days") or in the next one
				int n = 0;
				while (n < part.Length && (char.IsDigit(part[n]) || part[n] == '.' || part[n] == '-' || part[n] == '+'))
					n++;
				if (n == 0)
					throw new FormatException();
				decimal number = decimal.Parse(part.Substring(0, n), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
				string unit = part.Substring(n);
				if (unit.Length == 0)
				{
					if (++i >= parts.Length)
						throw new FormatException();
					unit = parts[i];
				}

				switch (unit)
				{
					case "millennium": case "millennia": case "millenniums": case "mil": case "mils":
						months += number * 12000; break;
					case "century": case "centuries": case "c": case "cent":
						months += number * 1200; break;
					case "decade": case "decades": case "dec": case "decs":
						months += number * 120; break;
					case "year": case "years": case "y": case "yr": case "yrs":
						months += number * 12; break;
					case "month": case "months": case "mon": case "mons":
						months += number; break;
					case "week": case "weeks": case "w":
						days += number * 7; break;
					case "day": case "days": case "d":
						days += number; break;
					case "hour": case "hours": case "h": case "hr": case "hrs":
						micro += number * 3600000000m; break;
					case "minute": case "minutes": case "min": case "mins": case "m":
						micro += number * 60000000m; break;
					case "second": case "seconds": case "sec": case "secs": case "s":
						micro += number * 1000000m; break;
					case "millisecond": case "milliseconds": case "msec": case "msecs": case "ms":
						micro += number * 1000m; break;
					case "microsecond": case "microseconds": case "usec": case "usecs": case "us":
						micro += number; break;
					default:
						throw new FormatException();
				}
			}

			// fractions of months and days carry down as the server carries them
			decimal wholeMonths = decimal.Truncate(months);
			days += (months - wholeMonths) * 30;
			decimal wholeDays = decimal.Truncate(days);
			micro += (days - wholeDays) * MicrosecondsPerDay;

			PgSqlInterval result = new PgSqlInterval((int)wholeMonths, (int)wholeDays, (long)decimal.Round(micro));
			if (ago)
				result = new PgSqlInterval(-result.months, -result.days, -result.time);
			return result;
		}

		/// <summary>
		/// Parses [-|+][d.]h:mm[:ss[.ffffff]] and gives microseconds; a "d." prefix is added to
		/// days.
		/// </summary>
		private static decimal ParseTime(string part, ref decimal days)
		{
			int sign = 1;
			if (part.StartsWith("-") || part.StartsWith("+"))
			{
				sign = part[0] == '-' ? -1 : 1;
				part = part.Substring(1);
			}
			string[] fields = part.Split(':');
			if (fields.Length > 3)
				throw new FormatException();

			string first = fields[0];
			int dot = first.IndexOf('.');
			if (dot >= 0)
			{
				days += sign * ParseDigits(first.Substring(0, dot));
				first = first.Substring(dot + 1);
			}
			decimal micro = ParseDigits(first) * 3600000000m + ParseDigits(fields[1]) * 60000000m;
			if (fields.Length == 3)
			{
				if (fields[2].Length == 0 || !char.IsDigit(fields[2][0]))
					throw new FormatException();
				micro += decimal.Parse(fields[2], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture) * 1000000m;
			}
			return sign * micro;
		}

		private static decimal ParseDigits(string s)
		{
			if (s.Length == 0)
				throw new FormatException();
			foreach (char c in s)
				if (c < '0' || c > '9')
					throw new FormatException();
			return decimal.Parse(s, NumberStyles.None, CultureInfo.InvariantCulture);
		}

		#endregion

		#region ToString

		private static void AppendPart(StringBuilder sb, long value, string unit, ref bool before)
		{
			if (value == 0)
				return;
			if (sb.Length > 0)
				sb.Append(' ');
			if (before && value > 0)
				sb.Append('+');
			sb.Append(value.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(unit);
			if (value != 1)
				sb.Append('s');
			before = value < 0;
		}

		/// <summary>
		/// The interval as the server writes it with IntervalStyle postgres, such as
		/// "1 year 2 mons 3 days 04:05:06.789" or "-1 days +02:00:00".
		/// </summary>
		public override string ToString()
		{
			if (!notNull)
				return string.Empty;

			StringBuilder sb = new StringBuilder();
			bool before = false;
			AppendPart(sb, months / 12, "year", ref before);
			AppendPart(sb, months % 12, "mon", ref before);
			AppendPart(sb, days, "day", ref before);
			if (time != 0 || sb.Length == 0)
			{
				if (sb.Length > 0)
					sb.Append(' ');
				if (time < 0)
					sb.Append('-');
				else if (before)
					sb.Append('+');
				// the magnitude of long.MinValue does not fit in long
				ulong t = time < 0 ? (ulong)(-(time + 1)) + 1 : (ulong)time;
				sb.Append((t / 3600000000UL).ToString("00", CultureInfo.InvariantCulture)).Append(':');
				sb.Append((t / 60000000UL % 60).ToString("00", CultureInfo.InvariantCulture)).Append(':');
				sb.Append((t / 1000000UL % 60).ToString("00", CultureInfo.InvariantCulture));
				ulong fraction = t % 1000000UL;
				if (fraction != 0)
					sb.Append('.').Append(fraction.ToString("000000", CultureInfo.InvariantCulture).TrimEnd('0'));
			}
			return sb.ToString();
		}

		#endregion
	}
}
