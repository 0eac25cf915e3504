using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace Garrovia.Rdm
{
    /// <summary>
    /// A version of a TextReader backed by a cached copy of the data.
    /// </summary>
    /// <remarks>
    /// Class to create a seekable version of a TextReader.  This class can be used to provide a seekable version of any
    /// stream as long as the data can all be cached in memeory.  The typical use of this would be to cache the data on
    /// some sort of sequential/unseekable stream (such as a Network stream) to allow for multiple reads/seeks into that
    /// data.  This is typically to be used when the original stream has no ability to Seek, but more than one read of the
    /// data is required.  If the stream is already seekable, this does not provide any real advantage, because there is
    /// no need to cache the data.
    /// </remarks>
    public sealed class CachedTextReader : TextReader
    {
        /// <summary>
        /// The read position within myCachedData. It can reach Count but never go past it, and
        /// reads at Count pull fresh characters from myReader.
        /// </summary>
        private long myPosition;
        private TextReader myReader = null;
        private List<char> myCachedData = null;

        /// <summary>
        /// Construct a CachedTextStream around the given stream.
        /// </summary>
        /// <param name="reader">The TextReader to wrap.</param>
        /// <exception cref="System.ArgumentNullException">
        /// reader is null.
        /// </exception>
        public CachedTextReader(TextReader reader)
        {
            myPosition = 0;
            if (null == reader) throw new ArgumentNullException("reader", "Reader cannot be null");
            myReader = reader;
            myCachedData = new List<char>();
        }

        /// <summary>
        /// The underlying TextReader of this TextReader
        /// </summary>
        public TextReader TextReader
        {
            get { return myReader; }
        }

        /// <summary>
        /// The total length of the data cached from the reader.
        /// </summary>
        /// <remarks>
        /// The length returned is the total amount of data cached from the TextReader up to this point.
        /// If the data in this TextReader has been cached out to the end then this is the length of the entire
        /// TextReader data.
        /// </remarks>
        public long Length
        {
            // This reads the rest of the source into the cache first, so the result is the full
            // length, and it may block on a slow source.
            get
            {
                while (CacheChar() != -1) ;
                return myCachedData.Count;
            }
        }

        /// <summary>
        /// The current position of this TextReader.
        /// </summary>
        /// <remarks>
        /// This position is the position within the local cache only, and will not affect the position
        /// of the actual underlying stream.
        /// </remarks>
        public long Position
        {
            get { return myPosition; }
            set
            {
                // Seeking forward past the cache reads more from the source. Seeking past the end
                // throws, but the characters already cached stay in the cache. A negative value is
                // not checked here.
                while (value > myCachedData.Count)
                {
                    if (CacheChar() == -1)
                        throw new ArgumentOutOfRangeException("value", "Unable to seek to invalid location");
                }
                myPosition = value;
            }
        }

        /// <summary>
        /// Close the underlying reader.
        /// </summary>
        public override void Close()
        {
            // myReader is never set to null, so the checks elsewhere for a closed reader do not
            // detect a reader closed this way.
            if (null != myReader)
                myReader.Close();
        }

        /// <summary>
        /// Obtains a subsequent character to be read, without actually reading it.
        /// </summary>
        /// <returns>The value of the next character to be read or -1 if no more characters are available or if the TextReader does not support seeking.</returns>
        /// <exception cref="ObjectDisposedException">The TextReader has been closed</exception>
        public override int Peek()
        {
            if (null == myReader) throw new ObjectDisposedException("CachedTextReader", "Object has been closed");
            // Inside the cache, Peek answers from the cache. At the end of the cache it asks the
            // source without reading from it.
            if (myPosition < myCachedData.Count) return myCachedData[(int)myPosition];
            return myReader.Peek();
        }

        /// <summary>
        /// Reads one character from the reader and adds it to the cache.
        /// </summary>
        int CacheChar()
        {
            int c = myReader.Read();
            if (c != -1) myCachedData.Add((char)c);
            return c;
        }

        /// <summary>
        /// Reads one character from the cache, or from the reader.
        /// </summary>
        int ReadChar()
        {
            // This replays cached data first, and only then reads new characters, which are stored
            // in the cache so a later seek back can reread them.
            if (myPosition < myCachedData.Count) return myCachedData[(int)(myPosition++)];
            int c = CacheChar();
            if (c != -1) myPosition++;
            return c;
        }

        /// <summary>
        /// Reads one character from the stream.
        /// </summary>
        /// <returns>The character read or -1 if no more data is available</returns>
        /// <exception cref="ObjectDisposedException">The TextReader has been closed</exception>
        public override int Read()
        {
            if (null == myReader) throw new ObjectDisposedException("CachedTextReader", "Object has been closed");
            return ReadChar();
        }

        /// <summary>
        /// Reads the characters from the TextReader.
        /// </summary>
        /// <param name="buffer">A buffer to hold the data.</param>
        /// <param name="index">The index to start storing characters.</param>
        /// <param name="count">The number of characters to copy from the TextReader.</param>
        /// <returns> The number of characters copied from the TextReader.</returns>
        public override int Read(char[] buffer, int index, int count)
        {
            if (null == myReader) throw new ObjectDisposedException("CachedTextReader", "Object has been closed");
            if (null == buffer) throw new ArgumentNullException("buffer", "must supply a valid buffer");
            if (index < 0) throw new ArgumentOutOfRangeException("index", "index cannot be less than 0");
            if (count < 0) throw new ArgumentOutOfRangeException("count", "count cannot be less than 0");
            // The caller's buffer must have room for count characters starting at index. If the
            // data runs out, fewer are read, and the return value says how many.
            if ((buffer.Length - index) < count) throw new ArgumentException("insufficient space in buffer");
            int i;
            for (i = 0; i < count; i++)
            {
                int c = ReadChar();
                if (c == -1)
                    break;
                buffer[index++] = (char)c;
            }
            return i;
        }

        /// <summary>
        /// Reads a line such that any underlying TextReader supports reads.
        /// </summary>
        /// <returns>A string containing the text up the the next delimiter.</returns>
        public override string ReadLine()
        {
            if (null == myReader) throw new ObjectDisposedException("CachedTextReader", "Object has been closed");
            StringBuilder sb = new StringBuilder();
            while (true)
            {
                int c = ReadChar();
                // At end of data a call that read nothing returns null, as TextReader.ReadLine does.
                if (c == -1) return sb.Length == 0 ? null : sb.ToString();
                if (c == '\r')
                {
                    c = ReadChar();
                    if (c == '\n') break;
                    // A lone '\r' ends the line. The character after it was already cached, so
                    // stepping back one leaves it as the next one read. For "a\rb", this returns
                    // "a" and then "b".
                    if (c != -1) myPosition--;
                    break;
                }
                if (c == '\n') break;
                sb.Append((char)c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads all of the underlying TextReader into memory.
        /// </summary>
        /// <returns>A string containing all of the data from the underlying TextReader.</returns>
        public override string ReadToEnd()
        {
            if (null == myReader) throw new ObjectDisposedException("CachedTextReader", "Object has been closed");
            StringBuilder sb = new StringBuilder();
            while (true)
            {
                int c = ReadChar();
                if (c == -1) break;
                sb.Append((char)c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Moves the seek pointer to a different location in the stream.
        /// </summary>
        /// <param name="offset">The offset of the seek from the initial position.</param>
        /// <param name="origin">The seek reference point.  Starting Seek point for the stream</param>
        public void Seek(long offset, SeekOrigin origin)
        {
            if (null == myReader) throw new ObjectDisposedException("CachedTextReader", "Object has been closed");
            long position = 0;
            switch (origin)
            {
                case SeekOrigin.Begin:
                    position = offset;
                    break;
                case SeekOrigin.Current:
                    position = myPosition + offset;
                    break;
                case SeekOrigin.End:
                    // Seeking from the end reads the whole source to find its length. For example,
                    // with 10 characters, Seek(-3, SeekOrigin.End) moves to position 7.
                    position = Length + offset;
                    break;
            }
            // Setting Position checks the range, so a seek past the end throws.
            Position = position;
        }
    }
}
