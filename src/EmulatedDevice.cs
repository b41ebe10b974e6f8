using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quatezo.Emulator
{
    /// <summary>
    /// One emulated device: the main device, a QuatezoXR module or an eDAQ (or eDAQ Lite) layer.
    /// </summary>
    public class EmulatedDevice
    {
        /// <summary>
        /// The layer types, the Lite ones without their "EL" prefix (ELTCB is the Lite NTB).
        /// </summary>
        static readonly HashSet<string> _layerTypes = new HashSet<string> { "BRG", "DIO", "HLS", "ITB", "NTB", "TCB" };

        public EmulatedDevice(string deviceType, string name, string serialNumber)
        {
            DeviceType = deviceType;
            Name = name;
            SerialNumber = serialNumber;
        }

        public string DeviceType { get; }
        public string Name { get; set; }
        public string SerialNumber { get; set; }
        public int Slot { get; set; }
        public bool HasAnalogOutputs { get; set; }
        public bool HasBankedExcitation { get; set; }
        public string ThermocoupleType { get; set; }

        /// <summary>
        /// The layer type without the Lite prefix, or null for a device that is not a layer.
        /// </summary>
        string LayerType
        {
            get
            {
                var type = DeviceType.ToUpperInvariant();
                if (!_layerTypes.Contains(type) && type.StartsWith("EL"))
                    type = type.Substring(2);
                return _layerTypes.Contains(type) ? type : null;
            }
        }

        public bool IsEdaqLayer => LayerType != null;

        /// <summary>
        /// The key of the device's image in the window's image list.
        /// </summary>
        public string DeviceImageType => LayerType == "TCB" ? "NTB" : LayerType ?? DeviceType;

        public string Properties
        {
            get
            {
                if (!IsEdaqLayer)
                    return "";

                var text = string.Format("Slot {0}, thermocouple type {1}", Slot, ThermocoupleType);
                if (HasAnalogOutputs)
                    text += ", analog outputs";
                if (HasBankedExcitation)
                    text += ", banked excitation";
                return text;
            }
        }

        public string Alias => Name;

        /// <summary>
        /// The event messages that announce this device to a client of the event stream.
        /// </summary>
        public IEnumerable<string> GetAddEvents(EmulatedSystem system)
        {
            var body = new JObject
            {
                { "hostname", system.Hostname },
                { "name", Name },
                { "device_type", DeviceType },
                { "serial_number", SerialNumber },
            };

            if (IsEdaqLayer)
            {
                body["slot"] = Slot;
                body["has_analog_outputs"] = HasAnalogOutputs;
                body["has_banked_excitation"] = HasBankedExcitation;
                body["thermocouple_type"] = ThermocoupleType;
            }

            yield return "[[\"#device_add\", " + body.ToString(Formatting.None) + "]]";
        }
    }
}
