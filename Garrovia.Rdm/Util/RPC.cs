using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Garrovia.Rdm.Sql;

namespace Garrovia.Rdm.Util
{
    /// <summary>
    /// Reads and writes values over a socket connection to a server.
    /// Values are kept in network byte order on the wire.
    /// </summary>
    public sealed class RPC : IDisposable
    {
        /// <summary>
        /// Owns the socket, since the NetworkStream is created with ownsSocket set to true, so
        /// closing this stream also closes the socket.
        /// </summary>
        private NetworkStream stream;
        private NetworkOrderBinaryReader input;
        private NetworkOrderBinaryWriter output;
        private UTF8Encoding utf8;
        private UnicodeEncoding utf16;
        private ASCIIEncoding ascii;

        /// <summary>
        /// Establishes a live connection to a server.
        /// </summary>
        /// <param name="hostInfo">the host name and port</param>
        public RPC(RdmHostInfo hostInfo)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Connect(hostInfo.Host, hostInfo.Port);
            }
            catch
            {
                socket.Close();
                throw;
            }
            stream = new NetworkStream(socket, true);
            input = new NetworkOrderBinaryReader(stream);
            output = new NetworkOrderBinaryWriter(stream);
            // The UTF-8 encoder has no byte order mark and throws on invalid bytes instead of
            // silently substituting characters.
            utf8 = new UTF8Encoding(false, true);
            // Little-endian UTF-16 without a byte order mark that throws on invalid input, used
            // only to re-encode text received as UTF-8.
            utf16 = new UnicodeEncoding(false, false, true);
            ascii = new ASCIIEncoding();
        }

        /// <summary>
        /// Closes the input and output streams and the socket stream.
        /// </summary>
        public void Close()
        {
            // Each field is set to null after closing, so a second Close or Dispose call does
            // nothing.
            if (input != null)
            {
                input.Close();
                input = null;
            }

            if (output != null)
            {
                output.Close();
                output = null;
            }

            if (stream != null)
            {
                stream.Close();
                stream = null;
            }
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Flushes the stream.
        /// </summary>
        public void Flush()
        {
            stream.Flush();
        }

        /// <summary>
        /// Reads an 8 bit value.
        /// </summary>
        public sbyte ReadSByte()
        {
            return input.ReadSByte();
        }

        /// <summary>
        /// Reads a 16 bit value.
        /// </summary>
        public short ReadInt16()
        {
            return input.ReadInt16();
        }

        /// <summary>
        /// The wire carries a signed 16 bit value; the cast reinterprets the same bits, so -1 on
        /// the wire reads back as 65535.
        /// </summary>
        public ushort ReadUInt16()
        {
            return (ushort) input.ReadInt16();
        }

        /// <summary>
        /// Reads a 32 bit value.
        /// </summary>
        public int ReadInt32()
        {
            return input.ReadInt32();
        }

        /// <summary>
        /// Reads an error code.
        /// </summary>
        public RsqlErrorCode ReadErrorCode()
        {
            // Rejects codes the enum does not define, so an unknown value from the server surfaces
            // as an IOException rather than as an undefined enum value.
            int val = ReadInt32();
            if (!Enum.IsDefined(typeof(RsqlErrorCode), val))
                throw new IOException("Invalid enum type: Retrieved value " + val +
                    " is out of range for type RsqlErrorCode");
            return (RsqlErrorCode) val;
        }

        /// <summary>
        /// Same bit reinterpretation as the 16 bit case: -1 on the wire becomes 4294967295.
        /// </summary>
        public uint ReadUInt32()
        {
            return (uint) input.ReadInt32();
        }

        /// <summary>
        /// Reads a 64 bit value.
        /// </summary>
        public long ReadInt64()
        {
            return input.ReadInt64();
        }

        public ulong ReadUInt64()
        {
            return (ulong) input.ReadInt64();
        }

        /// <summary>
        /// Reads a 32 bit floating point value.
        /// </summary>
        public float ReadSingle()
        {
            return input.ReadSingle();
        }

        /// <summary>
        /// Reads a 64 bit floating point value.
        /// </summary>
        public double ReadDouble()
        {
            return input.ReadDouble();
        }

        /// <summary>
        /// Reads a length specifier followed by that many bytes.
        /// </summary>
        public byte[] ReadBytes()
        {
            return ReadCountedBytes(input.ReadInt32());
        }

        /// <summary>
        /// Reads the given number of bytes, growing the buffer only as data arrives.
        /// </summary>
        private byte[] ReadCountedBytes(int count)
        {
            // A negative count is rejected before any allocation; a zero count returns an empty
            // array without reading.
            if (count < 0)
                throw new IOException("Invalid length specifier (" + count + ")");
            int chunkSize = Math.Min(count, 81920);
            using (MemoryStream buffer = new MemoryStream(chunkSize))
            {
                byte[] chunk = new byte[chunkSize];
                int remaining = count;
                while (remaining > 0)
                {
                    int read = input.Read(chunk, 0, Math.Min(remaining, chunk.Length));
                    // A read of zero means the peer closed the stream before the promised number
                    // of bytes arrived.
                    if (read <= 0)
                        throw new EndOfStreamException("Insufficient data available");
                    buffer.Write(chunk, 0, read);
                    remaining -= read;
                }
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Reads 16 raw bytes and reorders them into the layout the Guid constructor expects. The
        /// first 4-byte field and the two 2-byte fields are reversed, and the last 8 bytes are kept
        /// as they are.
        /// </summary>
        public Guid ReadGuid()
        {
            byte t;
            // Reads on until all 16 bytes have arrived, and throws only if the stream ends first.
            byte[] bytes = ReadCountedBytes(16);

            t = bytes[0]; bytes[0] = bytes[3]; bytes[3] = t;
            t = bytes[1]; bytes[1] = bytes[2]; bytes[2] = t;

            t = bytes[4]; bytes[4] = bytes[5]; bytes[5] = t;
            t = bytes[6]; bytes[6] = bytes[7]; bytes[7] = t;

            return new Guid(bytes);
        }

        /// <summary>
        /// Reads a decimal value.
        /// </summary>
        public decimal ReadDecimal()
        {
            // A decimal always takes exactly 37 bytes on the wire, with no length prefix.
            return DecimalConverter.BcdToDecimal(ReadCountedBytes(37));
        }

        /// <summary>
        /// Decodes the UTF-8 payload, then re-encodes it as little-endian UTF-16 bytes, so the
        /// result is usually a different length from what was received.
        /// </summary>
        public byte[] ReadBytesWithUTF8Convert()
        {
            return utf16.GetBytes(utf8.GetChars(ReadBytes()));
        }

        /// <summary>
        /// Reads a length specifier followed by that many bytes into the supplied buffer.
        /// </summary>
        /// <param name="bytes">the byte array to read to</param>
        /// <returns>the number of bytes read</returns>
        public int ReadBytes(byte[] bytes)
        {
            int count = input.ReadInt32();
            if (count < 0)
                throw new IOException("Invalid length specifier (" + count + ")");
            // The length prefix has already been consumed when this throws, so the stream is no
            // longer aligned with the message.
            if (count > bytes.Length)
                throw new IOException("Insufficient buffer supplied");
            ReadCountedBytes(count).CopyTo(bytes, 0);
            return count;
        }

        /// <summary>
        /// Reads an array of characters sent as UTF-8.
        /// </summary>
        public char[] ReadChars()
        {
            return utf8.GetChars(ReadBytes());
        }

        /// <summary>
        /// Reads a string sent as UTF-8 with a length specifier.
        /// </summary>
        public string ReadString()
        {
            int count = input.ReadInt32();
            // A length of -1 stands for a null string and 0 for an empty one; neither is followed
            // by any data bytes.
            if (count == -1)
                return null;
            if (count == 0)
                return "";
            return utf8.GetString(ReadCountedBytes(count));
        }

        /// <summary>
        /// Writes 8 bits.
        /// </summary>
        public void WriteInt8(sbyte data)
        {
            ((BinaryWriter) output).Write(data);
        }

        /// <summary>
        /// Writes 16 bits.
        /// </summary>
        public void WriteInt16(short data)
        {
            output.Write(data);
        }

        /// <summary>
        /// Sent as the signed 16 bit value with the same bits, matching ReadUInt16.
        /// </summary>
        public void WriteUInt16(ushort data)
        {
            output.Write((short) data);
        }

        /// <summary>
        /// Writes 32 bits.
        /// </summary>
        public void WriteInt32(int data)
        {
            output.Write(data);
        }

        /// <summary>
        /// Writes an RsqlErrorCode value.
        /// </summary>
        public void WriteErrorCode(RsqlErrorCode data)
        {
            WriteInt32((int) data);
        }

        public void WriteUInt32(uint data)
        {
            output.Write((int) data);
        }

        /// <summary>
        /// Writes 64 bits.
        /// </summary>
        public void WriteInt64(long data)
        {
            output.Write(data);
        }

        public void WriteUInt64(ulong data)
        {
            output.Write((long) data);
        }

        /// <summary>
        /// Writes a 32 bit floating point value.
        /// </summary>
        public void WriteSingle(float data)
        {
            output.Write(data);
        }

        /// <summary>
        /// Writes a 64 bit floating point value.
        /// </summary>
        public void WriteDouble(double data)
        {
            output.Write(data);
        }

        /// <summary>
        /// Writes an array of bytes including a length specifier.
        /// </summary>
        public void WriteBytes(byte[] data)
        {
            // The length is written as a 32 bit count of bytes ahead of the data, which is the
            // layout ReadBytes expects.
            output.Write(data.Length);
            output.Write(data);
        }

        /// <summary>
        /// Writes a GUID.
        /// </summary>
        public void WriteGuid(Guid data)
        {
            // Written with no length prefix and without the byte swap that ReadGuid applies on
            // reading.
            output.Write(data.ToByteArray());
        }

        /// <summary>
        /// Writes a decimal.
        /// </summary>
        public void WriteDecimal(decimal data)
        {
            output.Write(DecimalConverter.DecimalToBcd(data));
        }

        /// <summary>
        /// Writes a string as UTF-8 including a length specifier.
        /// </summary>
        public void WriteString(string data)
        {
            // The length prefix is the UTF-8 byte count, not the character count. For example, "é"
            // is sent as 2 bytes.
            WriteBytes(utf8.GetBytes(data));
        }

        /// <summary>
        /// A function id is sent as ASCII text ended by a carriage return and line feed, with no
        /// length prefix.
        /// </summary>
        public void WriteFcnId(string data)
        {
            output.Write(ascii.GetBytes(data));
            ((BinaryWriter) output).Write((byte) 13);
            ((BinaryWriter) output).Write((byte) 10);
        }
    }
}
