/*
 * Pulls the first part out of a multipart body. Delimiters are found by a byte search and the
 * part's bytes are copied out. An HttpStream over those bytes yields header lines until it reports
 * none left, then the remaining bytes become the body. A header name repeated in the part keeps
 * its last value.
 */
using System.Collections.Generic;
using System.IO;

namespace Quatezo.Emulator
{
    public static class MultipartDecoder
    {
        /// <summary>
        /// Returns at most one part, and only when content begins exactly with the opening
        /// delimiter and a later delimiter ends the part; otherwise an empty array.
        /// </summary>
        public static System.Tuple<HttpHeaders, byte[]>[] Decode(byte[] content, string boundary)
        {
            var result = new List<System.Tuple<HttpHeaders, byte[]>>();

            if (Find(content, 0, "--" + boundary + "\r\n") == 0)
            {
                // Skips the opening delimiter, which is two dashes, the boundary and CRLF, so a
                // boundary "abc" puts the part at offset 7.
                var partBegin = boundary.Length + 4;
                // The CRLF before the next delimiter belongs to the delimiter, not to the body.
                var partEnd = Find(content, partBegin, "--" + boundary) - 2;
                // Find returns -1 when there is no closing delimiter, which makes partEnd
                // negative, and a delimiter directly after the opening one gives partBegin - 2;
                // both yield an empty result.
                if (partEnd < partBegin)
                    return result.ToArray();
                var part = Substring(content, partBegin, partEnd - partBegin);

                var headers = new HttpHeaders();

                using (var stream = new MemoryStream(part))
                using (var httpStream = new HttpStream(stream))
                {
                    while (true)
                    {
                        string name;
                        string value;

                        if (!httpStream.ReadHeaderLine(out name, out value))
                            break;

                        headers[name] = value;
                    }

                    // The body is a tail of the part, so the part's length bounds it.
                    var buffer = new byte[part.Length];
                    var bufferLength = 0;

                    while (true)
                    {
                        var readLength = httpStream.Read(buffer, bufferLength, part.Length - bufferLength);
                        if (readLength <= 0)
                            break;

                        bufferLength += readLength;
                    }

                    var body = new byte[bufferLength];
                    System.Array.Copy(buffer, body, bufferLength);

                    result.Add(System.Tuple.Create(headers, body));
                }
            }

            return result.ToArray();
        }

        static byte[] Substring(byte[] data, int offset, int count)
        {
            var result = new byte[count];
            System.Array.Copy(data, offset, result, 0, count);
            return result;
        }

        /// <summary>
        /// Compares each byte with the string's chars in turn and returns where the first full
        /// match starts, or -1; a 4-char match completing at index 9 returns 6.
        /// </summary>
        static int Find(byte[] data, int offset, string find)
        {
            var m = 0;

            for (var i = offset; i < data.Length; ++i)
            {
                if (data[i] == find[m])
                {
                    if (++m == find.Length)
                        return i - m + 1;
                }
                else m = 0;
            }

            return -1;
        }
    }
}
