namespace DorbeVex.Features.Upgrade.Hash
{
	/// <summary>
	/// BuzHash over 32 bits: each byte rotates the hash left by one and mixes in the table's value
	/// for that byte.
	/// </summary>
	public class BuzHash32
	{
		private static readonly uint[] Table = CreateTable();

		/// <summary>
		/// A fixed table of 256 values, made by a xorshift generator from a fixed seed, so that
		/// every run gives the same hashes.
		/// </summary>
		private static uint[] CreateTable()
		{
			var table = new uint[256];
			uint state = 0x9E3779B9;
			for (int i = 0; i < table.Length; i++)
			{
				state ^= state << 13;
				state ^= state >> 17;
				state ^= state << 5;
				table[i] = state;
			}
			return table;
		}

		public uint Hash(byte[] data)
		{
			uint hash = 0;
			foreach (byte b in data)
			{
				hash = ((hash << 1) | (hash >> 31)) ^ Table[b];
			}
			return hash;
		}
	}
}
