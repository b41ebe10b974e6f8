using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quatezo.Emulator
{
    public class CometEventArgs : EventArgs
    {
        public CometEventArgs(string str)
        {
            Str = str;
        }

        /// <summary>
        /// One event message, in the [["#event", {...}]] form the event stream sends as it is.
        /// </summary>
        public string Str { get; }
    }

    /// <summary>
    /// The emulated main device and the modules and layers attached to it. Devices is bound to the
    /// window's list, so it is only changed on the thread that created the system; the server's
    /// threads go through the ThreadSafe methods.
    /// </summary>
    public class EmulatedSystem
    {
        readonly SynchronizationContext _syncContext = SynchronizationContext.Current ?? new SynchronizationContext();
        readonly string _localFilesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SELDAVIK", "XR Emulator", Flavor.PrettyName, "local_files");

        public event EventHandler<CometEventArgs> CometEvent;

        public BindingList<EmulatedDevice> Devices { get; } = new BindingList<EmulatedDevice>();

        public EmulatedDevice RootDevice { get; } = new EmulatedDevice(Flavor.PrettyName, Flavor.InternalName + "-eeeeee", "eeeeee");

        public string Hostname => Flavor.InternalName + "-" + RootDevice.SerialNumber;

        public SystemVersion Version { get; } = new SystemVersion();

        /// <summary>
        /// Adds the device and announces it on the event stream.
        /// </summary>
        public void AddDevice(EmulatedDevice device)
        {
            Devices.Add(device);

            foreach (var item in device.GetAddEvents(this))
                RaiseCometEvent(item);
        }

        public void RemoveDevice(EmulatedDevice device)
        {
            Devices.Remove(device);
        }

        public void AddDevicesThreadSafe(IEnumerable<EmulatedDevice> devices)
        {
            _syncContext.Send(state =>
            {
                foreach (var device in devices)
                    AddDevice(device);
            }, null);
        }

        public void GetDevicesThreadSafe(List<EmulatedDevice> devices)
        {
            _syncContext.Send(state => devices.AddRange(Devices), null);
        }

        public long StorageAvailable => LocalFilesDrive.AvailableFreeSpace;

        public long StorageCapacity => LocalFilesDrive.TotalSize;

        /// <summary>
        /// The mounted drive that holds the local files: the one with the longest matching root.
        /// </summary>
        DriveInfo LocalFilesDrive =>
            DriveInfo.GetDrives()
                .Where(d => d.IsReady && _localFilesPath.StartsWith(d.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.RootDirectory.FullName.Length)
                .First();

        /// <summary>
        /// The bytes of a file kept on the emulated device, or null when there is none.
        /// </summary>
        public byte[] GetLocalFile(string name)
        {
            var path = Path.Combine(_localFilesPath, name);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        public void PutLocalFile(string name, byte[] data)
        {
            Directory.CreateDirectory(_localFilesPath);
            File.WriteAllBytes(Path.Combine(_localFilesPath, name), data);
        }

        public void SysNotify_Info(string title, string message) => SysNotify("info", title, message);

        public void SysNotify_Warning(string title, string message) => SysNotify("warning", title, message);

        public void SysNotify_Error(string title, string message) => SysNotify("error", title, message);

        void SysNotify(string level, string title, string message)
        {
            var body = new JObject
            {
                { "level", level },
                { "title", title },
                { "message", message },
                { "time", DateTime.UtcNow.ToString("s") },
            };
            RaiseCometEvent("[[\"#sys_notify\", " + body.ToString(Formatting.None) + "]]");
        }

        public void RaiseCometEvent(string str)
        {
            CometEvent?.Invoke(this, new CometEventArgs(str));
        }

        /// <summary>
        /// The emulated firmware's version, taken from this program's own version.
        /// </summary>
        public class SystemVersion
        {
            readonly Version _version = Assembly.GetExecutingAssembly().GetName().Version;

            public int Major => _version.Major;
            public int Minor => _version.Minor;
            public int Build => _version.Build;
            public int Revision => _version.Revision;
            public string ShortVersion => _version.ToString(2);
            public string Version => _version.ToString(3);
            public string FullVersion => _version.ToString();
            public string BuildDescription => "XR Emulator, " + Flavor.PrettyName + " Edition";
            public string Extra => "emulated";
            public string PowerMicroVersion => FullVersion;
            public string FpgaVersion => FullVersion;
            public string SourceHash => "";
            public string SetupVersion => Version;
        }
    }
}
