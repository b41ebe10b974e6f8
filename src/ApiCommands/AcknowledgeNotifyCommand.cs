/*
 * Answers a notification acknowledgement with a fixed success object. For POST requests the body
 * is first read to its end and discarded, and nothing in the request changes the reply.
 */
using System.IO;
using Newtonsoft.Json.Linq;


namespace Quatezo.Emulator.ApiCommands
{
    public class AcknowledgeNotifyCommand : JsonCommand
    {
        public AcknowledgeNotifyCommand(EmulatedSystem system, ArmadaDatabase database, LogDatabase logDatabase)
            : base(system, database, logDatabase)
        {
        }

        protected override JToken GetResponseJson(HttpServerRequest request)
        {
            if (request.Method == "POST")
            {
                byte[] buffer = new byte[1024];
                using (Stream input = request.GetRequestStream())
                {
                    int len;
                    do
                    {
                        // Read returns 0 only at end of stream, so the loop stops once the whole
                        // body is consumed; the bytes left in the buffer are never used.
                        len = input.Read(buffer, 0, buffer.Length);
                    }
                    while (len > 0);
                }
            }

            return new JObject(
                new JProperty("result", "success"),
                new JProperty("msg", "OK"));

        }
    }
}
