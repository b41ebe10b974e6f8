/*
 * Parses one HTTP/1.1 request from an HttpStream that stays open across requests. ReadFrom first
 * drains whatever the previous request's body left unread, then reads the request line, the
 * headers and the path's query part. It then hands the new body stream back to the HttpStream as
 * its Body. Because of that hand-off, requests on one connection must be read one after another,
 * and each CreateResponse writes back on that same stream.
 */
using System;
using System.IO;
using System.Text;

namespace Quatezo.Emulator
{
    /// <summary>
    /// One request read from a connection: its request line, headers and a body of exactly
    /// Content-Length bytes.
    /// </summary>
    public class HttpServerRequest
    {
        readonly HttpStream _stream;
        readonly Stream _body;

        HttpServerRequest(HttpStream stream, string method, string path, string queryString, HttpHeaders headers)
        {
            _stream = stream;
            Method = method;
            Path = path;
            QueryString = QueryString.Parse(queryString);
            Headers = headers;

            // A missing or unparsable Content-Length leaves contentLength at 0, so the body reads
            // as empty instead of running to the connection's end.
            int.TryParse(headers["Content-Length"], out var contentLength);
            ContentLength = contentLength;

            _body = new BodyStream(stream, contentLength);
        }

        /// <summary>
        /// Reads the next request; throws EndOfStreamException when the client has closed the
        /// connection, which ends the connection's loop.
        /// </summary>
        public static HttpServerRequest ReadFrom(HttpStream stream)
        {
            // Skips the leftover of the previous body so its bytes are not taken as this request
            // line; Body is null before the first request.
            stream.Body?.CopyTo(Stream.Null);

            string requestLine;
            // Blank lines before the request line are skipped; only the end of the stream (null)
            // leaves the loop early.
            do
            {
                requestLine = stream.ReadLine();
                if (requestLine == null)
                    throw new EndOfStreamException();
            }
            while (requestLine.Length == 0);

            // For example, "GET /api/x?a=1 HTTP/1.1" splits into "GET", "/api/x?a=1" and
            // "HTTP/1.1"; the version part is never checked.
            var parts = requestLine.Split(' ');
            if (parts.Length < 2)
                throw new InvalidDataException("Bad request line: " + requestLine);

            var headers = new HttpHeaders();
            // A repeated header name keeps only its last value.
            while (stream.ReadHeaderLine(out var name, out var value))
            {
                headers[name] = value;
            }

            var path = parts[1];
            QueryString.Split(ref path, out var queryString);

            var request = new HttpServerRequest(stream, parts[0], path, queryString, headers);
            stream.Body = request._body;

            // Clients such as curl wait for this before they send a large body.
            if (string.Equals(headers["Expect"], "100-continue", StringComparison.OrdinalIgnoreCase))
            {
                // This interim answer goes out before the handler reads the body; the real status
                // line follows later through CreateResponse.
                var bytes = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }

            return request;
        }

        public HttpServerResponse CreateResponse()
        {
            return new HttpServerResponse(_stream);
        }

        /// <summary>
        /// The body, exactly ContentLength bytes; disposing it leaves the connection open.
        /// </summary>
        public Stream GetRequestStream()
        {
            // The same instance on every call, so the handler's reads and the next ReadFrom's
            // drain share one remaining count.
            return _body;
        }

        public string Method { get; }
        public string Path { get; }
        public QueryString QueryString { get; }
        public HttpHeaders Headers { get; }
        public int ContentLength { get; }

        class BodyStream : Stream
        {
            readonly Stream _inner;
            long _remaining;

            public BodyStream(Stream inner, long length)
            {
                _inner = inner;
                _remaining = length;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // Once the declared length is used up, reads return 0 as at end of stream, while
                // the connection itself stays open.
                if (_remaining <= 0)
                    return 0;

                // Never asks for more than remains, so the next request's bytes stay in the
                // HttpStream's buffer. With 10 bytes remaining and count 4096, at most 10 are
                // read.
                var length = _inner.Read(buffer, offset, (int)Math.Min(count, _remaining));
                // A connection that closes before Content-Length bytes have arrived is an error,
                // not a short body.
                if (length <= 0)
                    throw new EndOfStreamException();

                _remaining -= length;
                return length;
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }
    }
}
