namespace Garrovia.Rdm.Util
{
  using System;
  using System.Globalization;
  using System.IO;
  using System.Text;

  /// <summary>
  /// Utility class providing methods for converting byte arrays and sbyte into strings and data types.
  ///</summary>
  public static class BinaryConverter
  {
    // The smallest radix value to use when constructing a binary string 
    private static int MIN_RADIX = 2;

    // The largest radix value to use when constructing a binary string
    private static int MAX_RADIX = 36;

    // The hexadecimal digits.
    private static char[] HEXES = "0123456789ABCDEF".ToCharArray();

    /// <summary>
    /// Converts an SByte to its String representation.
    /// </summary>
    /// <param name="data">
    /// Byte data to convert to a string.</param>
    /// <returns>
    /// A hex value representing the specified SByte (Java byte).</returns>
    public static string ConvertToString(SByte data)
    {
      StringBuilder sb = new StringBuilder();
      // The upper nibble comes first, so -1 (0xFF) gives "FF" and 10 gives "0A"; masking with 0xF
      // makes the sign extension of the shift irrelevant.
      sb.Append(HEXES[(data >> 4) & 0xF]).Append(HEXES[data & 0xF]);
      return sb.ToString();
    }

    /// <summary>
    /// Converts an array of bytes to its String representation.
    /// </summary>
    /// <param name="barr">
    /// The byte for which to get the string representation.</param>
    /// <returns>
    /// A hex string representation of the specified array of bytes.</returns>
    public static string ConvertToString(byte[] barr)
    {
      // Bytes are written in array order as two uppercase digits each, so {0x01, 0xAB} gives
      // "01AB"; an empty array gives an empty string.
      StringBuilder sb = new StringBuilder();
      foreach (byte b in barr)
      {
        sb.Append(HEXES[(b >> 4) & 0xF]).Append(HEXES[b & 0xF]);
      }
      return sb.ToString();
    }

    /// <summary>
    /// Converts an array of bytes to a Boolean (Java boolean) value.
    /// </summary>
    /// <param name="barr">
    /// The array of bytes to convert.</param>
    /// <returns>
    /// The Boolean (Java boolean) conversion of the array of bytes given.</returns>
    public static bool ConvertToBoolean(byte[] barr)
    {
      // Each of these reads from index 0 and relies on BitConverter to throw when the array is too
      // short for the type.
      return BitConverter.ToBoolean(barr, 0);
    }

    /// <summary>
    /// Converts an array of bytes to an SByte (Java byte) value.
    /// </summary>
    /// <param name="barr">
    /// The array of bytes to convert.</param>
    /// <returns>
    /// The SByte (Java byte) conversion of the array of bytes given.</returns>
    public static SByte ConvertToSByte(byte[] barr)
    {
      // Only this conversion checks for null or empty input itself.
      if (barr == null || barr.Length < 1)
      {
        throw new ArgumentException("Insuffucient space");
      }
      return (SByte)barr[0];
    }

    /// <summary>
    /// Converts an array of bytes to an Int16 (Java short) value.
    /// </summary>
    /// <param name="barr">
    /// The array of bytes to convert.</param>
    /// <returns>
    /// The Int16 (Java short) conversion of the array of bytes given.</returns>
    public static Int16 ConvertToInt16(byte[] barr)
    {
      return BitConverter.ToInt16(barr, 0);
    }

    /// <summary>
    /// Converts an array of bytes to an Int32 (Java int) value.
    /// </summary>
    /// <param name="barr">
    /// The array of bytes to convert.</param>
    /// <returns>
    /// The Int32 (Java int) conversion of the array of bytes given.</returns>
    public static Int32 ConvertToInt32(byte[] barr)
    {
      return BitConverter.ToInt32(barr, 0);
    }

    /// <summary>
    /// Converts an array of bytes to an Int64 (Java long) value.
    /// </summary>
    /// <param name="barr">
    /// The array of bytes to convert.</param>
    /// <returns>
    /// The Int64 (Java long) conversion of the array of bytes given.</returns>
    public static Int64 ConvertToInt64(byte[] barr)
    {
      return BitConverter.ToInt64(barr, 0);
    }

    /// <summary>
    /// Converts an array of bytes to a Single (Java float) value.
    /// </summary>
    /// <param name="barr">
    /// The array of bytes to convert.</param>
    /// <returns>
    /// The Single (Java float) conversion of the array of bytes given.</returns>
    public static Single ConvertToSingle(byte[] barr)
    {
      return BitConverter.ToSingle(barr, 0);
    }

    /// <summary>
    /// Converts an array of bytes to a Double (Java double) value.
    /// </summary>
    /// <param name="barr">
    /// The array of bytes to convert.</param>
    /// <returns>
    /// The Double (Java double) conversion of the array of bytes given.</returns>
    public static Double ConvertToDouble(byte[] barr)
    {
      return BitConverter.ToDouble(barr, 0);
    }

    /// <summary>
    /// Expects at least 8 bytes: the date as an Int32 in bytes 0 to 3 and the time as an Int32 in
    /// bytes 4 to 7, in machine byte order.
    /// </summary>
    public static TimestampVal ConvertToTimestamp(byte[] barr)
    {
      return new TimestampVal
      {
        Date = BitConverter.ToInt32(barr, 0),
        Time = BitConverter.ToInt32(barr, 4)
      };
    }

    /// <summary>
    /// Returns the numeric value of the Unicode character in the specified radix.
    /// </summary>
    /// <param name="data">
    /// The character to convert.</param>
    /// <param name="radix">
    /// The radix.</param>
    /// <returns>
    /// The numeric value of the character in the specified radix.</returns>
    public static Int32 Digit(Char data, Int32 radix)
    {
      // A radix outside 2 to 36 returns -1, the same result as an invalid character.
      if (radix < MIN_RADIX || radix > MAX_RADIX)
        return -1;

      int value;
      // IsDigit and IsLetter also accept non-ASCII digits and letters, which give values that are
      // then usually rejected by the radix check.
      if (Char.IsDigit(data))
      {
        value = data - '0';
        if (value >= radix)
        {
          return -1;
        }
        return value;
      }

      if (Char.IsLetter(data))
      {
        // For example 'F' with radix 16 gives 10 + 5 = 15, while 'g' gives 16 and is rejected.
        value = 10 + (Char.ToLower(data, CultureInfo.InvariantCulture) - 'a');
        if (value >= radix)
        {
          return -1;
        }
        return value;
      }

      return -1;
    }

    /// <summary>
    /// Converts a string to an array of bytes.
    /// </summary>
    /// <param name="data">
    /// The string to convert.</param>
    /// <returns>
    /// an array of bytes.</returns>
    public static byte[] ConvertFrom(string data)
    {
      return ConvertFrom(data.ToCharArray());
    }

    /// <summary>
    /// Converts an array of chars to an array of bytes.
    /// </summary>
    /// <param name="carr">
    /// The array of chars to convert.</param>
    /// <returns>
    /// an array of bytes.</returns>
    public static byte[] ConvertFrom(char[] carr)
    {
      // Hex digits are paired, the first giving the high nibble, so "0aFF" becomes {0x0A, 0xFF};
      // an empty input gives an empty array.
      int digit;
      byte b = 0;
      bool first = true;

      MemoryStream ms = new MemoryStream();
      foreach (char c in carr)
      {
        digit = BinaryConverter.Digit(c, 16);
        if (digit == -1)
        {
          throw new FormatException("Invalid binary array: invalid hexadecimal character '" + c + "'");
        }
        if (first)
        {
          b = (byte)(digit << 4);
        }
        else
        {
          ms.WriteByte((byte)(b | digit));
        }
        first = !first;
      }
      // A digit still waiting for its pair means the input had an odd length and is rejected.
      if (!first)
      {
        throw new FormatException("Invalid binary array: odd number of characters");
      }

      // read ms into byte[]
      byte[] arr = new byte[ms.Length];
      ms.Seek(0, SeekOrigin.Begin);
      ms.Read(arr, 0, arr.Length);
      return arr;
    }

  }
}
