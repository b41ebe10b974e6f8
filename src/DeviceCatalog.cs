using System.Collections.Generic;

namespace Quatezo.Emulator
{
    /// <summary>
    /// A module type that can be attached; ImageName is its key in the image lists.
    /// </summary>
    public class DeviceType
    {
        public DeviceType(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; }
        public string Description { get; }
        public string ImageName => Name;
    }

    /// <summary>
    /// The QuatezoXR module types the emulator offers.
    /// </summary>
    public class DeviceCatalog
    {
        public static DeviceCatalog Instance { get; } = new DeviceCatalog();

        public List<DeviceType> DeviceTypes { get; } = new List<DeviceType>
        {
            new DeviceType("MX411B-R", "4-channel highly dynamic bridge amplifier"),
            new DeviceType("MX460B-R", "4-channel frequency and counter module"),
            new DeviceType("MX471B-R", "4-port CAN module"),
            new DeviceType("MX840B-R", "8-channel universal amplifier"),
            new DeviceType("MX878B", "8-channel analog output module"),
            new DeviceType("MX1601B-R", "16-channel voltage and current amplifier"),
            new DeviceType("MX1609KB-R", "16-channel thermocouple amplifier"),
            new DeviceType("MX1615B-R", "16-channel bridge amplifier"),
        };
    }
}
