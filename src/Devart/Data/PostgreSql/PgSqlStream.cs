/*
 * Frames outgoing messages and reads server replies over a channel that the constructor opens.
 * Sends do not go straight to the socket: they append big-endian integers or encoded text to an
 * in-memory buffer. BeginMessage and EndMessage reserve and then patch a four-byte length, and
 * FlushBuffer hands the gathered bytes to the stream in one write. Reads go directly to the
 * stream, and a short read throws a PgSqlException.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Devart.Common;

namespace Devart.Data.PostgreSql {

internal sealed class PgSqlStream {
	private ProtocolChannel channel;
	private Stream stream;
	private Encoding textEncoding;
	private bool isBuffered;
	private byte[] scratch;
	private MemoryStream writeBuffer;
	private const int BufferSize = 65536;
	/// <summary>
	/// Offset in writeBuffer of the length field opened by BeginMessage, or -1 when no message is
	/// open.
	/// </summary>
	private int lengthPosition;
	#region ctors

	public PgSqlStream(string host, int port, int timeout):this(host, port, Encoding.UTF8, timeout) {
	}

	/// <summary>
	/// The timeout is multiplied by 1000 before it reaches the channel, so 15 becomes 15000. A
	/// TimeoutException from Open becomes a PgSqlException, and other failures pass through. The
	/// stream is taken only after Open returns.
	/// </summary>
	public PgSqlStream(string host, int port, Encoding encoding, int timeout) {
		scratch = new byte[4];
		lengthPosition = -1;
		textEncoding = encoding;
		writeBuffer = new MemoryStream(8 * 1024);
		channel = new HttpProxyStream(host, port, BufferSize);
		channel.SetTimeout(timeout * 1000);
		try {
			channel.SetErrorHandler(PgSqlExceptionHandler.Instance);
			channel.Open();
		}
		catch(TimeoutException) {
			throw new PgSqlException("Timeout expired.");
		}
		stream = channel.AsStream();
	}

	#endregion ctors

	#region Methods

	/// <summary>
	/// A repeated call only resets the flags, because channel and writeBuffer are already null.
	/// </summary>
	public void Close() {
		isBuffered = false;
		lengthPosition = -1;
		if(channel != null) {
			channel.Close();
			channel = null;
		}
		stream = null;
		if(writeBuffer != null) {
			writeBuffer.Close();
			writeBuffer = null;
		}
	}

	public int RecvInt() {
		RecvBytes(scratch, 0, 4);
		// Bytes arrive most significant first, so 00 00 01 02 gives 258.
		return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(scratch, 0));
	}

	public short RecvShort() {
		// Fills the last two scratch bytes and converts from that same offset.
		RecvBytes(scratch, 2, 2);
		return IPAddress.NetworkToHostOrder(BitConverter.ToInt16(scratch, 2));
	}

	public char RecvByteStrict() {
		RecvBytes(scratch, 0, 1);
		return (char)scratch[0];
	}

	public byte ReadByte() {
		RecvBytes(scratch, 0, 1);
		return scratch[0];
	}

	/// <summary>
	/// Collects bytes up to the zero terminator, which is read but not kept. The array doubles from
	/// 512 as needed, so a 600-byte string grows it once to 1024. The bytes are then decoded with
	/// the current encoding.
	/// </summary>
	public string RecvString() {
		int i = 0;
		byte[] b = new byte[512];

		byte[] tempB;
		byte current;
		while((current = ReadByte()) != 0) {
			if(i >= b.Length) {
				tempB = new byte[b.Length * 2];
				b.CopyTo(tempB, 0);
				b = tempB;
			}
			b[i] = current;
			i++;
		}
		return textEncoding.GetString(b, 0, i);
	}

	public string ReadString(int length) {
		byte[] bytes = RecvBytes(length);
		return textEncoding.GetString(bytes, 0, length);
	}

	public void RecvBytes(byte[] buffer) {
		RecvBytes(buffer, 0, buffer.Length);
	}

	public void RecvBytes(byte[] buffer, int offset, int count) {
		// The channel returns fewer bytes only when the server closed the connection.
		if(stream.Read(buffer, offset, count) < count) {
			throw new PgSqlException("Stream closed", "08006", null);
		}
	}

	public byte[] RecvBytes(int count) {
		byte[] bytes = new byte[count];
		RecvBytes(bytes, 0, count);
		return bytes;
	}

	public void Send(string value) {
		if(stream == null) {
			throw new PgSqlException("Stream closed");
		}
		if(!stream.CanWrite) {
			return;
		}
		byte[] bytes = textEncoding.GetBytes(value + '\0');
		WriteToBuffer(bytes, 0, bytes.Length);
	}

	public void Send(string value, int length) {
		if(stream == null) {
			throw new PgSqlException("Stream closed");
		}
		if(!stream.CanWrite) {
			return;
		}
		// Pads to length characters with zeros, and a longer value is sent whole because PadRight
		// does not truncate.
		byte[] bytes = textEncoding.GetBytes(value.PadRight(length, '\0'));
		WriteToBuffer(bytes, 0, bytes.Length);
	}

	public void Send(int value) {
		// Position -1 makes WriteInt32At append instead of overwrite.
		WriteInt32At(value, -1);
	}
	public void WriteInt32At(int value, int position) {
		if(stream == null) {
			throw new PgSqlException("Stream closed");
		}
		if(!stream.CanWrite) {
			return;
		}
		WriteToBufferAt(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value)), 0, 4, position);
	}

	public void SendShort(short value) {
		if(stream == null) {
			throw new PgSqlException("Stream closed");
		}
		if(!stream.CanWrite) {
			return;
		}
		WriteToBuffer(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value)), 0, 2);
	}

	public void Send(char value) {
		if(stream == null) {
			throw new PgSqlException("Stream closed");
		}
		if(!stream.CanWrite) {
			return;
		}
		byte[] bytes = {(byte)value};
		WriteToBuffer(bytes, 0, 1);
	}

	public void Send(byte[] buffer) {
		WriteToBuffer(buffer, 0, buffer.Length);
	}

	public void Send(byte[] buffer, int offset, int count) {
		if(stream == null) {
			throw new PgSqlException("Stream closed");
		}
		if(!stream.CanWrite) {
			return;
		}
		WriteToBuffer(buffer, offset, count);
	}

	private void WriteToBuffer(byte[] buffer, int offset, int count) {
		WriteToBufferAt(buffer, offset, count, -1);
	}

	/// <summary>
	/// With a position, the bytes overwrite the buffer there, and the write position then moves
	/// back to where it was. Later appends therefore continue at the end, not right after the
	/// patched bytes.
	/// </summary>
	private void WriteToBufferAt(byte[] buffer, int offset, int count, int position) {
		try {
			if(position > -1) {
				int pos = (int)writeBuffer.Position;
				writeBuffer.Seek(position, SeekOrigin.Begin);
				writeBuffer.Write(buffer, offset, count);
				if(writeBuffer.Position < pos) {
					writeBuffer.Position = pos;
				}
				return;
			}
			writeBuffer.Write(buffer, offset, count);
		}
		catch(IOException e) {
			if(stream != null) {
				if(e.InnerException != null) {
					throw new PgSqlException(e.Message, "08006", e.InnerException);
				}
				throw new PgSqlException(e.Message, "08006", e);
			}
			throw new PgSqlException("Stream already closed!!!", "08006", e);
		}
		catch(SocketException e) {
			if(e.InnerException != null) {
				throw new PgSqlException(e.Message, "08006", e.InnerException);
			}
			throw new PgSqlException(e.Message, "08006", e);
		}
	}

	public bool FlushBuffer() {
		if(writeBuffer.Length > 0) {
			byte[] buffer = writeBuffer.ToArray();
			// The buffer is emptied before the network write, so if WriteToStream throws, those
			// bytes are not kept for another flush.
			writeBuffer.Position = 0;
			writeBuffer.SetLength(0);
			WriteToStream(buffer, 0, buffer.Length);
			return true;
		}
		return false;
	}

	private void WriteToStream(byte[] buffer, int offset, int count) {
		try {
			stream.Write(buffer, offset, count);
		}
		catch(IOException e) {
			if(stream != null) {
				if(e.InnerException != null) {
					throw new PgSqlException(e.Message, "08006", e.InnerException);
				}
				throw new PgSqlException(e.Message, "08006", e);
			}
			throw new PgSqlException("Stream already closed!!!", "08006", e);
		}
		catch(SocketException e) {
			if(e.InnerException != null) {
				throw new PgSqlException(e.Message, "08006", e.InnerException);
			}
			throw new PgSqlException(e.Message, "08006", e);
		}
	}

	/// <summary>
	/// Sets the channel timeout to 1000 while discarding input. The loop stops once a read returns
	/// less than a full 64 KB buffer or any exception ends it. The earlier timeout is restored in
	/// finally.
	/// </summary>
	public void DrainInput() {
		int timeout = channel.GetTimeout();
		channel.SetTimeout(1000);
		try {
			byte[] buffer = new byte[65536];
			int read = buffer.Length;
			while(read == buffer.Length) {
				read = stream.Read(buffer, 0, buffer.Length);
				if(read != buffer.Length) {
					Thread.Sleep(10);
				}
			}
		}
		catch {
		}
		finally {
			channel.SetTimeout(timeout);
		}
	}

	public void BeginMessage() {
		if(writeBuffer == null) {
			return;
		}
		// Records where the length goes and writes four zero bytes as a placeholder.
		lengthPosition = (int)writeBuffer.Position;
		Send(0);
	}

	public void EndMessage() {
		if(writeBuffer == null && lengthPosition == -1) {
			return;
		}
		// The length counts its own four bytes. For example, begun at offset 1 and followed by a
		// 9-byte body, Position is 14 and len is 13 (4 + 9).
		int len = (int)writeBuffer.Position - lengthPosition;
		WriteInt32At(len, lengthPosition);
		lengthPosition = -1;
	}
	#endregion Methods

	#region Properties

	public bool IsBuffered {
		get { return isBuffered; }
		set { isBuffered = value; }
	}

	public Encoding Encoding {
		get { return textEncoding; }
		set { textEncoding = value; }
	}

	public bool IsClosed {
		// True after Close, when both are null, or while the channel exists but reports that it is
		// not open.
		get { return stream == null && channel == null || channel != null && !channel.IsOpen(); }
	}

	public int Timeout {
		get {
			if(channel != null) {
				return channel.GetTimeout();
			}
			return 0;
		}
		set {
			if(channel != null) {
				channel.SetTimeout(value);
			}
		}
	}

	public IPEndPoint EndPoint {
		get { return ((HttpProxyStream)channel).RemoteEndPoint; }
	}
	#endregion Properties
}//PgSqlStream

}//namespace Devart.Data.PostgreSql
