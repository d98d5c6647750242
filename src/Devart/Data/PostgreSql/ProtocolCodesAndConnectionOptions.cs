/*
 * Defines the character tags and numeric codes for PostgreSQL protocol messages, and a
 * connection-options type built from a connection string. The options constructor reads each
 * setting by its canonical keyword, applies a default when the keyword is absent, and rejects
 * values outside their ranges. Synonyms such as "uid" or "server" reach the canonical keywords
 * through a shared, lazily built table. A copy constructor, value equality, a password-stripping
 * connection-string method and read-only properties complete the type.
 */
using System;
using System.Collections;
using System.Data;
using System.Text;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Net.Sockets;
using Devart.Common;

namespace Devart.Data.PostgreSql
{
	/// <summary>
	/// Holds constants only. Several tags share a character: CopyOutTag and FlushTag are both 'H',
	/// and SyncTag and ParameterStatusTag are both 'S'. A switch that lists both members of such a
	/// pair as case labels will not compile.
	/// </summary>
	internal class ProtocolCodes
	{
		public const char DataRowTag	= 'D';
		public const char AuthenticationTag	= 'R';

		public const int ZeroCode		= 0;
		public const int OneCode		= 1;
		public const int TwoCode		= 2;
		public const int ThreeCode		= 3;
		public const int FourCode		= 4;
		public const int FiveCode		= 5;
		public const int SixCode		= 6;
		public const int SevenCode		= 7;
		public const int EightCode		= 8;
		public const int NineCode		= 9;

		public const char BackendKeyDataTag	= 'K';
		public const char BindTag			= 'B';
		public const char CommandCompleteTag	= 'C';
		public const char ParseTag			= 'P';
		public const char EmptyQueryTag		= 'I';
		public const char ErrorResponseTag	= 'E';
		public const char FunctionCallTag	= 'F';
		public const char FunctionResultTag	= 'V';
		public const char CopyInTag			= 'G';
		public const char ParameterStatusTag	= 'S';
		public const char NoticeTag			= 'N';
		public const char NotificationTag	= 'A';
		public const char QueryTag			= 'Q';
		public const char ReadyForQueryTag	= 'Z';
		public const char RowDescriptionTag	= 'T';
		public const char TerminateTag		= 'X';

		public const char CopyDataTag		= 'd';
		public const char CopyDoneTag		= 'c';
		public const char CopyFailTag		= 'f';
		public const char CopyOutTag		= 'H';
		public const char FlushTag			= 'H';
		public const char SyncTag			= 'S';

		public const char ParseCompleteTag	= '1';
		public const char BindCompleteTag	= '2';
		public const char CloseCompleteTag	= '3';
		public const char ParameterDescriptionTag	= 't';
		public const char PortalSuspendedTag	= 's';
		public const char NoDataTag			= 'n';
	}

	internal sealed class PgSqlConnectionOptions : DbConnectionOptions
	{
		private bool	pooling;
		private int		minPoolSize;
		private int		maxPoolSize;
		private int		connectionLifetime;
		private string	userId;
		private string	password;
		private string	host;
		private string	database;
		private int		port;
		private int		connectionTimeout;
		private int		defaultCommandTimeout;
		private string	charset;
		private bool	unicode;
		private ProtocolVersion	protocol = ProtocolVersion.Undefined;
		private string schema;

		private bool	persistSecurityInfo;
		private bool	integratedSecurity;

		private bool	enlist;
		private bool	transactionScopeLocal;

		private bool	unpreparedExecute;
		private bool	validateConnection;

		/// <summary>
		/// Static cache for the synonym table, shared by every instance and filled on the first
		/// call to GetKeywordSynonyms.
		/// </summary>
		private static Hashtable _keywords = null;
		
		/// <summary>
		/// Returns the cached table when it exists. Otherwise it creates the table, stores it in
		/// _keywords, and then adds each alias mapped to its canonical keyword. Every alias maps to
		/// one of the names the constructor reads, so "uid", "user" and "userid" all resolve to
		/// "user id".
		/// </summary>
		public static Hashtable GetKeywordSynonyms()
		{
			Hashtable hash = _keywords;
			if (null != hash)
				return hash;

			hash = Utils.CreateHashtable(true);
			_keywords = hash;

			hash.Add("pooling", "pooling");
			hash.Add("min pool size", "min pool size");
			hash.Add("max pool size", "max pool size");
			hash.Add("connection lifetime", "connection lifetime");
			hash.Add("user id", "user id");
			hash.Add("userid", "user id");
			hash.Add("user", "user id");
			hash.Add("uid", "user id");
			hash.Add("password", "password");
			hash.Add("pwd", "password");
			hash.Add("host", "host");
			hash.Add("data source", "host");
			hash.Add("server", "host");
			hash.Add("database", "database");
			hash.Add("port", "port");
			hash.Add("connection timeout", "connection timeout");
			hash.Add("connect timeout", "connection timeout");
			hash.Add("default command timeout", "default command timeout");
			hash.Add("unicode", "unicode");
			hash.Add("protocol", "protocol");
			hash.Add("charset", "character set");
			hash.Add("character set", "character set");
			hash.Add("schema", "schema");
			hash.Add("initial schema", "schema");

			hash.Add("persist security info", "persist security info");
			hash.Add("integrated security", "integrated security");
			hash.Add("integratedsecurity", "integrated security");

			hash.Add("enlist", "enlist");
			hash.Add("Transaction Scope Local", "Transaction Scope Local");
			hash.Add("TransactionScopeLocal", "Transaction Scope Local");
			hash.Add("unpreparedexecute", "unprepared execute");
			hash.Add("unprepared execute", "unprepared execute");
			hash.Add("validateconnection", "validate connection");
			hash.Add("validate connection", "validate connection");

			return hash;
		}

		/// <summary>
		/// The synonym table is passed to the base class, so the lookups below only use canonical
		/// keywords. Each value falls back to its default when the keyword is missing. For example,
		/// an empty string gives pooling on, max pool size 100, port 5432, a 15-second connect
		/// timeout and a 30-second command timeout.
		/// </summary>
		public PgSqlConnectionOptions(string connectionString) :
			base(connectionString, GetKeywordSynonyms(), false)
		{
			// default values
			pooling = ConvertValueToBoolean("pooling", true);
			minPoolSize = ConvertValueToInt32("min pool size", 0);
			maxPoolSize = ConvertValueToInt32("max pool size", 100);
			connectionLifetime = ConvertValueToInt32("connection lifetime", 0);
			userId = ConvertValueToString("user id", "");
			password = ConvertValueToString("password", "");
			host = ConvertValueToString("host", "");
			database = ConvertValueToString("database", "");
			port = ConvertValueToInt32("port", 5432);
			connectionTimeout = ConvertValueToInt32("connection timeout", 15);
			defaultCommandTimeout = ConvertValueToInt32("default command timeout", 30);
			charset = ConvertValueToString("character set", "");
			unicode = ConvertValueToBoolean("unicode", false);
			protocol = ConvertValueToProtocolVersion("protocol", ProtocolVersion.Undefined);
			schema = ConvertValueToString("schema", "");
			persistSecurityInfo = ConvertValueToBoolean("persist security info", false);
			integratedSecurity = ConvertValueToBoolean("integrated security", false);
			enlist = ConvertValueToBoolean("enlist", true);
			transactionScopeLocal = ConvertValueToBoolean("Transaction Scope Local", false);
			unpreparedExecute = ConvertValueToBoolean("unprepared execute", false);
			validateConnection = ConvertValueToBoolean("validate connection", false);

			// Validation runs after every value is read. Zero is accepted for the timeouts,
			// lifetime, min pool size and port; only negatives fail.
			if (connectionTimeout < 0)
				throw new ArgumentException(ErrorMessages.GetString("InvalidConnectionOptionValue", "connection timeout"));
			if (defaultCommandTimeout < 0)
				throw new ArgumentException(ErrorMessages.GetString("InvalidConnectionOptionValue", "default command timeout"));
			if (connectionLifetime < 0)
				throw new ArgumentException(ErrorMessages.GetString("InvalidConnectionOptionValue", "connection lifetime"));
			// max pool size is checked on its own before it is compared with min. So "max pool
			// size=0" reports that option, while "min pool size=10;max pool size=5" fails at the
			// min/max comparison below.
			if (maxPoolSize < 1)
				throw new ArgumentException(ErrorMessages.GetString("InvalidConnectionOptionValue", "max pool size"));
			if (minPoolSize < 0)
				throw new ArgumentException(ErrorMessages.GetString("InvalidConnectionOptionValue", "min pool size"));
			if (maxPoolSize < minPoolSize)
				throw new ArgumentException(ErrorMessages.GetString("InvalidMinMaxPoolSizeValues"));
			if (port < 0)
				throw new ArgumentException(ErrorMessages.GetString("InvalidConnectionOptionValue", "port"));
		}

		/// <summary>
		/// Copies every parsed field so the new instance compares equal to the source under Equals.
		/// </summary>
		public PgSqlConnectionOptions(PgSqlConnectionOptions connectionOptions) : base(connectionOptions)
		{
			pooling = connectionOptions.pooling;
			minPoolSize = connectionOptions.minPoolSize;
			maxPoolSize = connectionOptions.maxPoolSize;
			connectionLifetime = connectionOptions.connectionLifetime;
			userId = connectionOptions.userId;
			password = connectionOptions.password;
			host = connectionOptions.host;
			database = connectionOptions.database;
			port = connectionOptions.port;
			connectionTimeout = connectionOptions.connectionTimeout;
			defaultCommandTimeout = connectionOptions.defaultCommandTimeout;
			charset = connectionOptions.charset;
			unicode = connectionOptions.unicode;
			protocol = connectionOptions.protocol;
			schema = connectionOptions.schema;
			persistSecurityInfo = connectionOptions.persistSecurityInfo;
			integratedSecurity = connectionOptions.integratedSecurity;
			enlist = connectionOptions.enlist;
			transactionScopeLocal = connectionOptions.transactionScopeLocal;
			unpreparedExecute = connectionOptions.unpreparedExecute;
			validateConnection = connectionOptions.validateConnection;
		}

		/// <summary>
		/// Formats the default as a string, reads the keyword with that string as its fallback,
		/// then parses the result. An absent keyword therefore yields
		/// ParseProtocol(FormatProtocol(defaultValue)).
		/// </summary>
		private ProtocolVersion ConvertValueToProtocolVersion(string keywordName, ProtocolVersion defaultValue)
		{
			return PgSqlConnectionStringBuilder.ParseProtocol(ConvertValueToString(keywordName, PgSqlConnectionStringBuilder.FormatProtocol(defaultValue)));
		}
		
		/// <summary>
		/// Returns false for null or for any other type. String comparisons are mixed: user id and
		/// database are compared case-sensitively, host, schema and charset ignore case, and
		/// password uses ordinal equality. Two null strings compare as equal.
		/// </summary>
		public override bool Equals(object connectionOptions)
		{
			PgSqlConnectionOptions pgsqlConnectionOptions = connectionOptions as PgSqlConnectionOptions;
			if (null == pgsqlConnectionOptions)
				return false;

			return this.pooling == pgsqlConnectionOptions.pooling
				&& this.minPoolSize == pgsqlConnectionOptions.minPoolSize
				&& this.maxPoolSize == pgsqlConnectionOptions.maxPoolSize
				&& this.connectionLifetime == pgsqlConnectionOptions.connectionLifetime
				&& string.Compare(this.userId, pgsqlConnectionOptions.userId, false) == 0
				&& this.password == pgsqlConnectionOptions.password
				&& string.Compare(this.host, pgsqlConnectionOptions.host, true) == 0
				&& string.Compare(this.database, pgsqlConnectionOptions.database, false) == 0
				&& string.Compare(this.schema, pgsqlConnectionOptions.schema, true) == 0
				&& this.port == pgsqlConnectionOptions.port
				&& this.connectionTimeout == pgsqlConnectionOptions.connectionTimeout
				&& this.defaultCommandTimeout == pgsqlConnectionOptions.defaultCommandTimeout
				&& string.Compare(this.charset, pgsqlConnectionOptions.charset, true) == 0
				&& this.unicode == pgsqlConnectionOptions.unicode
				&& this.persistSecurityInfo == pgsqlConnectionOptions.persistSecurityInfo
				&& this.integratedSecurity == pgsqlConnectionOptions.integratedSecurity
				&& this.enlist == pgsqlConnectionOptions.enlist
				&& this.transactionScopeLocal == pgsqlConnectionOptions.transactionScopeLocal
				&& this.unpreparedExecute == pgsqlConnectionOptions.unpreparedExecute
				&& this.protocol == pgsqlConnectionOptions.protocol
				&& this.validateConnection == pgsqlConnectionOptions.validateConnection;
		}

		/// <summary>
		/// The password is removed only when hidePassword is set and HasPersistablePassword is
		/// false. In every other case the base string is returned unchanged.
		/// </summary>
		public override string UsersConnectionString(bool hidePassword)
		{
			if (hidePassword && !HasPersistablePassword)
			{
				// Remove is called on a copy rather than on this instance, so these parsed options
				// are not part of that call.
				PgSqlConnectionOptions options = new PgSqlConnectionOptions(this);
				return options.Remove("Password");
			}
			return base.ToString();
		}

		/// <summary>
		/// Delegates to the base implementation rather than hashing the fields that Equals
		/// compares.
		/// </summary>
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		#region Properties

		public int MinPoolSize
		{
			get { return minPoolSize; }
		}

		public int MaxPoolSize
		{
			get { return maxPoolSize; }
		}

		public bool PoolingEnabled
		{
			get { return pooling; }
		}

		public int ConnectionLifetime
		{
			get { return connectionLifetime; }
		}

		/// <summary>
		/// The user name is filled in from the current Windows identity only when integrated
		/// security is on and no user id was given.
		/// </summary>
		public string UserId
		{
			get
			{
				if (integratedSecurity && string.IsNullOrEmpty(userId))
				{
					WindowsIdentity windowsIdentity =  WindowsIdentity.GetCurrent();
					userId = windowsIdentity.Name.Split(new char[]{'\\'})[1];
				}

				return userId;
			}
		}
		public string Password
		{
			get { return password; }
		}

		public string Host
		{
			get { return host; }
		}

		public string Database
		{
			get { return database; }
		}

		public int Port
		{
			get { return port; }
		}

		public int ConnectionTimeout
		{
			get { return connectionTimeout; }
		}

		public string CharacterSet
		{
			get { return charset; }
		}

		public ProtocolVersion Protocol
		{
			get { return protocol; }
		}

		public bool Unicode
		{
			get { return unicode; }
		}

		public string Schema
		{
			get { return schema; }
		}

		public int DefaultCommandTimeout
		{
			get { return defaultCommandTimeout; }
		}

		/// <summary>
		/// Overrides a base member, so code working through DbConnectionOptions reads the parsed
		/// enlist setting; it defaults to true.
		/// </summary>
		public override bool Enlist
		{
			get { return enlist; }
		}

		/// <summary>
		/// Overrides a base member and reads "Transaction Scope Local", which is false unless it is
		/// set explicitly.
		/// </summary>
		public override bool TransactionScopeLocal
		{
			get { return transactionScopeLocal; }
		}

		public bool UnpreparedExecute
		{
			get { return unpreparedExecute; }
		}

		public bool IntegratedSecurity
		{
			get { return integratedSecurity; }
		}

		/// <summary>
		/// Overrides a base member and reads "validate connection", which defaults to false.
		/// </summary>
		public override bool ValidateConnection
		{
			get { return validateConnection; }
		}

		#endregion
	}
}
