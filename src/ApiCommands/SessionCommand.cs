/*
 * Answers a session request with a fixed JSON description of a logged-in admin user, a role object
 * of permission settings, the emulated system's hostname and the current time. Nothing is read
 * from the request, and apart from the hostname and timestamp every call returns the same keys and
 * values.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Quatezo.Emulator.ApiCommands
{
    public class SessionCommand : JsonCommand
    {
        /// <summary>
        /// This is the Unix epoch in UTC. Subtracting it from DateTime.UtcNow gives seconds since
        /// 1970; for example, 1.5 days after the epoch yields 129600.0.
        /// </summary>
        private DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public SessionCommand(EmulatedSystem system, ArmadaDatabase database, LogDatabase logDatabase)
            : base(system, database, logDatabase)
        {
        }

        protected override JToken GetResponseJson(HttpServerRequest request)
        {
            // TotalSeconds is a double, so the timestamp keeps its fractional part instead of
            // whole seconds.
            var timestamp = DateTime.UtcNow.Subtract(_epoch).TotalSeconds;
            // The session and authorization keys are fixed literals, so every client receives the
            // same pair on every call.
            var res = new JObject{
                {"user_id", "admin"},
                {"session_key", "9d0ba25c-ad57-4e93-a893-057ec8812771"},
                {"state", new JObject{
                    {"user", new JObject{
                        {"name", "Administrator"},
                        {"role", new JObject{
                            {"test_configuration", "edit"},
                            {"id", "admin"},
                            {"hardware_control", true},
                            {"test_control", "all"},
                            {"description", "Administrator"},
                            {"calibration", "run"},
                            {"sie_data_files", "all"},
                            {"logs_control", "purge"},
                            {"system_configuration", new JObject{
                                {"databases", true},
                                {"support", true},
                                {"profiles", true},
                                {"networks", true},
                                {"timezone", true},
                                {"preferences", true},
                                {"firmware", true},
                            }},
                        }},
                        {"id", "admin"}
                    }},
                    {"hostname", System.Hostname}
                }},
                {"authorization_key", "95e67010-43ee-4c71-be1e-67f23a9b5e9d"},
                {"timestamp",  timestamp}
            };
            return res;
        }
    }
}
