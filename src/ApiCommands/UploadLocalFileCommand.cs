/*
 * Accepts a raw file upload: reads exactly Content-Length bytes of the request body into memory,
 * stores them on the emulated system under a bare file name, and replies with result true.
 */
using Newtonsoft.Json.Linq;
using System.IO;
using Quatezo.Common;

namespace Quatezo.Emulator.ApiCommands
{
    public class UploadLocalFileCommand : JsonCommand
    {
        public UploadLocalFileCommand(EmulatedSystem system, ArmadaDatabase database, LogDatabase logDatabase)
            : base(system, database, logDatabase)
        {
        }

        protected override JToken GetResponseJson(HttpServerRequest request)
        {
            var length = request.ContentLength;
            var data = new byte[length];
            int offset = 0;
            using (var stream = request.GetRequestStream())
            {
                // Read may return fewer bytes than requested, so it loops. A zero-byte read before
                // length bytes have arrived throws EndOfStreamException.
                while (offset < length)
                {
                    var size = stream.Read(data, offset, length - offset);
                    if (size <= 0)
                    {
                        throw new EndOfStreamException();
                    }
                    offset += size;
                }
            }
            // Path.GetFileName drops any directory part, so a/b/c.txt gives c.txt. Without
            // uploadFileName, the fixed default name is used.
            string filename = Path.GetFileName(request.QueryString["uploadFileName"] ?? "upload_local_file");
            System.PutLocalFile(filename, data);
            return new JObject{
                { "result", true },
            };
        }
    }
}
