/*
 * Exception type that carries one PgSqlError and forwards every public property, Message included,
 * to it. Each constructor either receives an error or builds one from its arguments. The
 * serialization pair writes and reads the error's fields next to the base exception data.
 */
using System;
using System.Data.Common;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Devart.Common;

namespace Devart.Data.PostgreSql {

[Serializable,ComVisible(true)]
public class PgSqlException:DbException,ISerializable {
	/// <summary>
	/// Message comes from this object rather than from the text handed to DbException, so the two
	/// can differ.
	/// </summary>
	private PgSqlError error;
	#region Ctors

	internal PgSqlException():base() {
		error = new PgSqlError(Severity.Error, null);
	}

	/// <summary>
	/// Passes no message to the base class, yet Message still returns error.Message because the
	/// property is overridden.
	/// </summary>
	internal PgSqlException(PgSqlError error):base() {
		this.error = error;
	}

	internal PgSqlException(string message):base(message) {
		error = new PgSqlError(Severity.Error, message);
	}

	/// <summary>
	/// Keeps the given error code, while the (message, innerException) constructor leaves ErrorCode
	/// null.
	/// </summary>
	internal PgSqlException(string message, string errorCode, Exception innerException):base(message, innerException) {
		error = new PgSqlError(Severity.Error, errorCode, message, null, null, 0, null, null, 0, null);
	}

	internal PgSqlException(Severity severity, string errorCode, string message, string detailMessage, string hint, int position, string callStack, string fileName, int lineNumber, string procedureName):base(message) {
		error = new PgSqlError(severity, errorCode, message, detailMessage, hint, position, callStack, fileName, lineNumber, procedureName);
	}

	internal PgSqlException(string message, Exception innerException):base(message, innerException) {
		error = new PgSqlError(Severity.Error, message);
	}

	/// <summary>
	/// The base class restores its own data first. The error is then rebuilt field by field from
	/// the keys GetObjectData writes, so key names here and there must stay identical.
	/// </summary>
	internal PgSqlException(SerializationInfo info, StreamingContext context):base(info, context) {
		error = new PgSqlError(Severity.Error, null);
		error.message = (string)info.GetValue("message", typeof(string));
		error.detailMessage = (string)info.GetValue("detailmsg", typeof(string));
		error.errorCode = (string)info.GetValue("errorcode", typeof(string));
		error.severity = (Severity)(int)info.GetValue("severity", typeof(int));
		error.hint = (string)info.GetValue("hint", typeof(string));
		error.position = (int)info.GetValue("position", typeof(int));
		error.callStack = (string)info.GetValue("callstack", typeof(string));
		error.fileName = (string)info.GetValue("filename", typeof(string));
		error.lineNumber = (int)info.GetValue("linenumber", typeof(int));
		error.procedureName = (string)info.GetValue("procedure", typeof(string));
	}

	#endregion Ctors

	#region ISerializable

	/// <summary>
	/// Writes the base exception data first, then the ten error fields, with severity stored as an
	/// int to match the cast on the way back.
	/// </summary>
	public override void GetObjectData(SerializationInfo info, StreamingContext context) {
		Utils.CheckArgumentNull(info, "info");
		base.GetObjectData(info, context);
		info.AddValue("message", error.message, typeof(string));
		info.AddValue("detailmsg", error.detailMessage, typeof(string));
		info.AddValue("errorcode", error.errorCode, typeof(string));
		info.AddValue("severity", (int)error.severity, typeof(int));
		info.AddValue("hint", error.hint, typeof(string));
		info.AddValue("position", error.position, typeof(int));
		info.AddValue("callstack", error.callStack, typeof(string));
		info.AddValue("filename", error.fileName, typeof(string));
		info.AddValue("linenumber", error.lineNumber, typeof(int));
		info.AddValue("procedure", error.procedureName, typeof(string));
	}

	#endregion ISerializable

	#region Properties

	public override string Message {
		get { return error.Message; }
	}

	public Severity Severity {
		get { return error.Severity; }
	}

	public string ErrorCode {
        get { return error.ErrorCode; }
	}

	public string DetailMessage {
		get { return error.DetailMessage; }
	}

	public string Hint {
		get { return error.Hint; }
	}

	public int Position {
		get { return error.Position; }
	}

	public string CallStack {
		get { return error.CallStack; }
	}

	public string FileName {
		get { return error.FileName; }
	}

	public int LineNumber {
		get { return error.LineNumber; }
	}

	public string ProcedureName {
		get { return error.ProcedureName; }
	}

	/// <summary>
	/// Hands code in the assembly the same PgSqlError instance, so changes to its internal fields
	/// show in this exception's properties.
	/// </summary>
	internal PgSqlError Error {
		get { return error; }
	}
	#endregion Properties
}//PgSqlException

}//namespace Devart.Data.PostgreSql
