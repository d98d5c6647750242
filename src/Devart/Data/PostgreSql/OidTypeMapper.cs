/*
 * Maps PostgreSQL type OIDs to the provider's PgSqlType values and display names, and keeps
 * process-wide tables of OIDs learned at run time. The static lookups check fixed OID lists first.
 * After that they check PgSqlType enum members, the row-type cache in PgSqlRowType and the two
 * shared Hashtables. The connection-aware resolver fills those tables: it asks the server for an
 * array's element type, loads row types, and registers anything still unresolved as an unknown
 * type, which is then treated as text and mapped to VarChar. The tables are static, so a
 * registration made through one connection changes the answers for every later caller.
 */
using System;
using System.Collections;
using System.Data;

namespace Devart.Data.PostgreSql
{
    internal class OidTypeMapper
    {
        public const int OidTypeId = 26;
        public const int CidTypeId = 29;
        public const int CidrTypeId = 650;
        public const int OidVectorTypeId = 30;
        public const int Int2VectorTypeId = 22;
        public const int NameTypeId = 19;
        public const int MacAddrTypeId = 829;
        public const int InetTypeId = 869;
        public const int TimestampTzTypeId = 702;
        public const int Float4TypeId = 188;
        public const int CharTypeId = 18;
        public const int IntervalTypeId = 10000;
        public const int OidVectorArrayTypeId = 1028;
        public const int OidVectorAltTypeId = 10001;
        public const int CursorTypeId = 1790;
        public const int UnknownTypeId = 705;

        /// <summary>
        /// The value that Equals and the == and != operators compare against.
        /// </summary>
        private int _number;

        /// <summary>
        /// Array type OID mapped to element type OID, filled by RegisterArrayElement; the first
        /// mapping stored for an OID is kept.
        /// </summary>
        private static Hashtable _customTypesIntegrated = new Hashtable();
        /// <summary>
        /// Set of OIDs registered as unknown, each stored as both key and value. Being in this set
        /// makes an OID known and text, and maps it to VarChar.
        /// </summary>
        private static Hashtable _customTypes = new Hashtable();
        /// <summary>
        /// Enum type checked by IsKnownType: an OID equal to a defined PgSqlType value counts as
        /// known.
        /// </summary>
        private static Type _embeddedType = typeof(PgSqlType);

        /// <summary>
        /// Returns a fixed name for the listed OIDs, with three OIDs sharing "OIDVECTOR". Any other
        /// OID comes back as its decimal text, so 1043 gives "1043"; registered and cached types
        /// get no name here.
        /// </summary>
        public static string GetTypeName(int oid)
        {
            switch (oid)
            {
                case OidTypeId:
                    return "OID";

                case CidTypeId:
                    return "CID";

                case CidrTypeId:
                    return "CIDR";

                case OidVectorTypeId:
                case OidVectorArrayTypeId:
                case OidVectorAltTypeId:
                    return "OIDVECTOR";

                case Int2VectorTypeId:
                    return "INT2VECTOR";

                case NameTypeId:
                    return "NAME";
                case MacAddrTypeId:
                    return "MACADDR";
                case InetTypeId:
                    return "INET";

                case TimestampTzTypeId:
                    return "TIMESTAMPTZ";

                case Float4TypeId:
                    return "FLOAT4";

                case CharTypeId:
                    return "CHARACTER";
                case CursorTypeId:
                    return "Cursor";
                case IntervalTypeId:
                    return "INTERVAL";

                case UnknownTypeId:
                    return "UNKNOWN";

                default:
                    return oid.ToString();
            }
        }

        /// <summary>
        /// Checks in order the fixed list, PgSqlType members, cached row types and registered
        /// unknowns, and returns true at the first match. _customTypesIntegrated is not consulted,
        /// so registering an array element does not by itself make the array OID known.
        /// </summary>
        public static bool IsKnownType(int oid)
        {
            switch (oid)
            {
                case Int2VectorTypeId:
                case OidTypeId:
                case OidVectorTypeId:
                case Float4TypeId:
                case OidVectorArrayTypeId:
                case IntervalTypeId:
                case OidVectorAltTypeId:
                    return true;
            }

            if (Enum.IsDefined(_embeddedType, oid))
                return true;
            if (PgSqlRowType.GetCachedRowTypeByOid(oid) != null)
                return true;
            if (_customTypes.Contains(oid))
                return true;

            return false;
        }

        /// <summary>
        /// The four listed OIDs are always text. After them come registered unknowns, then a cached
        /// row type's own setting; anything else is not text.
        /// </summary>
        public static bool IsTextType(int oid)
        {
            switch (oid)
            {
                case 142:
                case 1034:
                case 1043:
                case 2950:
                    return true;
            }

            if (_customTypes.Contains(oid))
                return true;

            PgSqlRowType rowType = PgSqlRowType.GetCachedRowTypeByOid(oid);
            if (rowType != null)
                return rowType.IsTextFormat;

            return false;
        }

        public static PgSqlType GetSqlType(int oid)
        {
            return ResolveSqlType(oid, false);
        }

        /// <summary>
        /// The name-like and network OIDs map to VarChar, so CidrTypeId 650 gives VarChar. An OID
        /// matched by nothing falls through to a plain cast, which can produce a PgSqlType value
        /// with no named member.
        /// </summary>
        public static PgSqlType ResolveSqlType(int oid, bool resolveDefinedRow)
        {
            switch (oid)
            {
                case CharTypeId:
                case NameTypeId:
                case CidTypeId:
                case CidrTypeId:
                case MacAddrTypeId:
                case InetTypeId:
                    return PgSqlType.VarChar;
                case Float4TypeId:
                    return PgSqlType.Real;
                case OidTypeId:
                    return PgSqlType.Int;
                case IntervalTypeId:
                    return PgSqlType.Interval;
            }

            if (_customTypes.Contains(oid))
                return PgSqlType.VarChar;


            // When resolveDefinedRow is true, as HandleRowDescription passes it, a cached row type
            // is not turned into Row; the OID itself is cast and returned.
            if (resolveDefinedRow == false && PgSqlRowType.GetCachedRowTypeByOid(oid) != null)
                return PgSqlType.Row;

            return (PgSqlType)oid;
        }

        public static PgSqlType GetSqlTypeForConnection(int oid, PgSqlConnection connection)
        {
            return ResolveSqlTypeForConnection(oid, connection, true);
        }
        /// <summary>
        /// Tries the cheap static checks first and goes to the server only after them: an array
        /// probe when resolveArray is true, then a row-type load.
        /// </summary>
        public static PgSqlType ResolveSqlTypeForConnection(int oid, PgSqlConnection connection, bool resolveArray)
        {
            if (IsKnownType(oid))
                return GetSqlType(oid);

            if (resolveArray && IsArrayTypeForConnection(oid, connection))
                return PgSqlType.Array;

            PgSqlRowType rowType = PgSqlRowType.LoadRowType(oid, connection);
            if(rowType == null)
            {
                // After this registration the next call stops at IsKnownType, because the OID is
                // now in _customTypes, and GetSqlType returns VarChar without another server round
                // trip.
                RegisterUnknownType(oid);
                return PgSqlType.VarChar;
            }
            return PgSqlType.Row;
        }

        public static bool IsRegisteredType(int oid)
        {
            return _customTypes.Contains(oid);
        }
        public static void RegisterUnknownType(int oid)
        {
            // Adds are made under a lock on the table; registering the same OID twice is a no-op.
            lock (_customTypes)
            {
                if (!_customTypes.Contains(oid))
                    _customTypes.Add(oid, oid);
            }
        }

        /// <summary>
        /// Keeps the first element OID stored for an array OID; later calls with a different
        /// element are ignored.
        /// </summary>
        public static void RegisterArrayElement(int oidType, int oidPgType)
        {
            lock (_customTypesIntegrated)
            {
                if (!_customTypesIntegrated.Contains(oidType))
                    _customTypesIntegrated.Add(oidType, oidPgType);
            }
        }

        public static bool HasArrayElement(int oid)
        {
            return _customTypesIntegrated.Contains(oid);
        }

        /// <summary>
        /// Returns 0 when no element is registered, and GetPrimitiveSqlType treats 0 as absent.
        /// </summary>
        public static int GetArrayElement(int oid)
        {
            if (HasArrayElement(oid))
                return (int)_customTypesIntegrated[oid];

            return 0;
        }

        public static PgSqlType GetRowOrSqlType(int oid)
        {
            if (PgSqlRowType.GetCachedRowTypeByOid(oid) != null)
                return PgSqlType.Row;

            return (PgSqlType)oid;
        }

        /// <summary>
        /// Each operator calls Equals on left, so left must not be null.
        /// </summary>
        public static bool operator ==(OidTypeMapper left, object right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(OidTypeMapper left, object right)
        {
            return !left.Equals(right);
        }

        public static bool operator ==(OidTypeMapper left, int right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(OidTypeMapper left, int right)
        {
            return !left.Equals(right);
        }

        /// <summary>
        /// o must be a boxed int, otherwise the cast throws; this also applies to another
        /// OidTypeMapper.
        /// </summary>
        public override bool Equals(object o)
        {
            int id = (int)o;
            return _number == id;
        }

        public int GetHashCode2()
        {
            return (GetHashCode());
        }

        /// <summary>
        /// An array OID is plain only when it is also text. A non-array OID is plain when it is not
        /// known or is text. For example, 1043 is not an array with no connection given, and it is
        /// text, so it is plain.
        /// </summary>
        public static bool IsPlainType(int oid)
        {
            if (IsArrayType(oid))
            {
                if (IsTextType(oid))
                    return true;
            }
            else if (!IsKnownType(oid) || IsTextType(oid))
                return true;

            return false;
        }

        /// <summary>
        /// Maps array-type OIDs to the PgSqlType of their elements, so 1007 gives Int and 1009
        /// gives Text.
        /// </summary>
        public static PgSqlType GetPrimitiveSqlType(int oid)
        {
            switch (oid)
            {
                case 143:
                    return PgSqlType.Xml;
                case 629:
                    return PgSqlType.Line;
                case 719:
                    return PgSqlType.Circle;
                case 791:
                    return PgSqlType.Money;
                case 1000:
                    return PgSqlType.Boolean;
                case 1001:
                    return PgSqlType.ByteA;
                case 1005:
                    return PgSqlType.SmallInt;
                case 1007:
                    return PgSqlType.Int;
                case 1009:
                    return PgSqlType.Text;
                case 1014:
                    return PgSqlType.Char;
                case 1015:
                    return PgSqlType.VarChar;
                case 1016:
                    return PgSqlType.BigInt;
                case 1017:
                    return PgSqlType.Point;
                case 1018:
                    return PgSqlType.LSeg;
                case 1019:
                    return PgSqlType.Path;
                case 1020:
                    return PgSqlType.Box;
                case 1021:
                    return PgSqlType.Real;
                case 1022:
                    return PgSqlType.Double;
                case 1027:
                    return PgSqlType.Polygon;
                case 1115:
                    return PgSqlType.TimeStamp;
                case 1182:
                    return PgSqlType.Date;
                case 1183:
                    return PgSqlType.Time;
                case 1185:
                    return PgSqlType.TimeStampTZ;
                case 1187:
                    return PgSqlType.Interval;
                case 1231:
                    return PgSqlType.Numeric;
                case 1270:
                    return PgSqlType.TimeTZ;
                case 1561:
                    return PgSqlType.Bit;
                case 1563:
                    return PgSqlType.VarBit;
                case 2951:
                    return PgSqlType.Uuid;
            }

            // For arrays learned at run time, the registered element OID is used if it is itself
            // known; otherwise, or when nothing is registered, the result is VarChar.
            int typePgOid = GetArrayElement(oid);
            if (typePgOid > 0 && IsKnownType(typePgOid))
                return GetSqlType(typePgOid);

            return PgSqlType.VarChar;
        }

        internal static bool IsArrayType(int pgType)
        {
            return IsArrayTypeForConnection(pgType, null);
        }

        /// <summary>
        /// Listed OIDs are arrays with no lookup at all. After them come elements already
        /// registered; only then, and only when a connection is given, is the server asked.
        /// </summary>
        internal static bool IsArrayTypeForConnection(int pgType, PgSqlConnection connection)
        {
            switch (pgType)
            {
                case 629:
                case 719:
                case 791:
                case 1000:
                case 1001:
                case 1005:
                case 1007:
                case 1009:
                case 1014:
                case 1015:
                case 1016:
                case 1017:
                case 1018:
                case 1019:
                case 1020:
                case 1021:
                case 1022:
                case 1027:
                case 1115:
                case 1182:
                case 1183:
                case 1185:
                case 1187:
                case 1231:
                case 1270:
                case 1561:
                case 1563:
                case 2951:
                    return true;

                default:
                    if (HasArrayElement(pgType))
                        return true;

                    // With no connection, an OID that is neither listed nor registered is reported
                    // as not an array.
                    if (connection != null)
                    {
                        int elementType = GetElementType(pgType, connection);
                        if (elementType > 0)
                        {
                            // The pair is registered before the element is resolved. The element
                            // is resolved with resolveArray false so it is not itself probed as an
                            // array. The returned type is discarded: the call is made only so that
                            // it loads the element's row type or registers the element as unknown.
                            RegisterArrayElement(pgType, elementType);
                            ResolveSqlTypeForConnection(elementType, connection, false);
                            return true;
                        }
                        return false;
                    }
                    return false;
            }
        }

        /// <summary>
        /// Queries pg_type for a base type (typtype 'b') with this OID and a nonzero typelem, and
        /// returns that element OID, or 0 when no row matches. The OID is formatted as an integer,
        /// so the LIKE pattern holds no wildcard and matches the exact OID text.
        /// </summary>
        private static int GetElementType(int oid, PgSqlConnection connection)
        {
            string strSQL = @"
SELECT typname as name, t.oid as oid, typtype as Type, typelem as TypeElement
  FROM pg_type t
  WHERE  t.oid::varchar like '{0}'
    and typtype::varchar like 'b'
    and typelem != 0";
            PgSqlCommand command = new PgSqlCommand(String.Format(strSQL, oid), connection);
            ConnectionState state = connection.State;
            int elementOid = 0;
            try
            {
                // Opens the connection only when it is not already open.
                if (connection.State != ConnectionState.Open)
                    connection.Open();

                using (PgSqlDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        elementOid = reader.GetInt32(reader.GetOrdinal("TypeElement"));
                    }
                }
                return elementOid;
            }
            catch
            {
                // Any exception, including one from Open, yields 0, so the caller decides the type
                // is not an array.
                return elementOid;
            }
            finally
            {
                // The State saved before the query is assigned back whether the query succeeded or
                // failed.
                connection.State = state;
            }
        }
    }
}
