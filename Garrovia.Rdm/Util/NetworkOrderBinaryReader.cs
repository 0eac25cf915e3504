using System;
using System.IO;

namespace Garrovia.Rdm.Util
{
	/// <summary>
	/// Handles the byte order
	/// </summary>
	class NetworkOrderBinaryReader : BinaryReader
	{
		public NetworkOrderBinaryReader(Stream stream)
			: base(stream)
		{
		}

		public override Int16 ReadInt16()
		{
			return System.Net.IPAddress.NetworkToHostOrder(base.ReadInt16());
		}

		public override int ReadInt32()
		{
			return System.Net.IPAddress.NetworkToHostOrder(base.ReadInt32());
		}

		public override Int64 ReadInt64()
		{
			return System.Net.IPAddress.NetworkToHostOrder(base.ReadInt64());
		}

		/******************************************************************************
		 * converts float or double from network to host order (big-endian or             *
		 * little-endian.)                                                 		      *
		 ******************************************************************************/
		private static byte[] transpose(byte[] barr)
		{
			int i, src_len = barr.Length;

			for (i = 0; i < (src_len / 2); i++)
			{
				byte temp = barr[i];
				barr[i] = barr[src_len - i - 1];
				barr[src_len - i - 1] = temp;
			}
			return barr;
		}

		public override float ReadSingle()
		{
			// ReadBytes reads on until all 4 bytes have arrived; it returns fewer only when the
			// stream ends, which throws instead of decoding a partial value.
			byte[] buff = ReadBytes(4);
			if (buff.Length != 4)
			{
				throw new EndOfStreamException();
			}
			// The bytes are always reversed, which gives host order only when the host is
			// little-endian. IPAddress handles the integer cases above.
			return BitConverter.ToSingle(transpose(buff), 0);
		}

		public override double ReadDouble()
		{
			byte[] buff = ReadBytes(8);
			if (buff.Length != 8)
			{
				throw new EndOfStreamException();
			}
			return BitConverter.ToDouble(transpose(buff), 0);
		}
	}
}
