/*
 * Exports one stored database as a downloadable DBC file through a native export library. The
 * records are parsed from their stored JSON and written one compact object per line to a temporary
 * file. The library then writes the output file, and whether that file exists decides success. On
 * failure the library's returned text becomes a 500 body; on success the file is streamed back and
 * any warnings are logged. Both paths raise a system notification, and the two temporary files are
 * deleted on every exit once created.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quatezo.Emulator.ApiCommands
{
    public class ExportDbcCommand : ApiCommand
    {
        /// <summary>
        /// Called right after an export; its value is taken as that export's warning count.
        /// </summary>
        [DllImport("libdbcexport.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int dbcexport_error_count();

        /// <summary>
        /// Takes the input and output paths and returns message text, which this command sends as
        /// the error body or logs as warnings.
        /// </summary>
        [DllImport("libdbcexport.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.LPStr)]
        private static extern string dbcexport_export(int std_name, [MarshalAs(UnmanagedType.LPStr)] string in_file_name, [MarshalAs(UnmanagedType.LPStr)] string out_file_name);

        public ExportDbcCommand(EmulatedSystem system, ArmadaDatabase database, LogDatabase logDatabase)
            : base(system, database, logDatabase)
        {
        }

        public override void Dispatch(HttpServerRequest request)
        {
            // file_name appears only in messages and the download header; id alone selects the
            // records.
            String file_name = request.QueryString["file_name"];
            String id = request.QueryString["id"];

            JArray json = _get_dbc(id);
            // No matching records gives a 404 with no body, before any temporary file exists.
            if (json == null)
            {
                using (HttpServerResponse response = request.CreateResponse())
                {
                    response.StatusCode = HttpStatusCode.NotFound;
                    response.StatusDescription = "Not Found";
                    response.SendResponse();
                }
                return;
            }

            // GetTempFileName creates both files empty; the finally block removes them whatever
            // happens next.
            String json_file_name = Path.GetTempFileName();
            String dbc_file_name = Path.GetTempFileName();
            try
            {
                // write .json
                using (FileStream fs = new FileStream(json_file_name, FileMode.Create, FileAccess.Write))
                using (StreamWriter writer = new StreamWriter(fs, new UTF8Encoding(false)))
                {
                    // Formatting.None keeps each record on a single line, and UTF8Encoding(false)
                    // means the writer adds no byte-order mark.
                    foreach (JObject record in json)
                    {
                        writer.WriteLine(record.ToString(Formatting.None));
                    }
                }

                // generate .dbc; the temp file is removed first, so that only the export's own
                // output can make it exist
                File.Delete(dbc_file_name);
                // The returned text is kept for either outcome below: the error body on failure,
                // or the logged warnings on success.
                String result = dbcexport_export(1, json_file_name, dbc_file_name);
                int warn_cnt = dbcexport_error_count();
                var worker_log = this.LogDatabase.CreateLogger("api-server-worker");

                // check result
                if (!File.Exists(dbc_file_name))
                {
                    // error
                    String message = "DBC file \"" + file_name + "\" NOT exported.\n" +
                                     "Refer to the system log for details.";
                    worker_log.Log("warning", "{0}", message);
                    this.System.SysNotify_Info("Database Export FAILED", message);

                    // The library's own text, not a fixed message, becomes the plain-text 500
                    // body.
                    byte[] error_bytes = new UTF8Encoding(false).GetBytes(result);
                    using (HttpServerResponse response = request.CreateResponse())
                    {
                        response.StatusCode = HttpStatusCode.InternalServerError;
                        response.StatusDescription = "Internal Server Error";
                        response.ContentLength = error_bytes.Length;
                        response.ContentType = "text/plain";
                        using (Stream output = response.OpenResponseStream())
                        {
                            output.Write(error_bytes, 0, error_bytes.Length);
                        }
                    }

                    // done
                    return;
                }

                // write the response
                using (HttpServerResponse response = request.CreateResponse())
                using (FileStream fs = new FileStream(dbc_file_name, FileMode.Open, FileAccess.Read))
                {
                    response.StatusCode = HttpStatusCode.OK;
                    response.StatusDescription = "OK";
                    // The file is sent whole, so its size gives the exact ContentLength.
                    response.ContentLength = fs.Length;
                    response.ContentType = "application/json";
                    response.Headers["Content-Disposition"] = "attachment; filename=\"" + file_name + "\"";

                    using (Stream output = response.OpenResponseStream())
                    {
                        fs.CopyTo(output);
                    }
                }

                // show warnings
                if (warn_cnt > 0)
                {
                    // The library's text is logged only when there are warnings; after a clean
                    // export it is dropped.
                    worker_log.Log("warning", "{0}", result);

                    String message = "DBC file \"" + file_name + "\" exported with " + warn_cnt + " warnings.\n" +
                                     "Refer to the system log for details.";
                    this.System.SysNotify_Info("DBC Export Successful", message);
                }
                else
                {
                    String message = "DBC file \"" + file_name + "\" exported with no warnings.";
                    this.System.SysNotify_Info("DBC Export Successful", message);
                }
            }
            finally
            {
                // Deletion errors are swallowed so that cleanup can't replace a response already
                // sent or an exception already in flight.
                try { File.Delete(json_file_name); }
                catch (Exception) { }
                try { File.Delete(dbc_file_name); }
                catch (Exception) { }
            }
        }

        private JArray _get_dbc(String dbc_id)
        {
            // Selects from tsd_setups the rows whose db_name equals dbc_id, whose id is non-empty
            // and whose deleted mark is empty; only the content column is read.
            JArray json = this.Database.SqlExec("tsd_setups", "SELECT content FROM \"%s\" WHERE db_name = @a AND id != '' AND deleted = ''", dbc_id);
            if (json != null && json.Count > 0)
            {
                JArray records = new JArray();
                foreach (JObject dbc_entry in json)
                {
                    // A content value that isn't a JSON object makes JObject.Parse throw, which
                    // ends Dispatch before any response is written.
                    records.Add(JObject.Parse(dbc_entry["content"].ToString()));
                }

                return records;
            }

            return null;
        }
    }
}
