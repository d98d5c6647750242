/*
 * Implements the 2.0 wire protocol on top of ProtocolBase. It covers the startup and password
 * messages, simple 'Q' queries and fast-path function calls. It also decodes row descriptions,
 * data rows, notifications and errors. Prepared statements and cursor fetching are refused with
 * NotSupportedException, so with this protocol callers can use only plain queries.
 * HandleRowDescription allocates the field list, null-bitmap buffer and row list that
 * HandleDataRow then fills, so a result's row description must be handled before any of its data
 * rows.
 */
using System;
using System.Data;
using System.Collections;
using Devart.Common;
using System.Text;

namespace Devart.Data.PostgreSql
{
    internal class PgSqlProtocolV2 : ProtocolBase
    {
        public PgSqlProtocolV2(PgSqlConnectionInternal connectionHandle)
            : base(connectionHandle)
        {
        }

        public override ProtocolVersion Version
        {
            get
            {
                return ProtocolVersion.Ver20;
            }
        }

        /// <summary>
        /// These four overrides throw at once, before anything is written to the stream.
        /// </summary>
        public override void PrepareStatement(ResultSet result)
        {
            throw new NotSupportedException("Supported in 3.0 protocol only");
        }

        public override void UnprepareStatement(ResultSet result)
        {
            throw new NotSupportedException("Supported in 3.0 protocol only");
        }

        public override void FetchNext(ResultSet result)
        {
            throw new NotSupportedException("Supported in 3.0 protocol only");
        }

        public override void ExecutePrepared(ResultSet result)
        {
            throw new NotSupportedException("Supported in 3.0 protocol only");
        }

        /// <summary>
        /// Finishes a throwaway "SELECT 1" result and returns true. On failure it returns false, or
        /// rethrows when isThrowExceptions is set.
        /// </summary>
        public override bool ProcessResponse(bool synchronous, bool isThrowExceptions)
        {
            try
            {
                FinishResult(new ResultSet(this, "SELECT 1", true), true, false, true);
                return true;
            }
            catch
            {
                if (isThrowExceptions)
                    throw;
                return false;
            }
        }

        public override void ExecuteQuery(ResultSet result)
        {
            base.ExecuteQuery(result);
            // Cleared after the base execution so CurrentResult no longer points at this result
            // once the query is done.
            CurrentResult = null;
        }

        /// <summary>
        /// Sends a fast-path call: 'F', a short string, the function id and the argument count,
        /// then each argument as a length-prefixed byte slice. A null argument is sent as the
        /// length -1 with no bytes.
        /// </summary>
        internal override int CallFunction(int functionId, byte[][] arguments, int[] argumentOffset, int[] argumentLength, byte[] rawbuf, int offset)
        {
            int length = 16;

            for (int i = 0; i < arguments.Length; i++)
            {
                if (arguments[i] == null)
                    length += 4;
                else
                {
                    int paramLength = arguments[i].Length;
                    if (argumentLength != null)
                        paramLength = argumentLength[i];
                    length += 4 + paramLength;
                }
            }

            Stream.Send('F');
            Stream.Send(" ");

            Stream.Send(functionId);
            Stream.Send(arguments.Length);

            for (int i = 0; i < arguments.Length; i++)
            {
                if (arguments[i] == null)
                    Stream.Send(-1); // null
                else
                {
                    // argumentOffset and argumentLength are optional parallel arrays; when they
                    // are null each argument is sent whole from index 0. With offset 4 and length
                    // 8, bytes 4 through 11 are sent.
                    var offset2 = 0;
                    int paramLength = arguments[i].Length;

                    if (argumentOffset != null)
                        offset2 = argumentOffset[i];
                    if (argumentLength != null)
                        paramLength = argumentLength[i];

                    Stream.Send(paramLength);
                    Stream.Send(arguments[i], offset2, paramLength);
                }
            }

            FlushStream();
            Sync(true);

            int fresultlen = 0;
            bool loop = true;

            // Reads reply codes until '0'. Each 'G' copies its payload into rawbuf at offset, so
            // rawbuf must have room for offset plus the result length. Any other code throws. The
            // method returns the length from the last 'G', or 0 if none arrived.
            while (loop)
            {
                char response = Stream.RecvByteStrict();
                switch (response)
                {
                    case '0': // Fast Path complete
                        loop = false;
                        break;
                    case 'G': // Fast Path returned data
                        fresultlen = Stream.RecvInt();
                        Stream.RecvBytes(rawbuf, offset, fresultlen);
                        break;
                    default:
                        throw new PgSqlException(ErrorMessages.GetString("Unexpected_Server_Response"));
                }
            }

            Sync(true);
            return fresultlen;
        }

        protected override void SendPassword(string password)
        {
            // The length counts its own 4 bytes, the password and the terminating zero, so
            // "secret" gives 4 + 6 + 1 = 11. The count assumes one byte per character.
            Stream.Send(4 + password.Length + 1);
            Stream.Send(password);
            FlushStream();
        }

        protected override void SendCryptPassword(string password)
        {
            // The server's 2-byte salt is read from the stream before the reply is built.
            var salt = new byte[] { (byte)Stream.RecvByteStrict(), (byte)Stream.RecvByteStrict() };
            var newValue = Md5PasswordHasher.Crypt(Encoding.ASCII.GetString(salt, 0, 2), password);
            Stream.Send(4 + newValue.Length + 1);
            Stream.Send(newValue);
            FlushStream();
        }

        protected override void SendMd5Password(string user, string password)
        {
            // Reads a 4-byte salt. Unlike the other password senders, no length word is written
            // here before the value.
            var salt = new byte[] { (byte)Stream.RecvByteStrict(), (byte)Stream.RecvByteStrict(), (byte)Stream.RecvByteStrict(), (byte)Stream.RecvByteStrict() };
            var newValue = ComputeMd5Password(user, password, salt);
            Stream.Send(newValue);
            FlushStream();
        }

        protected override void SendGssToken(byte[] newValue)
        {
            // The length counts its own 4 bytes plus the token, with no terminating zero.
            Stream.Send(4 + newValue.Length);
            Stream.Send(newValue);
            FlushStream();
        }

        protected override void SendStartup(string database, string user)
        {
            // 296 is the two 4-byte integers plus the fixed fields 64 + 32 + 64 + 64 + 64. 128 *
            // 1024 is 0x00020000: major version 2 in the high 16 bits and minor 0 in the low.
            Stream.Send(296);		// message length
            Stream.Send(128 * 1024); // protocol version 2.0
            Stream.Send(database, 64);
            Stream.Send(user, 32);
            Stream.Send("", 64);
            Stream.Send("", 64);
            Stream.Send("", 64);
            FlushStream();
        }

        protected override bool HandleMessage(char messageType, bool throwError, bool synchronous)
        {
            switch (messageType)
            {
                case 'I': // empty query: its string is only the zero byte; ReadyForQuery follows
                    Stream.RecvByteStrict();
                    return true;
                case 'P':
                    // Reads and discards one zero-terminated string so the stream stays aligned on
                    // the next message.
                    Stream.RecvString();
                    return true;
                default:
                    return base.HandleMessage(messageType, throwError, synchronous);
            }
        }

        /// <summary>
        /// Returns 0 without reading, so no length word is consumed after the message type.
        /// </summary>
        protected override int ReadMessageLength()
        {
            return 0;
        }

        protected override void HandleNotification()
        {
            // The process id is read first, then the condition name; the notice is reported with
            // an empty payload.
            int processId = Stream.RecvInt();
            string condition = Stream.RecvString();
            Connection.ReportNotice(processId, condition, string.Empty);
        }

        protected override void HandleDataRow(bool useRowBuffer)
        {
            // The row begins with a null bitmap sized by HandleRowDescription. Column bits run
            // from the high bit of the first byte downward, and a clear bit means NULL. With 10
            // columns the bitmap is 2 bytes, and column 8 is tested with mask 128 on byte 1.
            Stream.RecvBytes(CurrentResult.RawBuffer);
            int bitMask = 128;
            int curByteInd = 0;

            for (int i = 0; (i < CurrentResult.ColumnCount); i++)
            {
                bool isNull = (CurrentResult.RawBuffer[curByteInd] & bitMask) == 0;
                bitMask >>= 1;
                if (bitMask == 0)
                {
                    curByteInd++;
                    bitMask = 128;
                }

                if (isNull)
                    CurrentResult.Rows.Add(null);
                else
                {
                    // Each non-null value starts with a length that includes its own 4 bytes; a
                    // negative result is clamped to 0.
                    int len = Stream.RecvInt() - 4;
                    if (len < 0)
                        len = 0;

                    // The value is read even when useRowBuffer is true, so the stream stays on the
                    // next field. It is added to Rows only when useRowBuffer is false.
                    byte[] bytesValues = Stream.RecvBytes(len);
                    if (!useRowBuffer)
                        CurrentResult.Rows.Add(bytesValues);
                }
            }
        }

        protected override void HandleRowDescription()
        {
            // Reads a 16-bit field count, then for each field its name, server type OID, 16-bit
            // size and 32-bit modifier, in that order.
            int count = Stream.RecvShort();
            ColumnInfo[] fdescs = new ColumnInfo[count];

            for (int i = 0; i < count; i++)
            {
                ColumnInfo fdesc = new ColumnInfo();
                fdesc.Name = Stream.RecvString();
                fdesc.ServerTypeOid = Stream.RecvInt();
                fdesc.TypeSize = Stream.RecvShort();
                fdesc.Modifier = Stream.RecvInt();

                // The connection's geometry OID is mapped to ByteA. All other OIDs go through
                // ResolveSqlType with resolveDefinedRow true, so cached row types keep their own
                // OID.
                if (Connection != null && Connection.GeometryOid == fdesc.ServerTypeOid)
                    fdesc.TypeOid = (int)PgSqlType.ByteA;
                else
                    fdesc.TypeOid = (int)OidTypeMapper.ResolveSqlType(fdesc.ServerTypeOid, true);
                fdescs[i] = fdesc;
            }

            CurrentResult.ColumnCount = count;
            CurrentResult.Fields = fdescs;
            // One bitmap bit per column, rounded up to whole bytes: 1 to 8 columns need 1 byte and
            // 9 columns need 2.
            CurrentResult.RawBuffer = new byte[(count + 7) / 8];
            CurrentResult.Rows = new ArrayList();
        }

        protected override void SendQuery(ResultSet result)
        {
            // The state is set to Executing before anything is sent, so it is already in place
            // when the reply is processed.
            SetState(PgSqlStage.Executing, result);
            Stream.Send('Q');
            Stream.Send(result.CommandText);
            FlushStream();
        }

        protected override PgSqlError ReadError(char responseCode)
        {
            Severity severity = Severity.Error;
            // Splits at the first colon only, so "ERROR:  relation x: missing" gives severity
            // "ERROR" and text "relation x: missing". Text with no colon keeps severity Error and
            // is only trimmed.
            string text = Stream.RecvString();
            string[] tmp = text.Split(new char[] { ':' }, 2);
            if (tmp.Length == 2)
            {
                severity = PgSqlConverter.ParseSeverity(tmp[0].Trim());
                text = tmp[1].Trim();
            }
            else
                text = tmp[0].Trim();
            return new PgSqlError(severity, text);
        }
    }
}
