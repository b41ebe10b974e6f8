/*
 * Tests the emulator's HTTP side through the shared xUnit fixture: static files, JSON API
 * commands, local file storage and the handling of raw TCP and TLS connections. Most requests go
 * through the fixture's helpers. Where a request must reach the server byte for byte, the test
 * writes to a socket itself and parses the reply with HttpStream; this covers a path with ".." and
 * several requests on one connection. Values the server reports are compared with what the test
 * process can see itself, such as the assembly version, the settings and the current date.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Quatezo.Emulator.Tests
{
    /// <summary>
    /// Static files, the system's JSON API and the transport they rest on, through the running
    /// program's server.
    /// </summary>
    [Collection("Emulator")]
    public class HttpTests
    {
        readonly Emulator _emulator;

        public HttpTests(Emulator emulator)
        {
            _emulator = emulator;
        }

        [Fact]
        public void StaticFilesComeWithTheirMimeTypeOrNotFoundOverHttpAndHttps()
        {
            var webRoot = Path.Combine(Path.GetDirectoryName(typeof(MainForm).Assembly.Location), "WebRoot", Flavor.PrettyName);
            // The file is written into the program's own web root before the request, so the test
            // does not depend on which files ship with it.
            File.WriteAllText(Path.Combine(webRoot, "test.css"), "body { }");

            var css = _emulator.Send(HttpMethod.Get, "/test.css");
            Assert.Equal(HttpStatusCode.OK, css.StatusCode);
            Assert.Equal("text/css", css.Content.Headers.ContentType.MediaType);
            Assert.Equal("body { }", css.Content.ReadAsStringAsync().Result);

            Assert.Equal(HttpStatusCode.NotFound, _emulator.Send(HttpMethod.Get, "/missing.html").StatusCode);
            Assert.Contains("<h1>" + Flavor.PrettyName + "</h1>", _emulator.GetString("/", https: true));

            // A path that leads out of the web root, by ".." or as a rooted path, finds nothing.
            var beside = Path.Combine(Path.GetDirectoryName(typeof(MainForm).Assembly.Location), Flavor.HelpFileName);
            // These go out as raw requests because a Uri would remove the ".." segments before
            // they reached the server.
            foreach (var path in new[] { "/../../" + Flavor.HelpFileName, "/" + beside })
            {
                using (var raw = _emulator.OpenEvents(path))
                    Assert.Equal("HTTP/1.1 404 Not Found", raw.Next("HTTP/1.1"));
            }
        }

        [Fact]
        public void AConnectionClosedBeforeItsTlsHandshakeIsClosedByTheServer()
        {
            var port = (ushort)_emulator.Settings["https"];
            int clientPort;
            using (var client = new TcpClient())
            {
                // The client connects and is disposed at once, never starting a TLS handshake;
                // only its local port is kept to find the connection afterwards.
                client.Connect(IPAddress.Loopback, port);
                clientPort = ((IPEndPoint)client.Client.LocalEndPoint).Port;
            }

            // The server's end must not stay half closed (state 08, CLOSE_WAIT).
            var serverEnd = $"0100007F:{port:X4} 0100007F:{clientPort:X4} 08 ";
            // The check reads Linux's /proc/net/tcp, where ports appear as four hex digits, and
            // polls until no entry for this connection shows the half-closed state.
            Emulator.WaitFor(() => !File.ReadAllText("/proc/net/tcp").Contains(serverEnd), "the server kept the socket open");
        }

        [Fact]
        public void SessionNamesTheHostAndSignOutSucceeds()
        {
            var hostname = Flavor.InternalName + "-" + _emulator.Settings["serialNumber"];
            Assert.Equal(hostname, (string)_emulator.Json(HttpMethod.Get, "/api/session")["state"]["hostname"]);
            Assert.True((bool)_emulator.Json(HttpMethod.Get, "/api/sign_out")["result"]);
        }

        [Fact]
        public void SystemInformationCarriesTheSystemsOwnValues()
        {
            var status = _emulator.Json(HttpMethod.Get, "/api/system/status");
            // Available storage must be at least 1 and no more than the reported capacity.
            Assert.InRange((long)status["storage"]["available"], 1, (long)status["storage"]["capacity"]);

            var version = _emulator.Json(HttpMethod.Get, "/api/system/version");
            Assert.Equal(typeof(MainForm).Assembly.GetName().Version.ToString(), (string)version["full_version"]);
            Assert.Equal(Flavor.InternalName, (string)version["device"]);

            var config = _emulator.Json(HttpMethod.Get, "/api/system/_dev_config");
            // Unlike the session host name, this one starts with the edition's type name in lower
            // case.
            Assert.Equal(Flavor.Type.ToString().ToLowerInvariant() + "-" + _emulator.Settings["serialNumber"], (string)config["hostname"]);

            var now = DateTime.UtcNow;
            var date = _emulator.Json(HttpMethod.Get, "/api/system/get_datetime");
            // Only the date is compared, since the two clocks are read at different moments.
            Assert.Equal(now.Date, new DateTime((int)date["year"], (int)date["month"], (int)date["day"]));
        }

        [Fact]
        public void OneConnectionServesRequestAfterRequestWhateverBodiesTheCommandsLeaveUnread()
        {
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, (ushort)_emulator.Settings["http"]);
                var stream = client.GetStream();

                // The body {"a":1} is exactly 7 bytes, matching its Content-Length.
                Assert.Contains("\"success\"", Exchange(stream, "POST /api/system/acknowledge_notify HTTP/1.1\r\nContent-Length: 7\r\n\r\n{\"a\":1}"));
                // get_datetime never reads its body; the next request must not start inside it.
                Assert.Contains("\"year\"", Exchange(stream, "POST /api/system/get_datetime HTTP/1.1\r\nContent-Length: 11\r\n\r\nGET /x HTTP"));
                // This only succeeds if the server skipped all 11 bytes of the previous body, "GET
                // /x HTTP"; otherwise parsing would begin at those bytes.
                Assert.Contains("\"hostname\"", Exchange(stream, "GET /api/session HTTP/1.1\r\nHost: x\r\n\r\n"));
            }
        }

        /// <summary>
        /// Sends one request and reads one response of known length; returns its body.
        /// </summary>
        static string Exchange(NetworkStream stream, string request)
        {
            var bytes = Encoding.ASCII.GetBytes(request);
            stream.Write(bytes, 0, bytes.Length);

            // A new HttpStream wraps the same socket for each response. Headers are read until
            // ReadHeaderLine returns false, and only Content-Length is kept, with 0 left for a
            // response that has none.
            var reader = new HttpStream(stream);
            Assert.Equal("HTTP/1.1 200 OK", reader.ReadLine());
            var length = 0;
            while (reader.ReadHeaderLine(out var name, out var value))
            {
                if (name == "Content-Length")
                    length = int.Parse(value);
            }

            var body = new byte[length];
            // Read may return fewer bytes than asked, so the loop keeps reading until the whole
            // body has arrived.
            for (var offset = 0; offset < length;)
                offset += reader.Read(body, offset, length - offset);
            return Encoding.UTF8.GetString(body);
        }

        [Fact]
        public void LocalFilesAreKeptAndReturnedAndAMissingOneFails()
        {
            // The bytes include 250, outside ASCII, and a CR LF pair, so any text decoding or
            // line-ending change would alter the download.
            var data = new byte[] { 0, 1, 2, 250, 13, 10 };
            var upload = _emulator.Send(HttpMethod.Post, "/api/system/upload_local_file?uploadFileName=dir/raw.bin", new ByteArrayContent(data));
            Assert.True((bool)JObject.Parse(upload.Content.ReadAsStringAsync().Result)["result"]);

            // The file was uploaded as "dir/raw.bin" but is fetched by its bare name, so the
            // directory part does not end up in the stored name.
            var download = _emulator.Send(HttpMethod.Get, "/api/system/download_local_file?downloadFileName=raw.bin");
            Assert.Equal(data, download.Content.ReadAsByteArrayAsync().Result);
            Assert.Equal("raw.bin", download.Content.Headers.ContentDisposition.FileName.Trim('"'));

            var read = _emulator.Upload("/api/system/read_local_file", "form.txt", Encoding.UTF8.GetBytes("line 1\r\nline 2\r\n"));
            Assert.Equal("line 1\r\nline 2\r\n", read.Content.ReadAsStringAsync().Result);
            // Reading a form file also keeps it, under the file name given in the form.
            Assert.Equal("line 1\r\nline 2\r\n", _emulator.GetString("/api/system/download_local_file?downloadFileName=form.txt"));

            // A name that was never stored gives 500 rather than 404.
            Assert.Equal(HttpStatusCode.InternalServerError, _emulator.Send(HttpMethod.Get, "/api/system/download_local_file?downloadFileName=none.bin").StatusCode);

            // A form cut off before its closing delimiter holds no file.
            var truncated = new ByteArrayContent(Encoding.ASCII.GetBytes("--XrBoundary\r\nContent-Disposition: form-data; name=\"file\"; filename=\"cut.txt\"\r\n\r\nhalf"));
            truncated.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=XrBoundary");
            Assert.Equal(HttpStatusCode.InternalServerError, _emulator.Send(HttpMethod.Post, "/api/system/read_local_file", truncated).StatusCode);
        }

        [Fact]
        public void AnyOtherApiPathAnswersBadRequestWithTheJsonError()
        {
            var response = _emulator.Send(HttpMethod.Get, "/api/nothing");
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            // The error body is JSON with "ok" false.
            Assert.False((bool)JObject.Parse(response.Content.ReadAsStringAsync().Result)["ok"]);
        }
    }
}
