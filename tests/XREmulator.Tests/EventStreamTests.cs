/*
 * Drives the running emulator from outside and checks its server's event stream. Every class in
 * the "Emulator" xUnit collection shares one Emulator instance, and so one program state. Each
 * test opens a stream first. It then causes changes through the window, the JSON API or an upload,
 * and reads the stream forward to the event each change should raise.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;
using BrightIdeasSoftware;
using Xunit;

namespace Quatezo.Emulator.Tests
{
    [Collection("Emulator")]
    public class EventStreamTests
    {
        readonly Emulator _emulator;

        public EventStreamTests(Emulator emulator)
        {
            _emulator = emulator;
        }

        [Fact]
        public void EventSourceAnnouncesTheDevicesThenEachLaterEventAsItHappens()
        {
            // Restarting with one module gives a known device list, so the opening events are the
            // same whatever earlier tests added.
            _emulator.Restart(Emulator.Device("MX411B-R", "mx411b-ee0001", "ee0001"));

            using (var events = _emulator.OpenEvents())
            {
                Assert.StartsWith("data: [[\"#device_add\", {\"hostname\":\"" + Flavor.InternalName + "-abc123\",\"name\":\"" + Flavor.InternalName + "-abc123\"", events.Next("#"));
                Assert.Contains("\"serial_number\":\"ee0001\"", events.Next("#"));

                // A module added in the window.
                _emulator.Click("_toolStrip_AddQuatezoXRModuleButton");
                var dialog = _emulator.WaitForForm("Add Emulated QuatezoXR Module");
                // The dialog's controls are touched through Invoke so the work runs on the thread
                // that owns the form, as Windows Forms requires.
                dialog.Invoke(new Action(() =>
                {
                    Emulator.Find<DataListView>(dialog, "_deviceListView").Items[0].Selected = true;
                    Emulator.Find<TextBox>(dialog, "_serialNumberTextBox").Text = "ee0002";
                    Emulator.Find<Button>(dialog, "_addButton").PerformClick();
                }));
                Assert.Contains("\"serial_number\":\"ee0002\"", events.Next("#device_add"));

                _emulator.Json(HttpMethod.Put, "/api/tracked_db/setups/streamed", "{}");
                Assert.Contains("\"db\":\"streamed\"", events.Next("#tracked_db_create"));

                // The uploaded file holds only part of a header line, so the import fails and the
                // failure arrives as a notification rather than a database.
                _emulator.Upload("/api/test/import?type=txt&origin=database", "streamed.txt", Encoding.UTF8.GetBytes("id\tmask"));
                Assert.Contains("\"title\":\"eDAQ CAN Import Failed\"", events.Next("#sys_notify"));
            }
        }

        [Fact]
        public void CometWrapsEachEventInAScriptCall()
        {
            using (var events = _emulator.OpenEvents("/api/stream.comet"))
            {
                // The comet transport first sends the script that hands data to the parent page,
                // then wraps each event in a C(...) call.
                Assert.Contains("window.parent.comet_update(data);", events.Next("comet_update"));
                Assert.StartsWith("C([[\"#device_add\"", events.Next("#device_add"));
            }
        }
    }
}
