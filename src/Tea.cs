using System;

namespace Landanix
{
	/// <summary>
	/// TEA block cipher: 64-bit blocks, 128-bit key of four words
	/// </summary>
	class Tea
	{
		protected UInt32[] m_key;
		protected int m_nCycles;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="key">the key words k0..k3</param>
		/// <param name="nCycles">number of cycles, the reference TEA runs 32</param>
		public Tea(UInt32[] key, int nCycles)
		{
			m_key = key;
			m_nCycles = nCycles;
		}

		/// <summary>
		/// Encrypts data, padded with zero bytes to whole 8-byte blocks
		/// </summary>
		/// <param name="data">the plain data</param>
		/// <returns>the encrypted blocks</returns>
		public byte[] Encrypt(byte[] data)
		{
			byte[] buff = new byte[(data.Length + 7) / 8 * 8];
			Array.Copy(data, buff, data.Length);

			for (int n = 0; n < buff.Length; n += 8)
			{
				uint v0 = BitConverter.ToUInt32(buff, n);
				uint v1 = BitConverter.ToUInt32(buff, n + 4);
				uint sum = 0;
				for (int i = 0; i < m_nCycles; i++)
				{
					sum += 0x9E3779B9;
					v0 += ((v1 << 4) + m_key[0]) ^ (v1 + sum) ^ ((v1 >> 5) + m_key[1]);
					v1 += ((v0 << 4) + m_key[2]) ^ (v0 + sum) ^ ((v0 >> 5) + m_key[3]);
				}
				Buffer.BlockCopy(BitConverter.GetBytes(v0), 0, buff, n, 4);
				Buffer.BlockCopy(BitConverter.GetBytes(v1), 0, buff, n + 4, 4);
			}
			return buff;
		}
	}
}
