using System;
using System.Runtime.InteropServices;

namespace Devart.Data.PostgreSql
{
	/// <summary>
	/// PostgreSQL data types. A member's value is the OID of the server type, so a type OID sent
	/// by the server casts straight to this enum. Row, Array and LargeObject stand for families of
	/// server types and have no single OID; their values are negative so that no server OID can
	/// match them.
	/// </summary>
	[ComVisible(true)]
	public enum PgSqlType
	{
		Boolean = 16,
		ByteA = 17,
		BigInt = 20,
		SmallInt = 21,
		Int2Vector = 22,
		Int = 23,
		Text = 25,
		Oid = 26,
		ObjectId = 26,
		OidVector = 30,
		Xml = 142,
		Point = 600,
		LSeg = 601,
		Path = 602,
		Box = 603,
		Polygon = 604,
		Line = 628,
		Real = 700,
		Double = 701,
		Circle = 718,
		Money = 790,
		Char = 1042,
		VarChar = 1043,
		Date = 1082,
		Time = 1083,
		TimeStamp = 1114,
		TimeStampTZ = 1184,
		Interval = 1186,
		TimeTZ = 1266,
		Bit = 1560,
		VarBit = 1562,
		Numeric = 1700,
		Uuid = 2950,
		Row = -1,
		Array = -2,
		LargeObject = -3
	}

	/// <summary>
	/// Severity of a server error or notice, as named by the server.
	/// </summary>
	[ComVisible(true)]
	public enum Severity
	{
		Error,
		Fatal,
		Panic,
		Warning,
		Notice,
		Debug,
		Info,
		Log
	}

	public delegate void PgSqlInfoMessageEventHandler(object sender, PgSqlInfoMessageEventArgs e);

	public delegate void PgSqlNotificationEventHandler(object sender, PgSqlNotificationEventArgs e);

	public delegate void PgSqlErrorEventHandler(object sender, PgSqlErrorEventArgs e);

	public delegate void PgSqlRowUpdatingEventHandler(object sender, PgSqlRowUpdatingEventArgs e);

	public delegate void PgSqlRowUpdatedEventHandler(object sender, PgSqlRowUpdatedEventArgs e);
}
