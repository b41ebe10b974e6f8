/*
 * Builds the version description of the emulated unit as JSON. The static GetVersion lets
 * StatusCommand embed the same object under its version key, and this command returns it
 * unchanged. Most values come from system.Version, while dirty, dirty_files, build_product and the
 * is_expected flags are fixed.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Quatezo.Emulator.ApiCommands
{
    public class VersionCommand : JsonCommand
    {
        public VersionCommand(EmulatedSystem system, ArmadaDatabase database, LogDatabase logDatabase)
            : base(system, database, logDatabase)
        {
        }

        public static JObject GetVersion(EmulatedSystem system)
        {
            var version = new JObject{
                {"major", system.Version.Major},
                {"build_desription",  system.Version.BuildDescription},
                {"full_version", system.Version.FullVersion},
                {"dirty_files", new JObject()},
                {"dirty",  false},
                {"minor", system.Version.Minor},
                {"build_product", "edaq-web"},
                {"power_micro_version",  new JObject{
                    { "running", system.Version.PowerMicroVersion},
                    { "expected", system.Version.PowerMicroVersion},
                    { "is_expected", true},
                }},
                {"build", system.Version.Build},
                {"short_version",system.Version.ShortVersion},
                {"extra", system.Version.Extra.ToString()},
                {"device", Flavor.InternalName},
                {"fpga_version",  new JObject{
                    { "running", system.Version.FpgaVersion},
                    { "is_expected", true},
                }},
                {"rev",  system.Version.Revision},
                {"source_hash",  system.Version.SourceHash},
                {"version",  system.Version.Version},
                {"setup_version",  system.Version.SetupVersion}
            };
            return version;
        }

        protected override JToken GetResponseJson(HttpServerRequest request)
        {
            return GetVersion(System);
        }
    }
}
