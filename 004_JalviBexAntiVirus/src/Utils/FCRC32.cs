/*
 * Computes the standard CRC-32 from a 256-entry table built lazily from the reflected polynomial
 * 0xEDB88320. cleanup drops the table, and the next call rebuilds it.
 */
namespace JalviBex.AntiVirus.Utils
{
	/// <summary>
	/// CRC-32 (IEEE 802.3) checksum
	/// </summary>
	public static class FCRC32
	{
		private static uint[] m_table = null;

		public static void init()
		{
			uint[] table = new uint[256];
			for (uint n = 0; n < 256; n++)
			{
				uint c = n;
				for (int k = 0; k < 8; k++)
				{
					c = ((c & 1) != 0) ? (0xEDB88320u ^ (c >> 1)) : (c >> 1);
				}
				table[n] = c;
			}
			m_table = table;
		}

		public static void cleanup()
		{
			m_table = null;
		}

		public static uint GetCRC32(byte[] buffer, int offset, int count, uint crc)
		{
			if (m_table == null)
			{
				init();
			}
			// Passing a previous result as crc continues the checksum over more data; start with
			// 0.
			uint c = crc ^ 0xFFFFFFFFu;
			for (int i = offset; i < offset + count; i++)
			{
				c = m_table[(c ^ buffer[i]) & 0xFF] ^ (c >> 8);
			}
			return c ^ 0xFFFFFFFFu;
		}
	}
}
