/*
 * Serves a file held by the emulated system as an HTTP attachment. The name comes from the
 * downloadFileName query parameter, or download_local_file when it is absent, and the bytes come
 * from GetLocalFile.
 */
using System;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quatezo.Emulator.ApiCommands
{
   public class DownloadLocalFileCommand : ApiCommand
   {
      public DownloadLocalFileCommand(EmulatedSystem system, ArmadaDatabase database, LogDatabase logDatabase)
         : base(system, database, logDatabase)
      {
      }

      public override void Dispatch(HttpServerRequest request)
      {
         using (var response = request.CreateResponse())
         {
            var downloadFileName = request.QueryString["downloadFileName"] ?? "download_local_file";
            byte[] data = this.System.GetLocalFile(downloadFileName);
            // A missing file throws before any status, header or body is set on the response.
            if (data == null)
               throw new Exception();

            response.StatusCode = HttpStatusCode.OK;
            response.StatusDescription = "OK";
            // The body is always labelled text/plain, whatever the file holds.
            response.ContentType = "text/plain";
            response.ContentLength = data.Length;
            response.Headers["Content-Disposition"] = "attachment; filename=\"" + downloadFileName + "\"";
            using (var outstream = response.OpenResponseStream())
               outstream.Write(data, 0, data.Length);
         }
      }
   }
}
