/*
 * Serves a long-lived event stream as one HTTP response that stays open and receives one entry per
 * event. It first replays the add events of the root device and of each device already registered,
 * then subscribes to the system's CometEvent and writes each later event as it arrives. Events
 * pass from the raising thread to the request thread through a locked queue and a semaphore.
 * Because the wait loop has no exit condition, it ends only through an exception, and the finally
 * block then removes the handler.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.IO;

namespace Quatezo.Emulator.ApiCommands
{
    public class StreamEventSourceCommand : ApiCommand
    {
        /// <summary>
        /// Chooses the wire format: true wraps each event in an HTML script block that calls
        /// C(...), false writes server-sent event data lines.
        /// </summary>
        private readonly bool _isIE;

        public StreamEventSourceCommand(EmulatedSystem system, ArmadaDatabase database, LogDatabase logDatabase, bool comet)
            : base(system, database, logDatabase)
        {
            this._isIE = comet;
        }

        public override void Dispatch(HttpServerRequest request)
        {
            using (var response = request.CreateResponse())
            {
                var contentType = _isIE ? "text/html; charset=utf-8" : "text/event-stream";
                response.StatusCode = HttpStatusCode.OK;
                response.StatusDescription = "OK";
                // A length of -1 declares no fixed body length, since events keep being written
                // for as long as the connection lasts.
                response.ContentLength = -1;
                response.ContentType = contentType;
                
                response.Headers["Content-Script-Type"] = "text/javascript";
                response.Headers["Connection"] = "keep-alive";
                response.Headers["Cache-Control"] =  "private";
                response.Headers["Pragma"] =  "no-cache";
                response.Headers["Server"] =  "nginx/1.4.0";
                response.Headers["Date"] =  DateTime.UtcNow.ToString("r");
                using (var stream = response.OpenResponseStream())
                {
                    using (var responseWriter = new StreamWriter(stream, Encoding.UTF8))
                    {
                        // Write the preamble
                        if (_isIE)
                        {
                            responseWriter.Write(new string(' ', 256));
                            responseWriter.Write("<script>\n");
                            // Defines C(data), which removes the last script element in the
                            // document (the block that just called it), deletes that element's
                            // properties, and passes data to comet_update on window.parent.
                            responseWriter.Write("function C(data) {\n");
                            responseWriter.Write("    var scripts = document.getElementsByTagName('script');\n");
                            responseWriter.Write("    var script = scripts[scripts.length - 1];\n");
                            responseWriter.Write("    script.parentNode.removeChild(script);\n");
                            responseWriter.Write("    for (var prop in script) {\n");
                            responseWriter.Write("        delete script[prop];\n");
                            responseWriter.Write("    }\n");
                            responseWriter.Write("    window.parent.comet_update(data);\n");
                            responseWriter.Write("}\n");
                            responseWriter.Write("</script>\n");
                        }

                        // update formats one event string for the chosen format. For example,
                        // {"a":1} becomes "data: {"a":1}" followed by a blank line, or a script
                        // block containing C({"a":1}).
                        var update = _isIE
                            ? new Action<string>(str => { responseWriter.Write("<script>\nC({0})\n</script>\n", str); })
                            : new Action<string>(str => { responseWriter.Write("data: {0}\n\n", str); });

                        // Write out the already-registered objects
                        var devices = new List<EmulatedDevice>();

                        // Copies the system's device list into the local list. The root device's
                        // add events are sent first, then each copied device's add events in list
                        // order.
                        System.GetDevicesThreadSafe(devices);
                        foreach (var item in System.RootDevice.GetAddEvents(System))
                        {
                            update(item);
                        }
                        foreach (var device in devices)
                        {
                            foreach (var item in device.GetAddEvents(System))
                            {
                                update(item);
                            }
                        }
                        
                        // Flushing sends the replayed state to the client before the loop starts
                        // blocking on the semaphore.
                        responseWriter.Flush();
                        Queue<CometEventArgs> queue = new Queue<CometEventArgs>();
                        // The semaphore counts queued events: each Release matches one Enqueue, so
                        // every Wait that returns is followed by a Dequeue that finds an item.
                        using (var semaphore = new SemaphoreSlim(0))
                        {
                            // Runs on whichever thread raises CometEvent. It only enqueues and
                            // signals, leaving all writing to the request thread.
                            EventHandler<CometEventArgs> cometEventHandler = (sender, e) =>
                            {
                                lock (queue)
                                {
                                    queue.Enqueue(e);
                                }
                                semaphore.Release();
                            };
                            try
                            {
                                // Subscribing happens inside try, so the finally block detaches
                                // the handler whenever the loop is left by an exception from Wait,
                                // Write or Flush.
                                System.CometEvent += cometEventHandler;
                                for (; ;)
                                {
                                    semaphore.Wait();
                                    CometEventArgs e;
                                    lock (queue)
                                    {
                                        e = queue.Dequeue();
                                    }
                                    // Each event is flushed at once so the client receives it
                                    // without waiting for the writer's buffer to fill.
                                    update(e.Str);
                                    responseWriter.Flush();
                                }
                            }
                            finally
                            {
                                // Detaching stops later events from being queued for a response
                                // that is being disposed.
                                System.CometEvent -= cometEventHandler;
                            }
                        }
                    }
                }
            }
        }
    }
}
