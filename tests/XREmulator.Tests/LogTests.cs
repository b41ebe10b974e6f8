/*
 * Checks the system log through its list, export and purge endpoints, filling it with an eDAQ CAN
 * text import that has two bad lines. The log is purged first, so the rows come only from this
 * test. Messages keeps each row's text up to its first colon. That cuts a rejection down to "Line
 * N rejected" and leaves the import notice, which has no colon, whole.
 */
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Quatezo.Emulator.Tests
{
    /// <summary>
    /// The system log, filled by an eDAQ CAN import with rejected lines.
    /// </summary>
    [Collection("Emulator")]
    public class LogTests
    {
        readonly Emulator _emulator;

        public LogTests(Emulator emulator)
        {
            _emulator = emulator;
        }

        string[] Messages(string query) =>
            _emulator.Json(HttpMethod.Get, "/api/system/log?" + query).Select(row => ((string)row["message"]).Split(':')[0]).ToArray();

        [Fact]
        public void TxtImportLogsItsRejectedLinesWhichTheLogListsFiltersPagesExportsAndPurges()
        {
            _emulator.Json(HttpMethod.Delete, "/api/system/log");
            var header = "id\tmask\tvalue\tdescription\tbitpos\tbitlength\tunits\toffset\tscale\tmin\tmax\tdataformat\n";
            // A clean import logs at info level, which the list leaves out.
            _emulator.Import("type=txt&origin=database", "clean.txt", header + "rpm\t0x7FF\t0x123\tEngine speed\t16\t16\trpm\t0\t1\t0\t8000\tUMSB\n");

            var import = _emulator.Import("type=txt&origin=database", "can.txt", header +
                "bad\tzz\t0x1\tbad mask\t0\t8\tx\t0\t1\t0\t1\tUMSB\n" +
                "rpm\t0x7FF\t0x123\tEngine speed\t16\t16\trpm\t0\t1\t0\t8000\tUMSB\n" +
                "flat\t0x7FF\t0x123\tno scale\t16\t16\tx\t0\t0\t0\t1\tUMSB\n");
            var signal = _emulator.Json(HttpMethod.Get, "/api/tracked_db/setups/" + import["setup_id"] + "/_all_docs").Single(d => d["name"] != null);
            Assert.Equal("rpm", (string)signal["name"]);
            Assert.Equal("0x00001230", (string)signal["db_msg_id"]);

            var imported = "eDAQ CAN file \"can\" imported with warnings.  Refer to the system log for details.";
            // The list runs newest first: the import notice is written after the rejections it
            // reports.
            Assert.Equal(new[] { imported, "Line 4 rejected", "Line 2 rejected" }, Messages("count=10"));
            Assert.Equal(new[] { "Line 4 rejected" }, Messages("count=1&offset=1"));
            // "oldest" without a start time pages back from the end of the rows listed.
            Assert.Equal(new[] { "Line 4 rejected", imported }, Messages("order=oldest&count=2"));
            // The level filter "err%" (%25 decodes to %) matches none of these rows.
            Assert.Empty(Messages("level=err%25"));

            var text = _emulator.GetString("/api/system/export_log?order=oldest");
            Assert.StartsWith("----------------------------- Log content\nTime", text);
            Assert.Contains("can2sxr             warning     Line 2 rejected", text);
            // The line before the last ends with a comma, and the last line is the import notice,
            // the newest row when ordered oldest first.
            Assert.EndsWith(",\n" + text.Split('\n').Last(), text);
            Assert.EndsWith(imported, text);

            _emulator.Json(HttpMethod.Delete, "/api/system/log?start_time=9999");
            // A purge with start_time 9999 removes none of the three rows; without a start time it
            // removes them all.
            Assert.Equal(3, Messages("").Length);
            _emulator.Json(HttpMethod.Delete, "/api/system/log");
            Assert.Empty(Messages(""));
        }
    }
}
