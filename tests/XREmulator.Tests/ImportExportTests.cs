/*
 * Imports setups and CAN databases through the server's import endpoint and reads back the
 * documents each import creates in the tracked database. It then checks exports against those
 * documents. Docs fetches every document of the setup an import reports in "setup_id"; tests
 * filter them by "id" or "name", and documents with a "name" are the signals. Round trips compare
 * an import with a re-import of its own export, and the error cases check the status code the
 * server returns. Imports pile up on the shared emulator, so each test picks out its own setup by
 * that id.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Quatezo.Emulator.Tests
{
    /// <summary>
    /// Setup import and export, and the CAN databases they translate, through the running server.
    /// </summary>
    [Collection("Emulator")]
    public class ImportExportTests
    {
        /// <summary>
        /// A small DBC file with two messages and three signals. Speed is a 16-bit unsigned signal
        /// scaled by 0.1, so its largest raw value 65535 × 0.1 gives the range end 6553.5. Temp is
        /// a signed 8-bit signal offset by -40, and Door is a one-bit big-endian signal.
        /// </summary>
        const string Dbc = "VERSION \"\"\n\nBU_: ECU\n\nBO_ 256 Engine: 8 ECU\n" +
            " SG_ Speed : 0|16@1+ (0.1,0) [0|6553.5] \"km/h\" Vector__XXX\n" +
            " SG_ Temp : 16|8@1- (1,-40) [-40|87] \"C\" Vector__XXX\n\n" +
            "BO_ 512 Body: 4 ECU\n SG_ Door : 7|1@0+ (1,0) [0|1] \"\" Vector__XXX\n";

        readonly Emulator _emulator;

        public ImportExportTests(Emulator emulator)
        {
            _emulator = emulator;
        }

        JArray Docs(JObject import) => (JArray)_emulator.Json(HttpMethod.Get, "/api/tracked_db/setups/" + import["setup_id"] + "/_all_docs");

        [Fact]
        public void SxrImportWithPopulateAttachesItsModulesAndLayersAndASecondImportGetsANewName()
        {
            // Restarting clears the modules so the rows below come only from the populated import.
            _emulator.Restart();
            var setup = "[{\"id\":\"summary\",\"category\":\"summary\"}," +
                "{\"id\":\"m\",\"connector\":\"@ch_1.mx840b-00a1b2\"},{\"id\":\"l\",\"connector\":\"@brg_1.edaqxr-123456\"}," +
                "{\"id\":\"l2\",\"connector\":\"@brg_1.edaqxr-123456\"},{\"id\":\"t\",\"connector\":\"@ntb_1.edaqxr-123456\"}]";

            // Only the first import has populate, so only it adds modules and layers to the device
            // list; the second reuses the file name to test naming.
            var first = _emulator.Import("type=sxr&origin=setup&populate", "drive.sxr", setup);
            var second = _emulator.Import("type=sxr&origin=setup", "drive.sxr", setup);

            var rows = _emulator.Rows();
            // The connector "@ch_1.mx840b-00a1b2" yields a module row of type MX840B-R with serial
            // 00a1b2 and name mx840b-00a1b2.
            Assert.Contains(rows, row => row[0] == "MX840B-R" && row[1] == "00a1b2" && row[3] == "mx840b-00a1b2");
            // One layer for the parts that share it, typed as the edition stores it.
            var lite = Flavor.Type == Flavor.Types.EDAQXRLite;
            Assert.Equal(lite ? "ELBRG" : "BRG", Assert.Single(rows, row => row[3] == "brg_1")[0]);
            Assert.Equal(lite ? "ELTCB" : "NTB", Assert.Single(rows, row => row[3] == "ntb_1")[0]);
            Assert.Equal("drive", (string)Docs(first).Single(d => (string)d["id"] == "summary")["test_name"]);
            // The test name comes from the file name without its extension; the second import of
            // drive.sxr finds "drive" taken and gets "drive_001".
            Assert.Equal("drive_001", (string)Docs(second).Single(d => (string)d["id"] == "summary")["test_name"]);
        }

        [Fact]
        public void ExportSendsTheSummaryFirstAndRenumbersSortOrder()
        {
            var import = _emulator.Import("type=sxr&origin=setup", "order.sxr",
                "[{\"id\":\"a\",\"name\":\"A\",\"sort_order\":1},{\"id\":\"b\",\"name\":\"B\",\"sort_order\":2},{\"id\":\"summary\",\"category\":\"summary\"}]");
            var id = (string)import["setup_id"];
            var b = (JObject)Docs(import).Single(d => (string)d["name"] == "B");
            // B moves ahead of A by getting a sort order below A's 1; the negative value also
            // checks that export does not keep it.
            b["sort_order"] = -5;
            _emulator.Json(HttpMethod.Put, "/api/tracked_db/setups/" + id + "/" + b["id"], b.ToString());

            var response = _emulator.Send(HttpMethod.Get, "/api/test/" + id + "/export/run.sxr");
            var exported = JArray.Parse(response.Content.ReadAsStringAsync().Result);

            Assert.Equal("run.sxr", response.Content.Headers.ContentDisposition.FileName.Trim('"'));
            // Export puts summary first though it came last in the import, then orders the rest by
            // sort order (B at -5 before A at 1), and renumbers all three 0, 1, 2.
            Assert.Equal(new[] { "summary", null, null }, exported.Select(r => (string)r["category"]));
            Assert.Equal(new[] { "B", "A" }, exported.Skip(1).Select(r => (string)r["name"]));
            Assert.Equal(new[] { 0, 1, 2 }, exported.Select(r => (int)r["sort_order"]));

            Assert.Equal(HttpStatusCode.NotFound, _emulator.Send(HttpMethod.Get, "/api/test/none/export").StatusCode);
        }

        [Fact]
        public void DbcExportGivesBackTheImportedMessagesAndSignalsAndNotifies()
        {
            var import = _emulator.Import("type=dbc&origin=database", "car.dbc", Dbc);

            using (var events = _emulator.OpenEvents())
            {
                // The stream subscribes to later events only once it has sent the opening ones.
                events.Next("#device_add");
                // The export names its download after file_name and raises a notification on the
                // stream opened above.
                var response = _emulator.Send(HttpMethod.Get, "/api/system/export_dbc?id=" + import["setup_id"] + "&file_name=car2.dbc");
                Assert.Equal("car2.dbc", response.Content.Headers.ContentDisposition.FileName.Trim('"'));
                Assert.Contains("\"title\":\"DBC Export Successful\"", events.Next("#sys_notify"));

                // Re-importing the exported text and comparing the listed fields of each signal,
                // sorted by name, checks that export writes back every value the import read.
                var again = _emulator.Import("type=dbc&origin=database", "car2.dbc", response.Content.ReadAsStringAsync().Result);
                var fields = new[] { "name", "message_name", "db_msg_id", "db_bit_start", "db_bit_length", "db_data_format", "db_scale", "db_offset", "db_min", "db_max", "db_units" };
                string Signals(JObject setup) => string.Join("\n", Docs(setup).Where(d => d["name"] != null).OrderBy(d => (string)d["name"])
                    .Select(d => string.Join(",", fields.Select(f => (string)d[f]))));
                Assert.Equal(3, Docs(again).Count(d => d["name"] != null));
                Assert.Equal(Signals(import), Signals(again));
            }

            Assert.Equal(HttpStatusCode.NotFound, _emulator.Send(HttpMethod.Get, "/api/system/export_dbc?id=none&file_name=x.dbc").StatusCode);
            // A setup with no signal gives no DBC file.
            var empty = _emulator.Import("type=sxr&origin=setup", "empty.sxr", "[{\"id\":\"summary\",\"category\":\"summary\"}]");
            // This setup has only a summary document, so there is no signal to write and the
            // export answers 500, while an unknown id answers 404.
            Assert.Equal(HttpStatusCode.InternalServerError, _emulator.Send(HttpMethod.Get, "/api/system/export_dbc?id=" + empty["setup_id"] + "&file_name=x.dbc").StatusCode);
        }

        /// <summary>
        /// Tab-separated column header of an eDAQ CAN text file; each test line gives its values in
        /// this order.
        /// </summary>
        const string TxtHeader = "id\tmask\tvalue\tdescription\tbitpos\tbitlength\tunits\toffset\tscale\tmin\tmax\tdataformat\n";

        [Fact]
        public void CanImportsReadDotDecimalsWhateverTheCulture()
        {
            var culture = CultureInfo.DefaultThreadCurrentCulture;
            // Threads that have no culture of their own take this default. In de-DE the dot is a
            // group separator, so a culture-bound parse of "0.5" would give 5, not 0.5.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                var txt = Docs(_emulator.Import("type=txt&origin=database", "half.txt", TxtHeader + "half\t0x7FF\t0x123\thalf\t16\t16\tx\t0.5\t0.5\t0\t1.5\tUMSB\n")).Single(d => d["name"] != null);
                var dbc = Docs(_emulator.Import("type=dbc&origin=database", "half.dbc", Dbc)).Single(d => (string)d["name"] == "Speed");
                Assert.Equal(new[] { 0.5, 0.5, 1.5 }, new[] { "db_scale", "db_offset", "db_max" }.Select(field => (double)txt[field]));
                Assert.Equal(new[] { 0.1, 6553.5 }, new[] { "db_scale", "db_max" }.Select(field => (double)dbc[field]));
            }
            finally
            {
                // The old default is restored even on failure, since the emulator and its threads
                // are shared with later tests.
                CultureInfo.DefaultThreadCurrentCulture = culture;
            }
        }

        [Fact]
        public void UnsignedSignalsMarkInvalidDataWithTheirLargestRawValue()
        {
            // u32 is 32 bits wide and u64 64 bits, with the same data format. The invalid marker
            // is the largest raw value of that width: 4294967295 for 32 bits and
            // 18446744073709551615 for 64.
            var txt = Docs(_emulator.Import("type=txt&origin=database", "wide.txt", TxtHeader +
                "u32\t0x7FF\t0x123\tu32\t16\t32\tx\t0\t1\t0\t1\tUMSB\n" + "u64\t0x7FF\t0x124\tu64\t16\t64\tx\t0\t1\t0\t1\tUMSB\n"));
            var dbc = Docs(_emulator.Import("type=dbc&origin=database", "wide.dbc",
                "VERSION \"\"\n\nBU_: ECU\n\nBO_ 256 Wide: 8 ECU\n SG_ U64 : 0|64@1+ (1,0) [0|1] \"\" Vector__XXX\n"));
            double Invalid(JArray docs, string name) => (double)docs.Single(d => (string)d["name"] == name)["invalid_data_output_value"];

            Assert.Equal((double)uint.MaxValue, Invalid(txt, "u32"));
            Assert.Equal((double)ulong.MaxValue, Invalid(txt, "u64"));
            // The DBC signal is unsigned by its "+" and 64 bits wide, so it gets the same marker
            // as the text file's u64.
            Assert.Equal((double)ulong.MaxValue, Invalid(dbc, "U64"));
        }

        [Fact]
        public void A2lImportMakesASignalOfEachMeasurementAndLogsTheOnesItCannotRead()
        {
            // EngineSpeed carries its limits 0 to 8000. Broken stops after its conversion name, so
            // it cannot be read.
            var a2l = "/begin PROJECT P \"\"\n/begin MODULE M \"\"\n" +
                "/begin MEASUREMENT EngineSpeed \"Engine speed\"\n UWORD CM_RPM 0 0 0 8000\n/end MEASUREMENT\n" +
                "/begin MEASUREMENT Broken \"No limits\"\n UWORD CM_X\n/end MEASUREMENT\n" +
                "/end MODULE\n/end PROJECT\n";

            // The temp folder is listed before the import so that only files the import leaves
            // behind count in the check below.
            var tempFiles = Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp");
            var signal = Docs(_emulator.Import("type=a2l&origin=database", "ecu.a2l", a2l)).Single(d => d["name"] != null);
            // The importer's two temp files are gone.
            Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp").Except(tempFiles));

            Assert.Equal("EngineSpeed", (string)signal["name"]);
            Assert.Equal("Engine speed", (string)signal["description"]);
            // db_max comes from the measurement's upper limit, 8000.
            Assert.Equal(8000, (double)signal["db_max"]);
            // The unreadable measurement gives no signal but a log entry, among the latest five,
            // that names it.
            Assert.Contains(_emulator.Json(HttpMethod.Get, "/api/system/log?count=5"), row => ((string)row["message"]).Contains("Broken"));
        }

        [Fact]
        public void ImportRefusesAnUnknownTypeOrOrigin()
        {
            // An unknown type, an unknown origin, and a known type with the origin used for setups
            // are each refused with 500.
            foreach (var query in new[] { "type=pdf&origin=database", "type=dbc&origin=disk", "type=dbc&origin=setup" })
            {
                var response = _emulator.Upload("/api/test/import?" + query, "car.dbc", Encoding.UTF8.GetBytes(Dbc));
                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            }
        }
    }
}
