/*
 * Hosts up to two TCP listeners, one plain and one wrapped in TLS with a certificate loaded from
 * resources, each running Run on its own task. Each accepted socket is served by ServiceClient on
 * a further task, which reads requests in a loop and hands each to Dispatcher. Start and Stop
 * share one CancellationTokenSource; cancelling stops the listeners and disposes client sockets
 * and streams, so blocked calls fail and the tasks end. Client tasks sit in a locked list whose
 * count feeds ConnectionCount.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Quatezo.Common.Utilities.DataBinding;
using Quatezo.Common.Utilities.Threading;
using ComponentModel = System.ComponentModel;

namespace Quatezo.Emulator
{
    public class WebServerComponent : ComponentModel.Component
    {
        readonly List<Task> _activeClients = new List<Task>();
        readonly X509Certificate2 _certificate;
        /// <summary>
        /// Captured on the constructing thread; connection counts are posted to it, so
        /// ConnectionCount and its event change there.
        /// </summary>
        readonly SynchronizationContext _syncContext = System.Threading.SynchronizationContext.Current;

        int _connectionCount;
        public event EventHandler ConnectionCountChanged;

        CancellationTokenSource _cancellationTokenSource;
        Task _httpListenerTask;
        Task _httpsListenerTask;
        bool _isRunning;

        public WebServerComponent(ComponentModel.IContainer container)
        {
            container.Add(this);

            // Default ports; setting either to null keeps that listener from opening, since Run
            // returns at once.
            HttpPort  = 80;
            HttpsPort = 443;

            _certificate = new X509Certificate2(Properties.Resources.SslCertificate);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Stop();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Blocks on AcceptSocket until cancellation stops the listener, which makes the pending
        /// accept throw; each accepted socket gets its own task.
        /// </summary>
        void Run(ushort? port, bool ssl, CancellationToken cancellationToken)
        {
            if (port == null)
                return;

            var listener = new TcpListener(IPAddress.Any, port.Value);
            listener.Start();

            try
            {
                using (cancellationToken.Register(
                    () => listener.Stop()))
                {
                    while (true)
                    {
                        var clientSocket = listener.AcceptSocket();
                        var clientTask = Task.Factory.StartNew(() => ServiceClient(clientSocket, ssl, cancellationToken), cancellationToken);

                        lock (_activeClients)
                        {
                            _activeClients.Add(clientTask);
                            _syncContext.Post(() => ConnectionCount = _activeClients.Count);
                        }

                        // Runs however the client task ends, faulted or cancelled included, so the
                        // list drops it and the new count is posted.
                        clientTask.ContinueWith(task =>
                        {
                            lock (_activeClients)
                            {
                                _activeClients.Remove(task);
                                _syncContext.Post(() => ConnectionCount = _activeClients.Count);
                            }
                        });
                    }
                }
            }
            catch (Exception)
            {
                // After cancellation, the listener's exception is replaced by
                // OperationCanceledException, marking the task cancelled; any other failure is
                // rethrown as is.
                cancellationToken.ThrowIfCancellationRequested();
                throw;
            }
        }

        void ServiceClient(Socket clientSocket, bool ssl, CancellationToken cancellationToken)
        {
            try
            {
                // Disposing the socket and streams on cancellation unblocks any pending read so
                // the task can end. However the connection ends, its socket is closed.
                using (clientSocket)
                using (cancellationToken.Register(
                    () => clientSocket.Dispose()))
                {
                    // With ownsSocket set, disposing the stream also closes the socket.
                    Stream stream = new NetworkStream(clientSocket, ownsSocket: true);

                    if (ssl)
                    {
                        var sslStream = new SslStream(stream);
                        sslStream.AuthenticateAsServer(_certificate);
                        stream = sslStream;
                    }

                    using (cancellationToken.Register(
                        () => stream.Dispose()))
                    using (var httpStream = new HttpStream(stream))
                    using (cancellationToken.Register(
                        () => httpStream.Dispose()))
                    {
                        while (true)
                        {
                            // One connection serves successive requests; the loop ends only
                            // through an exception from reading, dispatching or a disposed stream.
                            var request = HttpServerRequest.ReadFrom(httpStream);

                            if (Dispatcher != null)
                            {
                                // The dispatcher runs on this client's worker task and must answer
                                // the request itself; with none set, each request gets a 500.
                                Dispatcher(request);
                            }
                            else
                            {
                                using (var response = request.CreateResponse())
                                {
                                    response.StatusCode        = HttpStatusCode.InternalServerError;
                                    response.StatusDescription = "Internal Server Error";
                                    response.SendResponse();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                cancellationToken.ThrowIfCancellationRequested();
                throw;
            }
        }

        /// <summary>
        /// Both ports are read when each listener task runs, so later changes apply on the next
        /// Start; a second Start while running does nothing.
        /// </summary>
        public void Start()
        {
            if (_isRunning)
                return;

            _isRunning = true;

            _cancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = _cancellationTokenSource.Token;
            _httpListenerTask  = Task.Factory.StartNew(() => Run(HttpPort , ssl: false, cancellationToken: cancellationToken), cancellationToken);
            _httpsListenerTask = Task.Factory.StartNew(() => Run(HttpsPort, ssl: true , cancellationToken: cancellationToken), cancellationToken);
        }

        public void Stop()
        {
            if (!_isRunning)
                return;

            _cancellationTokenSource.Cancel();

            try
            {
                // Waits for the listeners only, not for client tasks; cancelled or failed
                // listeners, including one that could not bind its port, surface here as
                // AggregateException and are ignored.
                Task.WaitAll(_httpListenerTask, _httpsListenerTask);
            }
            catch (AggregateException)
            {
                // nothing
            }

            _isRunning = false;
        }

        public int ConnectionCount
        {
            get { return _connectionCount; }
            set { this.SetAndNotifyIfChanged(ref _connectionCount, value, ConnectionCountChanged); }
        }

        public Action<HttpServerRequest> Dispatcher { get; set; }

        public ushort? HttpPort { get; set; }
        public ushort? HttpsPort { get; set; }
    }
}
