using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Quatezo.Emulator.ApiCommands;
using Xunit;

namespace Quatezo.Emulator.Tests
{
    [CollectionDefinition("Emulator")]
    public class EmulatorCollection : ICollectionFixture<Emulator>
    {
    }

    /// <summary>
    /// The real program as its user starts it: MainForm on its own window thread, reading
    /// settings.json from a temporary ApplicationData folder, its web server on free loopback ports.
    /// </summary>
    public sealed class Emulator : IDisposable
    {
        public static readonly string AppData = Path.Combine(Path.GetTempPath(), "xremulator-tests-" + Guid.NewGuid().ToString("N"));

        static Emulator()
        {
            // Mono takes ApplicationData from XDG_CONFIG_HOME.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
        }

        readonly SemaphoreSlim _startRequested = new SemaphoreSlim(0);
        readonly ManualResetEventSlim _shown = new ManualResetEventSlim();
        readonly ManualResetEventSlim _closed = new ManualResetEventSlim();
        Exception _failure;
        bool _running;
        HttpClient _client;

        public Emulator()
        {
            var thread = new Thread(RunWindows) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            WriteSettings(FreePort(), FreePort(), "abc123");
            Start();
        }

        public static string SettingsFolder => Path.Combine(AppData, "SELDAVIK", "XR Emulator", Flavor.PrettyName);

        // The program writes settings.json on its window thread, so reading it there never sees it half written.
        public JObject Settings => Ui(() => JObject.Parse(File.ReadAllText(Path.Combine(SettingsFolder, "settings.json"))));

        public MainForm Form { get; private set; }

        public static ushort FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return (ushort)port;
        }

        public static void WriteSettings(ushort http, ushort https, string serialNumber, params JObject[] devices)
        {
            Directory.CreateDirectory(SettingsFolder);
            var settings = new JObject { { "http", http }, { "https", https }, { "serialNumber", serialNumber }, { "devices", new JArray(devices) } };
            File.WriteAllText(Path.Combine(SettingsFolder, "settings.json"), settings.ToString());
        }

        /// <summary>
        /// Opens the window as Program.Main does and waits until its server answers.
        /// </summary>
        public void Start()
        {
            // A new client, so no connection to an earlier run is reused.
            // The program's certificate is self-signed.
            _client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) => true })
            {
                Timeout = TimeSpan.FromSeconds(60)
            };
            _shown.Reset();
            _closed.Reset();
            _running = true;
            _startRequested.Release();
            Assert.True(_shown.Wait(TimeSpan.FromSeconds(60)), "the window did not open");
            Assert.Null(_failure);
            WaitFor(() => CanConnect((ushort)Settings["http"]), "the server did not start");
        }

        /// <summary>
        /// Mono binds the window's SynchronizationContext to the first thread that uses it, so
        /// every start runs on this one thread, one window after another.
        /// </summary>
        void RunWindows()
        {
            while (true)
            {
                _startRequested.Wait();
                try
                {
                    Form = new MainForm();
                    Form.Shown += (sender, e) => _shown.Set();
                    Application.Run(Form);
                }
                catch (Exception e)
                {
                    _failure = e;
                    _shown.Set();
                }
                _closed.Set();
            }
        }

        /// <summary>
        /// Starts the program again from a settings.json with these devices on new ports.
        /// </summary>
        public void Restart(params JObject[] devices)
        {
            if (_running)
                Stop();
            WriteSettings(FreePort(), FreePort(), "abc123", devices);
            Start();
        }

        public static JObject Device(string deviceType, string name, string serialNumber) =>
            new JObject { { "deviceType", deviceType }, { "name", name }, { "serialNumber", serialNumber } };

        public void Stop()
        {
            if (!_closed.IsSet)
            {
                // Mono ends a dialog's modal loop some messages after the dialog has closed, and
                // a Close sent to the window before then is lost; the loop's end enables the window.
                WaitFor(() => Ui(() => Form.Enabled), "a dialog still holds the window");
                Form.BeginInvoke(new Action(Form.Close));
            }
            WaitForExit();
        }

        public void WaitForExit()
        {
            Assert.True(_closed.Wait(TimeSpan.FromSeconds(60)), "the window did not close");
            _running = false;

            // The program subscribes its window to this static event once per process; the next
            // window of this test process takes its place.
            typeof(ImportSetupCommand).GetField(nameof(ImportSetupCommand.SerialChangedEvent), BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        public void Dispose()
        {
            if (_running)
                Stop();
        }

        public static bool CanConnect(ushort port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static void WaitFor(Func<bool> condition, string message)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, message);
                Thread.Sleep(50);
            }
        }

        public T Ui<T>(Func<T> function) => (T)Form.Invoke(function);

        public void Ui(Action action) => Form.Invoke(action);

        /// <summary>
        /// Clicks a toolbar button or menu item without waiting, since it may open a modal dialog.
        /// </summary>
        public void Click(string itemName)
        {
            var item = Ui(() => new[] { "_toolStrip", "_menuStrip" }
                .SelectMany(name => AllItems(((ToolStrip)Form.Controls.Find(name, true).Single()).Items))
                .Single(i => i.Name == itemName));
            Form.BeginInvoke(new Action(item.PerformClick));
        }

        // Mono's Items.Find does not look into drop-down menus.
        static IEnumerable<ToolStripItem> AllItems(ToolStripItemCollection items) =>
            items.Cast<ToolStripItem>().SelectMany(item =>
                new[] { item }.Concat(item is ToolStripDropDownItem menu ? AllItems(menu.DropDownItems) : Enumerable.Empty<ToolStripItem>()));

        public ToolStripItem Item(string itemName) =>
            Ui(() => ((ToolStrip)Form.Controls.Find("_toolStrip", true).Single()).Items[itemName]);

        /// <summary>
        /// The rows of the window's device list, as the text of their cells.
        /// </summary>
        public string[][] Rows() =>
            Ui(() => Find<ListView>(Form, "_deviceList").Items.Cast<ListViewItem>()
                .Select(item => item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(cell => cell.Text).ToArray()).ToArray());

        /// <summary>
        /// Waits for a dialog or message box with this title to open.
        /// </summary>
        public Form WaitForForm(string title)
        {
            Form form = null;
            WaitFor(() => (form = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible))) != null, "no window titled " + title);
            return form;
        }

        public static T Find<T>(Control parent, string name) where T : Control => (T)parent.Controls.Find(name, true).Single();

        /// <summary>
        /// Answers a message box by clicking the button with this text.
        /// </summary>
        public void Answer(string title, string button)
        {
            var box = WaitForForm(title);
            box.Invoke(new Action(() => box.Controls.OfType<Button>().Single(b => b.Text.Replace("&", "") == button).PerformClick()));
        }

        public string Url(string path, bool https = false) =>
            https ? $"https://localhost:{Settings["https"]}{path}" : $"http://127.0.0.1:{Settings["http"]}{path}";

        public HttpResponseMessage Send(HttpMethod method, string path, HttpContent content = null, bool https = false)
        {
            return _client.SendAsync(new HttpRequestMessage(method, Url(path, https)) { Content = content }).Result;
        }

        public string GetString(string path, bool https = false)
        {
            var response = Send(HttpMethod.Get, path, null, https);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        public JToken Json(HttpMethod method, string path, string body = null)
        {
            var response = Send(method, path, body == null ? null : new StringContent(body, Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JToken.Parse(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Posts a file as a browser's form does: one multipart part, its boundary unquoted.
        /// </summary>
        public HttpResponseMessage Upload(string path, string fileName, byte[] data)
        {
            var body = new MemoryStream();
            var head = Encoding.UTF8.GetBytes("--XrBoundary\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + fileName + "\"\r\n" +
                "Content-Type: application/octet-stream\r\n\r\n");
            var tail = Encoding.ASCII.GetBytes("\r\n--XrBoundary--\r\n");
            body.Write(head, 0, head.Length);
            body.Write(data, 0, data.Length);
            body.Write(tail, 0, tail.Length);

            var content = new ByteArrayContent(body.ToArray());
            content.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=XrBoundary");
            return Send(HttpMethod.Post, path, content);
        }

        public JObject Import(string query, string fileName, string text)
        {
            var response = Upload("/api/test/import?" + query, fileName, Encoding.UTF8.GetBytes(text));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Opens the event stream on a raw connection and reads its "data:" lines.
        /// </summary>
        public EventStream OpenEvents(string path = "/api/stream.eventsource") => new EventStream((ushort)Settings["http"], path);

        public sealed class EventStream : IDisposable
        {
            readonly TcpClient _client = new TcpClient();
            readonly StreamReader _reader;

            public EventStream(ushort port, string path)
            {
                _client.Connect(IPAddress.Loopback, port);
                _client.ReceiveTimeout = 30000;
                var stream = _client.GetStream();
                var request = Encoding.ASCII.GetBytes($"GET {path} HTTP/1.1\r\nHost: localhost\r\n\r\n");
                stream.Write(request, 0, request.Length);
                _reader = new StreamReader(stream, Encoding.UTF8);
            }

            /// <summary>
            /// The next event that contains text, skipping others.
            /// </summary>
            public string Next(string text)
            {
                while (true)
                {
                    var line = _reader.ReadLine();
                    Assert.NotNull(line);
                    if (line.Contains(text))
                        return line;
                }
            }

            public void Dispose() => _client.Close();
        }
    }
}
