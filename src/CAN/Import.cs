/*
 * Converts a CAN signal database, given as raw file bytes, into a JSON string, or returns null
 * when the import fails. A2LTranslator passes the bytes through temporary files to a native import
 * library and counts each line of its log as a warning. EdaqCanTranslator parses a tab-separated
 * table whose header row names the columns. It builds a JSON array that starts with a summary
 * object and adds one object for each data row that passes its checks, then renames any duplicate
 * signal names. Both importers write the outcome to the system log and raise a user notification.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quatezo.Emulator.CAN
{
	public static class A2LTranslator
	{
		/// <summary>
		/// The native entry point takes the display name, the name stem, the input path and the log
		/// path as ANSI strings, and returns the converted text.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("a2limport.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
		private static extern string a2limport_import([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string name, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string stem, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string a2l_filename, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string log_filename);

		/// <summary>
		/// The input bytes are written to a fresh temporary file so the native code can read them
		/// by path. Any exception while writing, importing or reading the log is logged and
		/// notified, and the method then returns null.
		/// </summary>
		public static string Translate(EmulatedSystem system, LogDatabase logDatabase, string filename, byte[] str)
		{
			var unmanaged_a2l_filename = Path.GetTempFileName();
			var unmanaged_log_filename = Path.GetTempFileName();

			try
			{
				uint warning_count = 0;
				string result;

				using (var file = new FileStream(unmanaged_a2l_filename, FileMode.Create, FileAccess.Write))
				{
					file.Write(str, 0, str.Length);
				}

				// The native code writes its warnings, one per line, to the second temporary file,
				// which is read back straight after this call.
				result = a2limport_import(Path.GetFileName(filename), Path.GetFileNameWithoutExtension(filename), unmanaged_a2l_filename, unmanaged_log_filename);

				using (var file = new FileStream(unmanaged_log_filename, FileMode.Open, FileAccess.Read))
				{
					using (var stream = new StreamReader(file, Encoding.UTF8))
					{
						while (true)
						{
							string line = stream.ReadLine();

							if (line == null)
								break;

							logDatabase.Log("syslog.user", "warning", "a2limport: {0}", line);
							warning_count++;
						}
					}
				}

				if (warning_count > 0)
				{
					string message = "A2L file \"" + Path.GetFileName(filename) + "\" imported with warnings. Refer to the system log for details.";
					logDatabase.Log("syslog.user", "warning", "{0}", message);
					system.SysNotify_Warning("eDAQ CAN Import Successful", message);
				}
				else
				{
					string message = "A2L file \"" + Path.GetFileName(filename) + "\" imported with no warnings.";
					logDatabase.Log("syslog.user", "info", "{0}", message);
					system.SysNotify_Info("eDAQ CAN Import Successful", message);
				}

				return result;
			}
			catch (Exception e)
			{
				logDatabase.Log("syslog.user", "err", "a2limport: {0}", e.Message);
				system.SysNotify_Error("eDAQ CAN Import Failed", e.Message);
			}
			finally
			{
				// Each temporary file is deleted in its own try, so a failure deleting one does
				// not stop the other being removed or replace the method's result.
				try { File.Delete(unmanaged_a2l_filename); }
				catch (Exception) { }

				try { File.Delete(unmanaged_log_filename); }
				catch (Exception) { }
			}

			return null;
		}
	}

	public static class EdaqCanTranslator
	{
		/// <summary>
		/// Matches a 64-bit payload mask whose set bits form one contiguous run. For example,
		/// "00001111" followed by zeros gives group 1 length 4 and group 2 length 4.
		/// </summary>
		private static readonly Regex PAYLOAD_MASK_REGEX = new Regex(@"^(0*)(1+)(0*)$", RegexOptions.Compiled);
		private static readonly Regex HEX_REGEX = new Regex(@"^[0-9a-fA-F]+$", RegexOptions.Compiled);

		public static string Translate(EmulatedSystem system, LogDatabase logDatabase, string filename, byte[] str)
		{
			LogDatabase.Logger log = logDatabase.CreateLogger("can2sxr");

			string exit_with_error(string message)
			{
				logDatabase.Log("syslog.user", "err", "can2sxr: " + message);
				system.SysNotify_Error("eDAQ CAN Import Failed", message);
				return null;
			}

			using (var file = new MemoryStream(str))
			{
				// Each byte becomes the char with the same code, so no byte sequence can fail to
				// decode.
				using (var stream = new StreamReader(file, new RawEncoding()))
				{
					// An empty input yields a single empty column name, so the check below reports
					// the missing "id" column.
					var columns = parse_tsv(stream.ReadLine() ?? "");
					var required_columns = new[] { "id", "mask", "value", "description", "bitpos", "bitlength", "units", "offset", "scale", "min", "max", "dataformat" };

					foreach (var col in required_columns)
					{
						bool found = false;

						foreach (var col1 in columns)
						{
							if (col1 == col)
							{
								found = true;
								break;
							}
						}

						if (!found)
							return exit_with_error("File does not appear to be an eDAQ CAN database (missing column: " + col + ")");
					}

					return convert(stream, columns, required_columns);
				}
			}

			// Each data row is turned into one signal object appended to sxr, after the summary
			// entry. Rejected rows only log a warning and set the warnings flag.
			string convert(StreamReader stream, string[] columns, string[] required_columns)
			{
				string filename1 = Path.GetFileNameWithoutExtension(filename);
				var sxr = new JArray { new JObject
				{
					new JProperty("category", "summary"), new JProperty("database", "can (eDAQ)"),
					new JProperty("id", "summary"), new JProperty("test_name", filename1),
					new JProperty("test_title", filename1),
				} };
				// Each signal gets this fixed calibration of slope 1 and intercept 0.
				var CALIBRATION = new JArray { new JObject
				{
					new JProperty("purpose", "sensor_scaling"), new JProperty("mode", "defined_slope_intercept"),
					new JProperty("slope", 1.0), new JProperty("intercept", 0.0), new JProperty("applied", true),
				} };
				var warnings = false;
				var signal_name_count = new Dictionary<string, int>();
				// Starts at 1 for the header row. Blank lines are skipped without calling
				// parse_line, so this counts only the header and non-blank lines.
				int line_number = 1;

				// Returns 0, which is also what a success returns. The caller ignores the value
				// either way.
				int reject(string description)
				{
					log.Log("warning", "Line {0} rejected: {1}", line_number, description);
					warnings = true;
					return 0;
				}

				// Only lowercase keys exist, so hex_to_bits lowercases its input first.
				var nibbles = new Dictionary<char, string>
				{
					{ '0', "0000" }, { '1', "0001" }, { '2', "0010" }, { '3', "0011" },
					{ '4', "0100" }, { '5', "0101" }, { '6', "0110" }, { '7', "0111" },
					{ '8', "1000" }, { '9', "1001" }, { 'a', "1010" }, { 'b', "1011" },
					{ 'c', "1100" }, { 'd', "1101" }, { 'e', "1110" }, { 'f', "1111" },
				};
				var reverse_nibbles = new Dictionary<string, char>();

				foreach (var entry in nibbles)
					reverse_nibbles[entry.Value] = entry.Key;

				// Turns a hex string into 4 bits per digit after removing an optional 0x prefix.
				// For example, "0x1A" gives "00011010". Any non-hex character gives null, and ""
				// gives "".
				string hex_to_bits(string hex)
				{
					if (hex == null)
						return null;

					hex = hex.ToLowerInvariant();

					if (hex.StartsWith("0x"))
						hex = hex.Substring(2);

					string bit_string = "";

					for (int i = 0; i < hex.Length; i++)
					{
						char c = hex[i];
						string bits;

						if (!nibbles.TryGetValue(c, out bits))
							return null;

						bit_string += bits;
					}

					return bit_string;
				}

				// Pads the bits on the left to a multiple of 4, then maps each group of four to
				// one lowercase hex digit. For example, "101" becomes "0101", which gives "5".
				string bits_to_hex(string bits)
				{
					if (bits == null)
						return null;

					if (bits.Length % 4 != 0)
						bits = new string('0', 4 - (bits.Length % 4)) + bits;

					int i = 0;
					string hex = "";

					while (i < bits.Length)
					{
						string substr = bits.Substring(i, 4);
						char c;

						if (!reverse_nibbles.TryGetValue(substr, out c))
							return null;

						hex += c.ToString();
						i += 4;
					}

					return hex;
				}

				int parse_line(string line)
				{
					line_number++;

					var values = parse_tsv(line);
					// Fields are paired with column names by position. Extra fields are dropped,
					// and a short row leaves names missing, so the row is rejected by the loop
					// below.
					var data = make_data(values, columns);

					foreach (var part in required_columns)
					{
						if (!data.ContainsKey(part))
							return reject("Missing field: " + part);
					}

					// A bitpos, bitlength, offset or scale that does not parse becomes 0. The
					// range and scale checks below then decide whether the line survives.
					// Decimals use a dot whatever the machine's culture.
					if (!int.TryParse(data["bitpos"], out int db_bit_start))
						db_bit_start = 0;

					if (!int.TryParse(data["bitlength"], out int db_bit_length))
						db_bit_length = 0;

					if (!double.TryParse(data["offset"], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double db_offset))
						db_offset = 0;

					if (!double.TryParse(data["scale"], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double db_scale))
						db_scale = 0;

					var has_min = double.TryParse(data["min"], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double db_min);
					var has_max = double.TryParse(data["max"], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double db_max);
					var message_value = hex_to_bits(data["value"]);
					var message_mask = hex_to_bits(data["mask"]);

					if (string.IsNullOrEmpty(message_value) || string.IsNullOrEmpty(message_mask))
						return reject(string.Format("Signal {0} mask/value {1}/{2} are invalid", data["id"], data["mask"], data["value"]));

					// The identifier part of value and mask is 32 bits wide if the value's first
					// bit is 1 or the value is exactly 8 hex digits, and 16 bits otherwise. For
					// example, "0x123" gives 12 bits starting with 0, so the width is 16.
					int test_length = (message_value.Substring(0, 1) == "1" || message_value.Length == 32) ? 32 : 16;

					message_mask = pad_right(message_mask, '0', test_length);
					message_value = pad_right(message_value, '0', test_length);

					// The first test_length bits are padded left to 32 and parsed as the message
					// id and mask. The remaining bits, padded right to 64, are the payload mask
					// and value.
					var test_message_value = Convert.ToUInt32(bits_to_hex(pad_left(message_value.Substring(0, test_length), '0', 32)), 16);
					var test_message_mask = Convert.ToUInt32(bits_to_hex(pad_left(message_mask.Substring(0, test_length), '0', 32)), 16);
					string payload_mask = pad_right(message_mask.Substring(test_length) ?? "", '0', 64);
					string payload_value = pad_right(message_value.Substring(test_length) ?? "", '0', 64);
					var db_mode_start = -1;
					var db_mode_length = -1;
					string db_mode_format = null;
					uint db_mode_value = 0;

					// A payload mask with one contiguous run of ones marks a multiplexor field.
					// Its start, length and expected value are taken from that run.
					if (payload_mask.Contains("1"))
					{
						var match = PAYLOAD_MASK_REGEX.Match(payload_mask);

						if (match.Success)
						{
							db_mode_start = match.Groups[1].Length;
							db_mode_length = match.Groups[2].Length;
							db_mode_format = "UMSB";
							db_mode_value = Convert.ToUInt32(bits_to_hex(payload_value.Substring(db_mode_start, db_mode_length)), 16);
						}
						else
						{
							return reject(string.Format("Signal {0} mask/value {1}/{2} indicate a multiplexed signal with more than one multiplexor field; this is not supported", data["id"], data["mask"], data["value"]));
						}
					}

					// Rejects a value with bits outside the mask. For example, mask 0x7FF with
					// value 0x800 fails, because 0x800 & 0x7FF is 0.
					if ((test_message_value & test_message_mask) != test_message_value)
						return reject(string.Format("Signal {0} value {1} is incompatible with mask {2}", data["id"], data["value"], data["mask"]));

					if (db_bit_length > 64 || db_bit_length < 1)
						return reject(string.Format("Signal {0} length > 64 bits or less than 1 bit", data["id"]));

					// Reverses the bit number within its byte. For example, start 10 gives 7 + 8 −
					// 2 = 13.
					int mod = 7 + (8 * (db_bit_start / 8)) - (db_bit_start % 8);
					int vector_cast_msb;

					// This test is case-sensitive, while the signedness test further down
					// lowercases the format first.
					if (data["dataformat"].Contains("MSB"))
					{
						vector_cast_msb = db_bit_start;
						db_bit_start = mod;
					}
					else
					{
						vector_cast_msb = mod;
					}

					// The start bit counts the test_length identifier bits, so it must lie from
					// test_length up to test_length + 511. The emitted db_bit_start subtracts
					// test_length again.
					if (db_bit_start >= 512 + test_length || db_bit_start < test_length)
						return reject(string.Format("Signal {0} start bit >= 512 or < 0", data["id"]));

					int vector_cast_lsb = vector_cast_msb;

					if (data["dataformat"].Contains("LSB"))
					{
						int byte_start = vector_cast_msb - (vector_cast_msb % 8);
						vector_cast_lsb = vector_cast_msb = db_bit_length;

						if (vector_cast_lsb < byte_start)
							vector_cast_lsb = byte_start;
					}

					if (((vector_cast_lsb - test_length) + db_bit_length) > 512)
						return reject(string.Format("Signal {0} start + length > 512", data["id"]));

					if (db_scale == 0)
						return reject(string.Format("Signal {0} scale factor is zero", data["id"]));

					if (has_max && has_min && db_max < db_min)
						return reject(string.Format("Signal {0} max ({1}) <= min ({2})", data["id"], data["max"], data["min"]));

					data.TryGetValue("request", out string request);

					if (request != null)
					{
						if (request.StartsWith("0x"))
							request = request.Substring(2);

						// After an optional 0x prefix, the request must be 8 to 24 hex digits with
						// an even count. For example, "0x0102030405" leaves 10 digits, which is
						// accepted.
						if (!HEX_REGEX.IsMatch(request) || request.Length < 8 || request.Length > 24 || (request.Length % 2) != 0)
							return reject(string.Format("Signal {0} has an invalid request message '{1}'", data["id"], data["request"]));
					}

					if (!signal_name_count.TryGetValue(data["id"], out int count))
					{
						signal_name_count.Add(data["id"], 1);
					}
					else
					{
						count++;
						signal_name_count[data["id"]] = count;
					}

					var is_signed = true;

					// A data format starting with "u" in any case marks the signal unsigned. Any
					// other format is treated as signed, which drops one bit from te.
					if (data["dataformat"].ToLowerInvariant().StartsWith("u"))
						is_signed = false;

					var te = db_bit_length;

					if (is_signed) te--;

					// The largest raw value: all te bits set (a shift by 64 would wrap to zero).
					decimal mt = (decimal)(te == 64 ? ulong.MaxValue : (1UL << te) - 1) * (decimal)db_scale + (decimal)db_offset;
					// The values are unscaled except invalid_data_output_value, which is the
					// largest raw value times scale plus offset. For example, 8 unsigned bits with
					// scale 0.5 and offset 10 give 255 × 0.5 + 10 = 137.5. Signed, they give 127 ×
					// 0.5 + 10 = 73.5.
					var sxr_signal = new JObject
					{
						new JProperty("db_msg_id", "0x" + test_message_value.ToString("X8")),
						new JProperty("db_msg_mask", "0x" + test_message_mask.ToString("X8")),
						new JProperty("db_units", data["units"]),
						new JProperty("db_bit_length", db_bit_length),
						new JProperty("db_bit_start", db_bit_start - test_length),
						new JProperty("db_scale", db_scale), new JProperty("db_offset", db_offset),
						new JProperty("db_min", has_min ? (object)db_min : null),
						new JProperty("db_max", has_max ? (object)db_max : null), new JProperty("name", data["id"]),
						new JProperty("data_type", "message_float64"), new JProperty("calibration", CALIBRATION),
						new JProperty("invalid_data_output_value", mt), new JProperty("category", "source/seldavik_cx23r/can"),
						new JProperty("description", data["description"]), new JProperty("db_data_format", data["dataformat"]),
						new JProperty("message_name", "MSG_0x" + test_message_value.ToString("X8"))
					};

					// The multiplex fields are added only when the payload mask had a contiguous
					// run of ones.
					if (db_mode_format != null)
					{
						sxr_signal["db_mode_start"] = db_mode_start;
						sxr_signal["db_mode_length"] = db_mode_length;
						sxr_signal["db_mode_format"] = db_mode_format;
						sxr_signal["db_mode_value"] = db_mode_value;
					}

					if (request != null)
						sxr_signal["db_request_msg"] = request;

					sxr.Add(sxr_signal);

					return 0;
				}

				while (true)
				{
					string line = stream.ReadLine();

					if (line == null)
						break;

					if (!string.IsNullOrWhiteSpace(line))
						parse_line(line);
				}

				// The first pass records each name seen more than once. Every signal with such a
				// name, including the first, is then numbered in array order. For example, three
				// signals named "a" become "a#1", "a#2" and "a#3".
				var unique_names = new Dictionary<string, bool>();
				var renamed_signals = new Dictionary<string, int>();

				foreach (JObject signal in sxr)
				{
					string name = signal["name"]?.ToString();

					if (name != null)
					{
						if (unique_names.ContainsKey(name))
						{
							renamed_signals[name] = 1;
						}
						else
						{
							unique_names.Add(name, true);
						}
					}
				}

				foreach (JObject signal in sxr)
				{
					string name = signal["name"]?.ToString();
					int count;

					if ((name != null) && renamed_signals.TryGetValue(name, out count))
					{
						var new_name = name + '#' + count;
						log.Log("warning", "Duplicate signal name \"{0}\" found and changed to \"{1}\"", name, new_name);
						warnings = true;
						renamed_signals[name] = count + 1;
						signal["name"] = new_name;
					}
				}

				if (warnings)
				{
					var message = "eDAQ CAN file \"" + filename1 + "\" imported with warnings.  Refer to the system log for details.";
					log.Log("warning", "{0}", message);
					system.SysNotify_Warning("eDAQ CAN Import Successful", message);
				}
				else
				{
					var message = "eDAQ CAN file \"" + filename1 + "\" imported with no warnings.";
					log.Log("info", "{0}", message);
					system.SysNotify_Info("eDAQ CAN Import Successful", message);
				}

				return sxr.ToString(Formatting.None);
			}
		}

		/// <summary>
		/// Splits on tabs only, with no quoting, so a field cannot itself contain a tab.
		/// </summary>
		static string[] parse_tsv(string line) => line.Split('\t');

		/// <summary>
		/// Fills the dictionary by position up to the shorter of the two arrays. If a key repeats,
		/// the later value replaces the earlier one.
		/// </summary>
		static Dictionary<string, string> make_data(string[] values, string[] keys)
		{
			var data = new Dictionary<string, string>();
			var values_length = values.Length;
			var keys_length = keys.Length;
			var count = values_length > keys_length ? keys_length : values_length;

			for (int i = 0; i < count; i++)
				data[keys[i]] = values[i];

			return data;
		}

		/// <summary>
		/// Returns the string unchanged when it is already at least length long. It never
		/// truncates.
		/// </summary>
		static string pad_left(string str, char with, int length)
		{
			if (str == null)
				return null;

			if (str.Length < length)
				str = new string(with, length - str.Length) + str;

			return str;
		}

		static string pad_right(string str, char with, int length)
		{
			if (str == null)
				return null;

			if (str.Length < length)
				str = str + new string(with, length - str.Length);

			return str;
		}
	}

	/// <summary>
	/// Maps each byte to the char with the same code, and back. One byte per char keeps every count
	/// below equal to its input. When encoding, only the low 8 bits of each char are kept.
	/// </summary>
	class RawEncoding : Encoding
	{
		public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
		{
			for (int i = 0; i < charCount; i++)
				bytes[i + byteIndex] = (byte)chars[i + charIndex];

			return charCount;
		}

		public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
		{
			for (int i = 0; i < byteCount; i++)
				chars[i + charIndex] = (char)bytes[i + byteIndex];

			return byteCount;
		}

		public override int GetByteCount(char[] chars, int index, int count) => count;
		public override int GetCharCount(byte[] bytes, int index, int count) => count;
		public override int GetMaxByteCount(int charCount) => charCount;
		public override int GetMaxCharCount(int byteCount) => byteCount;
	}
}
