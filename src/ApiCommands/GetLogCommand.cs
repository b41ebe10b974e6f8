/*
 * Returns filtered log rows as JSON, or purges a time range when the request method is DELETE. The
 * query string supplies count, offset, time range, order and a level pattern. One shared filter
 * clause is used both to count the matching rows and to fetch a page of them.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Quatezo.Emulator.ApiCommands
{
    public class GetLogCommand : JsonCommand
    {
        public GetLogCommand(EmulatedSystem system, ArmadaDatabase database, LogDatabase logDatabase)
            : base(system, database, logDatabase)
        {
        }

        protected override JToken GetResponseJson(HttpServerRequest request)
        {
            int count;
            // A missing or non-numeric count or offset falls back to 10 or 0.
            if (!int.TryParse(request.QueryString["count"] ?? "", out count))
            {
                count = 10;
            }

            int skip;
            if (!int.TryParse(request.QueryString["offset"] ?? "", out skip))
            {
                skip = 0;
            }

            String start_time = request.QueryString["start_time"] ?? "0000-01-01";
            String end_time = request.QueryString["end_time"] ?? "9999-12-31";

            String order = request.QueryString["order"] ?? "newest";
            // The default level pattern is made only of wildcards, so by default no level is
            // excluded.
            String level = request.QueryString["level"] ?? "%%";  // severity

            // Purging the logs.
            if (request.Method.ToLowerInvariant() == "delete")
            {
                // The purge uses only the time range; level, count, offset and the filter clause
                // don't limit what is deleted.
                this.LogDatabase.SqlExec("DELETE FROM log WHERE time >= @a AND time <= @b", start_time, end_time);

                return new JArray(new JObject(new JProperty("purged", true)));
            }

            // Besides the range and level checks, a row is kept if it is a warning, error or
            // critical entry from a component other than the kern and auth ones, or if its message
            // starts with one of the test-run or restart prefixes, or if it comes from powerd.
            String filter = "FROM log WHERE time >= @a AND time <= @b AND level LIKE @c " +
                    "AND ((component NOT LIKE '%%kern' AND component NOT LIKE '%%auth%%' AND (level LIKE 'warn%%' OR level LIKE 'err%%' OR level LIKE 'crit%%')) " +
                    "OR message LIKE 'test-engine%%' OR message LIKE 'run-test%%' OR message LIKE 'restart-%%' OR component == 'powerd') ";

            if (order == "oldest" && String.IsNullOrEmpty(request.QueryString["start_time"]))
            {
                // default to the oldest log if no start time is given.
                int row_cnt;
                // If the count can't be parsed, row_cnt stays 0.
                int.TryParse(this.LogDatabase.SqlExec("SELECT count(*) AS count " + filter, start_time, end_time, level)[0]["count"].Value<string>(), out row_cnt);
                // Offset counted back from the end of the rows that the filters keep. For example,
                // with 100 such rows, count 10 and offset 0, the offset becomes 90.
                skip = (row_cnt - count - skip);
            }

            // Columns are renamed to date, facility, priority and message in the result, and @d
            // and @e carry count and the skip, which may have been recomputed above.
            return this.LogDatabase.SqlExec("SELECT time AS date, component AS facility, level AS priority, message AS message " +
                    filter + "ORDER BY rowid " + (order == "newest" ? "DESC" : "ASC") + " LIMIT @d OFFSET @e",
                    start_time, end_time, level, count.ToString(), skip.ToString());
        }
    }
}
