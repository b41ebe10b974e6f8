using System;
using System.IO;
using System.Text;

namespace Quatezo.Emulator
{
    /// <summary>
    /// A buffered stream over a connection (or any stream) that reads HTTP header lines and then
    /// the plain bytes after them. Writes go straight through to the inner stream.
    /// </summary>
    public class HttpStream : Stream
    {
        readonly Stream _inner;
        readonly byte[] _buffer = new byte[8192];
        int _bufferOffset;
        int _bufferLength;

        public HttpStream(Stream inner)
        {
            _inner = inner;
        }

        /// <summary>
        /// The body of the last request read from this stream; the next request skips what is
        /// left of it, so an unread body never spills into the next request.
        /// </summary>
        internal Stream Body { get; set; }

        /// <summary>
        /// Reads one line without its CRLF (or LF); null at the end of the stream.
        /// </summary>
        public string ReadLine()
        {
            var line = new MemoryStream();

            while (true)
            {
                if (_bufferOffset == _bufferLength && !Fill())
                {
                    if (line.Length == 0)
                        return null;
                    break;
                }

                var b = _buffer[_bufferOffset++];
                if (b == '\n')
                    break;

                line.WriteByte(b);
            }

            var text = Encoding.UTF8.GetString(line.ToArray());
            return text.EndsWith("\r") ? text.Substring(0, text.Length - 1) : text;
        }

        /// <summary>
        /// Reads one "Name: value" line; false at the blank line (or end) that ends the headers.
        /// </summary>
        public bool ReadHeaderLine(out string name, out string value)
        {
            var line = ReadLine();
            name = null;
            value = null;

            if (string.IsNullOrEmpty(line))
                return false;

            var n = line.IndexOf(':');
            name = (n >= 0 ? line.Substring(0, n) : line).Trim();
            value = n >= 0 ? line.Substring(n + 1).Trim() : "";
            return true;
        }

        bool Fill()
        {
            _bufferOffset = 0;
            _bufferLength = _inner.Read(_buffer, 0, _buffer.Length);
            return _bufferLength > 0;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_bufferOffset == _bufferLength)
            {
                // Large reads bypass the buffer once it is empty.
                if (count >= _buffer.Length)
                    return _inner.Read(buffer, offset, count);

                if (!Fill())
                    return 0;
            }

            var length = Math.Min(count, _bufferLength - _bufferOffset);
            Array.Copy(_buffer, _bufferOffset, buffer, offset, length);
            _bufferOffset += length;
            return length;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _inner.Write(buffer, offset, count);
        }

        public override void Flush()
        {
            _inner.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _inner.Dispose();

            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
