/*
 * Converts the bytes of a DBC CAN database into a JSON array of records, one summary record
 * followed by one record per exported signal, and returns it as compact text. Translate first
 * scans the text for the VERSION, BO_ and SG_ keywords and stops with an error notice if any is
 * missing. It then feeds every line through parse_line, which fills node, message, signal and
 * attribute tables held in locals shared by all the nested functions. Nodes carrying CCP or XCP
 * attributes become station entries in the summary and register a key for their DTO message, which
 * ExportMessage later stamps onto that message's signals, so the node pass must come before the
 * message pass. Bad messages or signals are logged and skipped, doubtful ones are exported with a
 * warning, and at the end names may be de-duplicated, records are sorted and a notice reports
 * whether warnings occurred.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Quatezo.Emulator.CAN
{
    /// <summary>
    /// Holds no state between calls: every table a translation uses lives in locals of Translate,
    /// and the static members are the regexes and helpers those locals rely on.
    /// </summary>
    public static class VectorCanTranslator
    {
        /// <summary>
        /// Returns the JSON array text, or null when the input fails the keyword pre-scan or a
        /// CCP/XCP node is rejected; the second case only logs a warning, with no error notice. str
        /// holds the raw file bytes and is read twice, once for the pre-scan and once for the real
        /// parse. filename supplies only the report name, without directory or extension.
        /// use_extended_names prefixes each signal name with its message name and turns off
        /// duplicate renaming.
        /// </summary>
        public static string Translate(EmulatedSystem system, ArmadaDatabase database, LogDatabase logDatabase, string filename, byte[] str, bool use_extended_names)
        {
            // This logger collects warnings and the final status line; the fail helper below
            // writes to the system log directly instead.
            LogDatabase.Logger log = logDatabase.CreateLogger("dbc2sxr");

            // Used only by the pre-scan: logs an error, raises an error notice and returns null so
            // the caller can write return fail(...).
            Func<string, string> fail = delegate (string message)
            {
                logDatabase.Log("syslog.user", "err", "dbc2sxr: " + message );
                system.SysNotify_Error("DBC Import Failed", message);
                return null;
            };

            // Pre-scan to verify we can convert it...

            bool ok_version = false, ok_BO_ = false, ok_SG_ = false;
            string dbc_line;
            // The scan stops as soon as all three keywords have been seen, or at end of input.
            // Contains matches anywhere in a line, so a keyword inside any other text on the line
            // also counts.
            using (StreamReader reader = new StreamReader(new MemoryStream(str), new RawEncoding()))
            {
                do
                {
                    dbc_line = reader.ReadLine();
                    if (dbc_line == null)
                        break;

                    if (dbc_line.Contains("VERSION"))
                        ok_version = true;
                    if (dbc_line.Contains("BO_"))
                        ok_BO_ = true;
                    if (dbc_line.Contains("SG_"))
                        ok_SG_ = true;
                } while (!(ok_version && ok_BO_ && ok_SG_));
            }
            // Reached either after all three keywords were found or at end of input; only the
            // first case passes.
            if (!(ok_version && ok_BO_ && ok_SG_))
                return fail("File does not appear to be a DBC file");

            // These tables are filled by parse_line and read by the attribute accessors and the
            // export code; they are created just before the second pass over the input.
            Dictionary<string, Node> nodes_by_name;
            // The last message seen on a BO_ line; SG_ lines attach to it, so signals must follow
            // their message in the file.
            Message current_message = null;
            Dictionary<string, Message> messages_by_name;
            Dictionary<uint, Message> messages_by_id;
            Dictionary<string, Attribute> node_attributes, message_attributes, signal_attributes, global_attributes;

            // Read from the system preferences further down and used only when use_extended_names
            // is on.
            string message_name_delimiter;  // Default to "::"

            // Values assigned to global attributes by BA_ lines that name no object, keyed by
            // attribute name.
            Dictionary<string, object> db_attributes;
            // Set by warning and rejected; decides which notice is raised at the end.
            bool warnings = false;

            // Identity scaling, slope 1 and intercept 0, built once and placed in every signal
            // record; the real scale and offset travel in db_scale and db_offset.
            JObject CALIBRATION;

            // Maps a DTO message ID to the station key of its CCP/XCP node; filled by the node
            // pass and read by ExportMessage.
            Dictionary<uint, string> dto_keys;

            // Output records in build order: the summary first, then signals as they are exported;
            // sorted before serialising.
            List<JObject> sxr;

            Action<string> warning = (string message) =>
            {
                log.Log("warning", "{0}", message);
                warnings = true;
            };

            // Logs why an item was dropped and returns null, so callers can return its result
            // directly. The item is named through INamedThing when it implements it, otherwise by
            // ToString.
            Func<string, object, string, string> rejected = (string kind, object objx, string description) =>
            {
                log.Log("warning", "{0} {1} REJECTED: {2}", kind, (objx as INamedThing)?.Name ?? objx.ToString(), description);
                warnings = true;
                return null;
            };

            // Thin wrappers that fix the kind label for messages and signals.
            Func<Message, string, string> rejected_message = (Message message, string description) =>
            {
                return rejected("Message", message, description);
            };

            Func<Signal, string, string> rejected_signal = (Signal signal, string description) =>
            {
                return rejected("Signal", signal, description);
            };

            // Classifies one line by testing the patterns in a fixed order and acting on the first
            // match; lines that match none are ignored, and the result is always 0. Order matters
            // where patterns overlap: the catch-all global BA_ form is tried only after the BO_,
            // SG_ and BU_ forms, whose lines it would otherwise absorb.
            int parse_line(string line)
            {
                Match match;
                if ((match = NODE_DEF_REGEX.Match(line)).Success)
                {
                    // The node list is split on spaces and tabs; a repeated name replaces the
                    // earlier Node together with any attributes it held.
                    foreach (var name in match.Groups[1].Value.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        nodes_by_name[name] = new Node { name = name };
                    }
                    return 0;
                }

                if ((match = MSG_DEF_REGEX.Match(line)).Success)
                {
                    // Both indexes are updated; a later BO_ with the same ID or name replaces the
                    // earlier entry, and the signals that follow go to the new message.
                    current_message = new Message
                    {
                        id = (uint)ToNumber(match.Groups[1].Value),
                        name = match.Groups[2].Value,
                        dlc = (int)ToNumber(match.Groups[3].Value)
                    };
                    messages_by_name[current_message.name] = current_message;
                    messages_by_id[current_message.id] = current_message;
                    return 0;
                }

                // A signal line seen before any BO_ line is ignored. Byte-order digit 1 means
                // little-endian and anything else big; a '-' marks the value as signed. Numeric
                // fields that do not parse become 0.0.
                if ((match = SIGNAL_DEF_REGEX.Match(line)).Success && current_message != null)
                {
                    Signal signal = new Signal
                    {
                        name = match.Groups[1].Value,
                        start_bit = (int)ToNumber(match.Groups[3].Value),
                        bit_length = (int)ToNumber(match.Groups[4].Value),
                        endianness = match.Groups[5].Value == "1" ? "little" : "big",
                        is_signed = match.Groups[6].Value == "-",
                        scale = ToDouble(match.Groups[7].Value),
                        offset = ToDouble(match.Groups[8].Value),
                        minimum = ToDouble(match.Groups[9].Value),
                        maximum = ToDouble(match.Groups[10].Value),
                        unit_string = match.Groups[11].Value,
                        sender_name = match.Groups[12].Value,
                        message = current_message
                    };

                    // Group 2 is empty for a plain signal, "M" for the message's multiplexor, or
                    // "m" plus a number for a signal valid only when the multiplexor holds that
                    // number, so "m3" gives multiplexor_value 3. An "m" form whose rest does not
                    // parse leaves the value null, and the signal exports as a plain one.
                    string multiplexor = match.Groups[2].Value;
                    if (multiplexor == "M")
                    {
                        current_message.multiplexor = signal;
                    }
                    else
                    {
                        if (multiplexor.StartsWith("m") && double.TryParse(multiplexor.Substring(1), out double value))
                        {
                            signal.multiplexor_value = value;
                        }
                    }

                    // Signals are keyed by name within their message; a repeated name replaces the
                    // earlier signal.
                    current_message.signals[signal.name] = signal;
                    return 0;
                }

                // Object-scoped attribute definition, such as BA_DEF_ BO_ "Name" ENUM "A","B";
                // whose choices are the quoted strings in order, so an assigned value of 1 later
                // maps to "B". An object kind other than BU_, BO_ or SG_ is matched but stored
                // nowhere.
                if ((match = ATTR_DEF_REGEX.Match(line)).Success)
                {
                    string applies_to = match.Groups[1].Value;
                    string name = match.Groups[2].Value;
                    var attribute = new Attribute
                    {
                        type = match.Groups[3].Value
                    };

                    if (attribute.type == "ENUM")
                    {
                        attribute.choices = new List<string>();
                        foreach (Match match2 in QUOTED_REGEX.Matches(match.Groups[4].Value))
                        {
                            attribute.choices.Add(match2.Groups[1].Value);
                        }
                    }

                    if (applies_to == "BU_")
                    {
                        node_attributes[name] = attribute;
                    }
                    if (applies_to == "BO_")
                    {
                        message_attributes[name] = attribute;
                    }
                    if (applies_to == "SG_")
                    {
                        signal_attributes[name] = attribute;
                    }

                    return 0;
                }

                // A definition that names no object kind is stored as a global attribute.
                if ((match = ATTR_GLOB_DEF_REGEX.Match(line)).Success)
                {
                    string name = match.Groups[1].Value;
                    var attribute = new Attribute
                    {
                        type = match.Groups[2].Value
                    };

                    if (attribute.type == "ENUM")
                    {
                        attribute.choices = new List<string>();
                        foreach (Match match2 in QUOTED_REGEX.Matches(match.Groups[3].Value))
                        {
                            attribute.choices.Add(match2.Groups[1].Value);
                        }
                    }

                    global_attributes[name] = attribute;
                    return 0;
                }

                // A default is applied to every table that defines the name, so one BA_DEF_DEF_
                // line can set defaults for a node, message, signal and global attribute of the
                // same name. INT defaults go through ToNumber, so text that is not a whole number
                // becomes 0; every other type, ENUM included, keeps its text with one pair of
                // surrounding quotes removed. A default that comes before its definition is
                // dropped.
                if ((match = MSG_ATTR_DEFAULT_REGEX.Match(line)).Success)
                {
                    string name = match.Groups[1].Value;
                    string value = match.Groups[2].Value;
                    if (message_attributes.TryGetValue(name, out var attribute))
                    {
                        if (attribute.type == "INT")
                        {
                            attribute.@default = (int)ToNumber(value);
                        }
                        else
                        {
                            attribute.@default = UNQUOTE_REGEX.Replace(value, "$1");
                        }
                    }
                    if (signal_attributes.TryGetValue(name, out attribute))
                    {
                        if (attribute.type == "INT")
                        {
                            attribute.@default = (int)ToNumber(value);
                        }
                        else
                        {
                            attribute.@default = UNQUOTE_REGEX.Replace(value, "$1");
                        }
                    }
                    if (node_attributes.TryGetValue(name, out attribute))
                    {
                        if (attribute.type == "INT")
                        {
                            attribute.@default = (int)ToNumber(value);
                        }
                        else
                        {
                            attribute.@default = UNQUOTE_REGEX.Replace(value, "$1");
                        }
                    }
                    if (global_attributes.TryGetValue(name, out attribute))
                    {
                        if (attribute.type == "INT")
                        {
                            attribute.@default = (int)ToNumber(value);
                        }
                        else
                        {
                            attribute.@default = UNQUOTE_REGEX.Replace(value, "$1");
                        }
                    }

                    return 0;
                }

                // The assignment is kept only if the message and the attribute definition were
                // already seen. An ENUM value is stored as the choice text when it is a valid
                // index and as the raw text otherwise: with choices A, B, C the value 2 gives "C"
                // and 7 stays "7".
                if ((match = MSG_ATTR_ASSIGN_REGEX.Match(line)).Success)
                {
                    string name = match.Groups[1].Value;
                    uint message_id = (uint)ToNumber(match.Groups[2].Value);
                    string value = match.Groups[3].Value;
                    if (messages_by_id.TryGetValue(message_id, out var message) &&
                        message_attributes.TryGetValue(name, out var attribute))
                    {
                        if (attribute.type == "INT")
                        {
                            message.attributes[name] = (int)ToNumber(value);
                        }
                        else if (attribute.type == "ENUM")
                        {
                            if (int.TryParse(value, out int i) && i >= 0 && i < attribute.choices.Count)
                            {
                                message.attributes[name] = attribute.choices[i];
                            }
                            else
                            {
                                message.attributes[name] = value;
                            }
                        }
                        else
                        {
                            message.attributes[name] = UNQUOTE_REGEX.Replace(value, "$1");
                        }
                    }
                    return 0;
                }

                // The message, its signal and the signal attribute definition must all exist
                // already; values convert by the same INT, ENUM and other rules as message
                // assignments.
                if ((match = SIGNAL_ATTR_ASSIGN_REGEX.Match(line)).Success)
                {
                    string name = match.Groups[1].Value;
                    uint message_id = (uint)ToNumber(match.Groups[2].Value);
                    string signal_name = match.Groups[3].Value;
                    string value = match.Groups[4].Value;
                    Message message;
                    Signal signal;
                    if (messages_by_id.TryGetValue(message_id, out message) &&
                        signal_attributes.TryGetValue(name, out var attribute) &&
                        message.signals.TryGetValue(signal_name, out signal))
                    {
                        if (attribute.type == "INT")
                        {
                            signal.attributes[name] = (int)ToNumber(value);
                        }
                        else if (attribute.type == "ENUM")
                        {
                            if (int.TryParse(value, out int i) && i >= 0 && i < attribute.choices.Count)
                            {
                                signal.attributes[name] = attribute.choices[i];
                            }
                            else
                            {
                                signal.attributes[name] = value;
                            }
                        }
                        else
                        {
                            signal.attributes[name] = UNQUOTE_REGEX.Replace(value, "$1");
                        }
                    }
                    return 0;
                }

                // Node assignment, looked up by node name, with the same conversion rules.
                if ((match = NODE_ATTR_ASSIGN_REGEX.Match(line)).Success)
                {
                    string name = match.Groups[1].Value;
                    string node_name = match.Groups[2].Value;
                    string value = match.Groups[3].Value;
                    if (nodes_by_name.TryGetValue(node_name, out var node) &&
                        node_attributes.TryGetValue(name, out var attribute))
                    {
                        if (attribute.type == "INT")
                        {
                            node.attributes[name] = (int)ToNumber(value);
                        }
                        else if (attribute.type == "ENUM")
                        {
                            if (int.TryParse(value, out int i) && i >= 0 && i < attribute.choices.Count)
                            {
                                node.attributes[name] = attribute.choices[i];
                            }
                            else
                            {
                                node.attributes[name] = value;
                            }
                        }
                        else
                        {
                            node.attributes[name] = UNQUOTE_REGEX.Replace(value, "$1");
                        }
                    }
                    return 0;
                }

                // Global assignment. It must stay after the three object forms above, because this
                // pattern also matches their lines and would store them as global values.
                if ((match = GLOB_ATTR_ASSIGN_REGEX.Match(line)).Success)
                {
                    string name = match.Groups[1].Value;
                    string value = match.Groups[2].Value;
                    if (global_attributes.TryGetValue(name, out var attribute))
                    {
                        if (attribute.type == "INT")
                        {
                            db_attributes[name] = (int)ToNumber(value);
                        }
                        else if (attribute.type == "ENUM")
                        {
                            if (int.TryParse(value, out int i) && i >= 0 && i < attribute.choices.Count)
                            {
                                db_attributes[name] = attribute.choices[i];
                            }
                            else
                            {
                                db_attributes[name] = value;
                            }
                        }
                        else
                        {
                            db_attributes[name] = UNQUOTE_REGEX.Replace(value, "$1");
                        }
                    }
                    return 0;
                }

                // Records a type code on an existing signal; ExportMessage accepts codes 0, 1 and
                // 2 and rejects any other code.
                if ((match = SIG_VALTYPE_REGEX.Match(line)).Success)
                {
                    uint message_id = (uint)ToNumber(match.Groups[1].Value);
                    string signal_name = match.Groups[2].Value;
                    int type = (int)ToNumber(match.Groups[3].Value);
                    Message message;
                    Signal signal;
                    if (messages_by_id.TryGetValue(message_id, out message) &&
                        message.signals.TryGetValue(signal_name, out signal))
                    {
                        signal.extended_type = type;
                    }
                }

                return 0;
            }

            // The four accessors share one rule: null if the attribute was never defined for that
            // kind, else the assigned value as text, else the default as text unless no_default is
            // set. no_default lets callers test whether a value was explicitly assigned, as the
            // CCP detection does.
            string global_attribute(string name, bool no_default = false)
            {
                if (!global_attributes.TryGetValue(name, out var attribute))
                    return null;
                if (db_attributes.TryGetValue(name, out var value))
                    return value.ToString();
                if (!no_default)
                    return attribute.@default?.ToString();
                return null;
            }

            string node_attribute(Node node, string name, bool no_default = false)
            {
                if (!node_attributes.TryGetValue(name, out var attribute))
                    return null;
                if (node.attributes.TryGetValue(name, out var value))
                    return value.ToString();
                if (!no_default)
                    return attribute.@default?.ToString();
                return null;
            }

            string message_attribute(Message message, string name, bool no_default = false)
            {
                if (!message_attributes.TryGetValue(name, out var attribute))
                    return null;
                if (message.attributes.TryGetValue(name, out var value))
                    return value.ToString();
                if (!no_default)
                    return attribute.@default?.ToString();
                return null;
            }

            string signal_attribute(Signal signal, string name, bool no_default = false)
            {
                if (!signal_attributes.TryGetValue(name, out var attribute))
                    return null;
                if (signal.attributes.TryGetValue(name, out var value))
                    return value.ToString();
                if (!no_default)
                    return attribute.@default?.ToString();
                return null;
            }

            // Create the database...

            using (StreamReader reader = new StreamReader(new MemoryStream(str), new RawEncoding()))
            {
                // Fresh tables for the real parse; every nested function above reads them, so they
                // must exist before the first parse_line call.
                nodes_by_name = new Dictionary<string, Node>();
                current_message = null;
                messages_by_name = new Dictionary<string, Message>();
                messages_by_id = new Dictionary<uint, Message>();
                message_attributes = new Dictionary<string, Attribute>();
                signal_attributes = new Dictionary<string, Attribute>();
                node_attributes = new Dictionary<string, Attribute>();
                global_attributes = new Dictionary<string, Attribute>();
                db_attributes = new Dictionary<string, object>();

                do
                {
                    dbc_line = reader.ReadLine();
                    if (dbc_line == null)
                        break;

                    // The result of parse_line is ignored, and every line is parsed.
                    parse_line(dbc_line);
                } while (true);
            }

            // Create SXR...

            string report_name = Path.GetFileNameWithoutExtension(filename);

            // The summary record; bus_type is null when the file defines no BusType attribute.
            var result = new JObject
            {
                {"category", "summary"},
                {"database", "can"},
                {"id", "summary"},
                {"test_name", report_name},
                {"test_title", report_name},
                {"supports_mode_dependent_signals", true},
                {"supports_signal_names", true},
                {"bus_type", global_attribute("BusType")}
            };

            // Reads the stored system preferences for the delimiter between message and signal
            // names; a null or empty result or a missing key keeps the default "::".
            var smgr = database.SqlExec("tsd_users", "SELECT content FROM tsd_users WHERE db_name = 'system' AND id = 'preferences' AND deleted = ''", new string[] { });
            message_name_delimiter = "::";
            if (smgr != null && smgr.Count > 0)
            {
                if (smgr[0] is JObject jobject)
                {
                    if (jobject["system"]?["message_name_delimiter"] != null)
                    {
                        message_name_delimiter = ((JObject)smgr[0])["system"]["message_name_delimiter"].Value<string>();
                    }
                }
            }
            // The summary tells consumers that signal names carry the message prefix and which
            // delimiter separates them.
            if (use_extended_names)
            {
                result["message_signal_name"] = true;
                result["signal_delimiter"] = message_name_delimiter;
            }

            sxr = new List<JObject>() { result };

            CALIBRATION = new JObject
            {
                {"purpose", "sensor_scaling"},
                {"mode", "defined_slope_intercept"},
                {"slope", 1.0},
                {"intercept", 0.0},
                {"applied",true}
            };

            dto_keys = new Dictionary<uint, string>();

            // Only nodes with an assigned CCP_ADR or XCP_REVISION count as CCP/XCP stations;
            // defaults alone do not. Any rejection inside this loop returns null from Translate
            // and ends the whole import.
            foreach (var node in nodes_by_name.Values)
            {
                if (node_attribute(node, "CCP_ADR", true) != null || node_attribute(node, "XCP_REVISION", true) != null)
                {
                    if (node_attribute(node, "CCP_CROID", true) == null)
                        return rejected("CCP Node", node, "Missing required CCP/XCP attributes");

                    // CCP_CROID was checked above to be assigned, so its default plays no part
                    // here; text that is not an unsigned integer leaves cro at 0.
                    uint.TryParse(node_attribute(node, "CCP_CROID"), out uint cro);

                    //  Locate the DTO message
                    uint dto = 0;
                    string ccp_data = "";
                    // The search covers every message in the file, not only those tied to this
                    // node, and exactly one of them may carry CCP_DATA0 or XCP_DATA0. That
                    // message's CCP_DATAn or XCP_DATAn values are joined in lower case from n = 0
                    // up to the first missing or blank one, so "AB" and "Cd" give "abcd".
                    foreach (var message in messages_by_id.Values)
                    {
                        if ((message_attribute(message, "CCP_DATA0", true) ?? message_attribute(message, "XCP_DATA0", true)) != null)
                        {
                            if (dto != 0)
                                return rejected("CCP/XCP Node", node, "CCP/XCP node has more than one DTO defined");

                            dto = message.id;

                            int j = 0;
                            do
                            {
                                string ccp_data_x = (message_attribute(message, "CCP_DATA" + j.ToString(), true) ??
                                    message_attribute(message, "XCP_DATA" + j.ToString(), true));
                                if ((string.IsNullOrWhiteSpace(ccp_data_x)))
                                    break;

                                ccp_data += ccp_data_x.ToLowerInvariant();
                                j++;
                            } while (true);
                        }
                    }

                    // 0 marks "not found", so a DTO message whose ID is 0 is also treated as
                    // missing.
                    if (dto == 0)
                        return rejected("CCP/XCP Node", node, "Can't find DTO message ID");

                    string protection_status = node_attribute(node, "CCP_RESOURCE_PROTECTION_STATUS", true) ??
                        node_attribute(node, "XCP_RESOURCE_PROTECTION_STATUS", true) ?? "0";

                    // The low bit of the protection status decides unlocking: "3" gives true, "2"
                    // gives false, and text that is not an unsigned integer gives false.
                    bool requires_unlock = uint.TryParse(protection_status, out uint ui) && (ui % 2 == 1);

                    //  This is used in the CCP seed and key calc function; however eDAQLink's get_seed function doesn't
                    //      do what our seed/key DLLs require, so we instead return the known station key itself.

                    uint _comp_id = cro + 0x2F + dto + 0x2F;

                    // Worked example: cro 1536 and dto 1537 give 1536 + 47 + 1537 + 47 = 3167, so
                    // the key is the MD5 hex of "3167" followed by ccp_data. The sum is unsigned
                    // and wraps on overflow.
                    string key = MD5_Sumhexa(_comp_id.ToString() + ccp_data);

                    // ExportMessage tags every signal of this DTO message with this key.
                    dto_keys[dto] = key;

                    // ToNumber falls back to the given default, or 0, when an attribute is missing
                    // or not a whole number, so a missing CCP_CMD_TIMEOUT gives 2000.
                    // start_stop_all is true only when the value is exactly 1.
                    var node_def = new JObject
                    {
                        {"cro", cro},
                        {"dto", dto},
                        {"station_address", ToNumber(node_attribute(node, "CCP_ADR"))},
                        {"requires_unlock", requires_unlock},
                        {"timeout", ToNumber(node_attribute(node, "CCP_TIMEOUT"))},
                        {"command_timeout", ToNumber(node_attribute(node, "CCP_CMD_TIMEOUT"), 2000)},
                        {"version", node_attribute(node, "CCP_VERSION", true) ?? "0201"},
                        {"xcp_revision", node_attribute(node, "XCP_REVISION", true)},
                        {"initial_delay", ToNumber(node_attribute(node, "CCP_INITIAL_DELAY"), 2000)},
                        {"connect_retry_delay", ToNumber(node_attribute(node, "CONNECT_RETRY_DELAY"), 2000)},
                        {"connect_retry_limit", ToNumber(node_attribute(node, "CONNECT_RETRY_LIMIT"), 100)},
                        {"byte_order", node_attribute(node, "CCP_BYTEORDER", true) ?? "INTEL" },
                        {"start_stop_all", ToNumber(node_attribute(node, "START_STOP_ALL_SUPPORTED"))==1},
                        {"protection_status", protection_status },
                        {"ccp_data", ccp_data }
                    };

                    // The stations object is created on first use and keyed by station key;
                    // JObject.Add throws if two nodes produce the same key.
                    if(!result.TryGetValue("ccp_stations", out var ccp_stations))
                        result.Add("ccp_stations", ccp_stations = new JObject());
                    ((JObject)ccp_stations).Add(key, node_def);
                }
            }

            // Appends one record to sxr for each acceptable signal of the message and always
            // returns null; its result exists only to drive the Select below. A rejection here
            // skips just that message or signal, and the import continues.
            string ExportMessage(Message message)
            {
                //  Calculate message ID and mask fields based on DBC information and vFrameFormat
                //      attribute in CANoe files.  For compatibility with the old ASG files, and because
                //      the CAN_RX must not contain the JD or PF fields of the ID, we mask off certain bits.

                uint db_msg_mask = 0xFFFFFFFF;
                uint db_msg_id = message.id;

                // A DLC outside 0..64 drops the whole message with all its signals.
                if (message.dlc > 64 || message.dlc < 0)
                    return rejected_message(message, "Invalid message ID " + message.id);

                // Example: ID 0x18FEF1FE with VFrameFormat J1939PG has low byte 0xFE, so the
                // stored ID becomes 0x18FEF100 with mask 0xFFFFFF00. All other IDs keep the full
                // mask.
                if (message_attribute(message, "VFrameFormat") == "J1939PG" && (db_msg_id & 0xFF) == 0xFE)
                {
                    //  Extended 29-bit messages have an additional 3-bit priority and address pair for every
                    //      signal; we mask these off in the database to make matching easier.
                    db_msg_mask = 0xFFFFFF00;
                    db_msg_id &= db_msg_mask;
                }

                // Select is lazy; the trailing Count() is what makes the lambda run once per
                // signal.
                message.signals.Values.Select(signal =>
                {
                    //  Get the endianness of the bit position.  SMU uses the "Motorola backwards"
                    //      notation, so we convert the bit position to match how we parse CAN messages.

                    int i = signal.start_bit % 8;
                    int b = (signal.start_bit - i) / 8;

                    // Example: start_bit 11 is bit 3 of byte 1, and big-endian flips it to bit 4,
                    // so max_bit_pos is 12. The result only feeds the range check below;
                    // db_bit_start still carries the DBC start bit.
                    if (signal.endianness == "big")
                        i = 7 - i;

                    int max_bit_pos = (b * 8) + i;

                    // Rejects a zero length or a field that would run past 512 bits, the 64-byte
                    // maximum payload; position 500 with length 16, for example, is rejected.
                    if (signal.bit_length == 0 || signal.bit_length + max_bit_pos > 64 * 8)
                        return rejected_signal(signal, "Invalid bit position/length " + signal.start_bit + "/" + signal.bit_length);

                    //  These are our extensions to the DBC format:

                    uint db_mask_override = db_msg_mask;

                    // A non-empty mask attribute replaces the message mask for this signal only.
                    // It is read as a decimal whole number, and text that is not one gives mask 0.
                    string msg_id_and = signal_attribute(signal, "BELROFEN_SIGNAL_MESSAGE_ID_MASK");
                    if (msg_id_and != null && msg_id_and != "")
                        db_mask_override = (uint)ToNumber(msg_id_and);

                    // Falls back to the signal name when the attribute is undefined, or when it is
                    // defined with neither a value nor a default.
                    string description = signal_attribute(signal, "BELROFEN_SIGNAL_DESCRIPTION") ?? signal.name;

                    // Create the CX23R signal

                    var new_signal = new JObject
                    {
                        {"db_msg_id", "0x" + db_msg_id.ToString("X8")},
                        {"db_msg_mask", "0x" + db_mask_override.ToString("X8")},
                        {"db_units", signal.unit_string},
                        {"db_bit_length", signal.bit_length},
                        {"db_bit_start", signal.start_bit},
                        {"db_scale", signal.scale},
                        {"db_offset", signal.offset},
                        {"db_min", signal.minimum},
                        {"db_max", signal.maximum},
                        {"name", signal.name},                // The SMU CAN library wants the name of the signal; we add the message name for extended name support
                        {"signal_name", signal.name},         //  Imported conversions use this to map signal names
                        {"message_name", message.name},
                        {"data_type", "message_float64"},
                        {"calibration", CALIBRATION},
                        {"category", "source/seldavik_cx23r/can"},
                        {"description", description},
                        {"db_msg_bytes", message.dlc},
                        {"frame_format", message_attribute(message, "VFrameFormat") }
                    };

                    if (use_extended_names)
                    {
                        //  In messages with many devices (like a truck), if the message_name is common
                        //      between the devices, the GUI has a hard time distinguishing them, so we
                        //      prepend the message name to the signal in the UI's database...

                        new_signal["name"] = message.name + message_name_delimiter + signal.name;
                    }

                    string station_key;
                    // This is a reference comparison, so only the signal object recorded from the
                    // "M" line is the multiplexor. A floating-point type or non-identity scaling
                    // draws a warning, but the signal is still exported.
                    if (signal == message.multiplexor)
                    {
                        new_signal["db_mode_multiplexor"] = true;

                        if (signal.extended_type == 1 || signal.scale != 1 || signal.offset != 0)
                        {
                            warning(string.Format("Multiplexor signal name \"{0}\" is not an integral value (floating-point type or integer type with scale != 1 or offset != 0)",
                                signal.name));
                        }
                    }
                    else
                    {
                        // The mode fields copy the multiplexor's position, length and format so
                        // the consumer can decode the selector before this signal.
                        if (signal.multiplexor_value != null)
                        {
                            // An "mN" signal in a message with no "M" signal is rejected.
                            if (signal.message.multiplexor == null)
                                return rejected_signal(signal, "Cannot find multiplexor signal");

                            var multiplexor = signal.message.multiplexor;

                            new_signal["db_mode_start"] = multiplexor.start_bit;
                            new_signal["db_mode_length"] = multiplexor.bit_length;
                            new_signal["db_mode_value"] = signal.multiplexor_value;

                            if (multiplexor.endianness == "little")
                                new_signal["db_mode_format"] = multiplexor.is_signed ? "SLSB" : "ULSB";
                            else
                                new_signal["db_mode_format"] = multiplexor.is_signed ? "SMSB" : "UMSB";

                            // Example: an unsigned 4-bit multiplexor allows 0..15, so m16 or m2.5
                            // draws a warning; the signal is exported either way.
                            var limits = RawLimits(multiplexor);

                            if (signal.multiplexor_value != Math.Floor((double)signal.multiplexor_value) ||
                                signal.multiplexor_value < 0 || (decimal)signal.multiplexor_value > limits.Item2)
                            {
                                warning(string.Format("Multiplexed signal name \"{0}\" is not an integer value within the range of values permitted by the multiplexor signal \"{1}\"",
                                    signal.name, multiplexor.name));
                            }
                        }
                    }

                    // Signals of a CCP/XCP DTO message carry their station's key.
                    if (dto_keys.TryGetValue(message.id, out station_key))
                        new_signal["ccp_station_key"] = station_key;

                    // Format code: first letter S or U for signed or unsigned, then LSB or MSB for
                    // little- or big-endian.
                    if (signal.endianness == "little")
                        new_signal["db_data_format"] = signal.is_signed ? "SLSB" : "ULSB";
                    else
                        new_signal["db_data_format"] = signal.is_signed ? "SMSB" : "UMSB";

                    //  Extended data types

                    if (signal.extended_type == 1 || signal.extended_type == 2)
                    {
                        // Type 1 needs 32 bits and type 2 needs 64. A mismatched length of 32 or
                        // 64 is coerced to the matching type with a warning, so type 1 on a 64-bit
                        // field becomes type 2; any other length rejects the signal.
                        if (signal.bit_length != 32 * signal.extended_type)
                        {
                            if (signal.bit_length == 32 || signal.bit_length == 64)
                            {
                                warning(string.Format("Signal name \"{0}\" bit length {1} does not match extended signal type {2}; coerced",
                                    signal.name, signal.bit_length, signal.extended_type));
                                signal.extended_type = signal.bit_length / 32;
                            }
                            else
                            {
                                return rejected_signal(signal, "Invalid bit length " + signal.bit_length + " for a floating-point value");
                            }
                        }
                        // Floating point replaces the sign letter with F, so SLSB becomes FLSB and
                        // UMSB becomes FMSB.
                        new_signal["db_data_format"] = "F" + new_signal["db_data_format"].Value<string>().Substring(1);
                    }
                    else if (signal.extended_type != 0)
                    {
                        return rejected_signal(signal, "Unknown extended signal type " + signal.extended_type);
                    }

                    // An empty or inverted range such as [0|0] is replaced. Floats get ±1e9, and
                    // integers get their raw limits scaled, so unsigned 8-bit with scale 0.5 and
                    // offset -10 gives [-10, 117.5]. The original values are read first for the
                    // warning text.
                    if (signal.minimum >= signal.maximum)
                    {
                        double _min = new_signal["db_min"].Value<double>();
                        double _max = new_signal["db_max"].Value<double>();
                        if (new_signal["db_data_format"].Value<string>() == "FMSB" || new_signal["db_data_format"].Value<string>() == "FLSB")
                        {
                            new_signal["db_min"] = -1e9;
                            new_signal["db_max"] = 1e9;
                        }
                        else
                        {
                            var limits2 = RawLimits(signal);

                            new_signal["db_min"] = limits2.Item1 * (decimal)signal.scale + (decimal)signal.offset;
                            new_signal["db_max"] = limits2.Item2 * (decimal)signal.scale + (decimal)signal.offset;
                        }

                        warning(string.Format("Signal name \"{0}\" minimum/maximum range [{1},{2}] are invalid; coerced to [{3},{4}]",
                            new_signal["name"], _min, _max, new_signal["db_min"], new_signal["db_max"]));
                    }

                    // Raw all-ones value for the signal's magnitude bits: a signed field drops its
                    // sign bit, so a signed 8-bit signal gives 0x7F and an unsigned one gives
                    // 0xFF. A shift by 64 would wrap to zero, so 64 magnitude bits are all ones.
                    int magnitude_bits = signal.bit_length - (signal.is_signed ? 1 : 0);
                    ulong mask = magnitude_bits == 64 ? ulong.MaxValue : (ulong)((1L << magnitude_bits) - 1);
                    // The invalid-data value comes from the attribute when one is set, is 1e15 for
                    // floating-point types, and is otherwise derived from mask. With scale 1 and
                    // offset 0: unsigned 8-bit gives 255, signed 16-bit gives 32767, and unsigned
                    // 12-bit, which is not byte-sized, gives 4096.
                    string invalid_value_string = signal_attribute(signal, "BELROFEN_SIGNAL_INVALID_DATA_VALUE");
                    if (invalid_value_string != null && invalid_value_string != "")
                    {
                        new_signal["invalid_data_output_value"] = ToDouble(invalid_value_string);
                    }
                    else if (signal.extended_type != 0)
                    {
                        new_signal["invalid_data_output_value"] = 1e15;
                    }
                    else if (new[] { 8, 16, 32, 64 }.Contains(signal.bit_length))
                    {
                        new_signal["invalid_data_output_value"] = mask * (decimal)signal.scale + (decimal)signal.offset;
                    }
                    else
                    {
                        new_signal["invalid_data_output_value"] = ((decimal)mask + 1) * (decimal)signal.scale + (decimal)signal.offset;
                    }

                    // Only an explicitly assigned request message is exported; a default is
                    // ignored.
                    string request_msg = signal_attribute(signal, "BELROFEN_SIGNAL_REQUEST_MSG", true);
                    if (request_msg != null && request_msg != "")
                        new_signal["db_request_msg"] = request_msg;

                    sxr.Add(new_signal);

                    return null;
                }).Count();

                return null;
            }

            // Same lazy-Select pattern: Count() is what makes ExportMessage run for every message.
            var grouped_messages = messages_by_id.Values.Select(ExportMessage).Count();

            // Without message prefixes, signals in different messages can share a name. The first
            // pass marks each name seen more than once, and the second renames every record with
            // such a name, the first one included, so three "Speed" signals become
            // Speed_duplicate_1, Speed_duplicate_2 and Speed_duplicate_3.
            if (!use_extended_names)
            {
                Dictionary<string, bool> used_names = new Dictionary<string, bool>();
                Dictionary<string, int> named_count = new Dictionary<string, int>();

                foreach (JObject obj in sxr)
                {
                    //  The summary records are added as JObjects and don't have a signal name, so
                    //      we have to check every time.  (Alternative solution might be to add it
                    //      with ["name"] = JValue.CreateNull())

                    if (obj["name"] != null)
                    {
                        string name = obj["name"].ToString();

                        if (used_names.ContainsKey(name))
                            named_count[name] = 1;
                        else
                            used_names[name] = true;
                    }
                }

                foreach (JObject obj in sxr)
                {
                    //  The summary records are added as JObjects and don't have a signal name, so
                    //      we have to check every time.  (Alternative solution might be to add it
                    //      with ["name"] = JValue.CreateNull())

                    if (obj["name"] != null)
                    {
                        string name = obj["name"].ToString();

                        if (named_count.ContainsKey(name))
                        {
                            string new_name = name + "_duplicate_" + named_count[name];
                            warning(string.Format("Duplicate signal name \"{0}\" found and changed to \"{1}\"",
                                name, new_name));

                            named_count[name] = named_count[name] + 1;

                            obj["name"] = new_name;
                        }
                    }
                }
            }

            //  Sort the records: summary first, then by signal name

            sxr.Sort((JObject a, JObject b) =>
            {
                // Summary records sort before all others; the rest are ordered by name with
                // string.CompareTo, which compares using the current culture, and a missing name
                // counts as empty.
                if (a["id"]?.Value<string>() == "summary")
                {
                    if (b["id"]?.Value<string>() == "summary")
                        return 0;
                    return -1;
                }

                if (b["id"]?.Value<string>() == "summary")
                    return 1;

                string name_a = a["name"]?.Value<string>() ?? "";
                string name_b = b["name"]?.Value<string>() ?? "";

                return name_a.CompareTo(name_b);
            });

            // The notice tells the user whether to check the log; the pre-scan failure path never
            // reaches this point.
            if (warnings)
            {
                string message = "eDAQ CAN file \"" + report_name + "\" imported with warnings.  Refer to the system log for details.";
                log.Log("warning", "{0}", message);
                system.SysNotify_Warning("eDAQ CAN Import Successful", message);
            }
            else
            {
                string message = "eDAQ CAN file \"" + report_name + "\" imported with no warnings.";
                log.Log("info", "{0}", message);
                system.SysNotify_Info("eDAQ CAN Import Successful", message);
            }

            //  Write out the database to a string...

            JArray items = new JArray();

            // The records are copied into a JArray and written as one compact line of JSON.
            foreach (JObject record in sxr)
                items.Add(record);

            return items.ToString(Formatting.None);
        }

        /// <summary>
        /// Node list: everything after "BU_:" on the line.
        /// </summary>
        static readonly Regex NODE_DEF_REGEX = new Regex(@"^BU_\s*:\s*(.+)", RegexOptions.Compiled);
        /// <summary>
        /// Message line: decimal ID, name and DLC. A BO_TX_BU_ line does not match, because a digit
        /// must follow the keyword.
        /// </summary>
        static readonly Regex MSG_DEF_REGEX = new Regex(@"^BO_\s*(\d+)\s+([^\s:]+):\s*(\d+)", RegexOptions.Compiled);
        /// <summary>
        /// Signal line, which must start with whitespace. Groups: 1 name, 2 multiplexor marker (may
        /// be empty), 3 start bit, 4 length, 5 byte-order digit, 6 sign, 7 and 8 scale and offset,
        /// 9 and 10 minimum and maximum, 11 unit, 12 the first token after the unit. Lines whose
        /// numbers contain other characters do not match and are ignored.
        /// </summary>
        static readonly Regex SIGNAL_DEF_REGEX = new Regex(@"^\s+SG_\s+([^\s]+)\s+([^\s]*)\s*:\s+(\d+)\|(\d+)@(\d+)([-+])\s+\(([\d\.+\-eE]+),([\d\.+\-eE]+)\)\s+\[([\d\.+\-eE]+)\|([\d\.+\-eE]+)\]\s+""([^""]*)""\s+([^\s]+)", RegexOptions.Compiled);
        /// <summary>
        /// Object attribute definition: kind, quoted name, type, then the rest up to the last ';',
        /// which holds the enum choices or range.
        /// </summary>
        static readonly Regex ATTR_DEF_REGEX = new Regex(@"^BA_DEF_\s+([^\s]+)\s+""([^""]+)""\s+([^\s;]+)(.*);", RegexOptions.Compiled);
        /// <summary>
        /// Global attribute definition: the quoted name follows BA_DEF_ directly.
        /// </summary>
        static readonly Regex ATTR_GLOB_DEF_REGEX = new Regex(@"^BA_DEF_\s+""([^""]+)""\s+([^\s;]+)(.*);", RegexOptions.Compiled);
        /// <summary>
        /// Attribute default: quoted name and the value text before the final ';'.
        /// </summary>
        static readonly Regex MSG_ATTR_DEFAULT_REGEX = new Regex(@"^BA_DEF_DEF_\s+""([^""]+)""\s+(.+);", RegexOptions.Compiled);
        /// <summary>
        /// Assignments to a message, signal or node; the value is everything up to the final ';'.
        /// </summary>
        static readonly Regex MSG_ATTR_ASSIGN_REGEX = new Regex(@"^BA_\s+""([^""]+)""\s+BO_\s+(\d+)\s+(.+);", RegexOptions.Compiled);
        static readonly Regex SIGNAL_ATTR_ASSIGN_REGEX = new Regex(@"^BA_\s+""([^""]+)""\s+SG_\s+(\d+)\s+([^\s]+)\s+(.+);", RegexOptions.Compiled);
        static readonly Regex NODE_ATTR_ASSIGN_REGEX = new Regex(@"^BA_\s+""([^""]+)""\s+BU_\s+([^\s]+)\s+(.+);", RegexOptions.Compiled);
        /// <summary>
        /// Catch-all assignment; it also matches the three object forms above.
        /// </summary>
        static readonly Regex GLOB_ATTR_ASSIGN_REGEX = new Regex(@"^BA_\s+""([^""]+)""\s+(.+);", RegexOptions.Compiled);
        /// <summary>
        /// Value type: message ID, signal name and type code.
        /// </summary>
        static readonly Regex SIG_VALTYPE_REGEX = new Regex(@"^SIG_VALTYPE_\s+(\d+)\s+([^\s]+)\s*:\s*(\d+)", RegexOptions.Compiled);
        /// <summary>
        /// Each quoted string in an ENUM choice list; an empty pair of quotes adds no choice.
        /// </summary>
        static readonly Regex QUOTED_REGEX = new Regex(@"""([^""]+)""", RegexOptions.Compiled);
        /// <summary>
        /// Strips outer whitespace and one pair of surrounding quotes, so "abc" in quotes becomes
        /// abc; text without quotes passes through Replace unchanged.
        /// </summary>
        static readonly Regex UNQUOTE_REGEX = new Regex(@"^\s*""(.*?)""\s*$", RegexOptions.Compiled);

        /// <summary>
        /// Accepts whole numbers only, in the current culture's integer style; null, empty, "1.5"
        /// or "0x10" give default_value.
        /// </summary>
        static private long ToNumber(string str, long default_value = 0)
        {
            if (!long.TryParse(str, out long result))
            {
                result = default_value;
            }
            return result;
        }
        /// <summary>
        /// Text that does not parse gives 0.0. DBC numbers use a dot whatever the machine's
        /// culture.
        /// </summary>
        static private double ToDouble(string str)
        {
            double.TryParse(str, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double result);
            return result;
        }

        /// <summary>
        /// Returns the 32-character lower-case hex MD5 of the ASCII bytes of input; characters
        /// outside ASCII are encoded as '?' first.
        /// </summary>
        static string MD5_Sumhexa(string input)
        {
            using (var md5Hash = System.Security.Cryptography.MD5.Create())
            {
                var sourceBytes = System.Text.Encoding.ASCII.GetBytes(input);
                var hashBytes = md5Hash.ComputeHash(sourceBytes);
                var sb = new StringBuilder();

                for (int i = 0; i < hashBytes.Length; i++)
                    sb.Append(hashBytes[i].ToString("x2"));

                return sb.ToString();
            }
        }

        private class Attribute
        {
            public string type;
            public List<string> choices;
            public object @default;
        }
        /// <summary>
        /// Values explicitly assigned by BA_ lines, keyed by attribute name; defaults are kept on
        /// Attribute instead.
        /// </summary>
        private abstract class AttributeContainer
        {
            public Dictionary<string, object> attributes = new Dictionary<string, object>();
        }
        private class Node : AttributeContainer, INamedThing
        {
            public string name;

            public string Name => name;
        }
        /// <summary>
        /// dlc is the byte count from the BO_ line; multiplexor is the signal marked "M", or null.
        /// </summary>
        private class Message : AttributeContainer, INamedThing
        {
            public uint id;
            public string name;
            public int dlc;
            public Signal multiplexor;

            /// <summary>
            /// Falls back to the ID when no name is set.
            /// </summary>
            public string Name => name ?? id.ToString();

            public Dictionary<string, Signal> signals = new Dictionary<string, Signal>();
        }

        /// <summary>
        /// endianness is "little" or "big"; multiplexor_value is null unless the signal is marked
        /// mN; extended_type is the SIG_VALTYPE_ code, 0 when there is none, and ExportMessage may
        /// change it.
        /// </summary>
        private class Signal : AttributeContainer, INamedThing
        {
            public string name;
            public int start_bit;
            public int bit_length;
            public string endianness;
            public bool is_signed;
            public double scale;
            public double offset;
            public double minimum;
            public double maximum;
            public string unit_string;
            public string sender_name;
            public Message message;
            public double? multiplexor_value;
            public int extended_type;

            public string Name => name;
        }

        /// <summary>
        /// Lets rejected name a node, message or signal in its log line.
        /// </summary>
        private interface INamedThing
        {
            string Name { get; }
        }

        /// <summary>
        /// Gives the raw integer range of the field: a signed 8-bit field gives [-128, 127] and an
        /// unsigned 12-bit field gives [0, 4095].
        /// </summary>
        private static Tuple<decimal, decimal> RawLimits(Signal signal)
        {
            decimal min, max;

            if (signal.is_signed)
            {
                // For n signed bits the maximum is 2^(n-1) - 1, and the minimum is one below its
                // negative.
                max = (1L << (signal.bit_length - 1)) - 1;
                min = -max - 1;
            }
            else
            {
                min = 0;
                // A shift by 64 would wrap to zero.
                max = signal.bit_length == 64 ? ulong.MaxValue : (ulong)((1L << signal.bit_length) - 1);
            }

            return new Tuple<decimal, decimal>(min, max);
        }
    }
}
