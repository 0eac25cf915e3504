using System;
namespace Garrovia.Rdm.Util {
	public static class DecimalConverter {
		/// <summary>
		/// multiply a bcd number by 2^32 and add a new low order digit
		/// </summary>
		/// <param name="bcd">bcd target</param>
		/// <param name="digit">new low order digit</param>
		/// <returns>modified bcd</returns>
		public static byte[] ApplyLargeDigit(byte[] bcd, uint digit) {
			// car0 carries the remainder from the division by 10 into the next lower digit; car1
			// carries from adding the new digit.
			uint car0 = 0, car1 = 0;
			// Digits sit in bcd[5..36], most significant first; bytes 0 to 4 are the header and
			// are never touched here.
			for (int i = 36; i > 4; --i) {
				ulong bts = ((ulong)bcd[i] << 32) | car0;
				car0 = (uint)(bts / 10);
				if (digit > 0 || car1 > 0) {
					bts = ((ulong)(digit % 10) + (bts % 10) + car1);
					car1 = (uint)(bts / 10);
					digit = digit / 10;
				}
				bcd[i] = (byte)(bts % 10);
			}
			return bcd;
		}

		/// <summary>
		/// multiply dec by 10 and add small digit
		/// </summary>
		/// <param name="dec">big integer target (3 x uint)</param>
		/// <param name="digit">low order decimal digit</param>
		/// <returns>target</returns>
		public static uint[] ApplySmallDigit(uint[] dec, byte digit) {
			// dec[0] is the most significant word and dec[2] the least; the digit enters as a
			// carry into the lowest word.
			uint car1 = 0, car2 = (uint)digit;
			for (int i = 2; i >= 0; --i){
				ulong val = (ulong)dec[i] * 10 + car1;
				car1 = (uint)(val >> 32);
				if (car2 > 0){
					val = (val & 0xFFFFFFFF) + car2;
					car2 = (uint)(val >> 32);
				}
				dec[i] = (uint)(val & 0xFFFFFFFF);
			}
			// A carry left past the top word means the value needs more than 96 bits.
			if (car1 > 0 || car2 > 0)
				throw new OverflowException();
			return dec;
		}

		/// <summary>
		/// remove leading zeros from bcd
		/// </summary>
		/// <param name="bcd">BCD number</param>
		/// <returns>target</returns>
		public static byte[] Normalize(byte[] bcd) {
			int i = 0;
			// Counts leading zero digits from bcd[5]; for an all-zero body ct reaches the whole
			// digit area.
			for (i = 5; i < bcd.Length && bcd[i] == 0; ++i) ;
			int ct = i - 5;
			for (i = 5; i < bcd.Length - ct; ++i)
				bcd[i] = bcd[i + ct];
			for (; i < bcd.Length; ++i)
				bcd[i] = 0;
			// Both bytes 0 and 1 drop by the number of digits removed, so their difference stays
			// the same.
			bcd[0] = (byte)(bcd[0] - ct);
			bcd[1] = (byte)(bcd[1] - ct);
			return bcd;
		}

		/// <summary>
		/// convert decimal to BCD
		/// </summary>
		/// <param name="data">.net decimal datatype</param>
		/// <returns>BCD number</returns>
		public static byte[] DecimalToBcd(decimal data) {
			int[] bits = Decimal.GetBits(data);
			byte[] bcd = new byte[37];
			bool stopLeadZ = false;
			// Walks the 96-bit value from its high word down, skipping high words that are zero.
			for (int i = 2; i >= 0; --i) {
				if (bits[i] != 0 || stopLeadZ) {
					bcd = ApplyLargeDigit(bcd, (uint)bits[i]);
					stopLeadZ = true;
				}
			}
			if (stopLeadZ) {
				bcd[0] = 32;
				// Byte 1 holds 32 less the decimal's scale, so scale - byte1 gives back the scale;
				// for example a scale of 2 stores 30.
				bcd[1] = (byte)(32 - ((bits[3] >> 16) & 0xFF));
				// 0xFF marks a negative value and 0x01 a positive one; zero is always stored as
				// positive.
				bcd[3] = (byte)(((bits[3] & 0x80000000) != 0) ? 0xFF : 0x01);
				bcd = Normalize(bcd);
			} else
				bcd[3] = 0x01;
			return bcd;
		}

		/// <summary>
		/// convert BCD to .net decimal
		/// </summary>
		/// <param name="data">BCD number</param>
		/// <returns>decimal number</returns>
		public static decimal BcdToDecimal(byte[] data) {
			byte scale = data[0];
			// A zero in byte 0 means no digits, so the value is zero.
			if (scale == 0)
				return new decimal(0);
			uint[] intData = new uint[3];
			bool stopLeadZ = false;
			// Reads digits from bcd[5] onward, most significant first; OverflowException is thrown
			// once the value passes 96 bits.
			for (int i = 1; i <= scale; ++i) {
				if (data[i + 4] != 0 || stopLeadZ) {
					intData = ApplySmallDigit(intData, data[i + 4]);
					stopLeadZ = true;
				}
			}
			return new decimal(
			(int)intData[2],
			(int)intData[1],
			(int)intData[0],
			data[3] == 0xFF,
			(byte)(scale - data[1])
			);
		}
	}
}
