/*
 * Routes each incoming HTTP request either to an API command object, to a JSON error reply, or to
 * a static file from a resource folder. Fixed "/api/..." paths and two regular expressions pick
 * the command, which is built fresh for every request from the shared emulated system and the two
 * databases this server owns. Because those databases live as long as the server instance, state
 * written by one command is visible to later requests until ResetDatabase clears the item
 * database. Unmatched "/api/" paths get a 400 JSON error, and all other paths are looked up as
 * files.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Quatezo.Emulator.ApiCommands;

namespace Quatezo.Emulator
{
    public class ApiServer
    {
        public ApiServer(string staticResourcePath, EmulatedSystem system)
        {
            _staticResourcePath = staticResourcePath;
            _system = system;
        }

        /// <summary>
        /// The order of the checks matters: exact paths first, then the two patterns, then the
        /// "/api/" catch-all, which would otherwise swallow the pattern-matched routes.
        /// </summary>
        public void Dispatch(HttpServerRequest request)
        {
            ApiCommand command = null;

            if (request.Path == "/api/session")
            {
                command = new SessionCommand(_system, _database, _logDatabase);
            }
            else if (request.Path == "/api/sign_out")
            {
                command = new SignOutCommand(_system, _database, _logDatabase);
            }
            else if (request.Path == "/api/system/acknowledge_notify")
            {
                command = new AcknowledgeNotifyCommand(_system, _database, _logDatabase);
            }
            else if (request.Path == "/api/system/export_dbc")
            {
                command = new ExportDbcCommand(_system, _database, _logDatabase);
            }
            else if (request.Path == "/api/system/export_log")
            {
                command = new ExportLogCommand(_system, _database, _logDatabase);
            }
            else if (request.Path == "/api/system/status")
            {
                command = new StatusCommand(_system, _database, _logDatabase);
            }
            else if (request.Path == "/api/system/version")
            {
                command = new VersionCommand(_system, _database, _logDatabase);
            }
            else if (request.Path == "/api/system/_dev_config")
            {
                command = new GetDevConfigCommand(_system, _database, _logDatabase);
            }
            else if (request.Path == "/api/system/read_local_file")
            {
                command = new ReadLocalFileCommand(_system, _database, _logDatabase);
            }
            else if (request.Path == "/api/system/upload_local_file")
            {
                command = new UploadLocalFileCommand(_system, _database, _logDatabase);
            }
            else if (request.Path == "/api/system/download_local_file")
            {
                command = new DownloadLocalFileCommand(_system, _database, _logDatabase);
            }
            else if (request.Path == "/api/system/get_datetime")
            {
                command = new GetDateTimeCommand(_system, _database, _logDatabase);
            }
            else if (request.Path == "/api/system/log")
            {
                command = new GetLogCommand(_system, _database, _logDatabase);
            }
            else if (request.Path == "/api/stream.comet")
            {
                // Both stream routes use the same command class and differ only in the comet flag.
                command = new StreamEventSourceCommand(_system, _database, _logDatabase, comet: true);
            }
            else if (request.Path == "/api/stream.eventsource")
            {
                command = new StreamEventSourceCommand(_system, _database, _logDatabase, comet: false);
            }
            else if (request.Path == "/api/test/import")
            {
                command = new ImportSetupCommand(_system, _database, _logDatabase);
            }
            else if (_trackedDatabaseRE.IsMatch(request.Path))
            {
                // For example "/api/tracked_db/abc/def/7" and "/api/tracked_db/abc/" match, since
                // the second segment may be empty, but "/api/tracked_db/abc" does not and falls to
                // the 400 reply.
                command = new TrackedDatabaseCommand(_system, _database, _logDatabase);
            }
            else if (_exportTestRE.IsMatch(request.Path))
            {
                // Matches "/api/test/t1/export" and "/api/test/t1/export/name"; "/api/test/import"
                // never reaches here because its exact check comes first.
                command = new ExportTestCommand(_system, _database, _logDatabase);
            }
            else if (request.Path.StartsWith("/api/"))
            {
                // Trap for API URLs the emulator does not handle.
                using (var response = request.CreateResponse())
                {
                    var responseString = "{\"ok\":false,\"error\":\"This operation is not supported by the XR Emulator.\"}";
                    // ContentLength is taken from the encoded byte count, which equals the
                    // character count because the text is plain ASCII.
                    var responseBytes = Encoding.ASCII.GetBytes(responseString);

                    response.StatusCode = HttpStatusCode.BadRequest;
                    response.StatusDescription = "Bad Request";
                    response.ContentType = "application/json";
                    response.ContentLength = responseBytes.Length;

                    using (var stream = response.OpenResponseStream())
                    {
                        stream.Write(responseBytes, 0, responseBytes.Length);
                    }
                }

                return;
            }

            // command is still null only when the path matched no route and does not start with
            // "/api/".
            if (command != null)
            {
                command.Dispatch(request);
            }
            else
            {
                // Try to resolve something as a resource file.
                using (var response = request.CreateResponse())
                {
                    string path = request.Path;

                    if (path == "/") 
                    {
                        path = "index.html";
                    }
                    else if (path.StartsWith("/"))
                    {
                        // The leading slash is removed because Path.Combine drops the base folder
                        // when the second part is rooted.
                        path = path.Substring(1);
                    }

                    // Only files inside the static resource folder are served: ".." segments or a
                    // rooted path that lead out of it answer as missing.
                    var fullPath = Path.GetFullPath(Path.Combine(_staticResourcePath, path));

                    // The appended separator stops a sibling folder sharing the same name prefix
                    // from passing the check, and it also rejects the resource folder itself;
                    // File.Exists is false for directories.
                    if (fullPath.StartsWith(Path.GetFullPath(_staticResourcePath) + Path.DirectorySeparatorChar) && File.Exists(fullPath))
                    {
                        using (var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
                        {
                            response.StatusCode = HttpStatusCode.OK;
                            response.StatusDescription = "OK";
                            response.ContentType = GetMimeType(fullPath);
                            // The whole file is streamed with its length declared up front; an
                            // unknown extension leaves ContentType null.
                            response.ContentLength = stream.Length;

                            using (var writeStream = response.OpenResponseStream())
                            {
                                stream.CopyTo(writeStream);
                            }
                        }
                    }
                    else
                    {
                        response.StatusCode = HttpStatusCode.NotFound;
                        response.StatusDescription = "Not Found";

                        // The 404 is finished here without any body being written.
                        response.SendResponse();
                    }
                }
            }
        }

        /// <summary>
        /// Only the item database is reset; the log database keeps its entries.
        /// </summary>
        public void ResetDatabase()
        {
            _database.Reset();
        }

        /// <summary>
        /// The extension match is case-sensitive, so "page.HTML" gets null just like an unlisted
        /// extension; ".pdf" is deliberately sent as generic binary.
        /// </summary>
        private static string GetMimeType(string filename)
        {
            switch (Path.GetExtension(filename))
            {
                case ".html":
                    return "text/html";
                case ".css":
                    return "text/css";
                case ".jpg":
                    return "image/jpeg";
                case ".png":
                    return "image/png";
                case ".gif":
                    return "image/gif";
                case ".js":
                    return "application/x-javascript";
                case ".svg":
                    return "image/svg+xml";
                case ".xml":
                    return "application/xml";
                case ".pdf":
                    return "application/octet-stream";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Group 1 is the test identifier; group 2 is an optional final segment that may contain
        /// any characters except "/".
        /// </summary>
        private static readonly Regex _exportTestRE = new Regex(@"^/api/test/([-a-zA-Z0-9_]+)/export(?:/([^/]+))?$", RegexOptions.Compiled);
        /// <summary>
        /// Groups are a required identifier, a second segment that may be empty, and an optional
        /// third identifier.
        /// </summary>
        private static readonly Regex _trackedDatabaseRE = new Regex(@"^/api/tracked_db/([-a-zA-Z0-9_]+)/([-a-zA-Z0-9_]*)(?:/([-a-zA-Z0-9_]+))?$", RegexOptions.Compiled);

        private readonly string _staticResourcePath;
        private readonly EmulatedSystem _system;
        /// <summary>
        /// Created once per server and passed to every command, so these are the state shared
        /// across requests.
        /// </summary>
        private readonly ArmadaDatabase _database = new ArmadaDatabase();
        private readonly LogDatabase _logDatabase = new LogDatabase();
    }
}
