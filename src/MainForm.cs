/*
 * Runs the emulator's main window. It holds an EmulatedSystem of emulated devices, shows them in a
 * data-bound list, and serves them through a web server component whose requests go to an
 * ApiServer. On load it finds the web root, rebuilds the devices, ports and root serial number
 * from a per-flavor JSON settings file under the user's application-data folder, then wires up the
 * dispatcher and starts the server. Toolbar and menu handlers add or remove devices, change ports
 * and serial, or reset the database, and each of these changes is written back through Save so the
 * file mirrors _system. A serial change from ImportSetupCommand arrives on the server thread and
 * is moved to the UI thread before it is saved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Web;
using System.Windows.Forms;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

using Quatezo.Emulator.ApiCommands;

namespace Quatezo.Emulator
{
    public class MainForm : Form
    {
        /// <summary>
        /// Created in OnLoad and null before it; the device list is bound to its Devices collection
        /// there, and Save and every handler read it.
        /// </summary>
        EmulatedSystem _system;
        /// <summary>
        /// Created at the end of OnLoad; its Dispatch method handles every web request, and the
        /// reset menu calls its ResetDatabase.
        /// </summary>
        ApiServer _apiServer;

        public MainForm()
        {
            // Must run first: the next lines read the title it sets, which holds the DEVTYPE
            // placeholder, and the toolbar button it creates.
            InitializeComponent();

            // Set the title
            Text = Text.Replace("DEVTYPE", Flavor.PrettyName);

            // Hide options that do not apply to QuatezoXR
            if (Flavor.Type == Flavor.Types.QuatezoXR)
            {
                // OnClickAddEdaqLayer handles only the EDAQXR and EDAQXRLite flavors, so for this
                // flavor the button would do nothing.
                _toolStrip_AddeDAQLayerButton.Visible = false;
            }

            // The event is static, so it reaches this form from the import command without a
            // reference to the form.
            ImportSetupCommand.SerialChangedEvent += ImportSetupCommand_SerialChangedEvent;
        }

        /// <summary>
        /// Save here writes the root serial number that the import has just set, so it survives a
        /// restart.
        /// </summary>
        private void ImportSetupCommand_SerialChangedEvent(object sender, EventArgs e)
        {
            // Use a lambda expression so this will run on the UI thread, since
            // the import comes in on the server thread.
            BeginInvoke(new MethodInvoker(() =>
            {
                // Save any setting changes
                Save();
                // Brings the form to the front, so the warning box opens over it rather than
                // behind another window.
                Activate();
                MessageBox.Show(this, "The serial number of the emulated device has been changed. In order for this change to take effect, you must close the XR Web Interface in your web browser (by closing the browser tab or the browser itself) and then reopen it.", "Serial Number Changed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }));
        }

        /// <summary>
        /// Builds the whole settings document from _webServer and _system and overwrites the file
        /// with it. It relies on OnLoad having created _system.
        /// </summary>
        private void Save()
        {
            // Any exception while building or writing is caught and dropped, so a failed save
            // shows nothing and the form carries on.
            try
            {
                // Serialize the list of emulated devices and save to the user's profile
                var root = new JObject();
                // A null port is left out of the file. OnLoad turns a missing key back into null,
                // so a disabled listener stays off after a restart.
                if (_webServer.HttpPort != null) root["http"] = _webServer.HttpPort.Value;
                if (_webServer.HttpsPort != null) root["https"] = _webServer.HttpsPort.Value;
                root["serialNumber"] = _system.RootDevice.SerialNumber;

                var devices = new JArray();
                root["devices"] = devices;

                foreach (var device in _system.Devices)
                {
                    // These keys match what OnLoad reads. It requires deviceType, name and
                    // serialNumber and treats the other four as optional.
                    devices.Add(new JObject(
                        new JProperty("deviceType", device.DeviceType),
                        new JProperty("name", device.Name),
                        new JProperty("serialNumber", device.SerialNumber),
                        new JProperty("slot", device.Slot),
                        new JProperty("hasAnalogOutputs", device.HasAnalogOutputs),
                        new JProperty("hasBankedExcitation", device.HasBankedExcitation),
                        new JProperty("tcType", device.ThermocoupleType)
                    ));
                }

                var dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // This path must stay identical to the one in OnLoad. The PrettyName folder keeps
                // each flavor's settings apart.
                var filePath = Path.Combine(dir, "SELDAVIK", "XR Emulator", Flavor.PrettyName, "settings.json");
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                // FileMode.Create truncates an existing file, so only the new JSON remains.
                using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                using (var writer = new StreamWriter(stream, Encoding.UTF8))
                {
                    writer.Write(root.ToString());
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Looks for WebRoot/&lt;PrettyName&gt; first in the executable's folder and then in each
        /// parent. For an executable in C:\App\bin it tests C:\App\bin\WebRoot\X, then
        /// C:\App\WebRoot\X, then C:\WebRoot\X. GetDirectoryName returns null above the drive root,
        /// which ends the loop.
        /// </summary>
        private string FindWebRootPath()
        {
            // Walk up the tree until we find WebRoot
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            while (!string.IsNullOrEmpty(dir))
            {
                var testPath = Path.Combine(dir, "WebRoot", Flavor.PrettyName);
                if (Directory.Exists(testPath)) return testPath;
                dir = Path.GetDirectoryName(dir);
            }

            // OnLoad treats null as a broken install: it shows an error and closes the form.
            return null;
        }

        private void OnClick_About(object sender, EventArgs e)
        {
            using (var dlg = new AboutDialog())
            {
                dlg.ShowDialog(this);
            }
        }

        /// <summary>
        /// Adds one device from the dialog. The new serial must differ from every existing device's
        /// serial, and the name is derived from the type and the serial.
        /// </summary>
        private void OnClick_AddQuatezoXRModule(object sender, EventArgs e)
        {
            // Prompt for serial number and device type
            using (var dlg = new AddQuatezoXRModuleDialog())
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    var deviceType = dlg.DeviceType;

                    // Check that the serial number is unique
                    foreach (var existing in _system.Devices)
                    {
                        // A duplicate returns before anything is added or saved.
                        if (existing.SerialNumber == dlg.SerialNumber)
                        {
                            MessageBox.Show(this, "An emulated device with the specified serial number is already attached. Please select a unique serial number.", "Duplicate device", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                    }

                    // Format a device name from the type and the serial number
                    var name = deviceType.Name.ToLower();
                    // The name is lower-cased first, so a trailing "-R" in the type also matches.
                    // Only a suffix at the very end is removed.
                    if (name.EndsWith("-r"))
                        name = name.Remove(name.Length - 2);
                    // {0:x6} writes a numeric serial as lower-case hex padded to six digits. Type
                    // XY100-R with serial 4660 gives xy100-001234.
                    name += string.Format("-{0:x6}", dlg.SerialNumber);

                    // Create a new device and add it to the system
                    var device = new EmulatedDevice(deviceType.Name, name, dlg.SerialNumber);
                    // Add first: Save serializes _system.Devices, so the new device has to be in
                    // it already.
                    _system.AddDevice(device);
                    Save();
                }
            }
        }

        /// <summary>
        /// Adds a layer for the EDAQXR or EDAQXRLite flavor; for any other flavor it does nothing.
        /// Both branches choose the lowest free name and slot, pick a fixed serial by layer type,
        /// add the layer and save.
        /// </summary>
        private void OnClickAddEdaqLayer(object sender, EventArgs e)
        {
            // Prompt for layer index and type
            if (Flavor.Type == Flavor.Types.EDAQXR)
            {
                using (var dlg = new AddEdaqLayerDialog())
                {
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        // Find the lowest unused layer index
                        string deviceName = null;
                        // Tries LayerType_1, LayerType_2 and so on. If BRG_1 and BRG_3 exist, the
                        // result is BRG_2. The comparison is case-sensitive against the type as
                        // the dialog returns it. The loop ends because the list is finite.
                        for (int i = 0; ; i++)
                        {
                            deviceName = $"{dlg.LayerType}_{i+1}";
                            if (!_system.Devices.Any(d => d.Name == deviceName))
                                break;
                        }

                        // Use the lowest unused layer number as the slot
                        var slot = 0;
                        // Finds the lowest slot no device uses, counting from 0. With slots 0, 1
                        // and 3 taken, the slot is 2.
                        for (slot = 0; ; slot++)
                        {
                            if (!_system.Devices.Any(d => d.Slot == slot))
                                break;
                        }

                        string serial;
                        // Each known layer type has one fixed serial string. Any other type gets
                        // "N/A".
                        switch (dlg.LayerType.ToUpperInvariant())
                        {
                            case "BRG":
                                serial = "MSBRG.03-5679";
                                break;

                            case "DIO":
                                serial = "MSDIO.03-4042";
                                break;

                            case "HLS":
                                serial = "MSHLS.03-8264";
                                break;

                            case "ITB":
                                serial = "MSITB.02-2228";
                                break;

                            case "NTB":
                                serial = "MSTCB.03-5043";
                                break;

                            default:
                                serial = "N/A";
                                break;
                        }

                        // The type is stored upper-cased. The slot and the three option values
                        // come from the dialog.
                        var layer = new EmulatedDevice(dlg.LayerType.ToUpperInvariant(), deviceName, serial)
                        {
                            Slot = slot,
                            HasAnalogOutputs = dlg.HasAnalogOutputs,
                            HasBankedExcitation = dlg.HasBankedExcitation,
                            ThermocoupleType = dlg.ThermocoupleType
                        };

                        _system.AddDevice(layer);
                        Save();
                    }
                }
            }
            else if (Flavor.Type == Flavor.Types.EDAQXRLite)
            {
                using (var dlg = new AddEdaqLiteLayerDialog())
                {
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        // Find the lowest unused layer index
                        string deviceName = null;
                        // Same lowest-free name search as the EDAQXR branch.
                        for (int i = 0; ; i++)
                        {
                            deviceName = $"{dlg.LayerType}_{i+1}";
                            if (!_system.Devices.Any(d => d.Name == deviceName))
                                break;
                        }

                        // Use the lowest unused layer number as the slot
                        var slot = 0;
                        // Same lowest-free slot search as the EDAQXR branch, starting at 0.
                        for (slot = 0; ; slot++)
                        {
                            if (!_system.Devices.Any(d => d.Slot == slot))
                                break;
                        }

                        string serial;
                        // The DLL adds an 'EL' prefix when calling the TEDS API. Also, the NTB layer is actually named ELTCB.
                        var layerType = "EL" + dlg.LayerType.ToUpperInvariant();
                        if (layerType == "ELNTB")
                            layerType = "ELTCB";

                        // Matches on the prefixed and renamed type, so a dialog value of NTB lands
                        // on the ELTCB case.
                        switch (layerType)
                        {
                            case "ELBRG":
                                serial = "ELBRG.03-99993";
                                break;

                            case "ELDIO":
                                serial = "ELDIO.01-2515";
                                break;

                            case "ELHLS":
                                serial = "ELHLS.05-11022";
                                break;

                            case "ELTCB":
                                serial = "ELTCB.03-3050";
                                break;

                            default:
                                serial = "N/A";
                                break;
                        }

                        // Lite layers always get no analog outputs, no banked excitation and
                        // thermocouple type "k"; these values are not read from the dialog.
                        var layer = new EmulatedDevice(layerType, deviceName, serial)
                        {
                            Slot = slot,
                            HasAnalogOutputs = false,
                            HasBankedExcitation = false,
                            ThermocoupleType = "k"
                        };

                        _system.AddDevice(layer);
                        Save();
                    }
                }
            }
        }

        /// <summary>
        /// Removes every selected device and then saves once.
        /// </summary>
        private void OnClick_RemoveDevice(object sender, EventArgs e)
        {
            foreach (EmulatedDevice device in _deviceList.SelectedObjects)
            {
                _system.RemoveDevice(device);
            }
            Save();
            // Removing rows changes the selection, so the button's state and text are recomputed
            // with the same rule as OnSelectionChanged.
            _toolStrip_RemoveButton.Enabled = _deviceList.SelectedItems.Count > 0;
            _toolStrip_RemoveButton.Text = $"Remove device{(_deviceList.SelectedItems.Count > 1 ? "s" : "")}";
        }

        private void OnClick_Exit(object sender, EventArgs e)
        {
            Close();
        }

        private void OnClick_SeldavikWebsite(object sender, EventArgs e)
        {
            // Process.Start opens the fixed address with the shell's default handler, normally the
            // web browser.
            Process.Start("http://www.seldavik.com/");
        }

        /// <summary>
        /// Shows the current ports and serial. On OK it stops the server, applies the new values
        /// and starts it again.
        /// </summary>
        private void OnClick_EmulationSettings(object sender, EventArgs e)
        {
            using (var dlg = new EmulationSettingsDialog() {
                HttpPort = _webServer.HttpPort,
                HttpsPort = _webServer.HttpsPort,
                SerialNumber = _system.RootDevice.SerialNumber
            })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // The server is stopped before the ports change, so Start binds the new ports.
                    _webServer.Stop();
                    _webServer.HttpPort = dlg.HttpPort;
                    _webServer.HttpsPort = dlg.HttpsPort;
                    // The dialog returns the serial lower-cased, as it is stored, so the same
                    // serial typed in upper case is no change.
                    if (_system.RootDevice.SerialNumber != dlg.SerialNumber) {
                        // The root device name is always InternalName, a hyphen and the
                        // lower-cased serial, the same rule OnLoad uses.
                        _system.RootDevice.SerialNumber = dlg.SerialNumber.ToLowerInvariant();
                        _system.RootDevice.Name = Flavor.InternalName + "-" + dlg.SerialNumber.ToLowerInvariant();
                        MessageBox.Show(this, "The serial number of the emulated device has been changed. In order for this change to take effect, you must close the XR Web Interface in your web browser (by closing the browser tab or the browser itself) and then reopen it.", "Serial Number Changed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    // The server restarts on OK even if nothing changed.
                    _webServer.Start();
                }
            }
            
            // Runs on Cancel as well; it then writes the values that were already in place.
            Save();
        }

        private void OnClick_OpenWebInterface(object sender, EventArgs e)
        {
            // HTTPS is preferred over HTTP. The default port is left out of the address: port 443
            // gives plain localhost, and 8443 gives localhost:8443. If both ports are null,
            // nothing opens.
            if (_webServer.HttpsPort != null)
            {
                Process.Start($"https://localhost{((_webServer.HttpsPort == 443) ? "" : ":" + _webServer.HttpsPort.Value)}/");
            }
            else if (_webServer.HttpPort != null)
            {
                Process.Start($"http://localhost{((_webServer.HttpPort == 80) ? "" : ":" + _webServer.HttpPort.Value)}/");
            }
        }

        private void OnClick_ResetSystemState(object sender, EventArgs e)
        {
            // Button2 makes No the default, so pressing Enter does not erase the database.
            if (MessageBox.Show(this, "Resetting the system state will erase the simulated XR database. You will lose any saved setups, preferences and displays. Are you sure you want to do this?", "Reset system state", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                try
                {
                    _apiServer.ResetDatabase();
                    MessageBox.Show(this, "Reset complete. You will need to close any open web browser windows and reopen them to continue using the emulated system.", "Reset complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception exc)
                {
                    // A failed reset is reported to the user with the exception message, and the
                    // form stays open.
                    MessageBox.Show(this, "The system state could not be reset:\n\n" + exc.Message, "Reset failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void OnConnectionCountChanged(object sender, EventArgs e)
        {
            // Singular only for exactly one: 1 gives "1 active network connection", and 0 or 2
            // gives "connections".
            _statusLabel.Text = $"{_webServer.ConnectionCount} active network connection{(_webServer.ConnectionCount == 1 ? "" : "s")}";
        }

        /// <summary>
        /// The order matters: find the web root, create the system, bind the list, read the
        /// settings, then create the ApiServer, set the dispatcher and start the server.
        /// </summary>
        private void OnLoad(object sender, EventArgs e)
        {
            // Get web site root
            var webRootPath = FindWebRootPath();
            // Close() inside Load does not stop this method, so it returns: nothing is started
            // without the web root.
            if (webRootPath == null)
            {
                MessageBox.Show(this, "The static XR web resource files could not be found. These files are part of the XR Emulator software installation. The installation may be corrupt. Please reinstall the software and try again.", "Error Loading Web Resources", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            // Create a new emulated system
            _system = new EmulatedSystem();
            // The list is bound before the stored devices are added, so they appear in it as they
            // load.
            _deviceList.DataSource = _system.Devices;

            // Read the system settings out of the local settings file
            try
            {
                // Same path as Save. If the file is missing or unreadable, the exception skips the
                // rest of this block: ports keep their defaults of 80 and 443, and whatever was
                // applied before the failure remains.
                var dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var filePath = Path.Combine(dir, "SELDAVIK", "XR Emulator", Flavor.PrettyName, "settings.json");

                JObject root;
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    root = JObject.Parse(reader.ReadToEnd());
                }

                var devices = (JArray)root["devices"];
                foreach (JObject deviceSettings in devices)
                {
                    // A missing deviceType, name or serialNumber throws here, which ends loading
                    // at that device.
                    var device = new EmulatedDevice(deviceSettings["deviceType"].ToString(), deviceSettings["name"].ToString(), deviceSettings["serialNumber"].ToString());
                    if (deviceSettings["slot"] != null) device.Slot = deviceSettings["slot"].Value<int>();
                    if (deviceSettings["hasAnalogOutputs"] != null) device.HasAnalogOutputs = deviceSettings["hasAnalogOutputs"].Value<bool>();
                    if (deviceSettings["hasBankedExcitation"] != null) device.HasBankedExcitation = deviceSettings["hasBankedExcitation"].Value<bool>();
                    if (deviceSettings["tcType"] != null) device.ThermocoupleType = deviceSettings["tcType"].ToString();
                    _system.AddDevice(device);
                }

                var httpPort = root["http"];
                var httpsPort = root["https"];
                var serialNumber = root["serialNumber"];

                // A missing key leaves that listener's port null, so that protocol is not served.
                _webServer.HttpPort = (httpPort == null) ? (ushort?)null : httpPort.Value<ushort>();
                _webServer.HttpsPort = (httpsPort == null) ? (ushort?)null : httpsPort.Value<ushort>();
                // With no stored serial, a fixed default is used. The serial is lower-cased, and
                // the root name is derived from it.
                _system.RootDevice.SerialNumber = ((serialNumber == null) ? "eeeeee" : serialNumber.Value<string>()).ToLowerInvariant();
                _system.RootDevice.Name = Flavor.InternalName + "-" + _system.RootDevice.SerialNumber;
            }
            catch (Exception) { }

            // Create an API server instance with the emulated system
            _apiServer = new ApiServer(webRootPath, _system);
            // The dispatcher is set before Start, so every request the server accepts has a
            // handler.
            _webServer.Dispatcher = new Action<HttpServerRequest>(_apiServer.Dispatch);
            _webServer.Start();
        }

        private void OnSelectionChanged(object sender, EventArgs e)
        {
            // Enabled when anything is selected. The text becomes plural above one, so two
            // selected rows show "Remove devices".
            _toolStrip_RemoveButton.Enabled = _deviceList.SelectedItems.Count > 0;
            _toolStrip_RemoveButton.Text = $"Remove device{(_deviceList.SelectedItems.Count > 1 ? "s" : "")}";
        }
        
        private void OnHelpViewHelp(object sender, EventArgs e)
        {
            // Launch the help file
            Process.Start(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), Flavor.HelpFileName));
        }

        /// <summary>
        /// Disposing the container also disposes the components created with it, such as
        /// _imageList.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The container passed to _imageList and _webServer when they are created.
        /// </summary>
        private IContainer components;
        private MenuStrip _menuStrip;
        private ToolStripMenuItem _menuStrip_File;
        private ToolStripMenuItem _menuStrip_Help;
        private ToolStripMenuItem _menuStrip_Help_About;
        private ToolStripMenuItem _menuStrip_Help_VisitSeldavikWebsite;
        private ToolStrip _toolStrip;
        /// <summary>
        /// Hidden in the constructor for the QuatezoXR flavor.
        /// </summary>
        private ToolStripButton _toolStrip_AddeDAQLayerButton;
        /// <summary>
        /// Starts disabled. OnSelectionChanged and OnClick_RemoveDevice set its state and text.
        /// </summary>
        private ToolStripButton _toolStrip_RemoveButton;
        private ToolStripMenuItem _menuStrip_File_OpenWebInterface;
        private ToolStripSeparator _menuStrip_File_Separator2;
        private ToolStripMenuItem _menuStrip_File_Exit;
        private ToolStripMenuItem _menuStrip_File_EmulationSettings;
        private ToolStripSeparator _menuStrip_File_Separator1;
        /// <summary>
        /// Each column binds by aspect name to an EmulatedDevice property: DeviceType,
        /// SerialNumber, Properties and Alias.
        /// </summary>
        private BrightIdeasSoftware.DataListView _deviceList;
        private BrightIdeasSoftware.OLVColumn olvColumn1;
        private BrightIdeasSoftware.OLVColumn olvColumn2;
        private BrightIdeasSoftware.OLVColumn olvColumn3;
        private ImageList _imageList;
        /// <summary>
        /// Starts with HTTP on 80 and HTTPS on 443. OnLoad and the settings dialog overwrite these
        /// ports.
        /// </summary>
        private Quatezo.Emulator.WebServerComponent _webServer;
        private StatusStrip statusStrip1;
        /// <summary>
        /// Rewritten by OnConnectionCountChanged whenever the server's connection count changes.
        /// </summary>
        private ToolStripStatusLabel _statusLabel;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton _toolStrip_OpenInBrowserButton;
        private ToolStripMenuItem viewhelpToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripButton _toolStrip_AddQuatezoXRModuleButton;
        private BrightIdeasSoftware.OLVColumn olvColumn4;
        private ToolStripMenuItem _menuStrip_File_ResetSystemState;
        private ToolStripSeparator _menuStrip_File_Separator3;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this._menuStrip = new System.Windows.Forms.MenuStrip();
            this._menuStrip_File = new System.Windows.Forms.ToolStripMenuItem();
            this._menuStrip_File_EmulationSettings = new System.Windows.Forms.ToolStripMenuItem();
            this._menuStrip_File_Separator1 = new System.Windows.Forms.ToolStripSeparator();
            this._menuStrip_File_OpenWebInterface = new System.Windows.Forms.ToolStripMenuItem();
            this._menuStrip_File_Separator2 = new System.Windows.Forms.ToolStripSeparator();
            this._menuStrip_File_ResetSystemState = new System.Windows.Forms.ToolStripMenuItem();
            this._menuStrip_File_Separator3 = new System.Windows.Forms.ToolStripSeparator();
            this._menuStrip_File_Exit = new System.Windows.Forms.ToolStripMenuItem();
            this._menuStrip_Help = new System.Windows.Forms.ToolStripMenuItem();
            this.viewhelpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this._menuStrip_Help_About = new System.Windows.Forms.ToolStripMenuItem();
            this._menuStrip_Help_VisitSeldavikWebsite = new System.Windows.Forms.ToolStripMenuItem();
            this._toolStrip = new System.Windows.Forms.ToolStrip();
            this._toolStrip_AddQuatezoXRModuleButton = new System.Windows.Forms.ToolStripButton();
            this._toolStrip_AddeDAQLayerButton = new System.Windows.Forms.ToolStripButton();
            this._toolStrip_RemoveButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this._toolStrip_OpenInBrowserButton = new System.Windows.Forms.ToolStripButton();
            this._deviceList = new BrightIdeasSoftware.DataListView();
            this.olvColumn1 = new BrightIdeasSoftware.OLVColumn();
            this.olvColumn2 = new BrightIdeasSoftware.OLVColumn();
            this.olvColumn4 = new BrightIdeasSoftware.OLVColumn();
            this.olvColumn3 = new BrightIdeasSoftware.OLVColumn();
            this._imageList = new System.Windows.Forms.ImageList(this.components);
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this._statusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this._webServer = new Quatezo.Emulator.WebServerComponent(this.components);
            this._menuStrip.SuspendLayout();
            this._toolStrip.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._deviceList)).BeginInit();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // _menuStrip
            // 
            this._menuStrip.ImageScalingSize = new System.Drawing.Size(20, 20);
            this._menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._menuStrip_File,
            this._menuStrip_Help});
            this._menuStrip.Location = new System.Drawing.Point(0, 0);
            this._menuStrip.Name = "_menuStrip";
            this._menuStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this._menuStrip.Size = new System.Drawing.Size(882, 28);
            this._menuStrip.TabIndex = 0;
            this._menuStrip.Text = "menuStrip1";
            // 
            // _menuStrip_File
            // 
            this._menuStrip_File.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._menuStrip_File_EmulationSettings,
            this._menuStrip_File_Separator1,
            this._menuStrip_File_OpenWebInterface,
            this._menuStrip_File_Separator2,
            this._menuStrip_File_ResetSystemState,
            this._menuStrip_File_Separator3,
            this._menuStrip_File_Exit});
            this._menuStrip_File.Name = "_menuStrip_File";
            this._menuStrip_File.Size = new System.Drawing.Size(46, 24);
            this._menuStrip_File.Text = "&File";
            // 
            // _menuStrip_File_EmulationSettings
            // 
            this._menuStrip_File_EmulationSettings.Image = global::Quatezo.Emulator.Properties.Resources.setting_tools_16x16;
            this._menuStrip_File_EmulationSettings.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this._menuStrip_File_EmulationSettings.Name = "_menuStrip_File_EmulationSettings";
            this._menuStrip_File_EmulationSettings.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.E)));
            this._menuStrip_File_EmulationSettings.Size = new System.Drawing.Size(289, 26);
            this._menuStrip_File_EmulationSettings.Text = "&Emulation settings...";
            this._menuStrip_File_EmulationSettings.Click += new System.EventHandler(this.OnClick_EmulationSettings);
            // 
            // _menuStrip_File_Separator1
            // 
            this._menuStrip_File_Separator1.Name = "_menuStrip_File_Separator1";
            this._menuStrip_File_Separator1.Size = new System.Drawing.Size(286, 6);
            // 
            // _menuStrip_File_OpenWebInterface
            // 
            this._menuStrip_File_OpenWebInterface.Image = global::Quatezo.Emulator.Properties.Resources.seldavik_16x16;
            this._menuStrip_File_OpenWebInterface.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this._menuStrip_File_OpenWebInterface.Name = "_menuStrip_File_OpenWebInterface";
            this._menuStrip_File_OpenWebInterface.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.W)));
            this._menuStrip_File_OpenWebInterface.Size = new System.Drawing.Size(289, 26);
            this._menuStrip_File_OpenWebInterface.Text = "Open in &web browser";
            this._menuStrip_File_OpenWebInterface.Click += new System.EventHandler(this.OnClick_OpenWebInterface);
            // 
            // _menuStrip_File_Separator2
            // 
            this._menuStrip_File_Separator2.Name = "_menuStrip_File_Separator2";
            this._menuStrip_File_Separator2.Size = new System.Drawing.Size(286, 6);
            // 
            // _menuStrip_File_ResetSystemState
            // 
            this._menuStrip_File_ResetSystemState.Name = "_menuStrip_File_ResetSystemState";
            this._menuStrip_File_ResetSystemState.Size = new System.Drawing.Size(289, 26);
            this._menuStrip_File_ResetSystemState.Text = "&Reset system state";
            this._menuStrip_File_ResetSystemState.Click += new System.EventHandler(this.OnClick_ResetSystemState);
            // 
            // _menuStrip_File_Separator3
            // 
            this._menuStrip_File_Separator3.Name = "_menuStrip_File_Separator3";
            this._menuStrip_File_Separator3.Size = new System.Drawing.Size(286, 6);
            // 
            // _menuStrip_File_Exit
            // 
            this._menuStrip_File_Exit.Name = "_menuStrip_File_Exit";
            this._menuStrip_File_Exit.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.F4)));
            this._menuStrip_File_Exit.Size = new System.Drawing.Size(289, 26);
            this._menuStrip_File_Exit.Text = "E&xit";
            this._menuStrip_File_Exit.Click += new System.EventHandler(this.OnClick_Exit);
            // 
            // _menuStrip_Help
            // 
            this._menuStrip_Help.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.viewhelpToolStripMenuItem,
            this.toolStripSeparator2,
            this._menuStrip_Help_About,
            this._menuStrip_Help_VisitSeldavikWebsite});
            this._menuStrip_Help.Name = "_menuStrip_Help";
            this._menuStrip_Help.Size = new System.Drawing.Size(55, 24);
            this._menuStrip_Help.Text = "&Help";
            // 
            // viewhelpToolStripMenuItem
            // 
            this.viewhelpToolStripMenuItem.Image = global::Quatezo.Emulator.Properties.Resources.help_16x16;
            this.viewhelpToolStripMenuItem.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.viewhelpToolStripMenuItem.Name = "viewhelpToolStripMenuItem";
            this.viewhelpToolStripMenuItem.Size = new System.Drawing.Size(212, 26);
            this.viewhelpToolStripMenuItem.Text = "View &help";
            this.viewhelpToolStripMenuItem.Click += new System.EventHandler(this.OnHelpViewHelp);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(209, 6);
            // 
            // _menuStrip_Help_About
            // 
            this._menuStrip_Help_About.Image = global::Quatezo.Emulator.Properties.Resources.information_16x16;
            this._menuStrip_Help_About.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this._menuStrip_Help_About.Name = "_menuStrip_Help_About";
            this._menuStrip_Help_About.Size = new System.Drawing.Size(212, 26);
            this._menuStrip_Help_About.Text = "&About";
            this._menuStrip_Help_About.Click += new System.EventHandler(this.OnClick_About);
            // 
            // _menuStrip_Help_VisitSeldavikWebsite
            // 
            this._menuStrip_Help_VisitSeldavikWebsite.Image = global::Quatezo.Emulator.Properties.Resources.global_telecom_16x16;
            this._menuStrip_Help_VisitSeldavikWebsite.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this._menuStrip_Help_VisitSeldavikWebsite.Name = "_menuStrip_Help_VisitSeldavikWebsite";
            this._menuStrip_Help_VisitSeldavikWebsite.Size = new System.Drawing.Size(212, 26);
            this._menuStrip_Help_VisitSeldavikWebsite.Text = "Visit SELDAVIK &website";
            this._menuStrip_Help_VisitSeldavikWebsite.Click += new System.EventHandler(this.OnClick_SeldavikWebsite);
            // 
            // _toolStrip
            // 
            this._toolStrip.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F);
            this._toolStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this._toolStrip.ImageScalingSize = new System.Drawing.Size(20, 20);
            this._toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._toolStrip_AddQuatezoXRModuleButton,
            this._toolStrip_AddeDAQLayerButton,
            this._toolStrip_RemoveButton,
            this.toolStripSeparator1,
            this._toolStrip_OpenInBrowserButton});
            this._toolStrip.Location = new System.Drawing.Point(0, 28);
            this._toolStrip.Name = "_toolStrip";
            this._toolStrip.Padding = new System.Windows.Forms.Padding(3);
            this._toolStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this._toolStrip.Size = new System.Drawing.Size(882, 36);
            this._toolStrip.TabIndex = 1;
            this._toolStrip.Text = "toolStrip1";
            // 
            // _toolStrip_AddQuatezoXRModuleButton
            // 
            this._toolStrip_AddQuatezoXRModuleButton.Image = global::Quatezo.Emulator.Properties.Resources.add_16x16;
            this._toolStrip_AddQuatezoXRModuleButton.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this._toolStrip_AddQuatezoXRModuleButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._toolStrip_AddQuatezoXRModuleButton.Name = "_toolStrip_AddQuatezoXRModuleButton";
            this._toolStrip_AddQuatezoXRModuleButton.Padding = new System.Windows.Forms.Padding(3);
            this._toolStrip_AddQuatezoXRModuleButton.Size = new System.Drawing.Size(172, 27);
            this._toolStrip_AddQuatezoXRModuleButton.Text = "Add QuatezoXR module";
            this._toolStrip_AddQuatezoXRModuleButton.ToolTipText = "Add a new emulated device";
            this._toolStrip_AddQuatezoXRModuleButton.Click += new System.EventHandler(this.OnClick_AddQuatezoXRModule);
            // 
            // _toolStrip_AddeDAQLayerButton
            // 
            this._toolStrip_AddeDAQLayerButton.Image = global::Quatezo.Emulator.Properties.Resources.add_16x16;
            this._toolStrip_AddeDAQLayerButton.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this._toolStrip_AddeDAQLayerButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._toolStrip_AddeDAQLayerButton.Name = "_toolStrip_AddeDAQLayerButton";
            this._toolStrip_AddeDAQLayerButton.Padding = new System.Windows.Forms.Padding(3);
            this._toolStrip_AddeDAQLayerButton.Size = new System.Drawing.Size(136, 27);
            this._toolStrip_AddeDAQLayerButton.Text = "Add eDAQ layer";
            this._toolStrip_AddeDAQLayerButton.ToolTipText = "Add a new emulated device";
            this._toolStrip_AddeDAQLayerButton.Click += new System.EventHandler(this.OnClickAddEdaqLayer);
            // 
            // _toolStrip_RemoveButton
            // 
            this._toolStrip_RemoveButton.Enabled = false;
            this._toolStrip_RemoveButton.Image = global::Quatezo.Emulator.Properties.Resources.delete_16x16;
            this._toolStrip_RemoveButton.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this._toolStrip_RemoveButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._toolStrip_RemoveButton.Name = "_toolStrip_RemoveButton";
            this._toolStrip_RemoveButton.Padding = new System.Windows.Forms.Padding(3);
            this._toolStrip_RemoveButton.Size = new System.Drawing.Size(131, 27);
            this._toolStrip_RemoveButton.Text = "Remove device";
            this._toolStrip_RemoveButton.ToolTipText = "Remove all currently selected devices";
            this._toolStrip_RemoveButton.Click += new System.EventHandler(this.OnClick_RemoveDevice);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 30);
            // 
            // _toolStrip_OpenInBrowserButton
            // 
            this._toolStrip_OpenInBrowserButton.Image = global::Quatezo.Emulator.Properties.Resources.seldavik_16x16;
            this._toolStrip_OpenInBrowserButton.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this._toolStrip_OpenInBrowserButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._toolStrip_OpenInBrowserButton.Margin = new System.Windows.Forms.Padding(5, 1, 0, 2);
            this._toolStrip_OpenInBrowserButton.Name = "_toolStrip_OpenInBrowserButton";
            this._toolStrip_OpenInBrowserButton.Padding = new System.Windows.Forms.Padding(3);
            this._toolStrip_OpenInBrowserButton.Size = new System.Drawing.Size(167, 27);
            this._toolStrip_OpenInBrowserButton.Text = "Open in web browser";
            this._toolStrip_OpenInBrowserButton.ToolTipText = "Open emulated XR interface in web browser";
            this._toolStrip_OpenInBrowserButton.Click += new System.EventHandler(this.OnClick_OpenWebInterface);
            // 
            // _deviceList
            // 
            this._deviceList.AllColumns.Add(this.olvColumn1);
            this._deviceList.AllColumns.Add(this.olvColumn2);
            this._deviceList.AllColumns.Add(this.olvColumn4);
            this._deviceList.AllColumns.Add(this.olvColumn3);
            this._deviceList.AutoGenerateColumns = false;
            this._deviceList.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this._deviceList.CellEditUseWholeCell = false;
            this._deviceList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.olvColumn1,
            this.olvColumn2,
            this.olvColumn4,
            this.olvColumn3});
            this._deviceList.Cursor = System.Windows.Forms.Cursors.Default;
            this._deviceList.DataSource = null;
            this._deviceList.Dock = System.Windows.Forms.DockStyle.Fill;
            this._deviceList.FullRowSelect = true;
            this._deviceList.GridLines = true;
            this._deviceList.HighlightBackgroundColor = System.Drawing.Color.Empty;
            this._deviceList.HighlightForegroundColor = System.Drawing.Color.Empty;
            this._deviceList.Location = new System.Drawing.Point(0, 64);
            this._deviceList.Name = "_deviceList";
            this._deviceList.RowHeight = 26;
            this._deviceList.ShowGroups = false;
            this._deviceList.Size = new System.Drawing.Size(882, 358);
            this._deviceList.SmallImageList = this._imageList;
            this._deviceList.TabIndex = 2;
            this._deviceList.UseCompatibleStateImageBehavior = false;
            this._deviceList.View = System.Windows.Forms.View.Details;
            this._deviceList.SelectionChanged += new System.EventHandler(this.OnSelectionChanged);
            // 
            // olvColumn1
            // 
            this.olvColumn1.AspectName = "DeviceType";
            this.olvColumn1.ImageAspectName = "DeviceImageType";
            this.olvColumn1.Text = "Device Type";
            this.olvColumn1.Width = 150;
            // 
            // olvColumn2
            // 
            this.olvColumn2.AspectName = "SerialNumber";
            this.olvColumn2.AspectToStringFormat = "";
            this.olvColumn2.Text = "Serial Number";
            this.olvColumn2.Width = 120;
            // 
            // olvColumn4
            // 
            this.olvColumn4.AspectName = "Properties";
            this.olvColumn4.Text = "Properties";
            this.olvColumn4.Width = 280;
            // 
            // olvColumn3
            // 
            this.olvColumn3.AspectName = "Alias";
            this.olvColumn3.Text = "Device Name (Alias)";
            this.olvColumn3.Width = 300;
            // 
            // _imageList
            // 
            this._imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("_imageList.ImageStream")));
            this._imageList.TransparentColor = System.Drawing.Color.Transparent;
            this._imageList.Images.SetKeyName(0, "MX411B-R");
            this._imageList.Images.SetKeyName(1, "MX471B-R");
            this._imageList.Images.SetKeyName(2, "MX840B-R");
            this._imageList.Images.SetKeyName(3, "MX878B");
            this._imageList.Images.SetKeyName(4, "MX1601B-R");
            this._imageList.Images.SetKeyName(5, "MX1609KB-R");
            this._imageList.Images.SetKeyName(6, "MX1615B-R");
            this._imageList.Images.SetKeyName(7, "CX23-R");
            this._imageList.Images.SetKeyName(8, "BRG");
            this._imageList.Images.SetKeyName(9, "DIO");
            this._imageList.Images.SetKeyName(10, "HLS");
            this._imageList.Images.SetKeyName(11, "ITB");
            this._imageList.Images.SetKeyName(12, "NTB");
            this._imageList.Images.SetKeyName(13, "MX460B-R");
            // 
            // statusStrip1
            // 
            this.statusStrip1.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F);
            this.statusStrip1.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._statusLabel});
            this.statusStrip1.Location = new System.Drawing.Point(0, 422);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(882, 33);
            this.statusStrip1.TabIndex = 3;
            // 
            // _statusLabel
            // 
            this._statusLabel.Name = "_statusLabel";
            this._statusLabel.Padding = new System.Windows.Forms.Padding(5);
            this._statusLabel.Size = new System.Drawing.Size(200, 27);
            this._statusLabel.Text = "0 active network connections";
            // 
            // _webServer
            // 
            this._webServer.ConnectionCount = 0;
            this._webServer.Dispatcher = null;
            this._webServer.HttpPort = new System.Nullable<ushort>(((ushort)(80)));
            this._webServer.HttpsPort = new System.Nullable<ushort>(((ushort)(443)));
            this._webServer.ConnectionCountChanged += new System.EventHandler(this.OnConnectionCountChanged);
            // 
            // MainForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(882, 455);
            this.Controls.Add(this._deviceList);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this._toolStrip);
            this.Controls.Add(this._menuStrip);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this._menuStrip;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "QuatezoXR Emulator - DEVTYPE Edition";
            this.Load += new System.EventHandler(this.OnLoad);
            this._menuStrip.ResumeLayout(false);
            this._menuStrip.PerformLayout();
            this._toolStrip.ResumeLayout(false);
            this._toolStrip.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._deviceList)).EndInit();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
