/*
 * Keeps a first-in, first-out byte stream as a queue of fixed-size chunks. WriteBytes fills the
 * tail chunk (partHead) at writeHead and enqueues a new one as soon as it is full. ReadBytes
 * drains the head chunk (part) from readHead and drops it once it is fully read. Only the head and
 * tail chunks can be partly used, and Available and PeekByte rely on that.
 */
using System;
using System.Collections;

namespace Devart.Common
{
	internal class ChunkedBuffer
	{
		Queue parts;
		byte[] part;
		byte[] partHead;
		int readHead;
		int writeHead;
		int partSize;

		public ChunkedBuffer(int queueLength, int partSize)
		{
			parts = new Queue(queueLength);
			partHead = new byte[partSize];
			part = partHead;
			parts.Enqueue(partHead);
			this.partSize = partSize;
		}

		public void ReadBytes(byte[] destBuffer, int destOffset, int readLength)
		{
			while (readLength > 0)
			{
				int canRead;

				// With only the tail chunk left, reading stops at writeHead; bytes already copied
				// stay copied when the throw comes.
				if (parts.Count == 1)
				{
					canRead = Math.Min(writeHead - this.readHead, readLength);
					if (canRead == 0)
						throw new ArgumentException("There is not enough data to read.");
				}
				else
					canRead = Math.Min(this.partSize - this.readHead, readLength);

				Buffer.BlockCopy(part, this.readHead, destBuffer, destOffset, canRead);
				this.readHead += canRead;
				destOffset += canRead;
				readLength -= canRead;

				if (this.readHead >= this.partSize)
				{
					parts.Dequeue();
					this.readHead = 0;
					part = (byte[])parts.Peek();

					if (part == null)
						throw new ArgumentException("There is not enough data to read.");
				}
			}
		}

		public void WriteBytes(byte[] inData, int inOffset, int length)
		{
			while (length > 0)
			{
				int canWrite = Math.Min(this.partSize - this.writeHead, length);

				Buffer.BlockCopy(inData, inOffset, partHead, this.writeHead, canWrite);

				this.writeHead += canWrite;

				if (this.writeHead >= this.partSize)
				{
					partHead = new byte[this.partSize];
					parts.Enqueue(partHead);
					this.writeHead = 0;
				}

				inOffset += canWrite;
				length -= canWrite;
			}
		}

		public int Available
		{
			get
			{
				// Example: partSize 4, three chunks, readHead 2 and writeHead 1 give 2*4+1-2 = 7
				// bytes.
				if (parts.Count != 0)
					return (parts.Count - 1) * this.partSize + this.writeHead - this.readHead;
				else
					return 0;
			}
		}

		public byte PeekByte(int index)
		{
			// Looks at most one chunk past the head chunk.
			if (this.readHead + index < this.partSize)
				return part[this.readHead + index];
			else
			{
				Array allParts = parts.ToArray();
				byte[] partLocal = (byte[])allParts.GetValue(1);
				return partLocal[index - (this.partSize - this.readHead)];
			}
		}
	}
}
