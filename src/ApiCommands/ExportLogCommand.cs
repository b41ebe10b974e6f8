/*
 * Streams log rows within a time range as plain text, optionally as a file download. Query
 * parameters set the range, the row limit, the direction and the download name. Each row becomes
 * one fixed-width line, and rows are joined by a comma and a newline.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Quatezo.Emulator.ApiCommands
{
    public class ExportLogCommand : ApiCommand
    {
        public ExportLogCommand(EmulatedSystem system, ArmadaDatabase database, LogDatabase logDatabase)
            : base(system, database, logDatabase)
        {
        }

        public override void Dispatch(HttpServerRequest request)
        {
            int count;
            // When count is missing or not a number it becomes -1, which is passed unchanged as
            // the query's LIMIT.
            if (!int.TryParse(request.QueryString["count"] ?? "", out count))
            {
                count = -1;
            }

            String start_time = request.QueryString["start_time"] ?? "0000-01-01";
            String end_time = request.QueryString["end_time"] ?? "9999-12-31";
            String order = request.QueryString["order"] ?? "newest";
            String filename = request.QueryString["filename"] ?? "exported_log";
            using (HttpServerResponse response = request.CreateResponse())
            {
                response.StatusCode = HttpStatusCode.OK;
                response.StatusDescription = "OK";
                // The body is written row by row, so its size isn't known before sending.
                response.ContentLength = -1;
                response.Headers["Cache-Control"] = "no-cache";
                response.Headers["Pragma"] = "no-cache";
                response.Headers["Server"] = "nginx/1.4.0";
                response.Headers["Date"] = DateTime.UtcNow.ToString("r");
                response.ContentType = "text/plain";
                // The header is added only when the caller names a file; the default name
                // "exported_log" never reaches it.
                if (request.QueryString["filename"] != null)
                {
                    response.Headers["Content-Disposition"] = "attachment; filename=" + filename;
                }

                using (Stream output = response.OpenResponseStream())
                using (StreamWriter writer = new StreamWriter(output, Encoding.UTF8))
                {
                    // Lines end in a bare LF on every platform.
                    writer.NewLine = "\n";
                    //Write header
                    writer.WriteLine("----------------------------- Log content");
                    writer.WriteLine("Time                              Component           Level       Message");

                    int comma_index = 0;

                    // Rows come in rowid order, newest first only when order is "newest". The
                    // parameters bind in turn to @a, @b and @c.
                    foreach (var record in this.LogDatabase.SqlExec_Stream(
                            "SELECT time, component, level, message FROM log WHERE time >= @a and time <= @b ORDER BY rowid " +
                                (order == "newest" ? "DESC" : "ASC") + " LIMIT @c", start_time, end_time, count.ToString()))
                    {
                        string one_record = "";
                        one_record += $"{record["time"]}     ";
                        // Component is cut to its first 20 characters and padded to 20, and level
                        // is padded to 12, so columns line up under the header unless a level runs
                        // past 12 characters.
                        one_record += record["component"].ToString().Substring(0, Math.Min(20, record["component"].ToString().Length)).PadRight(20, ' ');
                        one_record += record["level"].ToString().PadRight(12, ' ');
                        one_record += record["message"];

                        // The separator goes before every record but the first, so two rows give
                        // "row1,\nrow2", with no trailing comma and no final newline.
                        if (comma_index++ != 0)
                        {
                            writer.WriteLine(',');
                        }
                        writer.Write(one_record);

                    }
                }
            }
        }
    }
}
