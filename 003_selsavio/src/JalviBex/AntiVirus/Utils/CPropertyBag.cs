using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace JalviBex.AntiVirus.Utils
{
	// Tagged properties packed for the quarantine meta data:
	// bag type, property count, then per property its tag, value type, value length in bytes and value
	// (strings as UTF-16), all numbers as little-endian 32-bit; returned as a byte-length BSTR.
	internal class CPropertyBag : IDisposable
	{
		public const uint PropBagAttach = 2;

		private const uint PT_LONG = 3;
		private const uint PT_UNICODE = 31;

		private uint m_type;
		private MemoryStream m_props = new MemoryStream();
		private uint m_count = 0;

		public CPropertyBag(uint type)
		{
			m_type = type;
		}

		public void Append(uint tag, string value)
		{
			byte[] data = Encoding.Unicode.GetBytes(value ?? "");
			Append(tag, PT_UNICODE, data);
		}

		public void Append(uint tag, uint value)
		{
			Append(tag, PT_LONG, BitConverter.GetBytes(value));
		}

		private void Append(uint tag, uint type, byte[] data)
		{
			BinaryWriter bw = new BinaryWriter(m_props);
			bw.Write(tag);
			bw.Write(type);
			bw.Write((uint)data.Length);
			bw.Write(data);
			bw.Flush();
			m_count++;
		}

		public string GetPackedAsBSTR()
		{
			MemoryStream packed = new MemoryStream();
			BinaryWriter bw = new BinaryWriter(packed);
			bw.Write(m_type);
			bw.Write(m_count);
			bw.Write(m_props.ToArray());
			if (packed.Length % 2 != 0)
			{
				bw.Write((byte)0);
			}
			bw.Flush();
			byte[] bytes = packed.ToArray();
			char[] bstr = new char[bytes.Length / 2];
			for (int i = 0; i < bstr.Length; i++)
			{
				bstr[i] = (char)(bytes[2 * i] | (bytes[2 * i + 1] << 8));
			}
			return new string(bstr);
		}

		public void Dispose()
		{
			m_props.Dispose();
		}
	}
}
