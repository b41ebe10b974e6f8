/*
 * Reports the current UTC date and time as a JSON object of separate calendar fields.
 */
using System;
using Newtonsoft.Json.Linq;


namespace Quatezo.Emulator.ApiCommands
{
    public class GetDateTimeCommand : JsonCommand
    {
        public GetDateTimeCommand(EmulatedSystem system, ArmadaDatabase database, LogDatabase logDatabase)
            : base(system, database, logDatabase)
        {
        }

        protected override JToken GetResponseJson(HttpServerRequest request)
        {
            // A single reading of the clock feeds every field, so the fields can't straddle a
            // second or day boundary.
            DateTime clock = DateTime.UtcNow;

            // isdst is always false because the time is UTC. yday starts at 1, and wday adds 1 to
            // DayOfWeek, so Sunday is 1 and Saturday is 7.
            return new JObject(
                new JProperty("year", clock.Year),
                new JProperty("yday", clock.DayOfYear),
                new JProperty("sec", clock.Second),
                new JProperty("min", clock.Minute),
                new JProperty("hour", clock.Hour),
                new JProperty("isdst", false),
                new JProperty("month", clock.Month),
                new JProperty("day", clock.Day),
                new JProperty("wday", (int)clock.DayOfWeek + 1));
        }
    }
}
