/*
 * Presents a ProtocolChannel as a forward-only Stream: Read and Write go straight to the channel's
 * buffer methods, while seeking, Length, Position and SetLength throw NotSupportedException.
 */
using System;
using System.IO;

namespace Devart.Common
{
	internal class ProtocolStream : Stream
	{
		private ProtocolChannel connection;

		public ProtocolStream(ProtocolChannel connection)
		{
			this.connection = connection;
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			// Returns the count the channel reports; Stream callers take 0 as the end of the
			// stream.
			return this.connection.ReadBuffer(buffer, offset, count);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			this.connection.WriteBuffer(buffer, offset, count);
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException("Seek");
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException("SetLength");
		}

		public override bool CanRead
		{
			get { return true; }
		}

		public override bool CanSeek
		{
			get { return false; }
		}

		public override bool CanWrite
		{
			get { return true; }
		}

		/// <summary>
		/// Nothing to flush here; Write hands data to the channel at once.
		/// </summary>
		public override void Flush()
		{
		}

		public override long Length
		{
			get { throw new NotSupportedException("Length"); }
		}

		public override long Position
		{
			get { throw new NotSupportedException("Position"); }
			set { throw new NotSupportedException("Position"); }
		}
	}
}
