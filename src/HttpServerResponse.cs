using System;
using System.IO;
using System.Net;
using System.Text;

namespace Quatezo.Emulator
{
    /// <summary>
    /// A response on the request's connection. The status line and headers go out with
    /// OpenResponseStream or SendResponse; Dispose sends whatever has not been sent yet, so a
    /// command that only sets a status still answers.
    /// </summary>
    public class HttpServerResponse : IDisposable
    {
        readonly HttpStream _stream;
        Stream _body;
        bool _headersSent;

        internal HttpServerResponse(HttpStream stream)
        {
            _stream = stream;
        }

        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.InternalServerError;
        public string StatusDescription { get; set; } = "Internal Server Error";
        public string ContentType { get; set; }

        /// <summary>
        /// -1 when the length is not known in advance: the body is then sent in chunks, each as
        /// it is written, and the connection stays usable for the next request.
        /// </summary>
        public long ContentLength { get; set; }

        public HttpHeaders Headers { get; } = new HttpHeaders();

        public Stream OpenResponseStream()
        {
            SendHeaders();
            _body = ContentLength < 0 ? new ChunkedStream(_stream) : (Stream)new BodyStream(_stream);
            return _body;
        }

        /// <summary>
        /// Sends the status and headers with no body.
        /// </summary>
        public void SendResponse()
        {
            ContentLength = 0;
            SendHeaders();
            _stream.Flush();
        }

        void SendHeaders()
        {
            if (_headersSent)
                throw new InvalidOperationException("The response has already been sent.");

            _headersSent = true;

            var head = new StringBuilder();
            head.AppendFormat("HTTP/1.1 {0} {1}\r\n", (int)StatusCode, StatusDescription);
            if (ContentType != null)
                head.AppendFormat("Content-Type: {0}\r\n", ContentType);
            if (ContentLength < 0)
                head.Append("Transfer-Encoding: chunked\r\n");
            else
                head.AppendFormat("Content-Length: {0}\r\n", ContentLength);
            foreach (var header in Headers)
                head.AppendFormat("{0}: {1}\r\n", header.Key, header.Value);
            head.Append("\r\n");

            var bytes = Encoding.UTF8.GetBytes(head.ToString());
            _stream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            if (!_headersSent)
                SendResponse();
            else
                _body?.Dispose();
        }

        /// <summary>
        /// Writes through to the connection; disposing it leaves the connection open.
        /// </summary>
        class BodyStream : Stream
        {
            protected readonly Stream _inner;

            public BodyStream(Stream inner)
            {
                _inner = inner;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                _inner.Write(buffer, offset, count);
            }

            public override void Flush()
            {
                _inner.Flush();
            }

            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }

        /// <summary>
        /// Sends each write as one chunk, at once, and the last (empty) chunk when disposed.
        /// </summary>
        class ChunkedStream : BodyStream
        {
            bool _ended;

            public ChunkedStream(Stream inner)
                : base(inner)
            {
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                if (count == 0)
                    return;

                var size = Encoding.ASCII.GetBytes(count.ToString("x") + "\r\n");
                _inner.Write(size, 0, size.Length);
                _inner.Write(buffer, offset, count);
                _inner.Write(_crlf, 0, _crlf.Length);
                _inner.Flush();
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && !_ended)
                {
                    _ended = true;
                    var end = Encoding.ASCII.GetBytes("0\r\n\r\n");
                    _inner.Write(end, 0, end.Length);
                    _inner.Flush();
                }

                base.Dispose(disposing);
            }

            static readonly byte[] _crlf = { 13, 10 };
        }
    }
}
