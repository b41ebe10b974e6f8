/*
 * Imports a test setup uploaded as multipart form data and saves it as a new setup in the
 * tsd_setups database. Non-sxr formats go through a translator that yields a JSON array of setup
 * parts. The parts then get fresh GUID ids, a summary part is found or created, and chart signal
 * references are rewritten to the new ids. Optional query flags let an sxr import take on the
 * serial number found in its connectors, or fill the emulated system with missing layer and module
 * devices. Each part becomes one database row, a tracked delta comet event announces the whole
 * setup as new, and the reply carries the new setup id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quatezo.Emulator.ApiCommands
{
   using Quatezo.Emulator.CAN;

   public class ImportSetupCommand : JsonCommand
   {
      /// <summary>
      /// Static, so subscribers need no command instance. It is raised at most once per import, and
      /// only when a setSerial import changed the root device's serial.
      /// </summary>
      public static event EventHandler SerialChangedEvent;

      public ImportSetupCommand(EmulatedSystem system, ArmadaDatabase database, LogDatabase logDatabase)
            : base(system, database, logDatabase)
      {
      }

      /// <summary>
      /// Captures everything after "boundary=" up to the end of the Content-Type header value.
      /// </summary>
      private static readonly Regex _boundaryRE = new Regex("boundary=(.+)$", RegexOptions.Compiled);
      /// <summary>
      /// Captures the quoted file name from a part's Content-Disposition header.
      /// </summary>
      private static readonly Regex _filenameRE = new Regex("filename=\"([^\"]+)\"", RegexOptions.Compiled);
      /// <summary>
      /// One shared, stateless comparer used by SetupSpecUserOrder.
      /// </summary>
      private static readonly SetupSpecComparer _comparer = new SetupSpecComparer();

      /// <summary>
      /// Orders setup parts so that summary parts come first, then the rest by ascending
      /// sort_order. A part with no sort_order keeps int.MaxValue and sorts last. A part whose
      /// sort_order is present but not an integer gets 0, because a failed int.TryParse writes 0 to
      /// its out value.
      /// </summary>
      private class SetupSpecComparer : IComparer<JObject>
      {
         public int Compare(JObject a, JObject b)
         {
            // Only the category field marks a summary part here. The import loop also accepts an
            // id of "summary".
            bool aSummary = a.Property("category") != null && a["category"].ToString() == "summary";
            bool bSummary = b.Property("category") != null && b["category"].ToString() == "summary";

            if (aSummary)
            {
               if (!bSummary) return -1;
               return 0;
            }
            else if (bSummary)
            {
               return 1;
            }

            int aSort = int.MaxValue;
            int bSort = int.MaxValue;

            if (a.Property("sort_order") != null)
               int.TryParse(a["sort_order"].ToString(), out aSort);

            if (b.Property("sort_order") != null)
               int.TryParse(b["sort_order"].ToString(), out bSort);

            return aSort.CompareTo(bSort);
         }
      }

      /// <summary>
      /// Returning null or throwing makes JsonCommand answer 500 Internal Server Error with no
      /// body. Every validation failure below relies on that.
      /// </summary>
      protected override JToken GetResponseJson(HttpServerRequest request)
      {
         var typeParam = request.QueryString["type"];
         var originParam = request.QueryString["origin"];
         // These three flags test only whether the parameter exists, so "populate=false" still
         // turns population on.
         var extendedParam = request.QueryString["extended_names"] != null;
         var populateParam = request.QueryString["populate"] != null;
         var setSerialParam = request.QueryString["setSerial"] != null;

         // Allowed combinations are: a type of sxr, txt, dbc or a2l with origin database, or type
         // sxr with origin setup. Anything else is rejected.
         if (typeParam != "sxr" && typeParam != "txt" && typeParam != "dbc" && typeParam != "a2l") return null;
         if (originParam != "database" && originParam != "setup") return null;
         if (originParam == "setup" && typeParam != "sxr") return null;

         // read the request body
         var length = request.ContentLength;
         // The buffer is sized from ContentLength. The loop is needed because Read may return
         // fewer bytes than asked. A stream that ends early throws EndOfStreamException, which
         // becomes a 500.
         var data = new byte[length];
         var offset = 0;
         using (var instream = request.GetRequestStream())
         {
            while (offset < length)
            {
               var bytesRead = instream.Read(data, offset, length - offset);
               if (bytesRead <= 0) throw new EndOfStreamException();
               offset += bytesRead;
            }
         }

         // The Armada SPA posts form-data.  Decode it.
         var contentType = request.Headers["Content-Type"];
         // A Content-Type header without a boundary leaves an empty boundary. A missing header
         // makes Regex.Match throw on null.
         var match = _boundaryRE.Match(contentType);
         var boundary = match.Groups[1].Value;
         var formData = MultipartDecoder.Decode(data, boundary);

         // Only the first form part is used. Its Content-Disposition file name later supplies the
         // test name, and an empty decode result throws here.
         var contentDispositionHeader = formData[0].Item1["Content-Disposition"];
         match = _filenameRE.Match(contentDispositionHeader);
         var filename = match.Groups[1].Value;
         var filedata = formData[0].Item2;

         // Translated formats are turned back into UTF-8 bytes, so all four types share the single
         // JArray.Parse path below.
         if (typeParam == "txt")
         {
            filedata = Encoding.UTF8.GetBytes(EdaqCanTranslator.Translate(this.System, LogDatabase, filename, filedata));
         }
         else if (typeParam == "dbc")
         {
            filedata = Encoding.UTF8.GetBytes(VectorCanTranslator.Translate(this.System, Database, LogDatabase, filename, filedata, extendedParam));
         }
         else if (typeParam == "a2l")
         {
            filedata = Encoding.UTF8.GetBytes(A2LTranslator.Translate(this.System, LogDatabase, filename, filedata));
         }

         {
            // A new setup id is made for every import, so importing the same file twice creates
            // two separate setups.
            var setupId = Guid.NewGuid().ToString();

            // The file content must be a top-level JSON array, otherwise parsing throws and the
            // request fails with 500.
            var setup = JArray.Parse(Encoding.UTF8.GetString(filedata));

            // Only sxr files are reordered and renumbered. Translated formats keep the order their
            // translator produced.
            if (typeParam == "sxr")
               setup = SetupSpecUserOrder(setup);

            // Maps each part's id in the file to its new GUID, so chart signals and views that
            // name the old ids can be rewritten below.
            var deviceIdMap = new Dictionary<string, string>();
            JObject summary = null;
            for (int iPart = 0; iPart < setup.Count; iPart++)
            {
               // Entries that are not JSON objects are skipped by this loop.
               var part = setup[iPart] as JObject;
               if (part == null) continue;
               // A part counts as the summary if either its id or its category is "summary". Both
               // fields are then normalized and the new setup id is stamped on it. If several
               // parts qualify, each is normalized but the last one becomes the summary variable.
               if (part.Property("id") != null && part["id"].ToString() == "summary" || part.Property("category") !=null && part["category"].ToString() == "summary")
               {
                  part["id"] = new JValue("summary");
                  part["category"] = new JValue("summary");
                  part["setup_id"] = new JValue(setupId);
                  summary = part;
               }
               else
               {
                  // Every non-summary part gets a new GUID id, even if it had none. Only parts
                  // that had an id get a map entry.
                  var deviceGuid = Guid.NewGuid().ToString();

                  if (part.Property("id") != null)
                     deviceIdMap[part["id"].ToString()] = deviceGuid;

                  part["id"] = new JValue(deviceGuid);
               }
            }

            // Without a summary part, a default one with placeholder author, title and synopsis is
            // put at the front of the array.
            if (summary == null)
            {
               summary = new JObject(
                  new JProperty("setup_id", setupId),
                  new JProperty("id", "summary"),
                  new JProperty("category", "summary"),
                  new JProperty("test_author", "Default Author"),
                  new JProperty("test_title", "Default Title"),
                  new JProperty("test_synopsis", "Default Synopsis")
                  );
               setup.Insert(0, summary);
            }

            // The summary's charts section points to device parts by their old ids. This block
            // moves those references to the new GUIDs and stamps the chart block with the setup
            // id.
            if (summary.Property("charts") != null)
            {
               var charts = (JObject)summary["charts"];
               charts["setup_id"] = setupId;
               if (charts.Property("configurations") != null && ((JArray)charts["configurations"]).Count > 0)
               {
                  foreach (JObject config in (JArray)charts["configurations"])
                  {
                     if (config.Property("chart_state") != null && config["chart_state"] is JArray && (((JArray)config["chart_state"])).Count > 0)
                     {
                        foreach (JObject chart in (JArray)config["chart_state"])
                        {
                           if ((chart.Property("signals") != null) && (chart["signals"].Type == JTokenType.Array) && (((JArray)chart["signals"])).Count > 0)
                           {
                              foreach (JObject signal in (JArray)chart["signals"])
                              {
                                 // A signal whose id is missing or not in the map ends up with a
                                 // null id. The TryGetValue result is ignored and id stays null.
                                 string id = null;
                                 if (signal.Property("id") != null)
                                    deviceIdMap.TryGetValue(signal["id"].ToString(), out id);
                                 signal["id"] = new JValue(id); // Assumes that all the device id references exist in the same setup file
                              }
                           }
                           if (chart.Property("view") != null)
                           {
                              JObject view = (JObject)chart["view"];
                              // The property names are copied with ToArray first because the view
                              // object gains and loses keys inside the loop.
                              foreach (string k in view.Properties().Select(p => p.Name).ToArray())
                              {
                                 if (deviceIdMap.ContainsKey(k))
                                 {
                                    // The value is copied under the new GUID key before the old
                                    // key is removed, so it is never lost. Keys that match no part
                                    // id are left as they are.
                                    view[deviceIdMap[k]] = view[k];
                                    view.Remove(k);
                                 }
                              }
                           }
                        }
                     }
                  }
               }
            }

            // The test name is the uploaded file name without its extension, made unique against
            // saved setups. For example, "brake.sxr" gives "brake", or "brake_001" if "brake" is
            // already taken.
            var s = Path.GetFileNameWithoutExtension(filename);
            summary["test_name"] = new JValue(GetUniqueName(s));

            var newDevices = new List<EmulatedDevice>();

            // With setSerial, a connector naming a cx23r or edaqxr unit whose type equals
            // Flavor.InternalName makes the emulator take on that serial. For example,
            // "@brg_1.edaqxr-0a1b2c" yields type "edaqxr" and serial "0a1b2c", keeping the file's
            // case. If several connectors match, the last one wins, and SerialChangedEvent fires
            // once at the end.
            if (typeParam == "sxr" & setSerialParam == true)
            {
               Regex cxRE = new Regex("(@(?:\\w+\\.)*)((?:cx23r)|(?:edaqxr))-([a-fA-F0-9]{6})", RegexOptions.Compiled);
               bool serialChanged = false;
               foreach (var part in setup)
               {
                  var connector = part["connector"];
                  if (connector != null)
                  {
                     var connectorString = connector.ToString();
                     match = cxRE.Match(connectorString);
                     if (match.Success)
                     {
                        var deviceType = match.Groups[2].Value;
                        var sn = match.Groups[3].Value;
                        if (deviceType == Flavor.InternalName)
                        {
                           this.System.RootDevice.SerialNumber = sn;
                           this.System.RootDevice.Name = Flavor.InternalName + "-" + sn;
                           serialChanged = true;
                        }
                     }
                  }
               }
               if (serialChanged)
               {
                  SerialChangedEvent?.Invoke(this, EventArgs.Empty);
               }
            }

            // With populate, connectors, connections and network nodes are pointed at this
            // emulator's serial. Layer and module devices that the setup references but the system
            // lacks are collected into newDevices.
            if ((typeParam == "sxr") & populateParam)
            {
               Regex cxRE = new Regex("(@(?:\\w+\\.)*)((?:cx23r)|(?:edaqxr))-([a-fA-F0-9]{6})", RegexOptions.Compiled);
               Regex sensorConnectionRE = new Regex("^((?:cx23r)|(?:edaqxr))-([a-fA-F0-9]{6}):", RegexOptions.Compiled);
               Regex moduleRE = new Regex("@(?:\\w+\\.)*mx([0-9]+)k?[ab]?r?-([a-fA-F0-9]{6})");
               Regex layerRE = new Regex(@"^@((?:brg)|(?:dio)|(?:hls)|(?:itb)|(?:ntb))_(\d)\.$", RegexOptions.Compiled);

               // Slots are tracked across the whole import. The set starts with the slots of
               // existing EDAQ layers, and getFirstFreeSlot returns the lowest free slot and
               // reserves it. For example, with slots 0 and 2 taken, successive calls return 1 and
               // then 3.
               HashSet<int> usedSlots = new HashSet<int>();
               int getFirstFreeSlot()
               {
                  int sl = 0;
                  while (usedSlots.Contains(sl)) sl++;
                  usedSlots.Add(sl);
                  return sl;
               }

               foreach (var d in this.System.Devices.Where(d => d.IsEdaqLayer))
                  usedSlots.Add(d.Slot);

               foreach (var part in setup)
               {
                  var connector = part["connector"];
                  var connection = part["connection"];

                  if (connector != null)
                  {
                     var connectorString = connector.ToString();
                     var connectionString = connection != null ? connection.ToString() : null;
                     match = cxRE.Match(connectorString);
                     if (match.Success)
                     {
                        string prefixString = match.Groups[1].Value;
                        // When setSerial already took the serial from the file, the connector
                        // already names the emulator, so it is left unchanged. Otherwise only the
                        // six-digit serial is replaced by the root serial in lower case. For
                        // example, "@brg_1.edaqxr-0a1b2c" becomes "@brg_1.edaqxr-" followed by the
                        // emulator's serial, with any trailing text kept.
                        if (!setSerialParam)
                        {
                           string head = connectorString.Substring(0, match.Index);
                           string tail = connectorString.Substring(match.Index + match.Length);
                           string cm = match.Groups[2].Value;
                           string newConnectorName = head + prefixString + cm + "-" + this.System.RootDevice.SerialNumber.ToLowerInvariant() + tail;
                           part["connector"] = newConnectorName;
                        }

                        // The layer pattern must match the whole prefix, such as "@brg_2.", so
                        // only connectors directly on a layer name a layer type and a 1-based
                        // index, here brg and 2.
                        match = layerRE.Match(prefixString);
                        if (match.Success)
                        {
                           var layerType = match.Groups[1].Value.ToLowerInvariant();
                           var layerIndex = int.Parse(match.Groups[2].Value);
                           string baseLayerType = layerType;
                           // Lite layers are stored with the "EL" prefix, and NTB as TCB, as MainForm adds them.
                           if (Flavor.Type == Flavor.Types.EDAQXRLite)
                              layerType = "el" + (layerType == "ntb" ? "tcb" : layerType);
                           // The count includes devices created earlier in this import, matched
                           // case-insensitively on the type. Missing lower indexes are filled in
                           // too. For example, index 3 with one existing brg creates brg_2 and
                           // brg_3.
                           var existingCount = this.System.Devices.Concat(newDevices).Count(d => d.DeviceType.Equals(layerType, StringComparison.InvariantCultureIgnoreCase));
                           if (existingCount < layerIndex)
                           {
                              string layerDeviceType;

                              // Maps the layer type to a fixed device model string. Lite flavors
                              // reach the el-prefixed cases and others the plain ones. Any other
                              // value gets "N/A".
                              switch (layerType)
                              {
                                 case "brg":
                                    layerDeviceType = "MSBRG.03-5679";
                                    break;
                                 case "dio":
                                    layerDeviceType = "MSDIO.03-4042";
                                    break;
                                 case "hls":
                                    layerDeviceType = "MSHLS.03-8264";
                                    break;
                                 case "itb":
                                    layerDeviceType = "MSITB.02-2228";
                                    break;
                                 case "ntb":
                                    layerDeviceType = "MSTCB.03-5043";
                                    break;
                                 case "elbrg":
                                    layerDeviceType = "ELBRG.03-99993";
                                    break;
                                 case "eldio":
                                    layerDeviceType = "ELDIO.01-2515";
                                    break;
                                 case "elhls":
                                    layerDeviceType = "ELHLS.05-11022";
                                    break;
                                 case "eltcb":
                                    layerDeviceType = "ELTCB.03-3050";
                                    break;
                                 default:
                                    layerDeviceType = "N/A";
                                    break;
                              }

                              for (int newIndex = existingCount; newIndex < layerIndex; newIndex++)
                              {
                                 var instanceIndex = newIndex + 1;
                                 // The device type is the possibly el-prefixed layer type in upper
                                 // case. The name uses the unprefixed base type and the 1-based
                                 // instance number.
                                 var device = new EmulatedDevice(layerType.ToUpperInvariant(), string.Format("{0}_{1}", baseLayerType, instanceIndex), layerDeviceType)
                                 {
                                    Slot = getFirstFreeSlot(),
                                    HasAnalogOutputs = layerType == "brg" || layerType == "hls",
                                    HasBankedExcitation = layerType == "brg",
                                    ThermocoupleType = "K"
                                 };

                                 // Thermocouple parts set the thermocouple type from
                                 // sensor_input.type, falling back to K. Every device created for
                                 // this part gets the same type.
                                 if (part.SelectToken("$.sensor_input.mode")?.ToString() == "thermocouple")
                                 {
                                    device.ThermocoupleType = part.SelectToken("$.sensor_input.type")?.ToString() ?? device.ThermocoupleType;
                                 }

                                 newDevices.Add(device);
                              }
                           }
                        }
                     }

                     // A connection such as "edaqxr-0a1b2c:ch1" is rewritten to the same device
                     // type with the root serial in lower case and the text after the colon kept.
                     // This happens whether or not setSerial is on.
                     if (connectionString != null)
                     {
                        match = sensorConnectionRE.Match(connectionString);
                        if (match.Success)
                        {
                           var rest = connectionString.Substring(match.Index + match.Length);
                           var deviceType = match.Groups[1].Value;
                           var sn = this.System.RootDevice.SerialNumber;
                           var conn = deviceType + "-" + sn.ToLowerInvariant() + ":" + rest;
                           part["connection"] = conn;
                        }
                     }

                     // A module connector such as "@mx840b-12ab34" yields model number 840 and
                     // serial "12ab34". Unknown model numbers create no device, but the network
                     // node below is still rewritten.
                     match = moduleRE.Match(connectorString);
                     if (match.Success)
                     {
                        string moduleTypeName = match.Groups[1].Value;
                        string sn = match.Groups[2].Value;
                        string type = null;
                        switch (moduleTypeName)
                        {
                           case "411": type = "MX411B-R"; break;
                           case "460": type = "MX460B-R"; break;
                           case "471": type = "MX471B-R"; break;
                           case "840": type = "MX840B-R"; break;
                           case "878": type = "MX878B"; break;
                           case "1601": type = "MX1601B-R"; break;
                           case "1609": type = "MX1609KB-R"; break;
                           case "1615": type = "MX1615B-R"; break;
                        }
                        if (type != null)
                        {
                           // Modules are reused by exact type and serial match, so one module
                           // named by many parts is created once per import.
                           var device = this.System.Devices.Concat(newDevices).FirstOrDefault(d => d.DeviceType == type && d.SerialNumber == sn);
                           if (device == null)
                           {
                              var name = type.ToLower();
                              // The name drops a trailing "-r" from the lowercased type. For
                              // example, MX840B-R with serial 12ab34 becomes "mx840b-12ab34".
                              if (name.EndsWith("-r")) name = name.Remove(name.Length - 2);
                              name = name + "-" + sn;
                              device = new EmulatedDevice(type, name, sn);
                              newDevices.Add(device);
                           }
                        }

                        // Network nodes are rewritten only for parts whose connector names a
                        // module. A node starting with cx23r- or edaqxr- keeps that prefix and
                        // takes the root serial in lower case.
                        var node = part["network_node"];
                        if (node != null)
                        {
                           var nodeString = node.ToString();
                           if (nodeString.StartsWith("cx23r-"))
                           {
                              part["network_node"] = "cx23r-" + this.System.RootDevice.SerialNumber.ToLowerInvariant();
                           }
                           if (nodeString.StartsWith("edaqxr-"))
                           {
                              part["network_node"] = "edaqxr-" + this.System.RootDevice.SerialNumber.ToLowerInvariant();
                           }
                        }
                     }

                  }
               }
            }

            {
               // UTC time in the sortable yyyy-MM-ddTHH:mm:ss form, shared by every row of this
               // import.
               var dateString = DateTime.UtcNow.ToString("s");

               JToken oldTokens = new JObject();
               JToken newTokens = new JObject();

               // Each part becomes one row, keyed by the setup id and the part's new id, holding
               // the part as compact JSON. The delta maps each id from null to the full part, so
               // listeners see the whole setup as newly added.
               foreach (var part in setup)
               {
                  Database.SqlExec("tsd_setups",
                        "INSERT INTO \"%s\" (db_name, id, content, added) VALUES (@a, @b, @c, @d)",
                        setupId, ((JObject)part)["id"].ToString(), part.ToString(Formatting.None), dateString);
                  oldTokens[((JObject)part)["id"].ToString()] = JValue.CreateNull();
                  newTokens[((JObject)part)["id"].ToString()] = (JObject)part;
               }

               // raise comet event required for tracking deletion.
               string _delta_cevent = "#tracked_db_delta";
               var deltaBody = new JObject(
                  new JProperty("schema", "setups"),
                  new JProperty("db", setupId),
                  new JProperty("source_session_key", request.QueryString["session_key"]),
                  new JProperty("description", "Import " + filename),
                  new JProperty("old", oldTokens),
                  new JProperty("new", newTokens));
               // The payload is a JSON array holding one pair of event name and delta body, built
               // by string concatenation around the compact body.
               this.System.RaiseCometEvent("[[\"" + _delta_cevent + "\", " + deltaBody.ToString(Formatting.None) + "]]");

               // New devices are added only after every row is written and the event is raised.
               if (newDevices.Count > 0)
                  this.System.AddDevicesThreadSafe(newDevices);

               // The import always reports that no migration was needed.
               return new JObject(
                  new JProperty("setup_id", setupId),
                  new JProperty("migration_result", "No migration required")
               );
            }
         }
      }

      /// <summary>
      /// Returns a new array with summary parts first and the rest in sort_order. Each part's
      /// sort_order is then rewritten to its position. For example, summary, A(5), B(none), C(2)
      /// becomes summary 0, C 1, A 2, B 3. Every entry is cast to JObject, so a non-object entry
      /// throws.
      /// </summary>
      private static JArray SetupSpecUserOrder(JArray setup)
      {
         var parts = new List<JObject>();

         for (int i = 0; i < setup.Count; i++)
            parts.Add((JObject)setup[i]);

         // A stable sort, so parts that compare equal keep their order in the file.
         parts = parts.OrderBy(part => part, _comparer).ToList();

         setup = new JArray();
         for (int i = 0; i < parts.Count; i++)
         {
            var part = parts[i];
            part["sort_order"] = new JValue(i);
            setup.Add(part);
         }
         return setup;
      }

      /// <summary>
      /// Given a start point, returns a unique test name.
      /// </summary>
      private string GetUniqueName(string name)
      {
         // Collects the test_name of every summary row not marked deleted, across all saved
         // setups, so the new name differs from all of them.
         var savedNames = new Dictionary<string, bool>();
         var sqlRows = Database.SqlExec("tsd_setups", "SELECT content FROM \"%s\" WHERE id = @a AND deleted = ''", "summary");
         foreach (var _rec in sqlRows)
         {
            var rec = (JObject)_rec;
            var content = (JObject)JObject.Parse(rec["content"].ToString());
            if (content.Property("test_name") != null)
            {
               var n = content["test_name"].ToString();
               savedNames[n] = true;
            }
         }

         var testName = name;
         // Tries the bare name first, then name_001, name_002 and so on, stopping at the first
         // unused one. The suffix is padded to three digits, so past 999 it simply grows longer.
         for (int i = 0; ; i++)
         {
            testName = name;
            if (i > 0) testName += string.Format("_{0:000}", i);
            if (!savedNames.ContainsKey(testName)) break;
         }

         return testName;
      }
   }
}
