/*
 * Computes the 16-byte MD5 digest of a byte array, or of a slice of one, in managed code.
 * ComputeHashInternal feeds each whole 64-byte block straight from the source. It then feeds one
 * or two blocks that GeneratePaddingBlock builds from the leftover bytes, the 0x80 marker and the
 * bit length. ProcessChunk's four rounds mix each block's sixteen 32-bit words into four state
 * words, and the final state, written in order a, b, c, d, is the digest. All arithmetic relies on
 * uint addition wrapping modulo 2^32.
 */
using System;

namespace VALSAFEN.SharedEverywhere
{
	public class MD5Algorithm
	{
		private static readonly uint[] K;
		static MD5Algorithm()
		{
			// There are 65 slots so that steps can index K[1] to K[64] directly; K[0] stays zero
			// and unused.
			K = new uint[65];
			for (var x = 1; x <= 64; x++)
			{
				// ((long)Int32.MaxValue + 1) * 2.0 is 2^32. Since |sin x| < 1, the product stays
				// below 2^32, and the cast keeps its integer part, floor(|sin x| * 2^32).
				K[x] = (uint)(Math.Abs(Math.Sin(x)) * (((long)(Int32.MaxValue) + 1) * 2.0));
			}
		}

		public readonly int BlockLenghBytes = 64;
		public readonly int HashLenghBytes = 16;

		/// <summary>
		/// Starting values of the four state words. They are readonly instance fields, so every
		/// hash starts from them.
		/// </summary>
		public readonly uint A = 1732584193;
		public readonly uint B = 4023233417;
		public readonly uint C = 2562383102;
		public readonly uint D = 271733878;

		public MD5Algorithm()
		{

		}

		public byte[] ComputeHash(byte[] source)
		{
			if (source == null)
				throw new ArgumentNullException("source");

			return ComputeHashInternal(source, 0, source.Length);
		}

		public byte[] ComputeHash(byte[] source, int index, int count)
		{
			if (source == null)
				throw new ArgumentNullException("source");
			if (index < 0)
				throw new ArgumentException("Index less than zero");
			if (count < 0)
				throw new ArgumentException("Count less than zero");
			// index must lie inside the array even when count is 0, so an empty array throws here.
			// With Length 10, index 9 and count 1 pass, while index 9 and count 2 fail because 11
			// > 10.
			if (index > source.Length - 1 || index + count > source.Length)
				throw new ArgumentException("Index is out of range for array");

			return ComputeHashInternal(source, index, count);
		}

		private byte[] ComputeHashInternal(byte[] source, int offset, int length)
		{
			int originalBlocksCount, paddingBlocksCount;
			byte[] paddingBlock = GeneratePaddingBlock(source, offset, length,
				out originalBlocksCount, out paddingBlocksCount);

			uint a = A, b = B, c = C, d = D;

			uint[] chunk = new uint[16];
			for (int blockCount = 0; blockCount < originalBlocksCount; blockCount++)
			{
				PrepareChunkData(source, offset + blockCount * BlockLenghBytes, ref chunk);
				ProcessChunk(ref a, ref b, ref c, ref d, chunk);
			}

			for (int blockCount = 0; blockCount < paddingBlocksCount; blockCount++)
			{
				PrepareChunkData(paddingBlock, blockCount * BlockLenghBytes, ref chunk);
				ProcessChunk(ref a, ref b, ref c, ref d, chunk);
			}

			return GenerateHashResult(a, b, c, d);
		}

		protected byte[] GeneratePaddingBlock(byte[] data, int offset, int length,
			out int originalBlockCount, out int paddingBlockCount)
		{
			// Example: length 100 gives one whole block and 36 leftover bytes, so one padding
			// block is built. Bytes 0–35 copy the tail, byte 36 is 0x80, 37–55 are zero, and 56–63
			// hold 800, the bit count. Length 60 leaves 60 ≥ 56 bytes, which leaves no room for
			// the marker and length, so two blocks are built with the length at 120–127.
			originalBlockCount = length / BlockLenghBytes;
			int paddingBytesCount = length % BlockLenghBytes;
			paddingBlockCount = paddingBytesCount >= (BlockLenghBytes - 8) ? (2) : (1);
			byte[] padding = new byte[paddingBlockCount * BlockLenghBytes];
			// k is where the 8-byte length starts: the last 8 bytes of the last padding block.
			int k = (paddingBlockCount - 1) * BlockLenghBytes + (BlockLenghBytes - 8);
			int i = 0;
			for (; i < paddingBytesCount; i++)
			{
				padding[i] = data[offset + originalBlockCount * BlockLenghBytes + i];
			}
			padding[i++] = 0x80;
			for (; i < k; i++)
			{
				padding[i] = 0;
			}
			// BitConverter writes the bit count in machine byte order, which gives the
			// little-endian layout MD5 expects on little-endian machines.
			ulong size = ((ulong)length) * 8;
			var sizeBytes = BitConverter.GetBytes(size);
			foreach (byte c in sizeBytes)
			{
				padding[i] = c;
				i++;
			}
			return padding;
		}

		private void ProcessChunk(ref uint a, ref uint b, ref uint c, ref uint d, uint[] chunk)
		{
			// The state before the block is saved and added back after all four rounds.
			uint a0 = a, b0 = b, c0 = c, d0 = d;

			Round1(ref a, ref b, ref c, ref d, chunk);
			Round2(ref a, ref b, ref c, ref d, chunk);
			Round3(ref a, ref b, ref c, ref d, chunk);
			Round4(ref a, ref b, ref c, ref d, chunk);

			a += a0;
			b += b0;
			c += c0;
			d += d0;
		}

		private void Round1(ref uint a, ref uint b, ref uint c, ref uint d, uint[] x)
		{
			// Each step updates one state word from the others and then hands off, so the targets
			// cycle a, d, c, b. Round 1 uses (b & c) | (~b & d), reads words in order 0–15, and
			// uses shifts 7, 12, 17 and 22.
			a = b + RotateLeft(a + ((b & c) | ((~b) & d)) + x[0] + K[1], 7);
			d = a + RotateLeft(d + ((a & b) | ((~a) & c)) + x[1] + K[2], 12);
			c = d + RotateLeft(c + ((d & a) | ((~d) & b)) + x[2] + K[3], 17);
			b = c + RotateLeft(b + ((c & d) | ((~c) & a)) + x[3] + K[4], 22);

			a = b + RotateLeft(a + ((b & c) | (~b & d)) + x[4] + K[5], 7);
			d = a + RotateLeft(d + ((a & b) | (~a & c)) + x[5] + K[6], 12);
			c = d + RotateLeft(c + ((d & a) | (~d & b)) + x[6] + K[7], 17);
			b = c + RotateLeft(b + ((c & d) | (~c & a)) + x[7] + K[8], 22);

			a = b + RotateLeft(a + ((b & c) | (~b & d)) + x[8] + K[9], 7);
			d = a + RotateLeft(d + ((a & b) | (~a & c)) + x[9] + K[10], 12);
			c = d + RotateLeft(c + ((d & a) | (~d & b)) + x[10] + K[11], 17);
			b = c + RotateLeft(b + ((c & d) | (~c & a)) + x[11] + K[12], 22);

			a = b + RotateLeft(a + ((b & c) | (~b & d)) + x[12] + K[13], 7);
			d = a + RotateLeft(d + ((a & b) | (~a & c)) + x[13] + K[14], 12);
			c = d + RotateLeft(c + ((d & a) | (~d & b)) + x[14] + K[15], 17);
			b = c + RotateLeft(b + ((c & d) | (~c & a)) + x[15] + K[16], 22);
		}

		private void Round2(ref uint a, ref uint b, ref uint c, ref uint d, uint[] x)
		{
			// Round 2 selects with d instead of b and reads word (1 + 5i) mod 16 at step i: 1, 6,
			// 11, 0 and so on. Its shifts are 5, 9, 14 and 20.
			a = b + RotateLeft(a + ((b & d) | (c & ~d)) + x[1] + K[17], 5);
			d = a + RotateLeft(d + ((a & c) | (b & ~c)) + x[6] + K[18], 9);
			c = d + RotateLeft(c + ((d & b) | (a & ~b)) + x[11] + K[19], 14);
			b = c + RotateLeft(b + ((c & a) | (d & ~a)) + x[0] + K[20], 20);

			a = b + RotateLeft(a + ((b & d) | (c & ~d)) + x[5] + K[21], 5);
			d = a + RotateLeft(d + ((a & c) | (b & ~c)) + x[10] + K[22], 9);
			c = d + RotateLeft(c + ((d & b) | (a & ~b)) + x[15] + K[23], 14);
			b = c + RotateLeft(b + ((c & a) | (d & ~a)) + x[4] + K[24], 20);

			a = b + RotateLeft(a + ((b & d) | (c & ~d)) + x[9] + K[25], 5);
			d = a + RotateLeft(d + ((a & c) | (b & ~c)) + x[14] + K[26], 9);
			c = d + RotateLeft(c + ((d & b) | (a & ~b)) + x[3] + K[27], 14);
			b = c + RotateLeft(b + ((c & a) | (d & ~a)) + x[8] + K[28], 20);

			a = b + RotateLeft(a + ((b & d) | (c & ~d)) + x[13] + K[29], 5);
			d = a + RotateLeft(d + ((a & c) | (b & ~c)) + x[2] + K[30], 9);
			c = d + RotateLeft(c + ((d & b) | (a & ~b)) + x[7] + K[31], 14);
			b = c + RotateLeft(b + ((c & a) | (d & ~a)) + x[12] + K[32], 20);
		}

		private void Round3(ref uint a, ref uint b, ref uint c, ref uint d, uint[] x)
		{
			// Round 3 XORs all three other words and reads word (5 + 3i) mod 16, with shifts 4,
			// 11, 16 and 23.
			a = b + RotateLeft(a + (b ^ c ^ d) + x[5] + K[33], 4);
			d = a + RotateLeft(d + (a ^ b ^ c) + x[8] + K[34], 11);
			c = d + RotateLeft(c + (d ^ a ^ b) + x[11] + K[35], 16);
			b = c + RotateLeft(b + (c ^ d ^ a) + x[14] + K[36], 23);

			a = b + RotateLeft(a + (b ^ c ^ d) + x[1] + K[37], 4);
			d = a + RotateLeft(d + (a ^ b ^ c) + x[4] + K[38], 11);
			c = d + RotateLeft(c + (d ^ a ^ b) + x[7] + K[39], 16);
			b = c + RotateLeft(b + (c ^ d ^ a) + x[10] + K[40], 23);

			a = b + RotateLeft(a + (b ^ c ^ d) + x[13] + K[41], 4);
			d = a + RotateLeft(d + (a ^ b ^ c) + x[0] + K[42], 11);
			c = d + RotateLeft(c + (d ^ a ^ b) + x[3] + K[43], 16);
			b = c + RotateLeft(b + (c ^ d ^ a) + x[6] + K[44], 23);

			a = b + RotateLeft(a + (b ^ c ^ d) + x[9] + K[45], 4);
			d = a + RotateLeft(d + (a ^ b ^ c) + x[12] + K[46], 11);
			c = d + RotateLeft(c + (d ^ a ^ b) + x[15] + K[47], 16);
			b = c + RotateLeft(b + (c ^ d ^ a) + x[2] + K[48], 23);
		}

		private void Round4(ref uint a, ref uint b, ref uint c, ref uint d, uint[] x)
		{
			// Round 4 uses c ^ (b | ~d) and reads word 7i mod 16, with shifts 6, 10, 15 and 21.
			a = b + RotateLeft(a + (c ^ (b | ~d)) + x[0] + K[49], 6);
			d = a + RotateLeft(d + (b ^ (a | ~c)) + x[7] + K[50], 10);
			c = d + RotateLeft(c + (a ^ (d | ~b)) + x[14] + K[51], 15);
			b = c + RotateLeft(b + (d ^ (c | ~a)) + x[5] + K[52], 21);

			a = b + RotateLeft(a + (c ^ (b | ~d)) + x[12] + K[53], 6);
			d = a + RotateLeft(d + (b ^ (a | ~c)) + x[3] + K[54], 10);
			c = d + RotateLeft(c + (a ^ (d | ~b)) + x[10] + K[55], 15);
			b = c + RotateLeft(b + (d ^ (c | ~a)) + x[1] + K[56], 21);

			a = b + RotateLeft(a + (c ^ (b | ~d)) + x[8] + K[57], 6);
			d = a + RotateLeft(d + (b ^ (a | ~c)) + x[15] + K[58], 10);
			c = d + RotateLeft(c + (a ^ (d | ~b)) + x[6] + K[59], 15);
			b = c + RotateLeft(b + (d ^ (c | ~a)) + x[13] + K[60], 21);

			a = b + RotateLeft(a + (c ^ (b | ~d)) + x[4] + K[61], 6);
			d = a + RotateLeft(d + (b ^ (a | ~c)) + x[11] + K[62], 10);
			c = d + RotateLeft(c + (a ^ (d | ~b)) + x[2] + K[63], 15);
			b = c + RotateLeft(b + (d ^ (c | ~a)) + x[9] + K[64], 21);
		}

		private void PrepareChunkData(byte[] source, int offset, ref uint[] destination)
		{
			// Copies 64 bytes into the sixteen words in machine byte order, reusing the caller's
			// array for every block.
			Buffer.BlockCopy(source, offset, destination, 0, BlockLenghBytes);
		}

		private byte[] GenerateHashResult(uint a, uint b, uint c, uint d)
		{
			byte[] result = new byte[HashLenghBytes];
			var tmp = BitConverter.GetBytes(a);
			tmp.CopyTo(result, 0);
			tmp = BitConverter.GetBytes(b);
			tmp.CopyTo(result, 4);
			tmp = BitConverter.GetBytes(c);
			tmp.CopyTo(result, 8);
			tmp = BitConverter.GetBytes(d);
			tmp.CopyTo(result, 12);
			return result;
		}

		private uint RotateLeft(uint value, int bits)
		{
			// ~bits + 1 is -bits, and C# masks a uint shift count to its low 5 bits. So for bits
			// 7, the right shift is -7 & 31 = 25, which is 32 - 7.
			return (value << bits) | (value >> (~bits + 1));
		}
	}
}
