using System;

namespace Devart.Data.PostgreSql
{
	#region ProtocolVersion

	/// <summary>
	/// Specifies the version of the PostgreSQL frontend/backend protocol.
	/// </summary>
	/// <remarks>
	/// The values are bit flags: a connection uses protocol 3.0 whenever the <c>Ver30</c> bit is set,
	/// so <c>Undefined</c>, which carries both bits, also opens with protocol 3.0.
	/// </remarks>
	public enum ProtocolVersion
	{
		/// <summary>
		/// The protocol is not specified; protocol 3.0 is used.
		/// </summary>
		Undefined = Ver20 | Ver30,
		/// <summary>
		/// Protocol 2.0.
		/// </summary>
		Ver20 = 1,
		/// <summary>
		/// Protocol 3.0.
		/// </summary>
		Ver30 = 2
	}

	#endregion
}
