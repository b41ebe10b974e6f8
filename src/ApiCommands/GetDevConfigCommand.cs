/*
 * Builds the device configuration JSON that the emulator reports. Almost every value is a fixed
 * literal. Only the host names and device type (from Flavor.Type), the serial number (from the
 * root device) and the version_file entry (from VersionCommand.GetVersion) depend on the running
 * system. The static builder and the request handler share one code path, so both always return
 * the same document.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq; // Using JObject

namespace Quatezo.Emulator.ApiCommands
{
   public class GetDevConfigCommand : JsonCommand
   {
      public GetDevConfigCommand(EmulatedSystem system,ArmadaDatabase database, LogDatabase logDatabase)
         : base( system, database, logDatabase)
      {
      }

       /// <summary>
       /// Static and request-free, so other code can build the same configuration straight from an
       /// EmulatedSystem. Each call builds a new JObject, so callers can change the result without
       /// touching later responses.
       /// </summary>
       public static JObject GetDevConfig(EmulatedSystem system)
      {
         // hostname and internal_hostname use the same rule: the flavor type name, then a hyphen,
         // then the root serial, all lowercased. For example, type EDAQXRLite with serial 0A1B2C
         // gives "edaqxrlite-0a1b2c". device_type is that same lowercased type name on its own.
         JObject obj = new JObject(
            new JProperty("internal_hostname",Flavor.Type.ToString().ToLowerInvariant() + "-" + system.RootDevice.SerialNumber.ToLowerInvariant()),
            new JProperty("timing",new JObject(
               new JProperty("sysclk_freq", 40000000),
               new JProperty("drift", 0),
               new JProperty("target_freq", 32000000),
               new JProperty("i2c_dev", "/dev/i2c-0"),
               new JProperty("ptpv2",new JObject()),
               new JProperty("oscillator", "Si514"))),
            new JProperty("target", "armada"),
            new JProperty("use_libte", true),
            new JProperty("hostname",Flavor.Type.ToString().ToLowerInvariant() + "-" + system.RootDevice.SerialNumber.ToLowerInvariant()),
            new JProperty("gps_timing_regulation", "none"),
            new JProperty("fpga",new JObject(
               new JProperty("svf_file", "/usr/share/fpga-config/digcomm.svf"))),
            new JProperty("allow_teds", true),
            new JProperty("outside_network", new JObject(
               new JProperty("mode", "dynamic"))),
            new JProperty("device_type",Flavor.Type.ToString().ToLowerInvariant()),
            new JProperty("test_engine_library", "/usr/lib/libte.so"),
            new JProperty("instrument_name", "api_server"),
            new JProperty("oot_warn_only", true),
            new JProperty("max_test_restarts", 2),
            new JProperty("override_critical_process_death_reboot", false),
            new JProperty("reboot_retry_limit", 3),
            new JProperty("storage",new JObject(
               new JProperty("path", "/storage"),
               new JProperty("device", "/dev/sda2"))),
            new JProperty("version_file",VersionCommand.GetVersion(system)),
            new JProperty("network",new JObject(
               new JProperty("ext_if", "eth0"),
               new JProperty("int_if", "ethint"))),
            new JProperty("development_overrides", false)
            );

         return obj;
      }

      /// <summary>
      /// Never returns null, so JsonCommand only answers 500 here if building the object throws.
      /// </summary>
      protected override JToken GetResponseJson(HttpServerRequest request)
      {
         return GetDevConfig(this.System);
      }
   }
}
