/*
 * Writes integers and floating-point values in network (big-endian) byte order on top of
 * BinaryWriter, matching the reads of NetworkOrderBinaryReader. Integers go through
 * IPAddress.HostToNetworkOrder. Single and Double are turned into bytes with BitConverter and
 * fully reversed by transpose before being written.
 */
using System;
using System.IO;

namespace Garrovia.Rdm.Util
{
	/// <summary>
	/// Handles the byte order
	/// </summary>
	class NetworkOrderBinaryWriter : BinaryWriter
	{
		public NetworkOrderBinaryWriter(Stream stream) : base(stream)
		{
		}

		public override void Write(Int16 val)
		{
			base.Write(System.Net.IPAddress.HostToNetworkOrder(val));
		}

		public override void Write(int val)
		{
			base.Write(System.Net.IPAddress.HostToNetworkOrder(val));
		}

		public override void Write(Int64 val)
		{
			base.Write(System.Net.IPAddress.HostToNetworkOrder(val));
		}

		/******************************************************************************
		 * converts float or double from host to network order (big-endian or             *
		 * little-endian.)                                                 		      *
		 ******************************************************************************/
		private static byte[] transpose(byte[] barr)
		{
			int i, src_len = barr.Length;

			// Swaps bytes from both ends toward the middle in place; 4 bytes take two swaps and 8
			// take four.
			for (i = 0; i < (src_len / 2); i++)
			{
				byte temp = barr[i];
				barr[i] = barr[src_len - i - 1];
				barr[src_len - i - 1] = temp;
			}
			return barr;
		}

		public override void Write(Single val)
		{
			// The bytes are always reversed; on a little-endian host 1.0f, whose bytes are 00 00
			// 80 3F, goes out as 3F 80 00 00.
			base.Write(transpose(BitConverter.GetBytes(val)));
		}

		public override void Write(Double val)
		{
			base.Write(transpose(BitConverter.GetBytes(val)));
		}
	}
}
