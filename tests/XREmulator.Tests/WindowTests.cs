using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using BrightIdeasSoftware;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Quatezo.Emulator.Tests
{
    /// <summary>
    /// The jobs of the window, driven through the real MainForm and its dialogs.
    /// </summary>
    [Collection("Emulator")]
    public class WindowTests
    {
        readonly Emulator _emulator;

        public WindowTests(Emulator emulator)
        {
            _emulator = emulator;
        }

        static T Find<T>(Control parent, string name) where T : Control => Emulator.Find<T>(parent, name);

        [Fact]
        public void StartShowsSavedDevicesServesTheSavedPortsAndCountsConnections()
        {
            _emulator.Restart(Emulator.Device("MX840B-R", "mx840b-ee0001", "ee0001"));

            Assert.Equal("QuatezoXR Emulator - " + Flavor.PrettyName + " Edition", _emulator.Ui(() => _emulator.Form.Text));
            Assert.Equal(new[] { "MX840B-R", "ee0001", "", "mx840b-ee0001" }, _emulator.Rows().Single());

            var status = _emulator.Ui(() => ((StatusStrip)Find<StatusStrip>(_emulator.Form, "statusStrip1")).Items[0]);
            Emulator.WaitFor(() => _emulator.Ui(() => status.Text) == "0 active network connections", "connections not counted");
            using (var events = _emulator.OpenEvents())
            {
                events.Next("#device_add");
                Emulator.WaitFor(() => _emulator.Ui(() => status.Text) == "1 active network connection", "connection not counted");
            }

            Assert.Contains("<h1>" + Flavor.PrettyName + "</h1>", _emulator.GetString("/"));
        }

        [Fact]
        public void AddModuleOffersTheCatalogNamesAndSavesItAndRefusesADuplicateSerial()
        {
            _emulator.Restart();

            for (var attempt = 0; attempt < 2; attempt++)
            {
                _emulator.Click("_toolStrip_AddQuatezoXRModuleButton");
                var dialog = _emulator.WaitForForm("Add Emulated QuatezoXR Module");
                dialog.Invoke(new Action(() =>
                {
                    var list = Find<DataListView>(dialog, "_deviceListView");
                    var serial = Find<TextBox>(dialog, "_serialNumberTextBox");
                    var add = Find<Button>(dialog, "_addButton");

                    Assert.Equal(DeviceCatalog.Instance.DeviceTypes.Select(t => t.Name), list.Items.Cast<ListViewItem>().Select(i => i.Text));
                    Assert.Matches("^ee[0-9a-f]{4}$", serial.Text);
                    Assert.False(add.Enabled);

                    list.Items[3].Selected = true;
                    Assert.True(add.Enabled);
                    serial.Text = "c0ffe";
                    Assert.False(add.Enabled);
                    serial.Text = "c0ffee";
                    Assert.True(add.Enabled);
                    add.PerformClick();
                }));

                if (attempt == 1)
                    _emulator.Answer("Duplicate device", "OK");
            }

            Emulator.WaitFor(() => _emulator.Settings["devices"].Count() == 1, "the module was not saved");
            Assert.Equal(new[] { "MX840B-R", "c0ffee", "", "mx840b-c0ffee" }, _emulator.Rows().Single());
            Assert.Equal("mx840b-c0ffee", (string)_emulator.Settings["devices"][0]["name"]);
        }

#if EDAQXR
        [Fact]
        public void AddEdaqLayerTakesTheDialogsSettingsAndTheLowestFreeNameAndSlot()
        {
            _emulator.Restart();

            foreach (var thermocouple in new[] { "J", "T" })
            {
                _emulator.Click("_toolStrip_AddeDAQLayerButton");
                var dialog = _emulator.WaitForForm("Add Emulated eDAQ Layer");
                dialog.Invoke(new Action(() =>
                {
                    Find<RadioButton>(dialog, "_hlsRadio").Checked = true;
                    Find<CheckBox>(dialog, "_analogOutputsCheckBox").Checked = true;
                    Find<ComboBox>(dialog, "_thermocoupleComboBox").SelectedItem = thermocouple;
                    Find<Button>(dialog, "_addButton").PerformClick();
                }));
                Emulator.WaitFor(() => _emulator.Rows().Length == (thermocouple == "J" ? 1 : 2), "the layer was not added");
            }

            var devices = _emulator.Settings["devices"];
            Assert.Equal(new[] { "hls_1", "hls_2" }, devices.Select(d => (string)d["name"]));
            Assert.Equal(new[] { 0, 1 }, devices.Select(d => (int)d["slot"]));
            Assert.Equal(new[] { "J", "T" }, devices.Select(d => (string)d["tcType"]));
            Assert.All(devices, d => Assert.Equal("HLS", (string)d["deviceType"]));
            Assert.All(devices, d => Assert.Equal("MSHLS.03-8264", (string)d["serialNumber"]));
            Assert.All(devices, d => Assert.True((bool)d["hasAnalogOutputs"]));
            Assert.All(devices, d => Assert.False((bool)d["hasBankedExcitation"]));
        }
#endif

#if EDAQXRLITE
        [Fact]
        public void AddEdaqLiteLayerStoresTheLiteTypeAndSerial()
        {
            _emulator.Restart();

            _emulator.Click("_toolStrip_AddeDAQLayerButton");
            var dialog = _emulator.WaitForForm("Add Emulated eDAQ Lite Layer");
            dialog.Invoke(new Action(() =>
            {
                Find<RadioButton>(dialog, "_tcbRadio").Checked = true;
                Find<Button>(dialog, "_addButton").PerformClick();
            }));

            Emulator.WaitFor(() => _emulator.Settings["devices"].Count() == 1, "the layer was not saved");
            var device = _emulator.Settings["devices"][0];
            Assert.Equal("ELTCB", (string)device["deviceType"]);
            Assert.Equal("ntb_1", (string)device["name"]);
            Assert.Equal("ELTCB.03-3050", (string)device["serialNumber"]);
            Assert.Equal("k", (string)device["tcType"]);
            Assert.Equal("ELTCB", _emulator.Rows().Single()[0]);
        }
#endif

        [Fact]
        public void RemoveFollowsTheSelectionAndSavesWhatIsLeft()
        {
            _emulator.Restart(Emulator.Device("MX840B-R", "mx840b-ee0001", "ee0001"), Emulator.Device("MX411B-R", "mx411b-ee0002", "ee0002"));
            var remove = _emulator.Item("_toolStrip_RemoveButton");
            var list = _emulator.Ui(() => Find<ListView>(_emulator.Form, "_deviceList"));

            Assert.False(_emulator.Ui(() => remove.Enabled));
            _emulator.Ui(() => list.Items[0].Selected = true);
            Assert.Equal("Remove device", _emulator.Ui(() => remove.Text));
            _emulator.Ui(() => list.Items[1].Selected = true);
            Assert.Equal("Remove devices", _emulator.Ui(() => remove.Text));

            _emulator.Ui(() => list.Items[1].Selected = false);
            _emulator.Click("_toolStrip_RemoveButton");

            Emulator.WaitFor(() => _emulator.Settings["devices"].Count() == 1, "the device was not removed");
            Assert.Equal("ee0002", _emulator.Rows().Single()[1]);
            Assert.False(_emulator.Ui(() => remove.Enabled));
        }

        [Fact]
        public void EmulationSettingsRefuseABadSerialThenMoveTheServerAndWarnOfTheNewSerial()
        {
            _emulator.Restart();
            var oldPort = (ushort)_emulator.Settings["http"];
            var newPort = Emulator.FreePort();

            _emulator.Click("_menuStrip_File_EmulationSettings");
            var dialog = _emulator.WaitForForm("Emulation Settings");
            dialog.Invoke(new Action(() =>
            {
                Assert.Equal(oldPort, Find<NumericUpDown>(dialog, "_httpPortField").Value);
                Find<TextBox>(dialog, "_serialNumberTextBox").Text = "12345";
            }));
            // The refusal is a message box over the dialog, so the click must not wait for it.
            dialog.BeginInvoke(new Action(Find<Button>(dialog, "_okButton").PerformClick));
            _emulator.Answer("Invalid Serial Number", "OK");

            // Windows keeps the dialog open after the refusal; Mono closes it with its result
            // cleared. Either way nothing is applied.
            if (SpinWait.SpinUntil(() => _emulator.Ui(() => dialog.IsDisposed), TimeSpan.FromSeconds(2)))
            {
                Assert.Equal("abc123", (string)_emulator.Settings["serialNumber"]);
                _emulator.Click("_menuStrip_File_EmulationSettings");
                dialog = _emulator.WaitForForm("Emulation Settings");
            }

            dialog.Invoke(new Action(() =>
            {
                Find<NumericUpDown>(dialog, "_httpPortField").Value = newPort;
                Find<CheckBox>(dialog, "_httpsCheckBox").Checked = false;
                Find<TextBox>(dialog, "_serialNumberTextBox").Text = "A1B2C3";
                Find<Button>(dialog, "_okButton").PerformClick();
            }));
            _emulator.Answer("Serial Number Changed", "OK");

            Emulator.WaitFor(() => (string)_emulator.Settings["serialNumber"] == "a1b2c3", "the settings were not saved");
            Assert.Equal(newPort, (ushort)_emulator.Settings["http"]);
            Assert.Null(_emulator.Settings["https"]);
            Assert.Equal(Flavor.InternalName + "-a1b2c3", (string)_emulator.Json(HttpMethod.Get, "/api/session")["state"]["hostname"]);
            Assert.False(Emulator.CanConnect(oldPort));
        }

        [Fact]
        public void ResetSystemStateAfterConfirmationEmptiesTheSetupDatabase()
        {
            _emulator.Restart();
            _emulator.Json(HttpMethod.Put, "/api/tracked_db/setups/kept", "{}");
            Assert.NotNull(_emulator.Json(HttpMethod.Get, "/api/tracked_db/setups/_all_dbs")["kept"]);

            _emulator.Click("_menuStrip_File_ResetSystemState");
            _emulator.Answer("Reset system state", "Yes");
            _emulator.Answer("Reset complete", "OK");

            Assert.Empty((JObject)_emulator.Json(HttpMethod.Get, "/api/tracked_db/setups/_all_dbs"));
        }

        [Fact]
        public void AboutShowsTheEditionAndCloses()
        {
            _emulator.Click("_menuStrip_Help_About");
            var dialog = _emulator.WaitForForm("About");

            dialog.Invoke(new Action(() =>
            {
                Assert.Equal("QuatezoXR Emulator - " + Flavor.PrettyName + " Edition", Find<Label>(dialog, "_nameLabel").Text);
                Find<Button>(dialog, "_okButton").PerformClick();
            }));

            Emulator.WaitFor(() => !_emulator.Ui(() => Application.OpenForms.Cast<Form>().Any(f => f.Text == "About")), "About did not close");
        }

        [Fact]
        public void ViewHelpHasItsHelpFileBesideTheProgram()
        {
            // Process.Start itself cannot open a file under Mono (see README); the file must be there.
            var folder = Path.GetDirectoryName(typeof(MainForm).Assembly.Location);
            Assert.True(File.Exists(Path.Combine(folder, Flavor.HelpFileName)));
        }

#if !EDAQXRLITE
        [Fact]
        public void ImportWithSetSerialWarnsAndSavesTheNewSerial()
        {
            _emulator.Restart();

            var setup = "[{\"id\":\"summary\",\"category\":\"summary\"},{\"id\":\"c1\",\"connector\":\"@ch_1." + Flavor.InternalName + "-1a2b3c\"}]";
            _emulator.Import("type=sxr&origin=setup&setSerial", "serial.sxr", setup);
            _emulator.Answer("Serial Number Changed", "OK");

            Emulator.WaitFor(() => (string)_emulator.Settings["serialNumber"] == "1a2b3c", "the serial was not saved");
        }
#endif

        [Fact]
        public void ExitClosesTheWindowAndStopsTheServer()
        {
            _emulator.Restart();
            var port = (ushort)_emulator.Settings["http"];

            _emulator.Click("_menuStrip_File_Exit");

            _emulator.WaitForExit();
            Assert.False(Emulator.CanConnect(port));
            _emulator.Restart();
        }
    }
}
