/*
 * Builds a status snapshot of the emulated unit as one JSON object. Most fields are constants: the
 * timing source, LED states, PTP port states and error flags. Only the version block, produced by
 * VersionCommand.GetVersion, and the storage figures are read from the emulated system on each
 * call, so repeated calls differ only there.
 */
using Newtonsoft.Json.Linq;

namespace Quatezo.Emulator.ApiCommands
{
    public class StatusCommand : JsonCommand
    {
        public StatusCommand(EmulatedSystem system, ArmadaDatabase database, LogDatabase logDatabase)
            : base(system, database, logDatabase)
        {
        }

        protected override JToken GetResponseJson(HttpServerRequest request)
        {
            // timing.offset is -1 together with a source of none. In the LED block, blue is the
            // only LED not reported as off; it is reported as half_hz.
            var res = new JObject{
                {"timing", new JObject{
                    {"source", "none"},
                    {"offset", -1},
                }},
                {"logd", new JObject{
                    {"error", false},
                }},
                {"sync_status", new JObject{
                    {"system", true},
                }},
                {"system_status", new JObject{
                    {"error", new JObject{
                        {"error", false},
                        {"reset", true},
                    }},
                }},
                {"leds", new JObject{
                    {"red", "off"},
                    {"green", "off"},
                    {"yellow", "off"},
                    {"blue", "half_hz"},
                }},
                {"version", VersionCommand.GetVersion(System) },
                {"ptp", new JObject{
                    {"eth2", new JObject{
                        {"state", "Master"},
                    }},
                    {"eth1", new JObject{
                        {"state", "Off"},
                    }},
                }},
                {"storage", new JObject{
                    {"available", System.StorageAvailable},
                    {"capacity", System.StorageCapacity},
                }},
                {"master", new JObject{
                    {"critical_process_died", false},
                }},
            };
            return res;
        }
    }
}
