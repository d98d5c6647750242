/*
 * Holds one server error or notice as a set of fields that an internal constructor fills and that
 * are then only read through properties. Values come from the full constructor, from the short
 * severity-and-message constructor, or from serialization. In serialization, GetObjectData and the
 * serialization constructor use the same ten keys. ToString joins severity, code and message into
 * one line.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using System.Runtime.InteropServices;
using Devart.Common;

namespace Devart.Data.PostgreSql {

[Serializable, ComVisible(true)]
public sealed class PgSqlError : ISerializable {
	internal string message;
	/// <summary>
	/// Error is only the starting value, since all three constructors assign severity.
	/// </summary>
	internal Severity severity = Severity.Error;
	internal string errorCode;
	internal string detailMessage;
	internal string hint;
	/// <summary>
	/// Position and lineNumber stay 0 when the short constructor builds the error.
	/// </summary>
	internal int position;
	internal string callStack;
	internal string fileName;
	internal int lineNumber;
	internal string procedureName;
	#region Ctors

	internal PgSqlError(Severity severity, string errorCode, string message, string detailMessage, string hint, int position, string callStack, string fileName, int lineNumber, string procedureName) {
		this.message = message;
		this.severity = severity;
		this.errorCode = errorCode;
		this.detailMessage = detailMessage;
		this.hint = hint;
		this.position = position;
		this.callStack = callStack;
		this.fileName = fileName;
		this.lineNumber = lineNumber;
		this.procedureName = procedureName;
	}

	/// <summary>
	/// Sets only message and severity, plus a fixed code for Panic. Any other severity leaves
	/// errorCode, detail, hint and location fields at their defaults.
	/// </summary>
	internal PgSqlError(Severity severity, string message) {
		this.message = message;
		this.severity = severity;
		if(this.severity == Severity.Panic) {
			errorCode = "08006";
		}
	}

	/// <summary>
	/// Reads back the keys that GetObjectData writes, so renaming a key on one side makes GetValue
	/// throw here. Severity travels as an int and is cast back to the enum.
	/// </summary>
	internal PgSqlError(SerializationInfo info, StreamingContext context) {
		message = (string)info.GetValue("message", typeof(string));
		detailMessage = (string)info.GetValue("detailmsg", typeof(string));
		errorCode = (string)info.GetValue("errorcode", typeof(string));
		severity = (Severity)(int)info.GetValue("severity", typeof(int));
		hint = (string)info.GetValue("hint", typeof(string));
		position = (int)info.GetValue("position", typeof(int));
		callStack = (string)info.GetValue("callstack", typeof(string));
		fileName = (string)info.GetValue("filename", typeof(string));
		lineNumber = (int)info.GetValue("linenumber", typeof(int));
		procedureName = (string)info.GetValue("procedure", typeof(string));
	}

	#endregion Ctors

	#region ISerializable

	public void GetObjectData(SerializationInfo info, StreamingContext context) {
		Utils.CheckArgumentNull(info, "info");
		info.AddValue("message", message, typeof(string));
		info.AddValue("detailmsg", detailMessage, typeof(string));
		info.AddValue("errorcode", errorCode, typeof(string));
		info.AddValue("severity", (int)severity, typeof(int));
		info.AddValue("hint", hint, typeof(string));
		info.AddValue("position", position, typeof(int));
		info.AddValue("callstack", callStack, typeof(string));
		info.AddValue("filename", fileName, typeof(string));
		info.AddValue("linenumber", lineNumber, typeof(int));
		info.AddValue("procedure", procedureName, typeof(string));
	}

	#endregion ISerializable

	#region Properties

	public string Message {
		get { return message; }
	}

	public Severity Severity {
		get { return severity; }
	}

	public string ErrorCode {
		get { return errorCode; }
	}

	public string DetailMessage {
		get { return detailMessage; }
	}

	public string Hint {
		get { return hint; }
	}

	public int Position {
		get { return position; }
	}

	public string CallStack {
		get { return callStack; }
	}

	public string FileName {
		get { return fileName; }
	}

	public int LineNumber {
		get { return lineNumber; }
	}

	public string ProcedureName {
		get { return procedureName; }
	}
	#endregion Properties

	#region Methods

	/// <summary>
	/// Builds "Severity: code: message" and drops the code part when it is null or empty. For
	/// example, Error with code "E1" and message "bad" gives "Error: E1: bad", and with no code it
	/// gives "Error: bad".
	/// </summary>
	public override string ToString() {
		StringBuilder errorDescription = new StringBuilder();
		errorDescription.Append(Severity.ToString() + ": ");
		if(ErrorCode != null && ErrorCode.Length > 0) {
			errorDescription.Append(ErrorCode + ": ");
		}
		errorDescription.Append(Message);
		return errorDescription.ToString();
	}
	#endregion Methods
}//PgSqlError

}//namespace Devart.Data.PostgreSql
