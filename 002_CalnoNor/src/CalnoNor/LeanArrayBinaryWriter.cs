/*
 * Writes primitive values one after another into a byte span supplied by the caller, advancing a
 * running position so that GetWrittenSpan returns exactly the bytes written. As a ref struct it
 * lives only on the stack. Passing it by value copies the position, so writes made through the
 * copy don't move the original.
 */
using System;

namespace CalnoNor
{
	public ref struct LeanArrayBinaryWriter
	{
		private Span<byte> buffer;
		private int position;

		public LeanArrayBinaryWriter(Span<byte> buffer)
		{
			this.buffer = buffer;
			this.position = 0;
		}

		#region write basic

		public int Position => this.position;

		public void WriteByte(byte value)
		{
			this.buffer[this.position] = value;
			this.position += 1;
		}

		public void WriteUInt16(ushort value)
		{
			// TryWriteBytes uses the platform's byte order. Its result is ignored because the
			// slice is exactly the size of the value. If fewer than 2 bytes remain, Slice throws
			// before the position moves.
			BitConverter.TryWriteBytes(this.buffer.Slice(this.position, 2), value);

			this.position += 2;
		}

		public void WriteInt16(short value)
		{
			BitConverter.TryWriteBytes(this.buffer.Slice(this.position, 2), value);

			this.position += 2;
		}

		public void WriteUInt32(uint value)
		{
			BitConverter.TryWriteBytes(this.buffer.Slice(this.position, 4), value);

			this.position += 4;
		}

		public void WriteInt32(int value)
		{
			BitConverter.TryWriteBytes(this.buffer.Slice(this.position, 4), value);

			this.position += 4;
		}

		public void WriteUInt64(ulong value)
		{
			BitConverter.TryWriteBytes(this.buffer.Slice(this.position, 8), value);

			this.position += 8;
		}

		public void WriteInt64(long value)
		{
			BitConverter.TryWriteBytes(this.buffer.Slice(this.position, 8), value);

			this.position += 8;
		}

		public void WriteFloat(float value)
		{
			BitConverter.TryWriteBytes(this.buffer.Slice(this.position, 4), value);

			this.position += 4;
		}

		public void WriteDouble(double value)
		{
			BitConverter.TryWriteBytes(this.buffer.Slice(this.position, 8), value);

			this.position += 8;
		}

		#endregion

		#region write array

		public void WriteBytes(byte[] data)
		{
			data.CopyTo(this.buffer.Slice(this.position, data.Length));
			this.position += data.Length;
		}

		#endregion


		/// <summary>
		/// Returns a view over the same memory, not a copy. Its length equals the position, for
		/// example 6 after one WriteUInt16 and one WriteInt32.
		/// </summary>
		public Span<byte> GetWrittenSpan() => this.buffer.Slice(0, position);
	}
}
