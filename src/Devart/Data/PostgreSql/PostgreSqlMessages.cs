/*
 * Holds string constants for the PostgreSQL provider in a class derived from ErrorMessages, and
 * adds no other members. The constants are identifier-style strings, literal English message text,
 * SQL command words, severity labels, format patterns and lower-case type names. Each value is
 * used exactly as written.
 */
namespace Devart.Data.PostgreSql
{
    internal class PostgreSqlMessages : Devart.Common.ErrorMessages
    {
        internal const string InvalidProtocolKey = "InvalidProtocol";
        internal const string InvalidProtocolValueKey = "InvalidProtocolValue";

        /// <summary>
        /// The value is kept exactly as spelled; anything matched against this string must use the
        /// same characters.
        /// </summary>
        internal const string InvalidUpdateStatusKey = "Invald_Update_Status";

        /// <summary>
        /// Upper-case SQL command words.
        /// </summary>
        internal const string MoveCommand = "MOVE";
        internal const string InsertCommand = "INSERT";
        internal const string DeleteCommand = "DELETE";
        internal const string UpdateCommand = "UPDATE";

        /// <summary>
        /// Complete English sentences, unlike the identifier-style values around them.
        /// </summary>
        internal const string FetchAllFalseMessage = "FetchAll must be False";
        internal const string FetchAllTrueMessage = "FetchAll must be True";
        internal const string FetchSizeResourceKey = "PgSqlCommand_FetchSize";

        /// <summary>
        /// "08006" is the SQLSTATE code PostgreSQL uses for a connection failure; the two state
        /// strings above it are upper-case text labels.
        /// </summary>
        internal const string ConnectionFailureState = "CONNECTION FAILURE";
        internal const string ConnectionBusyState = "CONNECTION BUSY";
        internal const string ConnectionFailureSqlState = "08006";
        /// <summary>
        /// Upper-case severity words of the kind ReadError splits off before the first colon of an
        /// error text, such as "ERROR" in "ERROR: ...".
        /// </summary>
        internal const string SeverityError = "ERROR";
        internal const string SeverityFatal = "FATAL";
        internal const string SeverityPanic = "PANIC";
        internal const string SeverityWarning = "WARNING";
        internal const string SeverityNotice = "NOTICE";
        internal const string SeverityDebug = "DEBUG";
        internal const string SeverityInfo = "INFO";
        internal const string SeverityLog = "LOG";

        /// <summary>
        /// Lower-case spelling of the infinity value.
        /// </summary>
        internal const string InfinityValue = "infinity";

        internal const string DotSeparator = ".";

        /// <summary>
        /// Composite format strings with two slots: string.Format(InclusiveRangeFormat, 1, 5) gives
        /// "[1,5]", ExclusiveRangeFormat gives "(1,5)", PairFormat gives "1,5" and
        /// AngleBracketPairFormat gives "&lt;1,5&gt;".
        /// </summary>
        internal const string InclusiveRangeFormat = "[{0},{1}]";
        internal const string ExclusiveRangeFormat = "({0},{1})";
        internal const string PairFormat = "{0},{1}";
        internal const string AngleBracketPairFormat = "<{0},{1}>";

        /// <summary>
        /// Lower-case SQL type spellings. Several are multi-word and contain spaces, such as
        /// "double precision" and "timestamp with time zone".
        /// </summary>
        internal const string BigIntTypeName = "bigint";
        internal const string BitTypeName = "bit";
        internal const string BooleanTypeName = "boolean";
        internal const string BoxTypeName = "box";
        internal const string ByteATypeName = "bytea";
        internal const string CharTypeName = "char";
        internal const string CidrTypeName = "cidr";
        internal const string CircleTypeName = "circle";
        internal const string DateTypeName = "date";
        internal const string DoubleTypeName = "double precision";
        internal const string InetTypeName = "inet";
        internal const string IntegerTypeName = "integer";
        internal const string IntervalTypeName = "interval";
        internal const string LineTypeName = "line";
        internal const string LSegTypeName = "lseg";
        internal const string MacAddrTypeName = "macaddr";
        internal const string MoneyTypeName = "money";
        internal const string NumericTypeName = "numeric";
        internal const string PathTypeName = "path";
        internal const string PointTypeName = "point";
        internal const string PolygonTypeName = "polygon";
        internal const string RealTypeName = "real";
        internal const string SmallIntTypeName = "smallint";
        internal const string TextTypeName = "text";
        internal const string XmlTypeName = "xml";
        internal const string TimeTypeName = "time";
        internal const string TimestampTypeName = "timestamp";
        internal const string TimestampTzTypeName = "timestamp with time zone";
        internal const string TimeTzTypeName = "time with time zone";
        internal const string VarBitTypeName = "bit varying";
        internal const string VarCharTypeName = "varchar";
        internal const string UuidTypeName = "uuid";
        internal const string CompositeTypeName = "composite";

        internal const string ParameterMissingKey = "ParameterMissing";

        /// <summary>
        /// Lower-case name for a return value.
        /// </summary>
        internal const string ReturnValueName = "returnvalue";

        internal const string NotifyMessageKey = "NotifyMessage";


        #region Large objects

        /// <summary>
        /// Literal sentences ending in a period, used as message text for large-object stream
        /// operations.
        /// </summary>
        internal const string InvalidSeekOriginMessage = "Invalid seek origin.";
        internal const string SeekBeyondStreamMessage = "Attempted to seek beyond range of stream.";
        internal const string NonNegativeNumberMessage = "Non-negative number required.";
        internal const string ClosedLargeObjectMessage = "Cannot access a closed Large Object.";

        #endregion

        /// <summary>
        /// Identifier-style strings for the SSL mode setting and for SSL authentication failure.
        /// </summary>
        internal const string InvalidSslModeKey = "InvalidSslMode";
        internal const string InvalidSslModeValueKey = "InvalidSslModeValue";
        internal const string SslAuthenticationFailedKey = "AuthenticationFailedInSslMode";

    }
}
